/*
 * Serves the signed-in user's account and profile operations: reading user, profile and media
 * records, changing username, picture, cover and profile fields, and passing email and password
 * changes to the authentication provider. Each operation builds a TalteRexComponentActionRequest
 * and sends it through the component context's RunAction, the one route to the database and
 * authentication providers. GetUserId finds the current user from the HttpContext principal and
 * falls back to Guid.Empty, and that id drives the queries, matched on "Id" in the users
 * collection or on "User" in the profile collection. InstallUpdate walks the ordered package
 * versions through RunInstallUpdateScript, while the other lifecycle overrides return fixed
 * success codes. AppendToSession and GetUserRoleBasedJWTData add profile or role data to a result
 * that already exists.
 */
using System.Security.Claims;
using System.Text.RegularExpressions;
using BCrypt.Net;
using TalteRex.App.Profile.Interfaces;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Http;
using TalteRex.App.Profile.Models;
using TalteRex.Abstractions.Providers.Authentication;

namespace TalteRex.App.Profile
{
    /// <summary>
    /// App component that implements IProfileApp on top of TalteRexAppBase; it cannot be built
    /// without a component context, because the constructor rejects a null one.
    /// </summary>
    public class ProfileApp : TalteRexAppBase, IProfileApp
    {
        
        /// <summary>
        /// Read on every call rather than cached, because HttpContext belongs to the current
        /// request; when it is null an empty ClaimsPrincipal is passed to GetUserId instead.
        /// </summary>
        private readonly IHttpContextAccessor _contextAccessor;
        /// <summary>
        /// Gateway for every provider action this class issues; the constructor guarantees it is
        /// non-null, so no call site null-checks it.
        /// </summary>
        private readonly IComponentContext _componentContext;
        
        public override string GetCode() => "OBROVIK_APP_PROFILE";

        public override void Load()
        {
            // Loading does no work beyond marking the component as loaded through Status.
            this.Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            // The supplied configs are ignored; the call reports success whatever they contain.
            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        /// <summary>
        /// Install does no work: phase, componentContext and user are not read, and the catch only
        /// turns an exception from building the result into a generic error carrying its message.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
        {
            try{
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }catch (Exception ex){
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Same pattern as Install: no uninstall work is done, and a thrown exception becomes a
        /// generic error whose message is prefixed with "Plugin call failed".
        /// </summary>
        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try{
                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }catch(Exception ex){
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }
                
		public ProfileApp(IComponentContext componentContext, IHttpContextAccessor contextAccessor){
			// A null component context fails fast here with InvalidOperationException; the context
			// accessor is stored as given, without a check.
			this._componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in ProfileApp");
            this._contextAccessor = contextAccessor;
		}

        public override async Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string? targetVersion = null)
        {
            // The version list comes from the context captured at construction, while the
            // componentContext argument is only handed on to each script run.
            List<PackageVersion> versions = await _componentContext.GetVersions();
            // Sorting by Version.Parse compares the parts as numbers, so "0.0.10" comes after
            // "0.0.2"; a version string that Version.Parse cannot read throws here, and the
            // exception leaves the method.
            versions = [.. versions.OrderBy(v => Version.Parse(v.Version))];

            // Determine the index range of migrations to apply
            int startVersionIndex = currentVersion == null ? 0 : (versions.FindIndex(v => v.Version == currentVersion) is int currentIndex && currentIndex >= 0 ? currentIndex + 1 : -1);
            // Worked example with versions [0.0.1, 0.0.2]: currentVersion "0.0.1" gives start 1, a
            // null targetVersion gives end 1, so only 0.0.2 runs; a null currentVersion starts at
            // 0 and runs both; an unknown currentVersion or targetVersion gives -1.
            int endVersionIndex = targetVersion == null ? versions.Count - 1 : versions.FindIndex(v => v.Version == targetVersion);

            // Sanity checks
            if (startVersionIndex == -1 || endVersionIndex == -1)
            {
                // Reached when either the current version or the target version is not in the
                // list.
                return ErrorCodes.Get().Core().VERSION_NOT_FOUND.GetAPIResult("");
            }
            // Happens when nothing is left to apply, for example current "0.0.2" and target
            // "0.0.2" give start 2 and end 1.
            if (startVersionIndex > endVersionIndex) return SuccessCodes.Get().Core().ALREADY_ON_TARGET_VERSION.GetAPIResult();

            // Run scripts for every version in the range
            for (int i = startVersionIndex; i <= endVersionIndex; i++)
            {
                // Scripts run in ascending version order, and the loop stops at the first failure;
                // scripts that already ran are not rolled back.
                APIResult result = await this.RunInstallUpdateScript(componentContext, versions[i].Version);
                if (!result.Success)
                {
                    return result;
                }
            }
            // Returned only after every version in the range has succeeded.
            return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
        }

        public async Task<APIResult> RunInstallUpdateScript(IComponentContext componentContext, string version)
        {
            // Only "0.0.1" and "0.0.2" are known, and both are no-ops; any other version returns
            // VERSION_NOT_FOUND, which makes InstallUpdate stop at that version.
            switch (version)
            {
                case "0.0.1":
                case "0.0.2":
                    break;
                default:
                    return ErrorCodes.Get().Core().VERSION_NOT_FOUND.GetAPIResult("");
            }
            return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
        }

        /// <summary>
        /// Takes a result whose Data is a dictionary holding an "Id", loads that user's profile,
        /// and returns a new result with the profile added under "UserProfile".
        /// </summary>
        public async Task<APIResult> AppendToSession(APIResult result){
            object? data = result.Data;
            Dictionary<string, object>? Data = data as Dictionary<string, object>;
            // The id is null when Data is not a dictionary, when "Id" is missing, or when it does
            // not parse as a Guid; GetUserProfile then falls back to the user of the current
            // request.
            Guid? userId = (Data != null && Data.ContainsKey("Id") && Guid.TryParse(Data["Id"]?.ToString(), out var id)) ? id : null;
            APIResult userProfileResult = await this.GetUserProfile(userId);

            if (!userProfileResult.Success || userProfileResult.Data == null)
            {
                // When no profile is found or the lookup fails, the caller's result is returned
                // untouched.
                return result;
            }

            data = result.Data;
            // Safely merge userProfileResult.Data into result.Data without clobbering
            Dictionary<string, object>? originalDict = data as Dictionary<string, object>;
            // Copying the dictionary keeps the caller's Data unchanged; Data that is not a
            // dictionary is replaced by a new dictionary that holds only the profile.
            Dictionary<string, object> mergedData = originalDict != null
                ? new Dictionary<string, object>(originalDict)
                : new Dictionary<string, object>();
            // Any "UserProfile" entry already in the data is overwritten.
            mergedData["UserProfile"] = userProfileResult.Data;

            // Success and Message are taken from the original result, so a failed profile merge
            // never changes the reported outcome.
            APIResult apiResult = new()
            {
                Success = result.Success,
                Message = result.Message,
                Data = mergedData
            };

            return apiResult;
        }

        /// <summary>
        /// Returns the current user's users record and profile record together as a JointResult,
        /// each taken as the first match or null.
        /// </summary>
        public async Task<APIResult> GetUserDetail()
        {
            try 
            {
                HttpContext? httpContext = _contextAccessor.HttpContext;
                // Without an HTTP context an empty principal is resolved, which usually gives
                // Guid.Empty, so both queries then look for that id.
                Guid userId = await this.GetUserId(httpContext?.User ?? new ClaimsPrincipal());
                
                List<DatabaseQuerySearchItem> conditions = [
                    new DatabaseQuerySearchItem(){
                        Name = "Id",
                        Condition = AttributeCondition.EqualTo,
                        Value = userId,
                        CaseSensitive = false
                    }
                ];

                // Get user basic details from OBROVIK_PROVIDER_AUTHENTICATION_USERS
                TalteRexComponentActionRequest usersActionRequest = new(){
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel(){
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                        Parameters = conditions
                    }
                };

                // The users query result is not checked here; the profile query runs whatever this
                // one returned.
                APIResult userResult = await _componentContext.RunAction(usersActionRequest);

                // Get user profile details from OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES
                List<DatabaseQuerySearchItem> conditions2 = [
                    new DatabaseQuerySearchItem(){
                        // The profile collection links back to the user through its "User" field,
                        // not through "Id".
                        Name = "User",
                        Condition = AttributeCondition.EqualTo,
                        Value = userId,
                        CaseSensitive = false
                    }
                ];

                TalteRexComponentActionRequest actionRequest = new(){
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel(){
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES",
                        Parameters = conditions2
                    }
                };

                APIResult userProfileResult = await _componentContext.RunAction(actionRequest);

                // Create a new APIResult with JointResult containing both results
                var usersData = userResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
                // Data that is not a list of dictionaries becomes an empty list, so FirstOrDefault
                // yields null for that half of the JointResult.
                var userProfilesData = userProfileResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
                
                // Success reflects only the users query; a failed profile query shows up only in
                // the joined message, for example "ok; not found".
                APIResult combinedResult = new()
                {
                    Success = userResult.Success,
                    Data = new JointResult<Dictionary<string,object>?,Dictionary<string,object>?>(
                        usersData?.FirstOrDefault(),
                        userProfilesData?.FirstOrDefault()
                    ),
                    Message = userResult.Message + "; " + userProfileResult.Message
                };
                
                return combinedResult;
            }
            catch(TalteRexException e){
                // Framework exceptions keep their own error code; any other exception becomes a
                // generic error carrying its message.
                return e.GetAPIResult();
            }
            catch (Exception e){
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }

        }

        /// <summary>
        /// Asks the authentication provider to map the principal to a user id, and returns
        /// Guid.Empty when it cannot.
        /// </summary>
        public async Task<Guid> GetUserId(ClaimsPrincipal user)
        {
            try
            {
                Guid userId = Guid.Empty;
                TalteRexComponentActionRequest getUserIdRequest = new(){
                    Action = Actions.Get().Provider().Authentication().GetUserId,
                    Data = new GetUserIdModel(){ User = user }
                };
                APIResult userIdResult = await _componentContext.RunAction(getUserIdRequest);
                if (userIdResult.Success && userIdResult.Data != null){
                    // Data is unboxed directly as a Guid; any other type throws
                    // InvalidCastException, which the catch below turns into Guid.Empty.
                    userId = (Guid)userIdResult.Data;
                }
                return userId;
            }catch (TalteRexException){
                // Both catches return Guid.Empty, so callers cannot tell an unresolved user apart
                // from a failed lookup.
                return Guid.Empty;
            }catch (Exception){
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Returns the media records whose CreatedBy matches the current user, passing the provider
        /// result through without reshaping it.
        /// </summary>
        public async Task<APIResult> GetUserMedia()
        {
            try 
            {
                HttpContext? httpContext = _contextAccessor.HttpContext;
                Guid userId = await this.GetUserId(httpContext?.User ?? new ClaimsPrincipal());
                List<DatabaseQuerySearchItem> conditions = [
                    new DatabaseQuerySearchItem(){
                        Name = "CreatedBy",
                        Condition = AttributeCondition.EqualTo,
                        Value = userId,
                        CaseSensitive = false
                    }
                ];
                TalteRexComponentActionRequest actionRequest = new(){
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel(){
                        Collection = "OBROVIK_PROVIDER_MEDIA_MEDIA",
                        Parameters = conditions
                    }
                };
                APIResult result = await _componentContext.RunAction(actionRequest);
                return result;
            }
            catch(TalteRexException e){
                return e.GetAPIResult();
            }
            catch (Exception e){
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }
        }

        /// <summary>
        /// Writes whatever keys the request's Data holds onto the profile rows of the current user;
        /// nothing is validated and nothing is caught, so exceptions from RunAction reach the
        /// caller.
        /// </summary>
        public async Task<APIResult> UpdateProfileCover(object obj)
        {
            UpdateProfileCoverModel? request = ActionHelper.DeserializeSingleValue<UpdateProfileCoverModel>(obj);
            // A request that does not deserialize leads to an update with an empty dictionary.
            Dictionary<string, object> data = request?.Data ?? new();
            HttpContext? httpContext = _contextAccessor.HttpContext;
            Guid userId = await this.GetUserId(httpContext?.User ?? new ClaimsPrincipal());
            List<DatabaseQuerySearchItem> conditions = [
                new DatabaseQuerySearchItem(){
                    Name = "User",
                    Condition = AttributeCondition.EqualTo,
                    Value = userId,
                    CaseSensitive = false,
                }
            ];

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                Data = new UpdateRecordsByConditionsModel(){
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES",
                    Data = data,
                    Parameters = conditions,
                }
            };
            APIResult result = await _componentContext.RunAction(actionRequest);
            return result;
        }

        /// <summary>
        /// Clears the cover photo by writing null into CoverPhoto on the profile rows of the
        /// current user.
        /// </summary>
        public async Task<APIResult> RemoveProfileCover()
        {
            HttpContext? httpContext = _contextAccessor.HttpContext;
            Guid userId = await this.GetUserId(httpContext?.User ?? new ClaimsPrincipal());
            List<DatabaseQuerySearchItem> conditions = [
                new DatabaseQuerySearchItem(){
                    Name = "User",
                    Condition = AttributeCondition.EqualTo,
                    Value = userId,
                    CaseSensitive = false,
                }
            ];
            // The null-forgiving operator only silences the nullable warning; the value sent is
            // null.
            Dictionary<string, object> data = new(){
                {"CoverPhoto", null!}
            };

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                Data = new UpdateRecordsByConditionsModel(){
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES",
                    Data = data,
                    Parameters = conditions,
                }
            };
            APIResult result = await _componentContext.RunAction(actionRequest);
            return result;
        }

        /// <summary>
        /// Checks and stores a new username on the users record of the current user.
        /// </summary>
        public async Task<APIResult> UpdateUsername(object obj)
        {
            UpdateUsernameModel? request = ActionHelper.DeserializeSingleValue<UpdateUsernameModel>(obj);

            Dictionary<string, object> data = request?.Data ?? new();
            HttpContext? httpContext = _contextAccessor.HttpContext;
            if (data == null)
            {
                return ErrorCodes.Get().ProfileApp().DATA_CANNOT_BE_NULL.GetAPIResult();
            }
            // Rejects a missing username or one shorter than 4 characters: "abc" fails here, while
            // "abcd" moves on to the pattern check.
            if (data.GetValueOrDefault("Username")?.ToString() == null || data.GetValueOrDefault("Username")?.ToString()?.Length < 4)
            {
                return ErrorCodes.Get().ProfileApp().USERNAME_TOO_SHORT.GetAPIResult("Username");
            }
            // For example "a1b2" passes, while "1abc" (starts with a digit) and "ab_c"
            // (underscore) return USERNAME_INVALID.
            if (!IsValidUsername(data["Username"]?.ToString() ?? string.Empty))
            {
                return ErrorCodes.Get().ProfileApp().USERNAME_INVALID.GetAPIResult("Username");
            }


            // The user id is resolved only after validation, so invalid input never calls the
            // authentication provider.
            Guid userId = await this.GetUserId(httpContext?.User ?? new ClaimsPrincipal());
                
            List<DatabaseQuerySearchItem> conditions = [
                new DatabaseQuerySearchItem(){
                    Name = "Id",
                    Condition = AttributeCondition.EqualTo,
                    Value = userId,
                    CaseSensitive = false
                }
            ];

            // Only Username is copied, so any other keys in the request are not written.
            Dictionary<string, object> usernameData = new(){
                {"Username", data["Username"]}
            };

            // Username lives in the users collection, so this update matches on "Id" rather than
            // on the profile's "User" field.
            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                Data = new UpdateRecordsByConditionsModel(){
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                    Parameters = conditions,
                    Data = usernameData
                }
            };

            APIResult result = await _componentContext.RunAction(actionRequest);
            return result;
        }

        /// <summary>
        /// True when the string starts with an ASCII letter and continues with ASCII letters or
        /// digits only; the empty string fails because the first letter is required, and length is
        /// checked by the caller, not here.
        /// </summary>
        public static bool IsValidUsername(string username)
        {
            string pattern = @"^[a-zA-Z][a-zA-Z0-9]*$";
            Regex regex = new(pattern);
            return regex.IsMatch(username);
        }

       /// <summary>
       /// Sets the Photo field on the users record of the current user from the request data.
       /// </summary>
       public async Task<APIResult> UpdateProfilePicture(object obj)
        {
            UpdateProfilePictureModel? request = ActionHelper.DeserializeSingleValue<UpdateProfilePictureModel>(obj);

            Dictionary<string, object> data = request?.Data ?? new();
            HttpContext? httpContext = _contextAccessor.HttpContext;
            if (data == null)
            {
                return ErrorCodes.Get().ProfileApp().DATA_CANNOT_BE_NULL.GetAPIResult();
            }
                
            Guid userId = await this.GetUserId(httpContext?.User ?? new ClaimsPrincipal());
                
            List<DatabaseQuerySearchItem> conditions = [
                new DatabaseQuerySearchItem(){
                    Name = "Id",
                    Condition = AttributeCondition.EqualTo,
                    Value = userId,
                    CaseSensitive = false,
                }
            ];

            Dictionary<string, object> photoData = new();
            // Only Photo is copied; when the request has no Photo, the update is sent with an
            // empty dictionary.
            if (data.TryGetValue("Photo", out object? photo))
            {
                photoData["Photo"] = photo;
            }

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                Data = new UpdateRecordsByConditionsModel(){
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                    Data = photoData,
                    Parameters = conditions,
                }
            };
            APIResult result = await _componentContext.RunAction(actionRequest);
            return result;
        }

        /// <summary>
        /// Clears the profile picture by writing null into Photo on the users record of the current
        /// user.
        /// </summary>
        public async Task<APIResult> RemoveProfilePicture()
        {
            HttpContext? httpContext = _contextAccessor.HttpContext;
            
            Guid userId = await this.GetUserId(httpContext?.User ?? new ClaimsPrincipal());
                
            List<DatabaseQuerySearchItem> conditions = [
                new DatabaseQuerySearchItem(){
                    Name = "Id",
                    Condition = AttributeCondition.EqualTo,
                    Value = userId,
                    CaseSensitive = false,
                }
            ];
            Dictionary<string, object> data = new(){
                {"Photo", null!}
            };

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                Data = new UpdateRecordsByConditionsModel(){
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                    Data = data,
                    Parameters = conditions,
                }
            };
            APIResult result = await _componentContext.RunAction(actionRequest);
            return result;
        }

        /// <summary>
        /// Passes only the email on to the authentication provider's ChangeEmail action; a missing
        /// email is sent as an empty string, and no format check happens here.
        /// </summary>
        public async Task<APIResult> ChangeEmail(object obj)
        {
            ChangeEmailModel? request = ActionHelper.DeserializeSingleValue<ChangeEmailModel>(obj);
            string email = request?.Email ?? "";

            TalteRexComponentActionRequest actionRequest = new(){
                Action = Actions.Get().Provider().Authentication().ChangeEmail,
                Data = new ChangeEmailModel(){
                    Email = email
                }
            };
            APIResult result = await _componentContext.RunAction(actionRequest);
            return result;
        }

        /// <summary>
        /// Checks a password change request in a fixed order (request, old password, new password,
        /// confirmation) before handing it to the authentication provider.
        /// </summary>
        public async Task<APIResult> ChangePassword(object obj)
        {
            try{
                ChangePasswordModel? request = ActionHelper.DeserializeSingleValue<ChangePasswordModel>(obj);
                if (request == null){
                    return ErrorCodes.Get().ProfileApp().DATA_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
                }
                if (string.IsNullOrWhiteSpace(request.OldPassword)){
                    return ErrorCodes.Get().Authentication().INVALID_PASSWORD.GetAPIResult("OldPassword");
                }
                if (string.IsNullOrWhiteSpace(request.Password)){
                    // A blank or whitespace-only new password is reported as too short; any other
                    // length rule is left to the provider.
                    return ErrorCodes.Get().Authentication().PASSWORD_TOO_SHORT.GetAPIResult();
                }
                // Ordinal string comparison: a null ConfirmPassword fails against any non-null
                // Password.
                if (request.Password != request.ConfirmPassword){
                    return ErrorCodes.Get().Authentication().PASSWORD_NOT_MATCHED.GetAPIResult("Password");
                }
                // The whole request, old password included, is forwarded, so the provider can
                // verify the old password itself.
                TalteRexComponentActionRequest actionRequest = new(){
                    Action = Actions.Get().Provider().Authentication().ChangePassword,
                    Data = request
                };
                APIResult result = await _componentContext.RunAction(actionRequest);
                if (result.Success){
                    // The provider's success result is replaced by this app's own PASSWORD_CHANGED
                    // code; failures are returned exactly as the provider gave them.
                    return SuccessCodes.Get().ProfileApp().PASSWORD_CHANGED.GetAPIResult();
                }
                return result;
            }
            catch(TalteRexException e){
                return e.GetAPIResult();
            }
            catch (Exception e){
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }
        }

          // ------------------------------------ User Profile ------------------------------------ //

        public async Task<APIResult> GetUserProfile(Guid? uid = null)
        {
            // Loads the profile record for uid, or for the user of the current request when uid is
            // null.
            HttpContext? httpContext = _contextAccessor?.HttpContext;
            // An explicit uid skips the authentication provider call entirely.
            Guid userId = uid ?? await this.GetUserId(httpContext?.User ?? new ClaimsPrincipal());
            List<DatabaseQuerySearchItem> conditions = [
                new DatabaseQuerySearchItem(){
                    Name = "User",
                    Condition = AttributeCondition.EqualTo,
                    Value = userId,
                    CaseSensitive = false
                }
            ];

            TalteRexComponentActionRequest actionRequest = new(){
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel(){
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES",
                    Parameters = conditions
                }
            };

            APIResult result = await _componentContext.RunAction(actionRequest);
            // A failed or empty query is returned unchanged.
            if (!result.Success || result.Data == null) return result;
            object? data = result.Data;
            // A non-empty list is narrowed to its first record, but an empty list is left as it
            // is, so Data can be a dictionary or an empty list.
            if (data is List<Dictionary<string, object>> list && list.Count > 0){
                result.Data = list[0];
            }
            return result;
        }

        /// <summary>
        /// Inserts a profile record built from the request data; the user id is passed as the
        /// insert model's UserId rather than as a key in the data.
        /// </summary>
        public async Task<APIResult> InsertUserProfile(object obj)
        {
            InsertUserProfileModel? request = ActionHelper.DeserializeSingleValue<InsertUserProfileModel>(obj);

            Dictionary<string, object> data = request?.Data ?? new();
            HttpContext? httpContext = _contextAccessor.HttpContext;
            Guid userId = await this.GetUserId(httpContext?.User ?? new ClaimsPrincipal());
            TalteRexComponentActionRequest actionRequest = new(){
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel(){
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES",
                    Data = data,
                    UserId = userId,
                }
            };
            APIResult result = await _componentContext.RunAction(actionRequest);
            return result;
        }

        /// <summary>
        /// Writes the request data onto the profile rows whose "User" matches the current user,
        /// with no field filtering or validation.
        /// </summary>
        public async Task<APIResult> UpdateUserProfile(object obj)
        {
            UpdateUserProfileModel? request = ActionHelper.DeserializeSingleValue<UpdateUserProfileModel>(obj);
            Dictionary<string, object> data = request?.Data ?? new();
            HttpContext? httpContext = _contextAccessor.HttpContext;
            Guid userId = await this.GetUserId(httpContext?.User ?? new ClaimsPrincipal());
            List<DatabaseQuerySearchItem> conditions = [
                new DatabaseQuerySearchItem(){
                    Name = "User",
                    Condition = AttributeCondition.EqualTo,
                    Value = userId,
                    CaseSensitive = false,
                }
            ];

            TalteRexComponentActionRequest actionRequest = new()
            {
                Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                Data = new UpdateRecordsByConditionsModel(){
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES",
                    Parameters = conditions,
                    Data = data
                }
            };
            APIResult result = await _componentContext.RunAction(actionRequest);
            return result;
        }
        

        /// <summary>
        /// Finds a user's roles in two steps: it reads the user-to-role links for the id, then
        /// loads every role and keeps those whose Id is among the linked role ids.
        /// </summary>
        private async Task<APIResult> GetUserRoles(Guid Id)
        {
            try
            {
                List<DatabaseQuerySearchItem> conditions = [
                    new DatabaseQuerySearchItem(){
                        Name = "User",
                        Condition = AttributeCondition.EqualTo,
                        Value = Id,
                    }
                ];
                TalteRexComponentActionRequest userRolesActionRequest = new(){
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel(){
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES",
                        Parameters = conditions
                    }
                };
                APIResult userRolesResult = await _componentContext.RunAction(userRolesActionRequest);
                List<Dictionary<string, object>>? userRoles = userRolesResult.Data as List<Dictionary<string, object>>;
                // Each link's "Role" value is cast straight to Guid; a missing key or a non-Guid
                // value throws and becomes a generic error.
                List<Guid>? userRoleIds = userRoles?.Select(x => (Guid)x["Role"]).ToList();

                // No links for the user means USER_NOT_FOUND, even when the user record itself
                // exists.
                if ((userRoles?.Count ?? 0) > 0)
                {
                    // The roles query has no conditions, so the whole roles collection is loaded
                    // and filtered in memory.
                    TalteRexComponentActionRequest rolesActionRequest = new(){
                        Action = Actions.Get().Provider().Database().GetRecords,
                        Data = new GetRecordsModel(){
                            Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES",
                        }
                    };

                    APIResult rolesResult = await _componentContext.RunAction(rolesActionRequest); 

                    // Keeps only roles whose Id appears in the linked ids; duplicate links do not
                    // duplicate roles, because the filter walks the roles list.
                    List<Dictionary<string, object>>? roles = ((List<Dictionary<string, object>>)rolesResult.Data!)
                        .Where(x => (userRoleIds ?? new List<Guid>()).Contains((Guid)x["Id"])).ToList();

                    if (roles.Count > 0)
                    {
                        return SuccessCodes.Get().ProfileApp().ROLES_FOUND.GetAPIResult(roles);
                    }
                    // Links exist, but none of them points to a role in the collection.
                    return ErrorCodes.Get().ProfileApp().ROLES_NOT_FOUND.GetAPIResult();
                }
                return ErrorCodes.Get().ProfileApp().USER_NOT_FOUND.GetAPIResult();
            }
            catch(TalteRexException e){
                return e.GetAPIResult();
            }
            catch (Exception e){
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
            }
        }

        /// <summary>
        /// Builds the payload that pairs a user record ("Users") with its roles ("Roles").
        /// </summary>
        private async Task<Dictionary<string, object>> GetUserRoleBasedJWTData(Dictionary<string,object> result)
        {
            // A missing "Id" key throws KeyNotFoundException, a null value throws
            // ArgumentNullException, and an unparseable value throws FormatException; none of
            // these is caught here.
            Guid userId = Guid.Parse(result["Id"]?.ToString() ?? throw new ArgumentNullException("Id is required"));
            
            // Any role lookup failure, including USER_NOT_FOUND for a user with no links, becomes
            // an empty role list rather than an error.
            APIResult roles = await this.GetUserRoles(userId);
            return new Dictionary<string, object>()
            {
                {"Users", result},
                {"Roles", (roles.Success && roles.Data != null) ? roles.Data : new List<Dictionary<string,object>>()}
            };
        }
        
    }   
}
