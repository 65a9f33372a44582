/*
 * Routes a named action to the component that owns it and calls the matching method by reflection.
 * RunAction and RunFormAction are the entry points. Core-originated calls pass through interceptor
 * extensions, component-originated calls must first pass the cross-component permission check, and
 * every path ends in InvokeRunAction or InvokeRunFormAction. Those look up the action's metadata
 * in ComponentStore, find the owning component by assembly name, resolve an instance from the
 * registry or the service provider, fill parameters by type and unwrap Task results into an
 * APIResult. Failures come back as error APIResults rather than exceptions, except a null caller
 * context, which throws at the entry points.
 */
using System.Reflection;
using System.Security;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using TalteRex.Abstractions.Core;
using TalteRex.Core.Helpers;
using TalteRex.Core.Interfaces;
using TalteRex.Core.Stores;
using TalteRexException = TalteRex.Abstractions.Core.TalteRexException;


namespace TalteRex.Core.Internal;

/// <summary>
/// Internal implementation of ICoreActionDispatcher that encapsulates
/// action interception and execution logic.
/// </summary>
internal class CoreActionDispatcher : ICoreActionDispatcher
{
    /// <summary>
    /// Consulted only after the registry fails to yield an active instance. GetService returns null
    /// for an unregistered type, so a miss moves resolution to the next fallback instead of
    /// throwing.
    /// </summary>
    private readonly IServiceProvider _globalServiceProvider;
    internal readonly ComponentConfigStore ConfigStore;
    internal readonly ComponentSecretStore SecretStore;
    /// <summary>
    /// First source for component instances. An entry counts only when it is Active and has a
    /// non-null ComponentInstance.
    /// </summary>
    private readonly IComponentRegistry _componentRegistry;

    public CoreActionDispatcher(
        IServiceProvider globalServiceProvider,
        IComponentRegistry componentRegistry,
        ComponentConfigStore configStore,
        ComponentSecretStore secretStore)
    {
        _componentRegistry = componentRegistry;
        _globalServiceProvider = globalServiceProvider;
        ConfigStore = configStore;
        SecretStore = secretStore;
    }

    /// <summary>
    /// Dispatches by caller type. Core callers go through the full interceptor pipeline. Component
    /// callers go through the permission check and then straight to invocation, with no
    /// interceptors. Any other caller type skips both and is invoked directly.
    /// </summary>
    public async Task<APIResult> RunAction(
        ActionCallerContext actionCallerContext,
        TalteRexComponentActionRequest action,
        APIResult? previousActionResult = null)
    {
        if (actionCallerContext == null)
            throw new TalteRexException(ErrorCodes.Get().Core().CONTEXT_NOT_FOUND);

        if (actionCallerContext.Type == CallerType.User)
        {
            // Core-initiated calls run through the interceptor pipeline.
            return await ExecuteRunActionWithInterceptors(actionCallerContext, action, previousActionResult);
        }
        else if (actionCallerContext.Type == CallerType.Component)
        {
            // Enforce cross-component action policy only for component-initiated calls.
            var permissionError = CheckComponentActionPermission(actionCallerContext, action);
            if (permissionError != null) return permissionError;
        }

        return await InvokeRunAction(actionCallerContext, action, previousActionResult);
    }

    /// <summary>
    /// Returns null to allow the call, or an error result to refuse it. The action is found by
    /// exact name, its owner by case-insensitive assembly name and the caller by case-insensitive
    /// component code. A caller that owns the action is allowed outright; otherwise the caller's
    /// ACTIONS permission map is handed to ComponentActionPermissionMatcher with the owner code and
    /// action name.
    /// </summary>
    private static APIResult? CheckComponentActionPermission(
        ActionCallerContext actionCallerContext,
        TalteRexComponentActionRequest action)
    {
        // Any exception during lookup or matching becomes COMPONENT_ACTION_NOT_ALLOWED, so an
        // error here refuses the call rather than letting it through.
        try
        {
            if (action == null || string.IsNullOrWhiteSpace(action.Action))
                return ErrorCodes.Get().Core().ACTION_NOT_FOUND.GetAPIResult("");
            var allActions = ComponentStore.GetAllActions() ?? [];
            var targetAction = allActions.FirstOrDefault(x => x != null && string.Equals(x.Name, action.Action, StringComparison.InvariantCulture));
            if (targetAction == null)
                return ErrorCodes.Get().Core().ACTION_NOT_FOUND.GetAPIResult("");

            var allComponents = ComponentCollectionHelper.GetAllComponents() ?? [];
            var ownerComponent = allComponents.FirstOrDefault(c => c != null && string.Equals(c.AssemblyName, targetAction.AssemblyName, StringComparison.InvariantCultureIgnoreCase));

            if (ownerComponent == null || string.IsNullOrWhiteSpace(ownerComponent.Code))
                return ErrorCodes.Get().Core().ACTION_NOT_FOUND.GetAPIResult("Owning component not found for action '" + action.Action + "'.");

            // A context without ComponentCode compares as the empty string. That can never equal
            // the owner code, because an owner with a blank code was already rejected above.
            var callerCode = actionCallerContext?.ComponentCode ?? string.Empty;

            // Self-call is always allowed.
            if (string.Equals(callerCode, ownerComponent.Code, StringComparison.OrdinalIgnoreCase))
                return null;

            // An unknown caller code leaves callerComponent null, and the permissions fall back to
            // an empty map; the outcome then rests wholly on the matcher.
            var callerComponent = allComponents.FirstOrDefault(c => c != null && string.Equals(c.Code, callerCode, StringComparison.OrdinalIgnoreCase));
            var toolsPermission = callerComponent?.Permissions?.ACTIONS ?? new Dictionary<string, List<string>>();

            var allowed = ComponentActionPermissionMatcher.IsAllowed(toolsPermission, ownerComponent.Code, action.Action);
            if (allowed) return null;

            return ErrorCodes.Get().Core().COMPONENT_ACTION_NOT_ALLOWED.GetAPIResult(
                $"Component '{callerCode}' is not allowed to run '{ownerComponent.Code}:{action.Action}'.");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[CheckComponentActionPermission] ERROR: " + ex);
            return ErrorCodes.Get().Core().COMPONENT_ACTION_NOT_ALLOWED.GetAPIResult(
                "Permission check failed for '" + action?.Action + "': " + ex.Message);
        }
    }

    /// <summary>
    /// Runs five phases in order. INITIAL and PRIORITY interceptors act as guards: the first one
    /// that fails has its result returned, and the main action never runs. After the main action,
    /// either the POST_SUCCESS or the POST_FAILURE interceptors run, chosen by the main result's
    /// Success. FINAL interceptors always run last, and their results are discarded.
    /// </summary>
    private async Task<APIResult> ExecuteRunActionWithInterceptors(
        ActionCallerContext actionCallerContext,
        TalteRexComponentActionRequest request,
        APIResult? previousActionResult = null)
    {
        var allActions = ComponentStore.GetAllActions();
        // Action names match case-sensitively here, while interceptor TargetActions match ignoring
        // case.
        var targetAction = allActions.FirstOrDefault(x => x.Name.Equals(request.Action, StringComparison.InvariantCulture));
        if (targetAction == null)
        {
            return ErrorCodes.Get().Core().ACTION_NOT_FOUND.GetAPIResult("");
        }

        // Phase 1: INITIAL interceptors
        List<TalteRexComponentActionRequest>? initialInterceptorActions = await GetActionInterceptors(targetAction.Name, "INITIAL");
        // The "INITIAL" phase text is compared case-insensitively against each extension's
        // ExecutionPhase text, so guard selection depends on that string form.
        if (initialInterceptorActions?.Count > 0)
            foreach (var interceptor in initialInterceptorActions)
            {
                var interceptorResult = await InvokeRunAction(actionCallerContext, interceptor, null);
                if (!interceptorResult.Success)
                {
                    return interceptorResult;
                }
            }

        // Phase 2: PRIORITY interceptors
        List<TalteRexComponentActionRequest>? priorityInterceptorActions = await GetActionInterceptors(targetAction.Name, ExecutionPhase.BEFORE.ToString());
        if (priorityInterceptorActions?.Count > 0)
            foreach (var priorityInterceptor in priorityInterceptorActions)
            {
                var priorityResult = await InvokeRunAction(actionCallerContext, priorityInterceptor, null);
                if (!priorityResult.Success)
                {
                    return priorityResult;
                }
            }

        // Phase 3: Main action
        var targetActionResult = await InvokeRunAction(actionCallerContext, request, previousActionResult);

        // Phase 4: POST_SUCCESS or POST_FAILURE interceptors
        if (targetActionResult.Success)
        {
            List<TalteRexComponentActionRequest>? postSuccessInterceptorActions = await GetActionInterceptors(targetAction.Name, ExecutionPhase.ON_SUCCESS.ToString());
            if (postSuccessInterceptorActions?.Count > 0)
                foreach (var postSuccessInterceptor in postSuccessInterceptorActions)
                {
                    // Each post interceptor receives the current result, and its return replaces
                    // it, so they chain. With interceptors A then B, B sees A's output, and B's
                    // output is what the caller gets.
                    targetActionResult = await InvokeRunAction(actionCallerContext, postSuccessInterceptor, targetActionResult);
                }
        }
        else
        {
            // The branch was chosen from the main action's own result, so a POST_SUCCESS
            // interceptor that returns a failure does not trigger the POST_FAILURE interceptors.
            List<TalteRexComponentActionRequest>? postFailureInterceptorActions = await GetActionInterceptors(targetAction.Name, ExecutionPhase.ON_ERROR.ToString());
            if (postFailureInterceptorActions?.Count > 0)
                foreach (var postFailureInterceptor in postFailureInterceptorActions)
                {
                    targetActionResult = await InvokeRunAction(actionCallerContext, postFailureInterceptor, targetActionResult);
                }
        }

        // Phase 5: FINAL interceptors
        List<TalteRexComponentActionRequest>? finalInterceptorActions = await GetActionInterceptors(targetAction.Name, ExecutionPhase.FINALIZE.ToString());
        if (finalInterceptorActions?.Count > 0)
            foreach (var finalInterceptor in finalInterceptorActions)
            {
                // FINAL interceptors cannot change or stop the outcome; a failing one is ignored.
                await InvokeRunAction(actionCallerContext, finalInterceptor, null);
            }

        return targetActionResult;
    }


    /// <summary>
    /// Selects extensions of type ActionInterceptor whose phase matches, which name an Action, and
    /// whose TargetActions contain "*" or the action name ignoring case. Each becomes a request for
    /// the interceptor's own action, with Data holding the intercepted action's name under
    /// "Action". For example, an interceptor with Action "Audit" targeting "*" yields, for action
    /// "Save", a request for "Audit" with Data {"Action": "Save"}. Order follows GetAllExtensions.
    /// </summary>
    private static async Task<List<TalteRexComponentActionRequest>> GetActionInterceptors(string action, string executionPhase)
    {
        var allExtensions = ComponentStore.GetAllExtensions();

        var interceptors = allExtensions
            .Where(x =>
            {
                // Check if it's an ActionInterceptor with this execution phase
                if (x.ExtensionType == "ActionInterceptor")
                {
                    if (x.ExecutionPhase.ToString().Equals(executionPhase, StringComparison.InvariantCultureIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(x.Action) &&
                        x.TargetActions != null)
                    {
                        return x.TargetActions.Contains("*") || x.TargetActions.Any(a => a.Equals(action, StringComparison.InvariantCultureIgnoreCase));
                    }
                }
                return false;
            })
            .ToList();

        if (interceptors.Count == 0)
        {
            return [];
        }
        var interceptorActions = interceptors.Select(extension => new TalteRexComponentActionRequest()
        {
            Action = extension.Action,
            Data = new Dictionary<string, string>()
            {
                {"Action", action}
            }
        }).ToList();

        return interceptorActions;
    }

    /// <summary>
    /// Resolves and calls one action. The ambient caller context is set for the duration and
    /// restored in finally, so nested dispatches made by the called method see their own caller,
    /// and the outer caller is back afterwards. Known errors come back through GetAPIResult;
    /// anything else becomes INVOKE_ERROR carrying the innermost exception message.
    /// </summary>
    private async Task<APIResult> InvokeRunAction(
        ActionCallerContext actionCallerContext,
        TalteRexComponentActionRequest action,
        APIResult? previousActionResult = null)
    {
        var previousCaller = ActionCallerContextAccessor.CurrentContext;
        ActionCallerContextAccessor.SetCurrent(actionCallerContext);
        try
        {
            var allActions = ComponentStore.GetAllActions() ?? new List<TalteRexComponentAction>();
            var target = allActions.FirstOrDefault(x => x.Name.Equals(action.Action, StringComparison.InvariantCulture)) ?? throw new TalteRexException(ErrorCodes.Get().Core().ACTION_NOT_FOUND);
            var allComponents = ComponentCollectionHelper.GetAllComponents();
            // The owning component is the one whose assembly name matches the action's, ignoring
            // case. A missing owner throws ASSEMBLY_NOT_FOUND, which the catch below returns as a
            // result.
            var component = allComponents.FirstOrDefault(c => string.Equals(c.AssemblyName, target.AssemblyName, StringComparison.InvariantCultureIgnoreCase)) ?? throw new TalteRexException(ErrorCodes.Get().Core().ASSEMBLY_NOT_FOUND);

            object? instance = null;
            
            // FIRST: Check if component exists in _componentRegistry (single source of truth)
            var ownerComponent = _componentRegistry.GetComponent(component.Code);

            
            if (ownerComponent != null)
            {
                
                // An inactive component, or one without an instance, falls through to the
                // service-provider lookups instead of failing.
                if (ownerComponent.Status == Enums.ComponentStatus.Active && ownerComponent.ComponentInstance != null)
                {
                    instance = ownerComponent.ComponentInstance;
                }
                else
                {
                    Console.WriteLine($"[InvokeRunAction] Component in registry but not active or null instance, falling back to service provider");
                }
            }
            
            // If instance still not found, try to get it from the service provider
            if (instance == null)
            {
                try
                {
                    Type? componentType = null;
                    // Only this exact code, compared case-sensitively, is resolved through the
                    // ITalteRexCore service; other codes skip to the assembly lookup.
                    if (component.Code == "OBROVIK_CORE")
                        componentType = typeof(ITalteRexCore);

                    if (componentType != null)
                    {
                        instance = _globalServiceProvider.GetService(componentType);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[InvokeRunAction] Error getting from service provider: {ex.Message}");
                }
            }

            if (instance == null)
            {
                // Last fallback: load the component's assembly, find the type named by the
                // action's MainFile, and ask the service provider for it. The type must therefore
                // be registered in DI for this step to yield an instance.
                var assembly = ComponentAssemblyHelper.GetComponentAssembly(component.AssemblyName, component.Code);
                if (assembly != null)
                {
                    var mainType = assembly.GetType(target.MainFile);
                    if (mainType != null)
                    {
                        instance = _globalServiceProvider.GetService(mainType);
                    }
                }
            }

            if (instance == null)
            {
                // Log all components in registry
                var allInternalComponents = _componentRegistry.GetAllComponents();
                foreach (var comp in allInternalComponents)
                {
                    Console.WriteLine($"  - {comp.Code}: Status={comp.Status}, Instance={comp.ComponentInstance != null}");
                }
                // A SecurityException is not a TalteRexException, so it ends in the
                // general catch and surfaces as INVOKE_ERROR with this message.
                throw new SecurityException("Component " + component.Code + " instance could not be resolved");
            }

            // resolve the method for the action:
            var method = instance.GetType().GetMethod(target.Function);
            
            // GetMethod matches by name among public methods. An overloaded name makes it throw
            // AmbiguousMatchException, which also ends as INVOKE_ERROR.
            if (method == null)
            {
                // Log all available methods
                foreach (var m in instance.GetType().GetMethods())
                {
                    Console.WriteLine($"  - {m.Name}");
                }
                
                throw new TalteRexException(ErrorCodes.Get().Core().FUNCTION_NOT_FOUND);
            }

            // dynamic injection based on parameters:
            var parameters = method.GetParameters();
            var args = BuildMethodArguments(parameters, actionCallerContext, action, previousActionResult);

            // invoke:
            var result = method.Invoke(instance, args);
            // Asynchronous actions return a Task, and awaiting it rethrows the action's own
            // exception. Synchronous actions that throw reach the catch wrapped by Invoke in
            // TargetInvocationException.
            if (result is Task task)
            {
                await task;
                // When IsVoidTask reports the task type as valueless, a fixed success result is returned, since
                // there is no value to read.
                if (RoslynHelper.IsVoidTask(task.GetType()))
                {
                    return new APIResult()
                    {
                        Success = true,
                        Message = "ACTION_COMPLETED_WITHOUT_RESULT"
                    };
                }
                // Task<T>.Result is read by reflection because T is known only at run time. The
                // task has already completed, so this does not block. A T other than APIResult
                // fails the cast and becomes INVOKE_ERROR.
                var resultProperty = task.GetType().GetProperty("Result");

                var apiResult = (APIResult?)resultProperty!.GetValue(task);

                return apiResult!;
            }
            else
            {
                return (APIResult)result!;
            }
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            var invokeErrorMessage = GetInvokeExceptionMessage(ex);
            Console.WriteLine($"[InvokeRunAction] ERROR action='{action.Action}': {invokeErrorMessage}");
            return ErrorCodes.Get().Core().INVOKE_ERROR.GetAPIResult(invokeErrorMessage);
        }
        finally
        {
            ActionCallerContextAccessor.SetCurrent(previousCaller);
        }
    }

    /// <summary>
    /// Walks to the innermost exception because reflection wraps action failures. For example, a
    /// TargetInvocationException wrapping InvalidOperationException("boom") gives "boom"; deeper
    /// chains are followed to their end.
    /// </summary>
    private static string GetInvokeExceptionMessage(Exception ex)
    {
        var current = ex;
        while (current.InnerException != null)
        {
            current = current.InnerException;
        }

        return current.Message;
    }

    /// <summary>
    /// Form counterpart of RunAction. Core callers run only the INITIAL and PRIORITY guards, with
    /// no post or FINAL phases. Component callers go through the same permission check, using a
    /// request that carries only the action name, so a null action is refused as ACTION_NOT_FOUND.
    /// </summary>
    public async Task<APIResult> RunFormAction(
            ActionCallerContext actionCallerContext,
            TalteRexComponentFormActionRequest action,
            APIResult? previousActionResult = null)
    {
        if (actionCallerContext == null)
            throw new TalteRexException(ErrorCodes.Get().Core().CONTEXT_NOT_FOUND);

        if (actionCallerContext.Type == CallerType.User)
        {
            // Run INITIAL/PRIORITY guards before the form action
            var interceptorError = await RunPreActionInterceptors(actionCallerContext, action?.Action);
            if (interceptorError != null) return interceptorError;
        }
        else if (actionCallerContext.Type == CallerType.Component)
        {
            var permissionError = CheckComponentActionPermission(actionCallerContext, new TalteRexComponentActionRequest { Action = action?.Action ?? "" });
            if (permissionError != null) return permissionError;
        }

        var previousCaller = ActionCallerContextAccessor.CurrentContext;
        ActionCallerContextAccessor.SetCurrent(actionCallerContext);
        try
        {
            return await InvokeRunFormAction(action, previousActionResult);
        }
        finally
        {
            ActionCallerContextAccessor.SetCurrent(previousCaller);
        }
    }

    /// <summary>
    /// Returns null when every guard passes, or the first failing result. A blank name or an
    /// unknown action yields ACTION_NOT_FOUND without running any interceptor.
    /// </summary>
    private async Task<APIResult?> RunPreActionInterceptors(ActionCallerContext actionCallerContext, string? actionName)
    {
        if (string.IsNullOrWhiteSpace(actionName)) return ErrorCodes.Get().Core().ACTION_NOT_FOUND.GetAPIResult("");

        var allActions = ComponentStore.GetAllActions();
        var targetAction = allActions.FirstOrDefault(x => x.Name.Equals(actionName, StringComparison.InvariantCulture));
        if (targetAction == null) return ErrorCodes.Get().Core().ACTION_NOT_FOUND.GetAPIResult("");

        foreach (var phase in new[] { "INITIAL", ExecutionPhase.BEFORE.ToString() })
        {
            var interceptors = await GetActionInterceptors(targetAction.Name, phase);
            foreach (var interceptor in interceptors)
            {
                var result = await InvokeRunAction(actionCallerContext, interceptor, null);
                if (!result.Success) return result;
            }
        }
        return null;
    }

    /// <summary>
    /// Uses the same lookup chain as InvokeRunAction, but an unresolved instance throws
    /// INSTANCE_NOT_FOUND, and arguments are bound from the form request.
    /// </summary>
    public async Task<APIResult> InvokeRunFormAction(TalteRexComponentFormActionRequest action, APIResult? previousActionResult = null)
    {
        try
        {
            var allActions = ComponentStore.GetAllActions() ?? new List<TalteRexComponentAction>();
            var target = allActions.FirstOrDefault(x => x.Name.Equals(action.Action, StringComparison.InvariantCulture)) ?? throw new TalteRexException(ErrorCodes.Get().Core().ACTION_NOT_FOUND);
            var allComponents = ComponentCollectionHelper.GetAllComponents();
            var component = allComponents.FirstOrDefault(c => string.Equals(c.AssemblyName, target.AssemblyName, StringComparison.InvariantCultureIgnoreCase)) ?? throw new TalteRexException(ErrorCodes.Get().Core().ASSEMBLY_NOT_FOUND);

            object? instance = null;
            var ownerComponent = _componentRegistry.GetComponent(component.Code);

            // An active registry instance wins; otherwise the core-service and assembly fallbacks
            // are tried in that order.
            if (ownerComponent?.ComponentInstance != null && ownerComponent.Status == Enums.ComponentStatus.Active)
            {
                instance = ownerComponent.ComponentInstance;
            }
            else
            {
                Type? componentType = component.Code == "OBROVIK_CORE"
                    ? typeof(ITalteRexCore)
                    : null;

                if (componentType != null)
                {
                    instance = _globalServiceProvider.GetService(componentType);
                }

                if (instance == null)
                {
                    var assembly = ComponentAssemblyHelper.GetComponentAssembly(component.AssemblyName, component.Code);
                    if (assembly != null)
                    {
                        var mainType = assembly.GetType(target.MainFile);
                        if (mainType != null)
                            instance = _globalServiceProvider.GetService(mainType);
                    }
                }
            }

            if (instance == null)
                throw new TalteRexException(ErrorCodes.Get().Core().INSTANCE_NOT_FOUND);

            var method = instance.GetType().GetMethod(target.Function)
                ?? throw new TalteRexException(ErrorCodes.Get().Core().FUNCTION_NOT_FOUND);

            var parameters = method.GetParameters();
            // Binds each parameter by type, and the first match wins. APIResult gets the previous
            // result, the form request type gets the request itself, IFormFile gets FormFile, and
            // types implementing IEnumerable<IFormFile> get FormFiles. Any other parameter
            // receives the whole Data.
            var args = parameters.Select(p =>
            {
                if (p.ParameterType == typeof(APIResult))
                    return previousActionResult;

                if (p.ParameterType == typeof(TalteRexComponentFormActionRequest))
                    return action;

                if (p.ParameterType == typeof(ActionCallerContext))
                    return ActionCallerContextAccessor.CurrentContext;

                // Inject IFormFile directly from the FormAction's FormFile
                if (typeof(Microsoft.AspNetCore.Http.IFormFile).IsAssignableFrom(p.ParameterType))
                    return action.FormFile;

                if (typeof(System.Collections.Generic.IEnumerable<Microsoft.AspNetCore.Http.IFormFile>).IsAssignableFrom(p.ParameterType))
                    return action.FormFiles;

                // Every remaining parameter is deserialized from the same JSON, so two complex
                // parameters each get a full copy of Data. Property names match ignoring case, so
                // {"name":"a"} fills a Name property.
                if (action.Data is JsonElement je)
                    return JsonSerializer.Deserialize(je, p.ParameterType, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // Non-JSON Data is passed as is, so the parameter type must accept it, or Invoke
                // throws ArgumentException and the call ends as INVOKE_ERROR. With null Data, a
                // new instance of the parameter type is created instead.
                return action.Data ?? Activator.CreateInstance(p.ParameterType);
            }).ToArray();

            var result = method.Invoke(instance, args);
            if (result is Task task)
            {
                await task;
                if (RoslynHelper.IsVoidTask(task.GetType()))
                    return new APIResult { Success = true, Message = "Form action completed without any result" };
                return (APIResult)task.GetType().GetProperty("Result")!.GetValue(task)!;
            }
            return (APIResult)result!;
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            var invokeErrorMessage = GetInvokeExceptionMessage(ex);
            Console.WriteLine($"[InvokeRunFormAction] ERROR action='{action.Action}': {invokeErrorMessage}");
            return ErrorCodes.Get().Core().INVOKE_ERROR.GetAPIResult(invokeErrorMessage);
        }
    }

    /// <summary>
    /// Fills each parameter by its type. The caller context, the previous result and
    /// CancellationToken.None are injected by exact type match, and every other parameter is
    /// converted from action.Data. A failed conversion falls back to a default instance of the
    /// parameter type, and so does missing Data.
    /// </summary>
    private object?[] BuildMethodArguments(
        ParameterInfo[] parameters,
        ActionCallerContext actionCallerContext,
        TalteRexComponentActionRequest action,
        APIResult? previousActionResult)
    {
        var args = new object?[parameters.Length];

        for (int i = 0; i < parameters.Length; i++)
        {
            var param = parameters[i];

            if (param.ParameterType == typeof(ActionCallerContext))
            {
                args[i] = actionCallerContext;
            }
            else if (param.ParameterType == typeof(APIResult))
            {
                args[i] = previousActionResult;
            }
            else if (param.ParameterType == typeof(CancellationToken))
            {
                // CancellationToken.None means the called method cannot be cancelled from here.
                args[i] = CancellationToken.None;
            }
            else if (action?.Data != null)
            {
                // Handle different parameter types
                try
                {
                    // Converts Data to a string dictionary. Data given as Dictionary<string,
                    // object> {"n": 5, "x": null} becomes {"n": "5", "x": ""}. Other shapes go
                    // through a JSON round trip, where a non-string value such as {"n": 1} fails
                    // to deserialize and the catch substitutes an empty dictionary.
                    if (param.ParameterType == typeof(Dictionary<string, string>))
                    {
                        if (action.Data is Dictionary<string, string> stringDict)
                        {
                            args[i] = stringDict;
                        }
                        else if (action.Data is Dictionary<string, object> objDict)
                        {
                            args[i] = objDict.ToDictionary(
                                kvp => kvp.Key,
                                kvp => kvp.Value?.ToString() ?? string.Empty
                            );
                        }
                        else
                        {
                            var json = JsonSerializer.Serialize(action.Data);
                            args[i] = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                        }
                    }
                    else if (param.ParameterType == typeof(object))
                    {
                        args[i] = action.Data;
                    }
                    else
                    {
                        // A Dictionary<string, object> or <string, string> is round-tripped through
                        // JSON into the parameter type, matching names ignoring case, and a
                        // JsonElement is read into it the same way. Anything else goes to
                        // Convert.ChangeType, which needs IConvertible data; for example, the
                        // string "42" becomes 42 for an int parameter.
                        if (action.Data is Dictionary<string, object> or Dictionary<string, string>)
                        {
                            var json = JsonSerializer.Serialize(action.Data);
                            args[i] = JsonSerializer.Deserialize(json, param.ParameterType, 
                                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        }
                        else if (action.Data is JsonElement je)
                        {
                            // Data posted over HTTP arrives as a JsonElement.
                            args[i] = JsonSerializer.Deserialize(je, param.ParameterType,
                                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        }
                        else
                        {
                            args[i] = Convert.ChangeType(action.Data, param.ParameterType);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Parameter {i}] Conversion FAILED: {ex.Message}");
                    Console.WriteLine($"[Parameter {i}] Creating default instance of {param.ParameterType.Name}");
                    // A type without a parameterless constructor, such as string, gets null.
                    args[i] = DefaultArgument(param.ParameterType);
                }
            }
            else
            {
                // No action.Data provided; create a default instance of the expected type
                args[i] = DefaultArgument(param.ParameterType);
            }
        }

        return args;
    }

    private static object? DefaultArgument(Type type) =>
        type.IsValueType || type.GetConstructor(Type.EmptyTypes) is not null ? Activator.CreateInstance(type) : null;
}
