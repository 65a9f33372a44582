// This file should contain all the constant error codes related to component
// authorization operations
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Authorization
{
  /// <summary>
  /// Four authorization error codes, all typed Policy. Each Code repeats its field name, and each
  /// Message carries that same text with the provider prefix.
  /// </summary>
  public class AuthorizationErrorCodes
  {
    public readonly ErrorCode INVALID_POLICY_COLLECTION_NAME = new()
    {
      Code = "INVALID_POLICY_COLLECTION_NAME",
      Message = "OBROVIK_PROVIDER_AUTHORIZATION_INVALID_POLICY_COLLECTION_NAME",
      Type = "Policy"
    };
    public readonly ErrorCode NOT_AUTHORIZED_TO_ACCESS_COLLECTION = new()
    {
      Code = "NOT_AUTHORIZED_TO_ACCESS_COLLECTION",
      Message = "OBROVIK_PROVIDER_AUTHORIZATION_NOT_AUTHORIZED_TO_ACCESS_COLLECTION",
      Type = "Policy"
    };

    public readonly ErrorCode UNAUTHORIZED_ACCESS = new()
    {
      Code = "UNAUTHORIZED_ACCESS",
      Message = "OBROVIK_PROVIDER_AUTHORIZATION_UNAUTHORIZED_ACCESS",
      Type = "Policy"
    };

        public readonly ErrorCode INSUFFICIENT_SCOPE = new()
        {
            Code = "INSUFFICIENT_SCOPE",
            Message = "OBROVIK_PROVIDER_AUTHORIZATION_INSUFFICIENT_SCOPE",
            Type = "Policy"
        };
    }

  public static class AuthorizationErrorCodesExtension
  {
    /// <summary>
    /// Reached as an extension on ErrorCodes, and the argument is ignored. Every call builds a new
    /// AuthorizationErrorCodes, so its ErrorCode objects are fresh each time and two calls never
    /// return the same instance.
    /// </summary>
    public static AuthorizationErrorCodes Authorization(this ErrorCodes ec)
    {
      return new();
    }
  }
}
