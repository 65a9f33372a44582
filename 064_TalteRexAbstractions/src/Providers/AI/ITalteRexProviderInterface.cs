namespace TalteRex.Abstractions.Providers.AI
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using global::TalteRex.Abstractions.Core;

    public interface IAIProvider
    {
        Task<APIResult> Execute(object obj);
    }

    public interface IAIProviderPlugin
    {
        Task<APIResult> Execute(AIRequestModel request);
        IEnumerable<AICapability> GetCapabilities();
    }

    public enum AICapability
    {
        TextGeneration,
        ChatCompletion,
        TextEmbedding,
        ImageGeneration,
        ImageEditing,
        ImageVariation,
        TextToSpeech,
        SpeechToText,
        AudioGeneration,
        VideoGeneration,
        VideoEditing,
        VisionAnalysis,
        AudioAnalysis,
        VideoAnalysis
    }

}

namespace TalteRex.Abstractions.Providers.Archive
{
    using System;
    using System.Threading.Tasks;
    using global::TalteRex.Abstractions.Core;

    public enum OutputPathPrefix
    {
        None,
        TemporaryDirectory,
        ArchiveOutputDirectory,
        WebsiteRoot,
        WorkingDirectory,
    }

    public interface IArchiveProvider
    {
        APIResult CreateArchive(object obj);
        APIResult ExtractByPath(object obj);
        Task<APIResult> ExtractByUrl(object obj);
        APIResult ExtractByBytes(object obj);
        Task<APIResult> ExtractUsingStorage(object obj);
    }

    public interface IArchiveProviderPlugin
    {
        APIResult CreateArchive(ArchiveCreateRequestModel request);
        Task<APIResult> ExtractByPath(ArchiveExtractRequestModel request);
        Task<APIResult> ExtractByUrl(ArchiveExtractRequestModel request);
        Task<APIResult> ExtractByBytes(ArchiveExtractRequestModel request);
        Task<APIResult> ExtractUsingStorage(Guid? storageId, ArchiveExtractRequestModel request);
    }
}

namespace TalteRex.Abstractions.Providers.Authentication
{
    using System.Collections.Generic;
    using System.Security.Claims;
    using System.Threading.Tasks;
    using global::TalteRex.Abstractions.Core;

#if false // repeat: the build takes IAuthenticationProvider from 049_TalteRexAbstractions/src/Providers/Authentication/IAuthenticationProvider.cs
    public interface IAuthenticationProvider
    {
        Task<APIResult> GetSettings();
        Task<APIResult> Signup(object user);
        Task<APIResult> Login(object obj);
        Task<APIResult> LoginSSO(object obj, ActionCallerContext context);
        Task<APIResult> ResumeLastSession();
        Task<APIResult> GetUserInformation();
        Task<APIResult> LoadSessionUsingJwt(ClaimsPrincipal user);
        Task<APIResult> Verify(object obj);
        Task<APIResult> ForgotPassword(object obj);
        Task<APIResult> ChangeEmail(object obj);
        Task<APIResult> ResetPassword(object obj);
        Task<APIResult> ChangePassword(object obj);
        Task<APIResult> ResetEmail(object obj);
        Task CleanOldSessions();
        Task<object> RefreshToken(object obj);
        Task<APIResult> Logout();
        Task<APIResult> IsEmailAvailable(object obj);
        Task<APIResult> IsUsernameAvailable(object obj);
        Task<APIResult> GetUserProfile();
        Task<APIResult> SearchUsers(object obj);
        Task<APIResult> GetUsersByIds(object obj);
        Task<APIResult> ListUsers(object obj);
        Task<APIResult> GetCurrentAccount();
        Task<APIResult> UpdateCurrentAccount(object obj);
        Task<APIResult> UpsertCurrentUserProfile(object obj);
        Task<APIResult> GetUserProfileById(object obj);
        Task<APIResult> ListRoles();
        Task<APIResult> FindUserIdByEmail(object obj);
        Task<APIResult> GetUserAccessInfo(object obj);
        Task<APIResult> GetUserAccountById(object obj);
        APIResult GetUserId(object obj);
        APIResult GetRoleIds(object obj);
        APIResult GetScopes(object obj);
        Task<APIResult> VerifyToken();
    }
#endif

    public enum JWTTokenTypes
    {
        request_token,
        access_token,
        refresh_token,
        reset_password_token,
        change_email_token,
        verify_token,
        id_token,
        mfa_challenge_token
    }

    public enum TalteRexCookie
    {
        AccessToken,
        AccessTokenExpiry,
        RefreshToken
    }

    public enum JWTExpirationTimeTypes
    {
        Seconds,
        Minutes,
        Hours,
        Days,
        Months,
        Years
    }

    public enum JWTClaimTypes
    {
        Name,
        NameIdentifier,
        Email,
        Role,
        Authentication,
        Sid,
        TalteRexTokenType,
        Sub,
        IsRoot,
        EmailVerified,
        Entitlements,
        UserId,
        OrganizationId,
        Id,
        Jti,
        UniqueString,
        Audience
    }

    public enum JWTClaimIncludeTypes
    {
        SingleValue,
        MultipleValues,
    }
}

namespace TalteRex.Abstractions.Providers.Authorization
{
    using System.Collections.Generic;
    using System.Security.Claims;
    using System.Threading.Tasks;
    using global::TalteRex.Abstractions.Core;

#if false // repeat: the build takes IAuthorizationProvider from 049_TalteRexAbstractions/src/Providers/Authorization/IAuthorizationProvider.cs
    public interface IAuthorizationProvider
    {
        Task<APIResult> IsActionAllowed(object obj);
        Task<APIResult> GetAllowedActions();
        Task<APIResult> GetAllowedActionsForUser(object obj);
    }
#endif

#if false // repeat: the build takes IAuthorizationProviderPlugin from 049_TalteRexAbstractions/src/Providers/Authorization/PolicyComponents.cs
    public interface IAuthorizationProviderPlugin
    {
        Task<AuthorizationResult> IsActionAllowed(string componentCode, string actionName);
        string GetComponentCode(string actionName);
        Task<Dictionary<string, List<string>>> GetAllowedActions();
        Task<Dictionary<string, List<string>>> GetAllowedActionsForUser(GetAllowedActionsForUserModel user);
    }
#endif
}

namespace TalteRex.Abstractions.Providers.BackgroundJobs
{
    using System;
    using System.Threading.Tasks;
    using global::TalteRex.Abstractions.Core;
    using System.Linq.Expressions;

    public interface IBackgroundJobComponentContextResolver
    {
        IComponentContext Resolve();
    }

    public interface IBackgroundJobsProvider
    {
        Task RunReccuringBackgoundJob(object obj);
        Task<APIResult> RunScheduleBackgroundJob(object obj);
        Task RunEnqueueBackgoundJob(object obj);
        Task<APIResult> RunDeleteBackgroundJob(object obj);

        Task<APIResult> TrackJob(object obj);
        Task<APIResult> GetTrackedJobs(object obj);
        Task<APIResult> SetTrackedJobStatus(object obj);
    }

    public interface IBackgroundJobsProviderPlugin
    {
        APIResult Schedule<T>(Expression<Action<T>> expression, string delay);
        APIResult Delete(string jobId);
        APIResult Enqueue<T>(Expression<Action<T>> expression);
        APIResult Recurring<T>(string jobName, Expression<Action<T>> expression, string cron);
    }

}

namespace TalteRex.Abstractions.Providers.Branding
{
    using System;
    using System.Threading.Tasks;
    using global::TalteRex.Abstractions.Core;

    public interface IBrandingProvider
    {
        Task<APIResult> GetBrandSettings();
        Task<APIResult> GetBrandLogoById(object obj);
    }

    public interface IBrandingProviderPlugin
    {
        Task<APIResult> SetBrandName(object obj);
        Task<APIResult> GetBrandName();
        Task<APIResult> SetBrandDescription(object obj);
        Task<APIResult> GetBrandDescription();
        Task<APIResult> SetBrandBackgroundImageId(object obj);
        Task<APIResult> GetBrandBackgroundImageId();
        Task<APIResult> SetBrandLogoId(object obj);
        Task<APIResult> GetBrandLogoId();
        Task<APIResult> GetBrandLogoById(Guid id);
    }
}

namespace TalteRex.Abstractions.Providers.Crypto
{
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;
    using global::TalteRex.Abstractions.Core;

    public interface ICryptoProvider
    {
        Task<APIResult> Encrypt(object obj);
        Task<APIResult> Decrypt(object obj);
        Task<APIResult> Hash(object obj);
        Task<APIResult> Validate(object obj);
        Task<APIResult> RotateKey(object obj);
    }

    public interface ICryptoProviderPlugin
    {
        CryptoType GetCryptoType();
        Task<APIResult> Encrypt(string text, string keyName, Dictionary<string, object>? options = null, bool CreateIfNotExist = false);
        Task<APIResult> Decrypt(string encryptedText, string KeyName);
        APIResult Hash(string text, Dictionary<string, object>? options = null);
        APIResult Validate(string text, string hash, Dictionary<string, object>? options = null);
        Task<APIResult> RotateKey(string KeyName, CancellationToken ct = default);
    }

    public enum CryptoType
    {
        Encryption,
        Hash
    }
}

namespace TalteRex.Abstractions.Providers.Database
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Text.Json;
    using System.Threading;
    using System.Threading.Tasks;
    using global::TalteRex.Abstractions.Core;

    public interface IDatabaseConnection
    {
        string Host { get; set; }
        string User { get; set; }
        string Database { get; set; }
        string Password { get; set; }
        string Port { get; set; }
        bool UseSSL { get; set; }
        string RootCertPath { get; set; }
        string RootCertText { get; set; }
        string ConnectionString { get; set; }

        // Connection name.
        string Name { get; set; }

        // Populates this connection from process environment variables.
        bool SetDatabaseConnectionUsingEnvironment(IComponentContext componentContext);

        // Assembles the connection string from this instance's current fields.
        string GetDatabaseConnectionString();

        // Creates and opens the native connection object.
        DbConnection OpenDatabaseConnection();
    }

    public interface IDatabaseDataHandler
    {
        string GetDataTypeString(AttributeDataType type);

        AttributeDataType GetDataType(string type);

        System.Type GetSystemDataType(string type);

        string GetSystemDataTypeString(string type);

        object GetDataFromReader(object dataReader, string type, int index);

        object DeserializeValue(AttributeDataType type, object value);

        object DeserializeJson(AttributeDataType type, JsonElement value);

        JsonDocument SerializeJson(AttributeDataType type, object value);

        string SerializeJsonString(AttributeDataType type, object value);

        object FormatValue(AttributeDataType type, object value);
    }

    public enum DatabaseType
    {
        Postgresql,
        Mysql,
    }

    public interface IDatabaseConstants
    {
        int MaxPoolSize { get; }
        string GetDefaultSchema();
        string GetSystemSchema();
        string GetExtensionsSchema();

        /// <summary>
        /// Resolves the schema for a collection, optionally through an explicit binding.
        /// </summary>
        string ResolveSchema(string collectionName, string binding = null);
    }

    public enum AttributeDataType
    {
        Integer,
        UniqueIdentifier,
        IntegerArray,
        Decimal,
        Float,
        Boolean,
        BooleanArray,
        DateTime,
        Json,
        JsonArray,
        Money,
        ShortText,
        LongText,
        Image,
        Binary,
    }

    public enum AttributeCondition
    {
        Equal,
        LessThan,
        GreaterThan,
        Includes,
    }

    public enum AttributeNames
    {
        Additional,
        Audit,
        Created,
        Updated,
    }

    public enum DatabaseQueryAction
    {
        Null,
        DisableInsertionTriggers,
        EnableInsertionTriggers,
        SetSequenceToMaxIndex,
        CreateSchema,
        DeleteSchema,
        SelectSchema,
        CreateCollection,
        DeleteCollection,
        GetForeignKeysList,
        AddAttribute,
        DeleteAttribute,
        GetCollectionAttributes,
        InsertSingleRecord,
        InsertMultipleRecords,
        GetMultipleRecords,
        SelectRecordsCount,
        UpdateMultipleRecords,
        DeleteMultipleRecords,
        DeleteMultipleRecordsByIds,
        CustomQuery,
    }

    public interface IDatabaseConnectionBindingRequest
    {
        string Connection { get; set; }
        string Binding { get; set; }
    }


}
