/*
 * String constants naming the policy attribute, policy component and policy collections. Because
 * they are compile-time constants, callers that use them get the value copied into their own code.
 */
namespace TalteRex.Abstractions.Providers.Authorization
{
    public class AuthorizationProviderConstants
    {
        public const string PolicyAttributes = "PolicyAttributes";
        public const string PolicyAttributeTypes = "PolicyAttributeTypes";

        public const string PolicyComponents = "PolicyComponents";
        public const string PolicyComponentTypes = "PolicyComponentTypes";
        public const string Policies = "Policies";

        public const string TalteRexComponents = "TalteRexComponents";
    }
}
