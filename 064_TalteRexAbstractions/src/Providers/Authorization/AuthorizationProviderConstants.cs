/*
 * Fixed names for policy data and components, each equal to its own field name. Because they are
 * const, they are copied into callers at compile time.
 */
namespace TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Core;

public class AuthorizationProviderConstants
{
  public const string PolicyAttributes = "PolicyAttributes";
  public const string PolicyAttributeTypes = "PolicyAttributeTypes";
  public const string PolicyComponents = "PolicyComponents";
  public const string PolicyComponentTypes = "PolicyComponentTypes";
  public const string Policies = "Policies";
  public const string TalteRexComponents = "TalteRexComponents";
}
