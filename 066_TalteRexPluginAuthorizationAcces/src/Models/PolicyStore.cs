/*
 * Holds six process-wide lists of raw field-name-to-value records. PolicyIndexStore and
 * SubjectPolicyStore build from them, so later edits show only after those rebuild or clear.
 */
using Newtonsoft.Json;

namespace TalteRex.Plugin.Authorization.AccessManager.Models;

public static class PolicyStore
{

    public static List<Dictionary<string, object>> PolicyAttributes { get; } = new();
    public static List<Dictionary<string, object>> PolicyAttributeTypes { get; } = new();
    public static List<Dictionary<string, object>> PolicyComponentTypes { get; } = new();
    public static List<Dictionary<string, object>> Roles { get; } = new();
    public static List<Dictionary<string, object>> PolicyComponents { get; } = new();
    public static List<Dictionary<string, object>> Policies { get; } = new();

}
