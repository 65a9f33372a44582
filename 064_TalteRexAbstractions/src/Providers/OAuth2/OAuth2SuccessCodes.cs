/*
 * Defines the OAuth2 provider's success codes with the same pattern as its error codes. Each code
 * is built with null constructor arguments, and an initializer then sets Code to the field name,
 * sets Message to a key and leaves the extra information null. Every member is typed "OAuth2".
 * PARAMS_ARE_VALID is the one member declared as an ErrorCode, so it sets
 * AdditionalErrorInformation instead of AdditionalSuccessInformation. The OAuth2() extension on
 * SuccessCodes returns a new OAuth2SuccessCodes on each call, so no instance is shared between
 * callers.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.OAuth2
{
    public class OAuth2SuccessCodes
    {
        /// <summary>
        /// This and the next two codes report creation, update and deletion of a client.
        /// </summary>
        public readonly SuccessCode CLIENT_CREATED_SUCCESSFULLY = new(null, null, null, null)
        {
            Code = "CLIENT_CREATED_SUCCESSFULLY",
            Message = "OBROVIK_PROVIDER_OAUTH2_CLIENT_CREATED_SUCCESSFULLY",
            AdditionalSuccessInformation = null,
            Type = "OAuth2"
        };

        public readonly SuccessCode CLIENT_UPDATED_SUCCESSFULLY = new(null, null, null, null)
        {
            Code = "CLIENT_UPDATED_SUCCESSFULLY",
            Message = "OBROVIK_PROVIDER_OAUTH2_CLIENT_UPDATED_SUCCESSFULLY",
            AdditionalSuccessInformation = null,
            Type = "OAuth2"
        };

        public readonly SuccessCode CLIENT_DELETED_SUCCESSFULLY = new(null, null, null, null)
        {
            Code = "CLIENT_DELETED_SUCCESSFULLY",
            Message = "OBROVIK_PROVIDER_OAUTH2_CLIENT_DELETED_SUCCESSFULLY",
            AdditionalSuccessInformation = null,
            Type = "OAuth2"
        };

        public readonly SuccessCode LOGOUT_SUCCESSFULLY = new(null, null, null, null)
        {
            Code = "LOGOUT_SUCCESSFULLY",
            Message = "OBROVIK_PROVIDER_OAUTH2_LOGOUT_SUCCESSFULLY",
            AdditionalSuccessInformation = null,
            Type = "OAuth2"
        };

        /// <summary>
        /// These two codes report loaded scope and client lists.
        /// </summary>
        public readonly SuccessCode SCOPES_FETCHED_SUCCESSFULLY = new(null, null, null, null)
        {
            Code = "SCOPES_FETCHED_SUCCESSFULLY",
            Message = "OBROVIK_PROVIDER_OAUTH2_SCOPES_FETCHED_SUCCESSFULLY",
            AdditionalSuccessInformation = null,
            Type = "OAuth2"
        };

        public readonly SuccessCode CLIENTS_FETCHED_SUCCESSFULLY = new(null, null, null, null)
        {
            Code = "CLIENTS_FETCHED_SUCCESSFULLY",
            Message = "OBROVIK_PROVIDER_OAUTH2_CLIENTS_FETCHED_SUCCESSFULLY",
            AdditionalSuccessInformation = null,
            Type = "OAuth2"
        };

        public readonly SuccessCode SETTINGS_UPDATED = new(null, null, null, null)
        {
            Code = "SETTINGS_UPDATED",
            Message = "OBROVIK_PROVIDER_OAUTH2_SETTINGS_UPDATED",
            AdditionalSuccessInformation = null,
            Type = "OAuth2"
        };

        /// <summary>
        /// This and the next two codes report loaded data, the OpenID configuration and the
        /// supported claims.
        /// </summary>
        public readonly SuccessCode DATA_LOADED_SUCCESSFULLY = new(null, null, null, null)
        {
            Code = "DATA_LOADED_SUCCESSFULLY",
            Message = "OBROVIK_PROVIDER_OAUTH2_DATA_LOADED_SUCCESSFULLY",
            AdditionalSuccessInformation = null,
            Type = "OAuth2"
        };

        public readonly SuccessCode OPEN_ID_CONFIG_LOADED = new(null, null, null, null)
        {
            Code = "OPEN_ID_CONFIG_LOADED",
            Message = "OBROVIK_PROVIDER_OAUTH2_OPEN_ID_CONFIG_LOADED",
            AdditionalSuccessInformation = null,
            Type = "OAuth2"
        };

        public readonly SuccessCode SUPPORTED_CLAIMS_LOADED = new(null, null, null, null)
        {
            Code = "SUPPORTED_CLAIMS_LOADED",
            Message = "OBROVIK_PROVIDER_OAUTH2_SUPPORTED_CLAIMS_LOADED",
            AdditionalSuccessInformation = null,
            Type = "OAuth2"
        };

        /// <summary>
        /// Declared as an ErrorCode, not a SuccessCode, so a caller expecting a SuccessCode cannot
        /// take it.
        /// </summary>
        public readonly ErrorCode PARAMS_ARE_VALID = new(null, null, null, null)
        {
            Code = "PARAMS_ARE_VALID",
            Message = "OBROVIK_PROVIDER_OAUTH2_PARAMS_ARE_VALID",
            AdditionalErrorInformation = null,
            Type = "OAuth2"
        };
    }

    public static class OAuth2SuccessCodeExtension
    {
        /// <summary>
        /// The SuccessCodes argument is never read; every call returns a fresh set of codes.
        /// </summary>
        public static OAuth2SuccessCodes OAuth2(this SuccessCodes sc)
        {
            return new OAuth2SuccessCodes();
        }
    }
}
