/*
 * Defines the OAuth2 provider's error codes. Each one is an ErrorCode built with four null
 * constructor arguments and then filled by an object initializer. Code repeats the field name,
 * Message holds a localisation-style key, AdditionalErrorInformation stays null, and Type groups
 * the code as Service, General, Validation, Auth or OAuth2. Callers reach the codes through the
 * OAuth2() extension on ErrorCodes. That extension builds a new OAuth2ErrorCodes on every call, so
 * two calls never share ErrorCode objects. The fields are readonly, so a holder cannot swap one
 * out, but whatever ErrorCode itself allows can still be changed.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.OAuth2
{
    public class OAuth2ErrorCodes
    {
        /// <summary>
        /// This and the next two codes are typed "Service" and cover failed lookup, deletion and
        /// update of a client.
        /// </summary>
        public readonly ErrorCode CLIENT_NOT_FOUND = new(null, null, null, null)
        {
            Code = "CLIENT_NOT_FOUND",
            Message = "OBROVIK_PROVIDER_OAUTH2_CLIENT_NOT_FOUND",
            AdditionalErrorInformation = null,
            Type = "Service"
        };

        public readonly ErrorCode CLIENT_CANNOT_BE_DELETED = new(null, null, null, null)
        {
            Code = "CLIENT_CANNOT_BE_DELETED",
            Message = "OBROVIK_PROVIDER_OAUTH2_CLIENT_CANNOT_BE_DELETED",
            AdditionalErrorInformation = null,
            Type = "Service"
        };

        public readonly ErrorCode CLIENT_CANNOT_BE_UPDATED = new(null, null, null, null)
        {
            Code = "CLIENT_CANNOT_BE_UPDATED",
            Message = "OBROVIK_PROVIDER_OAUTH2_CLIENT_CANNOT_BE_UPDATED",
            AdditionalErrorInformation = null,
            Type = "Service"
        };

        /// <summary>
        /// The only code here typed "General".
        /// </summary>
        public readonly ErrorCode SOMETHING_WENT_WRONG = new(null, null, null, null)
        {
            Code = "SOMETHING_WENT_WRONG",
            Message = "OBROVIK_PROVIDER_OAUTH2_SOMETHING_WENT_WRONG",
            AdditionalErrorInformation = null,
            Type = "General"
        };

        /// <summary>
        /// This and the next code are typed "Validation" and name a missing client name or client
        /// id.
        /// </summary>
        public readonly ErrorCode PLEASE_PROVIDE_CLIENT_NAME = new(null, null, null, null)
        {
            Code = "PLEASE_PROVIDE_CLIENT_NAME",
            Message = "OBROVIK_PROVIDER_OAUTH2_PLEASE_PROVIDE_CLIENT_NAME",
            AdditionalErrorInformation = null,
            Type = "Validation"
        };

        public readonly ErrorCode PLEASE_PROVIDE_CLIENT_ID = new(null, null, null, null)
        {
            Code = "PLEASE_PROVIDE_CLIENT_ID",
            Message = "OBROVIK_PROVIDER_OAUTH2_PLEASE_PROVIDE_CLIENT_ID",
            AdditionalErrorInformation = null,
            Type = "Validation"
        };

        /// <summary>
        /// This and REFRESH_TOKEN_LOADED are the two codes typed "Auth".
        /// </summary>
        public readonly ErrorCode REFRESH_TOKEN_NOT_VALID = new(null, null, null, null)
        {
            Code = "REFRESH_TOKEN_NOT_VALID",
            Message = "OBROVIK_PROVIDER_OAUTH2_REFRESH_TOKEN_NOT_VALID",
            AdditionalErrorInformation = null,
            Type = "Auth"
        };

        public readonly ErrorCode REFRESH_TOKEN_LOADED = new(null, null, null, null)
        {
            Code = "REFRESH_TOKEN_LOADED",
            Message = "OBROVIK_PROVIDER_OAUTH2_REFRESH_TOKEN_LOADED",
            AdditionalErrorInformation = null,
            Type = "Auth"
        };

        /// <summary>
        /// From here on most codes are typed "OAuth2", except DATA_NOT_VALID, which is typed
        /// "Validation".
        /// </summary>
        public readonly ErrorCode SCOPES_NOT_FOUND = new(null, null, null, null)
        {
            Code = "SCOPES_NOT_FOUND",
            Message = "OBROVIK_PROVIDER_OAUTH2_SCOPES_NOT_FOUND",
            AdditionalErrorInformation = null,
            Type = "OAuth2"
        };

        public readonly ErrorCode CLIENTS_NOT_FOUND = new(null, null, null, null)
        {
            Code = "CLIENTS_NOT_FOUND",
            Message = "OBROVIK_PROVIDER_OAUTH2_CLIENTS_NOT_FOUND",
            AdditionalErrorInformation = null,
            Type = "OAuth2"
        };

        public readonly ErrorCode PLEASE_PROVIDE_SETTINGS_DATA = new(null, null, null, null)
        {
            Code = "PLEASE_PROVIDE_SETTINGS_DATA",
            Message = "OBROVIK_PROVIDER_OAUTH2_PLEASE_PROVIDE_SETTINGS_DATA",
            AdditionalErrorInformation = null,
            Type = "OAuth2"
        };

        public readonly ErrorCode SETTINGS_NOT_FOUND = new(null, null, null, null)
        {
            Code = "SETTINGS_NOT_FOUND",
            Message = "OBROVIK_PROVIDER_OAUTH2_SETTINGS_NOT_FOUND",
            AdditionalErrorInformation = null,
            Type = "OAuth2"
        };

        /// <summary>
        /// Typed "Validation", unlike the "OAuth2" codes around it.
        /// </summary>
        public readonly ErrorCode DATA_NOT_VALID = new(null, null, null, null)
        {
            Code = "DATA_NOT_VALID",
            Message = "OBROVIK_PROVIDER_OAUTH2_DATA_NOT_VALID",
            AdditionalErrorInformation = null,
            Type = "Validation"
        };

        public readonly ErrorCode PARAMS_NOT_VALID = new(null, null, null, null)
        {
            Code = "PARAMS_NOT_VALID",
            Message = "OBROVIK_PROVIDER_OAUTH2_PARAMS_NOT_VALID",
            AdditionalErrorInformation = null,
            Type = "OAuth2"
        };

        public readonly ErrorCode TOKEN_NOT_VALID = new(null, null, null, null)
        {
            Code = "TOKEN_NOT_VALID",
            Message = "OBROVIK_PROVIDER_OAUTH2_TOKEN_NOT_VALID",
            AdditionalErrorInformation = null,
            Type = "OAuth2"
        };
    }

    public static class OAuth2ErrorCodeExtension
    {
        /// <summary>
        /// The ErrorCodes argument is never read; it only lets the call be written as
        /// errorCodes.OAuth2().
        /// </summary>
        public static OAuth2ErrorCodes OAuth2(this ErrorCodes ec)
        {
            return new OAuth2ErrorCodes();
        }
    }
}
