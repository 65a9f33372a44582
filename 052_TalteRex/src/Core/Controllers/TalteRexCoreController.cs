/*
 * Serves the /core endpoints: a health check, a fixed info response, two action runners and a
 * read-only list of action bindings. Both runners need the IUserContext that earlier request
 * handling stored in HttpContext.Items under "UserContext". They reject actions whose bindings are
 * all Webhook or Internal, then pass the user context's result through ErrorDisclosure.ForCaller.
 * The form runner first turns its MetaData JSON into Data. GetActionBindings resolves
 * IActionBindingRegistry for each request and labels every binding with AccessKind.
 */
using TalteRex.Core;
using TalteRex.Core.Protocols;
using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;
namespace TalteRex.Core.Controllers;

[ApiController]
[Route("/core")]
public class TalteRexCoreController : ControllerBase
{
    [HttpGet("HealthCheck")]
    public APIResult GetHealthCheck()
    {
        // Until boot reconcile has completed, answer 503 so callers wait
        // instead of treating a booting instance as ready.
        if (!StandaloneMode.IsBootReconciled)
        {
            Response.StatusCode = 503;
            return new APIResult
            {
                Success = false,
                ErrorCode = "STANDALONE_BOOT_IN_PROGRESS",
                Message = "Core is starting: installing and updating packages.",
            };
        }

        var failures = TalteRexComponentsHelper.GetComponentLoadErrors();
        // Still returns the SERVER_RUNNING success code when components failed to load. Healthy is
        // false and the message gives the count, so two failures produce "2 component(s) failed to
        // load".
        return SuccessCodes.Get().Core().SERVER_RUNNING.GetAPIResult(
            new
            {
                Healthy = failures.Count == 0,
                ComponentLoadErrors = failures,
            },
            additionalInformation: failures.Count == 0
                ? "Core is healthy and running"
                : $"{failures.Count} component(s) failed to load");
    }

    [HttpGet("GetInfo")]
    public APIResult GetInfo()
    {
        // Every value here is a fixed literal, not read from the running assembly or runtime.
        return SuccessCodes.Get().Core().CORE_INFO_LOADED.GetAPIResult(
            new Dictionary<string, object>() {
                { "TalteRex Version", "5.0.0-dev.1" },
                { ".Net Version", "net6" },
                { "Build date", "2025-04-09" },
        }, additionalInformation: "");
    }

    [HttpPost("RunFormAction")]
    public async Task<APIResult> RunFormAction([FromForm] TalteRexComponentFormActionRequest request)
    {
        // If the UserContext item is missing or of another type, the result has Success false and
        // no error code, and no action runs.
        if (!HttpContext.Items.TryGetValue("UserContext", out var userContextValue)
            || userContextValue is not IUserContext userContext)
        {
            return new APIResult
            {
                Success = false,
                Message = "User context not available"
            };
        }

        // Hidden actions get ACTION_NOT_FOUND, so the response looks the same as for an unknown
        // action name.
        if (IsNonPublicAction(request.Action))
        {
            return ErrorCodes.Get().Core().ACTION_NOT_FOUND.GetAPIResult();
        }

        // MetaData is transported as a JSON string in multipart form requests.
        // Convert it back into object Data so actions can consume body-like payloads.
        if (!string.IsNullOrWhiteSpace(request.MetaData))
        {
            // The parsed JSON replaces any Data bound from the form, with property names matched
            // case-insensitively. Blank MetaData leaves Data as bound. Malformed JSON returns the
            // generic error carrying the parser message, filtered by ErrorDisclosure, and the
            // action never runs.
            try
            {
                request.Data = JsonSerializer.Deserialize<object>(
                    request.MetaData,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (JsonException ex)
            {
                return Protocols.ErrorDisclosure.ForCaller(
                    HttpContext,
                    ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message));
            }
        }

        var ctx = HttpContext;
        return Protocols.ErrorDisclosure.ForCaller(
            ctx, await userContext.RunFormAction(request));
    }

    [HttpPost("RunAction")]
    public async Task<APIResult> RunAction([FromBody] TalteRexComponentActionRequest request)
    {
        if (!HttpContext.Items.TryGetValue("UserContext", out var userContextValue)
            || userContextValue is not IUserContext userContext)
        {
            return new APIResult
            {
                Success = false,
                Message = "User context not available"
            };
        }

        if (IsNonPublicAction(request.Action))
        {
            return ErrorCodes.Get().Core().ACTION_NOT_FOUND.GetAPIResult();
        }

        var ctx = HttpContext;
        return Protocols.ErrorDisclosure.ForCaller(
            ctx, await userContext.RunAction(request));
    }

    // Webhook- and Internal-bound actions stay off public action execution
    // routes.
    private static bool IsNonPublicAction(string actionName)
    {
        // An empty name is not treated as hidden, so it goes on to the user context.
        if (string.IsNullOrWhiteSpace(actionName))
        {
            return false;
        }

        // Takes the first action whose name matches exactly, case-sensitive; a null store list
        // counts as empty. Unknown actions and actions without bindings stay runnable. An action
        // is hidden only when every binding is Webhook or Internal, so one HTTP binding keeps it
        // runnable. A null binding is not Webhook or Internal, so it also keeps the action
        // runnable.
        var action = (Internal.ComponentStore.GetAllActions() ?? new List<TalteRexComponentAction>())
            .FirstOrDefault(x => x != null && string.Equals(x.Name, actionName, StringComparison.InvariantCulture));
        var bindings = action?.Bindings;
        if (bindings is { Count: > 0 })
        {
            return bindings.All(b =>
                string.Equals(b?.Protocol, "Webhook", StringComparison.OrdinalIgnoreCase)
                || string.Equals(b?.Protocol, "Internal", StringComparison.OrdinalIgnoreCase));
        }
        return false;
    }

    // Registry provenance as a readable access class.
    private static string AccessKind(RegisteredActionBinding binding)
    {
        // The Internal protocol outranks IsPublic, so an internal binding of a public action is
        // labelled Internal.
        if (string.Equals(binding.Binding.Protocol, "Internal", StringComparison.OrdinalIgnoreCase))
        {
            return "Internal";
        }
        if (!binding.Action.IsPublic)
        {
            return "Protected";
        }
        return "Public";
    }

    // Read-only inventory of every protocol-backed action binding in the live
    // registry.
    [HttpGet("GetActionBindings")]
    public APIResult GetActionBindings()
    {
        var registry = HttpContext.RequestServices.GetRequiredService<IActionBindingRegistry>();
        // Gives one row per binding, so an action with three bindings appears three times.
        var bindings = registry.GetAllBindings().Select(b => new
        {
            b.ActionName,
            b.ComponentCode,
            b.Binding.Protocol,
            b.Binding.Method,
            b.Binding.Route,
            b.Binding.Topic,
            b.Binding.AuthMode,
            b.Binding.ResponseMapping,
            b.Binding.IsDefault,
            b.Binding.InputMapping,
            Access = AccessKind(b),
        });
        return SuccessCodes.Get().Core().CORE_INFO_LOADED.GetAPIResult(bindings);
    }
}
