/*
 * Exposes the core HTTP endpoints under /core: a health report built from component load errors,
 * fixed build information, discovery of action bindings, and two entry points that hand component
 * actions to the per-request user context. The action endpoints read the IUserContext stored in
 * HttpContext.Items under "UserContext", which UserContextFactory.Attach puts there, so they only
 * work when that attachment ran earlier in the request; otherwise they answer with a failed result
 * rather than throwing.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using TalteRex.Core.Models;
using TalteRex.Core.Helpers;
using TalteRex.Abstractions.Core;
using TalteRex.Core.Protocols;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace TalteRex.Core.Controllers;

[ApiController]
[Route("/core")]
public class TalteRexCoreController : ControllerBase
{
    [HttpGet("HealthCheck")]
    public APIResult GetHealthCheck()
    {
        var loadErrors = TalteRexComponentsHelper.GetComponentLoadErrors();
        // The SERVER_RUNNING success code is returned even when components failed; callers must
        // read Healthy, which is false as soon as one load error exists.
        return SuccessCodes.Get().Core().SERVER_RUNNING.GetAPIResult(new
        {
            Healthy = loadErrors.Count == 0,
            ComponentLoadErrors = loadErrors,
        },
        message: loadErrors.Count == 0
            ? "Core is healthy and running"
            : $"{loadErrors.Count} component(s) failed to load");
    }

    [HttpGet("GetInfo")]
    public APIResult GetInfo()
    {
        // Values are fixed literals, not read from the assembly or runtime.
        var info = new Dictionary<string, object>
        {
            {"TalteRex Version", "5.0.0-dev.1"},
            {".Net Version", "net6" },
            {"Build date", "2025-04-09" }
        };

        return SuccessCodes.Get().Core().CORE_INFO_LOADED.GetAPIResult(info);
    }

    [HttpPost("RunFormAction")]
    public async Task<APIResult> RunFormAction([FromForm] TalteRexComponentFormActionRequest request)
    {
        if (!HttpContext.Items.TryGetValue("UserContext", out var userContextObj)
            || userContextObj is not IUserContext userContext)
        {
            return new APIResult
            {
                Success = false,
                Message = "User context not available"
            };
        }

        // When MetaData holds JSON text it replaces request.Data; when blank, Data is left as
        // bound.
        if (!string.IsNullOrWhiteSpace(request.MetaData))
        {
            try
            {
                // Deserializing to dynamic with System.Text.Json yields a JsonElement, not an
                // expando object, so downstream code must read it as such.
                request.Data = JsonSerializer.Deserialize<dynamic>(
                    request.MetaData,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (JsonException ex)
            {
                // Malformed JSON stops here and the action is never run.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        var result = await userContext.RunFormAction(request);
        return result;
    }

    [HttpPost("RunAction")]
    public async Task<APIResult> RunAction([FromBody] TalteRexComponentActionRequest request)
    {
        if (!HttpContext.Items.TryGetValue("UserContext", out var userContextObj)
            || userContextObj is not IUserContext userContext)
        {
            return new APIResult
            {
                Success = false,
                Message = "User context not available"
            };
        }
        var result = await userContext.RunAction(request);
        return result;
    }

    /// <summary>
    /// Returns all registered action bindings across all loaded components.
    /// Used by the frontend to discover which protocol/method/route to use for each action.
    /// </summary>
    [HttpGet("GetActionBindings")]
    public APIResult GetActionBindings()
    {
        var registry = HttpContext.RequestServices.GetRequiredService<IActionBindingRegistry>();
        // Each binding is flattened into an anonymous object so the frontend gets action name and
        // component code alongside the binding's fields at one level.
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
            b.Binding.InputMapping
        });

        return SuccessCodes.Get().Core().CORE_INFO_LOADED.GetAPIResult(bindings);
    }
}
