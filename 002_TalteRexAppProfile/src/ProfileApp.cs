/*
 * Runs the profile plug-in's actions for the signed-in user by turning each request into an
 * authentication or media provider action through the component context's Actions.RunAction.
 * Incoming objects are converted with ActionHelper.DeserializeSingleValue into models whose Data
 * dictionaries are checked, trimmed and narrowed to the fields being changed. Account fields go
 * through UpdateCurrentAccount and profile fields through UpsertUserProfile. The current user's id
 * comes from GetUserId, which reads the claims principal of the current HTTP request and turns any
 * failure into Guid.Empty, so callers treat that value as an expired session. InstallUpdate walks
 * the package versions in numeric order and runs RunInstallUpdateScript for each one after the
 * current version, up to the target.
 */
using TalteRex.Abstractions.Core;
using TalteRex.App.Profile.Interfaces;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.App.Profile.Models;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using System.Security.Claims;

namespace TalteRex.App.Profile;

public class ProfileApp(IComponentContext componentContext, IHttpContextAccessor contextAccessor) : TalteRexAppBase, IProfileApp
{
    /// <summary>
    /// The accessor can yield a null HttpContext outside a request; every use falls back to an
    /// empty ClaimsPrincipal, so the user-id lookup still runs.
    /// </summary>
    private readonly IHttpContextAccessor _contextAccessor = contextAccessor;
    /// <summary>
    /// Construction fails at once when no component context is given, because every action, version
    /// lookup and user-id lookup goes through it.
    /// </summary>
    private readonly IComponentContext _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in ProfileApp");

    /// <summary>
    /// Smallest username length, counted after trimming: "abc" is rejected as too short, while
    /// "abcd" goes on to the pattern check.
    /// </summary>
    public const int UsernameMinimumLength = 4;
    /// <summary>
    /// Largest full name length, counted after trimming, so leading or trailing spaces do not count
    /// toward the 256 characters.
    /// </summary>
    public const int FullnameMaximumLength = 256;

    /// <summary>
    /// The success and error code groups below use this same OBROVIK_APP_PROFILE prefix.
    /// </summary>
    public override string GetCode()
    {
        return "OBROVIK_APP_PROFILE";
    }

    public override void Load()
    {
        // Status is the only state Load sets.
        this.Status = TalteRexComponentSuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    public override APIResult SaveConfiguration(Dictionary<string, object?> configs)
    {
        // Accepts any configuration, including an empty dictionary, stores nothing and always
        // reports success.
        return CoreSuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    /// <summary>
    /// Reports success for every installation phase; the phase, context and user arguments are not
    /// read.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object?> user)
    {
        try
        {
            return TalteRexComponentSuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Reports success for every uninstall phase without reading its arguments.
    /// </summary>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            return TalteRexComponentSuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Example: with versions 0.0.1, 0.0.2 and 0.0.3, a current version of 0.0.1 and no target,
    /// start is 0 + 1 = 1 and end is 2, so the scripts for 0.0.2 and 0.0.3 run in that order.
    /// </summary>
    public override async Task<APIResult> InstallUpdate(
        IComponentContext componentContext,
        string? currentVersion = null,
        string? targetVersion = null)
    {
        List<PackageVersion> versions = await _componentContext.GetVersions();
        // Sorting by System.Version compares the numbers, so 0.0.10 comes after 0.0.2 instead of
        // before it as in string order; a version string that Version.Parse cannot read throws out
        // of this method.
        versions = [.. versions.OrderBy(v => Version.Parse(v.Version))];

        // The current version's script has already run, so the walk starts one past it. A null
        // current version starts at the first entry and runs them all, and an unknown one stays at
        // -1 for the check below.
        int startVersionIndex = currentVersion == null ? 0 : versions.FindIndex(v => v.Version == currentVersion);
        if (currentVersion != null && startVersionIndex != -1)
            startVersionIndex++;
        // A null target means the newest version after sorting.
        int endVersionIndex = targetVersion == null ? versions.Count - 1 : versions.FindIndex(v => v.Version == targetVersion);

        // if version does not exist, return error
        if (startVersionIndex == -1 || endVersionIndex == -1)
        {
            return CoreErrorCodes.Get().Core().VERSION_NOT_FOUND.GetAPIResult();
        }

        // Example: with versions 0.0.1 and 0.0.2 and both current and target set to 0.0.2, start
        // becomes 2 and end is 1, so no script runs.
        if (startVersionIndex > endVersionIndex)
        {
            return CoreSuccessCodes.Get().Core().ALREADY_ON_TARGET_VERSION.GetAPIResult();
        }

        // Scripts run in ascending order. The first failure stops the walk and is returned as is,
        // so later versions do not run and earlier ones are not undone.
        for (int i = startVersionIndex; i <= endVersionIndex; i++)
        {
            APIResult result = await RunInstallUpdateScript(componentContext, versions[i].Version);
            if (!result.Success)
            {
                return result;
            }
        }

        return CoreSuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
    }

    /// <summary>
    /// Every version, listed or not, reaches the VERSION_UPDATED result, so InstallUpdate's loop
    /// never stops early because of this method.
    /// </summary>
    public async Task<APIResult> RunInstallUpdateScript(IComponentContext componentContext, string version)
    {
        switch (version)
        {
            case "0.0.1":
                break;
            case "0.0.2":
                break;
            default:
                break;
        }
        return CoreSuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
    }

    public async Task<APIResult> AppendToSession(APIResult result)
    {

        Dictionary<string, object?>? resultData = result.Data as Dictionary<string, object?>;
        // The user id comes from an Id entry in the result data when it parses as a Guid;
        // otherwise uid stays null and GetUserProfile looks up the current request's user.
        Guid? uid = resultData != null && resultData.ContainsKey("Id") && Guid.TryParse(resultData["Id"]?.ToString(), out Guid id) ? id : null;

        APIResult UserProfile = await GetUserProfile(uid);

        // A failed or empty profile lookup returns the incoming result untouched, so the session
        // data is kept whatever happens to the profile.
        if (!UserProfile.Success || UserProfile.Data == null)
            return result;

        // The data is copied into a new dictionary so the caller's dictionary is not changed. Data
        // that is not such a dictionary is dropped and replaced by one holding only UserProfile.
        Dictionary<string, object?> data = result.Data as Dictionary<string, object?> is Dictionary<string, object?> dictionary
            ? new(dictionary)
            : [];

        data["UserProfile"] = UserProfile.Data;

        // The result is rebuilt with every field of the original, so only Data differs.
        return new()
        {
            Success = result.Success,
            ErrorCode = result.ErrorCode,
            SuccessCode = result.SuccessCode,
            AdditionalSuccessInformation = result.AdditionalSuccessInformation,
            AdditionalErrorInformation = result.AdditionalErrorInformation,
            Message = result.Message,
            Data = data,
            Meta = result.Meta,
        };
    }

    public async Task<APIResult> GetUserDetail()
    {
        try
        {
            // getting user info
            APIResult userResult = await _componentContext.Actions.RunAction(new()
            {
                Action = Actions.Get().Provider().Authentication().GetCurrentAccount,
                Data = new { }
            });

            APIResult profileResult = await GetUserProfile();
            // Success follows the account lookup alone. A failed profile lookup only leaves
            // UserProfileData null, and both messages are joined with a semicolon.
            return new()
            {
                Success = userResult.Success,
                Data = new
                {
                    UserData = userResult.Success ? userResult.Data : null,
                    UserProfileData = profileResult.Success ? profileResult.Data : null,
                },
                Message = userResult.Message + "; " + profileResult.Message
            };
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Never throws: a failed action, null data or data that is not a boxed Guid all end in
    /// Guid.Empty. A failed cast raises InvalidCastException, which is caught below.
    /// </summary>
    public async Task<Guid> GetUserId(ClaimsPrincipal user)
    {
        try
        {
            Guid userId = Guid.Empty;

            // getting user id
            TalteRexComponentActionRequest getUserIdRequest = new()
            {
                Action = Actions.Get().Provider().Authentication().GetUserId,
                Data = new GetUserIdModel
                {
                    User = user
                }
            };
            APIResult userIdResult = await _componentContext.Actions.RunAction(getUserIdRequest);

            if (userIdResult.Success && userIdResult.Data != null)
                userId = (Guid)userIdResult.Data;

            return userId;
        }
        catch (TalteRexException)
        {
            return Guid.Empty;
        }
        catch (Exception)
        {
            return Guid.Empty;
        }
    }

    public async Task<APIResult> GetUserMedia()
    {
        try
        {
            // getting user info
            APIResult result = await _componentContext.Actions.RunAction(new()
            {
                Action = Actions.Get().Provider().Media().GetCurrentUserMedia,
                Data = new { }
            });

            // The provider's result is passed back unchanged; only exceptions are turned into
            // error results.
            return result;
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> UpdateProfileCover(object obj)
    {
        // Whatever fields the payload holds go to the profile upsert unchecked; a missing payload
        // sends an empty dictionary.
        UpdateProfileCoverModel? model = ActionHelper.DeserializeSingleValue<UpdateProfileCoverModel>(obj);
        Dictionary<string, object?> data = model?.Data ?? [];

        var userId = await GetUserId(_contextAccessor.HttpContext?.User ?? new ClaimsPrincipal());
        return await UpsertUserProfile(userId, data);
    }

    /// <summary>
    /// Shared path for cover and profile writes. An empty user id stops the call with
    /// SESSION_EXPIRED before any provider action runs, and ToDictionary hands the provider its own
    /// copy of the fields.
    /// </summary>
    private async Task<APIResult> UpsertUserProfile(Guid userId, Dictionary<string, object?> data)
    {
        if (userId == Guid.Empty)
            return AuthenticationErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();

        return await _componentContext.Actions.RunAction(new()
        {
            Action = Actions.Get().Provider().Authentication().UpsertCurrentUserProfile,
            Data = new UpsertCurrentUserProfileModel
            {
                Data = data.ToDictionary(pair => pair.Key, pair => pair.Value)
            }
        });
    }

    public async Task<APIResult> RemoveProfileCover()
    {
        var userId = await GetUserId(_contextAccessor.HttpContext?.User ?? new ClaimsPrincipal());
        // The cover is cleared by upserting CoverPhoto with a null value.
        return await UpsertUserProfile(userId, new Dictionary<string, object?>
        {
            ["CoverPhoto"] = null
        });
    }

    public async Task<APIResult> UpdateUsername(object obj)
    {
        try
        {
            UpdateUsernameModel? model = ActionHelper.DeserializeSingleValue<UpdateUsernameModel>(obj);
            Dictionary<string, object?> data = model?.Data ?? [];

            // A missing key and a null value differ: the first reports DATA_CANNOT_BE_NULL, while
            // the second becomes an empty string and fails as too short.
            if (!data.TryGetValue("Username", out object? usernameObj))
                return ErrorCodes.Get().ProfileApp().DATA_CANNOT_BE_NULL.GetAPIResult("Username");

            string username = usernameObj?.ToString()?.Trim() ?? string.Empty;

            // Example: "  ab1 " trims to "ab1", whose length 3 is below 4, so USERNAME_TOO_SHORT
            // is returned.
            if (username.Length < UsernameMinimumLength)
                return ErrorCodes.Get().ProfileApp().USERNAME_TOO_SHORT.GetAPIResult("Username");

            // Example: "1abc" has four characters and passes the length check, but fails here
            // because it starts with a digit.
            if (!IsValidUsername(username))
                return ErrorCodes.Get().ProfileApp().USERNAME_INVALID.GetAPIResult("Username");

            // The id itself is not sent; this check stops a request without a signed-in user
            // before the account update runs.
            Guid userId = await GetUserId(_contextAccessor.HttpContext?.User ?? new ClaimsPrincipal());
            if (userId == Guid.Empty)
                return AuthenticationErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();

            Dictionary<string, object?> fieldData = new()
            {
                ["Username"] = username
            }; 

            APIResult result = await UpdateCurrentAccount(fieldData);
            
            // The provider's username-in-use code is mapped to this app's USERNAME_ALREADY_EXISTS,
            // so callers see a profile error code.
            if (result.ErrorCode == AuthenticationErrorCodes.Get().Authentication().USERNAME_ALREADY_IN_USE.Code)
                return ErrorCodes.Get().ProfileApp().USERNAME_ALREADY_EXISTS.GetAPIResult("Username");
           
            return result;
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> UpdateFullname(object obj)
    {
        try
        {
            UpdateFullnameModel? model = ActionHelper.DeserializeSingleValue<UpdateFullnameModel>(obj);
            Dictionary<string, object?> data = model?.Data ?? [];

            // Checks run in order: presence, emptiness after trimming, then length. Only the
            // trimmed name is sent, and "   " trims to an empty string, which returns
            // FULLNAME_REQUIRED.
            if (!data.TryGetValue("Fullname", out object? fullnameObj))
                return ErrorCodes.Get().ProfileApp().DATA_CANNOT_BE_NULL.GetAPIResult("Fullname");

            string fullname = fullnameObj?.ToString()?.Trim() ?? string.Empty;

            if (fullname.Length == 0)
                return ErrorCodes.Get().ProfileApp().FULLNAME_REQUIRED.GetAPIResult("Fullname");

            if (fullname.Length > FullnameMaximumLength)
                return ErrorCodes.Get().ProfileApp().FULLNAME_TOO_LONG.GetAPIResult("Fullname");

            Dictionary<string, object?> fieldData = new()
            {
                ["Fullname"] = fullname
            };

            return await UpdateCurrentAccount(fieldData);
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }
    public static bool IsValidUsername(string username)
    {
        // Accepts one ASCII letter followed by ASCII letters or digits only. The empty string
        // fails because the first letter is required, and spaces, underscores and accented letters
        // are rejected.
        Regex regex = new(@"^[a-zA-Z][a-zA-Z0-9]*$");
        return regex.IsMatch(username);
    }

    public async Task<APIResult> UpdateProfilePicture(object obj)
    {
        UpdateProfilePictureModel? model = ActionHelper.DeserializeSingleValue<UpdateProfilePictureModel>(obj);
        Dictionary<string, object?> requestData = model?.Data ?? [];

        if (!requestData.TryGetValue("Photo", out object? photoObj))
            return ErrorCodes.Get().ProfileApp().DATA_CANNOT_BE_NULL.GetAPIResult("Photo");

        // Only the Photo entry is forwarded and other payload keys are dropped. A Photo key with a
        // null value sends the same request as RemoveProfilePicture.
        Dictionary<string, object?> data = new()
        {
            ["Photo"] = photoObj
        };

        return await UpdateCurrentAccount(data);
    }

    public async Task<APIResult> RemoveProfilePicture()
    {
        Dictionary<string, object?> data = new()
        {
            ["Photo"] = null
        };

        return await UpdateCurrentAccount(data);
    }


    /// <summary>
    /// No user id is passed, so the action works on whatever the provider treats as the current
    /// account; the dictionary is sent as given.
    /// </summary>
    private async Task<APIResult> UpdateCurrentAccount(Dictionary<string, object?> data)
    {
        APIResult result = await _componentContext.Actions.RunAction(new()
        {
            Action = Actions.Get().Provider().Authentication().UpdateCurrentAccount,
            Data = new UpdateCurrentAccountModel
            {
                Data = data
            }
        });

        return result;
    }

    public async Task<APIResult> ChangeEmail(object obj)
    {
        ChangeEmailModel? model = ActionHelper.DeserializeSingleValue<ChangeEmailModel>(obj);
        string email = model?.Email ?? "";

        // Only Email, Password and Code are copied into a new model, and a missing email becomes
        // an empty string; nothing is checked before the provider action.
        TalteRexComponentActionRequest request = new()
        {
            Action = Actions.Get().Provider().Authentication().ChangeEmail,
            Data = new ChangeEmailModel
            {
                Email = email,
                Password = model?.Password,
                Code = model?.Code
            }
        };
        return await _componentContext.Actions.RunAction(request);
    }


    public async Task<APIResult> ChangePassword(object obj)
    {
        try
        {
            ChangePasswordModel? model = ActionHelper.DeserializeSingleValue<ChangePasswordModel>(obj);

            if (model is null)
                return ErrorCodes.Get().ProfileApp().DATA_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();

            // Whitespace-only passwords count as missing. The new password must equal
            // ConfirmPassword exactly, using ordinal comparison with no trimming.
            if (string.IsNullOrWhiteSpace(model.OldPassword))
                return AuthenticationErrorCodes.Get().Authentication().INVALID_PASSWORD.GetAPIResult("OldPassword");

            if (string.IsNullOrWhiteSpace(model.Password))
                return AuthenticationErrorCodes.Get().Authentication().PASSWORD_TOO_SHORT.GetAPIResult();

            if (model.Password != model.ConfirmPassword)
                return AuthenticationErrorCodes.Get().Authentication().PASSWORD_NOT_MATCHED.GetAPIResult("Password");

            // The whole model goes to the provider, ConfirmPassword included.
            TalteRexComponentActionRequest request = new()
            {
                Action = Actions.Get().Provider().Authentication().ChangePassword,
                Data = model
            };

            APIResult result = await _componentContext.Actions.RunAction(request);

            // On success the provider's result is replaced by PASSWORD_CHANGED, so the provider's
            // data and message are not returned.
            if (result.Success)
                return SuccessCodes.Get().ProfileApp().PASSWORD_CHANGED.GetAPIResult();

            return result;
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    public async Task<APIResult> GetUserProfile(Guid? uid = null)
    {
        var httpContext = _contextAccessor?.HttpContext;
        // A given uid is used as is. Without one, the current request's user is looked up, and a
        // Guid.Empty from that lookup is still sent to the provider.
        Guid userId = uid ?? await GetUserId(httpContext?.User ?? new ClaimsPrincipal());

        APIResult result = await _componentContext.Actions.RunAction(new()
        {
            Action = Actions.Get().Provider().Authentication().GetUserProfileById,
            Data = new GetUserProfileByIdModel
            {
                UserId = userId
            }
        });

        return result;
    }

    /// <summary>
    /// Insert and update take the same path through UpsertUserProfile and send the same request.
    /// </summary>
    public async Task<APIResult> InsertUserProfile(object obj)
    {
        InsertUserProfileModel? model = ActionHelper.DeserializeSingleValue<InsertUserProfileModel>(obj);
        Dictionary<string, object?> data = model?.Data ?? [];

        var userId = await GetUserId(_contextAccessor.HttpContext?.User ?? new ClaimsPrincipal());
        return await UpsertUserProfile(userId, data);
    }

    public async Task<APIResult> UpdateUserProfile(object obj)
    {
        UpdateUserProfileModel? model = ActionHelper.DeserializeSingleValue<UpdateUserProfileModel>(obj);
        Dictionary<string, object?> data = model?.Data ?? [];

        var userId = await GetUserId(_contextAccessor.HttpContext?.User ?? new ClaimsPrincipal());
        return await UpsertUserProfile(userId, data);
    }

  
}
