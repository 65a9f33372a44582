/*
 * Decides how much failure detail an HTTP caller receives. ForCaller rewrites a result only when
 * it failed with ErrorCode "GENERIC", its detail is non-blank and not a short identifier list, and
 * the caller may not see details. DetailFor applies the same gate to an exception message. Both
 * write the full text to the console log under the request's TraceIdentifier and return a neutral
 * message carrying that id, so a user's report can be matched to the log line. MaySeeDetails is
 * the shared gate, based on the host environment and the workspace root check for the JWT user-id
 * claim.
 */
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Text.RegularExpressions;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace TalteRex.Core.Protocols;

// The only gate between internal failure detail and an HTTP response body.
// Every error a ServiceContext or the workspace host returns passes through
// here first, exactly once.
internal static class ErrorDisclosure
{
    // Detail text is foreign (bubbled from a component or the DB driver) and
    // may carry internals no dev machine can reproduce; the text survives
    // only for the root user and in Development, everywhere else it is
    // replaced by an opaque reference id that correlates with the server log.
    //
    // OfflineMarkers pick out connection failures, which are reported with
    // a database-unreachable message instead of the generic one.

    private const string OfflineDetail = "The workspace database could not be reached.";
    /// <summary>
    /// Markers are matched as substrings of the lower-cased detail, so each entry must stay
    /// lower-case to match at all.
    /// </summary>
    private static readonly string[] OfflineMarkers =
    {
        "database could not be read",
        "could not be reached",
        "failed to connect",
        "no such host",
        "name or service not known",
        "connection refused",
        "timeout expired",
    };

    // Text built only from its own identifiers, digits and ": ," separators.
    // Only these can originate from workspace code; anything else (quotes,
    // paths, words, whitespace-only) is assumed to echo SQL or connection
    // detail from a foreign source.
    private static readonly Regex StructuredDetail = new(
        @"^[A-Za-z_][A-Za-z0-9_]{0,63}(\s*[:,]\s*[A-Za-z_][A-Za-z0-9_]{0,63})*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Null, successful and non-GENERIC results come back as the same instance, and a null result
    /// stays null.
    /// </summary>
    public static APIResult ForCaller(HttpContext httpContext, APIResult result)
    {
        // Only generic failures may carry foreign detail; nothing else the
        // workspace returns is allowed to contain SQL or connection text.
        if (result is null || result.Success || result.ErrorCode != "GENERIC")
        {
            return result!;
        }

        var detail = result.AdditionalErrorInformation?.Trim() ?? "";
        // Example: "field_a, field_b" matches StructuredDetail and is kept as is. "no such host"
        // does not match, because words may be separated only by a colon or comma. A token
        // starting with a digit, such as "42", fails the match as well.
        if (detail.Length == 0 || StructuredDetail.IsMatch(detail)
            || MaySeeDetails(httpContext))
        {
            return result;
        }

        var reference = httpContext.TraceIdentifier;
        // The full detail is logged with TraceIdentifier and request path before it is replaced,
        // so the reference id can find it.
        Console.WriteLine($"[ErrorDisclosure] {reference} {httpContext.Request.Path} GENERIC: {detail}");

        var lower = detail.ToLowerInvariant();
        var userDetail = OfflineMarkers.Any(lower.Contains)
            ? OfflineDetail
            : "Something went wrong.";
        // A new result is built and the original is left untouched. ErrorCode, Message, Data and
        // Meta carry over, and only AdditionalErrorInformation is replaced.
        return new APIResult()
        {
            Success = false,
            ErrorCode = result.ErrorCode,
            Message = result.Message,
            AdditionalErrorInformation = $"{userDetail} Reference: {reference}",
            Data = result.Data,
            Meta = result.Meta,
        };
    }

    // Exception path (host-level failsafe): full text for dev and root only,
    // otherwise an opaque reference id like the GENERIC path, a code-less
    // last resort.
    public static string DetailFor(Exception ex)
    {
        // HttpContextAccessor reads the ambient request context. Outside a request it is null, and
        // the generic message is always returned.
        var httpContext = new HttpContextAccessor().HttpContext;

        if (httpContext is not null && MaySeeDetails(httpContext))
        {
            return ex.Message;
        }

        // Without a request, the reference is the first 12 hex characters of a fresh GUID, so the
        // log line and the returned text still share an id.
        var reference = httpContext?.TraceIdentifier ?? Guid.NewGuid().ToString("N")[..12];
        Console.WriteLine($"[ErrorDisclosure] {reference} {httpContext?.Request.Path} {ex}");
        return "Something went wrong. Reference: " + reference;
    }

    // Development mode, or an authenticated caller that is a workspace root
    // (ITalteRexContext.IsRoot). Anonymous callers qualify only
    // while no root is configured.
    private static bool MaySeeDetails(HttpContext httpContext)
    {
        // Services are resolved from the request and may be absent. A missing host environment
        // just skips the Development check.
        var hostEnvironment = httpContext.RequestServices.GetService<IHostEnvironment>();
        if (hostEnvironment?.IsDevelopment() == true)
        {
            return true;
        }

        var workspaceContext = httpContext.RequestServices.GetService<ITalteRexContext>();
        if (workspaceContext is null)
        {
            // Without a workspace context, no root check is possible, so details are denied.
            return false;
        }

        // Bootstrap seeding window: with no configured root there is nothing
        // to hide behind, so everyone is effectively a root until a root
        // exists.
        if (workspaceContext.RootUserId == Guid.Empty)
        {
            return true;
        }

        var userId = httpContext.User?.FindFirstValue(
            JWTClaimTypes.UserId.ToString());

        // A missing or non-GUID user-id claim fails TryParse and denies details.
        return Guid.TryParse(userId, out var id) && workspaceContext.IsRoot(id);
    }
}
