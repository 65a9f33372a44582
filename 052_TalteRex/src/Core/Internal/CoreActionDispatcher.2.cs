/*
 * Dispatches action requests from users and components to component methods found by reflection,
 * and turns the outcome or any failure into an APIResult. RunAction sends user callers through an
 * interceptor pipeline (INITIAL, INITIAL_SYNC, the target, SUCCESS or FAILURE, then FINAL).
 * Component callers first pass a permission check, and any other caller type is invoked directly.
 * InvokeRunAction looks up the action in ComponentStore and finds its component by assembly name.
 * It then gets an instance from the registry, the service provider or the component assembly,
 * binds arguments by parameter type and unwraps Task results. Form actions skip interceptors and
 * also bind uploaded files.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Core.Interfaces;
using TalteRex.Core.Stores;

namespace TalteRex.Core.Internal;

/// <summary>
/// Holds no per-call state of its own; the ambient caller context lives in
/// ActionCallerContextAccessor and is swapped around each InvokeRunAction call.
/// </summary>
internal class CoreActionDispatcher : ICoreActionDispatcher
{
  /// <summary>
  /// Fallback source of component instances when the registry has no active instance.
  /// </summary>
  private readonly IServiceProvider _globalServiceProvider;
  internal readonly ComponentConfigStore ConfigStore;
  internal readonly ComponentSecretStore SecretStore;
  /// <summary>
  /// First source consulted for a component instance, keyed by component code.
  /// </summary>
  private readonly Interfaces.IComponentRegistry _componentRegistry;

  public CoreActionDispatcher(
    IServiceProvider globalServiceProvider,
    Interfaces.IComponentRegistry componentRegistry,
    ComponentConfigStore configStore,
    ComponentSecretStore secretStore)
  {
    _componentRegistry = componentRegistry;
    _globalServiceProvider = globalServiceProvider;
    this.ConfigStore = configStore;
    this.SecretStore = secretStore;
  }

  /// <summary>
  /// A null context throws instead of returning a result. Only USER callers get interceptors.
  /// COMPONENT callers must pass CheckComponentActionPermission. Every other caller type runs the
  /// action directly with neither interceptors nor a permission check.
  /// </summary>
  public async Task<APIResult> RunAction(ActionCallerContext actionCallerContext, TalteRexComponentActionRequest action, APIResult previousActionResult = null)
  {
    if (actionCallerContext is null)
    {
      throw new TalteRexException(ErrorCodes.Get().Core().CONTEXT_NOT_FOUND);
    }

    if (actionCallerContext.Type == CallerType.USER)
    {
      var result = await this.ExecuteRunActionWithInterceptors(actionCallerContext, action, previousActionResult);
      return result;
    }

    if (actionCallerContext.Type == CallerType.COMPONENT)
    {
      // Component callers are checked against their own declared action permissions.
      var permissionResult = CheckComponentActionPermission(actionCallerContext, action);
      // A non-null result is a denial or lookup error and is returned without running anything.
      if (permissionResult is not null)
      {
        return permissionResult;
      }
    }

    var directResult = await this.InvokeRunAction(actionCallerContext, action, previousActionResult);
    return directResult;
  }

  /// <summary>
  /// Returns null to allow and an error APIResult to deny. The action is matched by exact,
  /// case-sensitive name and its owner by case-insensitive assembly name. A caller may always run
  /// its own component's actions; otherwise the caller's ACTIONS map decides. Any exception is
  /// turned into a denial, never an allow.
  /// </summary>
  private static APIResult CheckComponentActionPermission(
    ActionCallerContext actionCallerContext,
    TalteRexComponentActionRequest action)
  {
    try
    {
      if (action is null || string.IsNullOrWhiteSpace(action.Action))
      {
        return ErrorCodes.Get()
          .Core()
          .ACTION_NOT_FOUND
          .GetAPIResult("");
      }

      // A null store is treated as empty, so the lookup below reports ACTION_NOT_FOUND instead of
      // throwing.
      var allActions = ComponentStore.GetAllActions() ?? [];
      var targetAction = allActions.FirstOrDefault(x =>
        x is not null
        && string.Equals(x.Name, action.Action, StringComparison.InvariantCulture));
      if (targetAction is null)
      {
        return ErrorCodes.Get()
          .Core()
          .ACTION_NOT_FOUND
          .GetAPIResult("");
      }

      var allComponents = Helpers.ComponentCollectionHelper.GetAllComponents() ?? [];

      var owningComponent = allComponents
        .FirstOrDefault(c => c is not null
          && string.Equals(c.AssemblyName, targetAction.AssemblyName, StringComparison.InvariantCultureIgnoreCase));

      // The owner's code is required because both the self-call shortcut and the permission map
      // are keyed on it.
      if (owningComponent is null || string.IsNullOrWhiteSpace(owningComponent.Code))
      {
        return ErrorCodes.Get()
          .Core()
          .ACTION_NOT_FOUND
          .GetAPIResult("Owning component not found for action '" + action.Action + "'.");
      }

      // A caller without a code becomes an empty string. It can never pass the self-call check,
      // because blank owner codes were rejected above.
      var callerCode = actionCallerContext?.ComponentCode ?? string.Empty;

      // Component calling its own action is always allowed.
      if (string.Equals(callerCode, owningComponent.Code, StringComparison.OrdinalIgnoreCase))
      {
        return null;
      }

      // An unknown caller code leaves callerComponent null, so the allow map below is empty.
      var callerComponent = allComponents
        .FirstOrDefault(c => c is not null
          && string.Equals(c.Code, callerCode, StringComparison.OrdinalIgnoreCase));

      // The caller's declared action permissions, empty when none are declared.
      var allowMap = callerComponent?.Permissions?.ACTIONS
                     ?? new Dictionary<string, List<string>>();

      // The matcher receives the owner's code and the action name; a caller with no declared
      // permissions gets an empty map.
      if (Helpers.ComponentActionPermissionMatcher.IsAllowed(allowMap, owningComponent.Code, action.Action))
      {
        return null;
      }

      return ErrorCodes.Get()
        .Core()
        .COMPONENT_ACTION_NOT_ALLOWED
        .GetAPIResult($"Component '{callerCode}' is not allowed to run '{owningComponent.Code}:{action.Action}'.");
    }
    catch (Exception ex)
    {
      // Failing closed: an error during the check yields COMPONENT_ACTION_NOT_ALLOWED with the
      // exception message.
      Console.WriteLine($"[CheckComponentActionPermission] ERROR: {ex}");
      return ErrorCodes.Get()
        .Core()
        .COMPONENT_ACTION_NOT_ALLOWED
        .GetAPIResult("Permission check failed for '" + action?.Action + "': " + ex.Message);
    }
  }

  /// <summary>
  /// Runs the phases in a fixed order around the target action. Interceptors are invoked through
  /// InvokeRunAction directly, so they get neither their own interceptors nor a permission check.
  /// </summary>
  private async Task<APIResult> ExecuteRunActionWithInterceptors(ActionCallerContext actionCallerContext, TalteRexComponentActionRequest request, APIResult previousActionResult = null)
  {
    var allActions = ComponentStore.GetAllActions();
    var targetAction = allActions.FirstOrDefault(x => x.Name.Equals(request.Action, StringComparison.InvariantCulture));
    // An action with no Authorization.ResourceType is reported as not found for user callers, even
    // though it exists.
    if (targetAction is null || string.IsNullOrWhiteSpace(targetAction?.Authorization?.ResourceType))
    {
      return ErrorCodes.Get()
        .Core()
        .ACTION_NOT_FOUND
        .GetAPIResult("");
    }

    // Initial Action Interceptors
    var initialInterceptors = await this.GetActionInterceptors(targetAction.Name, "INITIAL");
    if (initialInterceptors?.Count > 0)
    {
      // Initial interceptors run without a previous result. The first failure returns that
      // interceptor's result at once, so the target and all later phases are skipped.
      foreach (var interceptor in initialInterceptors)
      {
        var result = await this.InvokeRunAction(actionCallerContext, interceptor);
        if (!result.Success)
          return result;
      }
    }

    // Initial Sync Action Interceptors
    var initialSyncInterceptors = await this.GetActionInterceptors(targetAction.Name, ExecutionPhase.INITIAL_SYNC.ToString());
    if (initialSyncInterceptors?.Count > 0)
    {
      foreach (var interceptor in initialSyncInterceptors)
      {
        var result = await this.InvokeRunAction(actionCallerContext, interceptor);
        if (!result.Success)
          return result;
      }
    }

    // Target Action
    var targetActionResult = await this.InvokeRunAction(actionCallerContext, request, previousActionResult);

    // Success and failure interceptors form a chain: each receives the current result and its
    // return value replaces it. For example, a successful target followed by interceptors A and B
    // gives A the target's result, gives B A's result, and returns B's result.
    if (targetActionResult.Success)
    {
      // Success Action Interceptors
      var successInterceptors = await this.GetActionInterceptors(targetAction.Name, ExecutionPhase.SUCCESS.ToString());
      if (successInterceptors?.Count > 0)
      {
        foreach (var interceptor in successInterceptors)
        {
          targetActionResult = await this.InvokeRunAction(actionCallerContext, interceptor, targetActionResult);
        }
      }
    }
    else
    {
      // Failure Action Interceptors
      var failureInterceptors = await this.GetActionInterceptors(targetAction.Name, ExecutionPhase.FAILURE.ToString());
      if (failureInterceptors?.Count > 0)
      {
        foreach (var interceptor in failureInterceptors)
        {
          targetActionResult = await this.InvokeRunAction(actionCallerContext, interceptor, targetActionResult);
        }
      }
    }

    // Final Action Interceptors
    var finalInterceptors = await this.GetActionInterceptors(targetAction.Name, ExecutionPhase.FINAL.ToString());
    // Final interceptors run after either outcome, but not after an initial interceptor failed.
    // Their results are discarded.
    if (finalInterceptors?.Count > 0)
    {
      foreach (var interceptor in finalInterceptors)
      {
        await this.InvokeRunAction(actionCallerContext, interceptor);
      }
    }

    return targetActionResult;
  }

  /// <summary>
  /// Selects extensions of type "ActionInterceptor" whose phase matches case-insensitively, whose
  /// Action is not blank, and whose TargetActions list holds "*" or the action name
  /// (case-insensitive). The store's order is kept, and that order is the run order.
  /// </summary>
  private async Task<List<TalteRexComponentActionRequest>> GetActionInterceptors(string action, string executionPhase)
    {
        var actionInterceptorsList = ComponentStore.GetAllExtensions()
            .Where(x => {
                if (x.ExtensionType == "ActionInterceptor")
                {
                    if (x.ExecutionPhase.ToString().Equals(executionPhase, StringComparison.InvariantCultureIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(x.Action) && x.TargetActions != null)
                    {
                        return x.TargetActions.Contains("*") || x.TargetActions.Any(a => a.Equals(action, StringComparison.InvariantCultureIgnoreCase));
                    }
                }
                return false;
            })
            .ToList();

        if (actionInterceptorsList.Count == 0)
        {
            return [];
        }

        // Each interceptor request carries the triggering action's name under the "Action" key.
        // BuildMethodArguments can then bind it to a Dictionary<string, string> parameter or
        // deserialize it.
        var requestList = actionInterceptorsList.Select(extension => new TalteRexComponentActionRequest
        {
            Action = extension.Action,
            Data = new Dictionary<string, string>
            {
                { "Action", action }
            }
        }).ToList();

        return requestList;
    }

  /// <summary>
  /// Resolves and invokes the component method for one action request while the given caller
  /// context is set as current. Lookup failures are thrown as TalteRexException and converted to
  /// their APIResult. Other exceptions become INVOKE_ERROR with the innermost message.
  /// </summary>
  private async Task<APIResult> InvokeRunAction(ActionCallerContext actionCallerContext, TalteRexComponentActionRequest action, APIResult previousActionResult = null)
  {
    // Saving the outer context lets nested calls, such as interceptors or actions that run other
    // actions, restore it in the finally block.
    var previousCaller = ActionCallerContextAccessor.CurrentContext;
    ActionCallerContextAccessor.SetCurrent(actionCallerContext);
    try
    {
      var allActions = ComponentStore.GetAllActions() ?? [];
      // Action names match case-sensitively here. The thrown error is turned back into an
      // APIResult by the catch below.
      var targetAction = allActions.FirstOrDefault(
          x => x.Name.Equals(action.Action, StringComparison.InvariantCulture))
        ?? throw new TalteRexException(ErrorCodes.Get().Core().ACTION_NOT_FOUND);

      var allComponents = Helpers.ComponentCollectionHelper.GetAllComponents();

      var targetComponent = allComponents
        .FirstOrDefault(c => string.Equals(c.AssemblyName, targetAction.AssemblyName, StringComparison.InvariantCultureIgnoreCase))
        ?? throw new TalteRexException(ErrorCodes.Get().Core().ASSEMBLY_NOT_FOUND);

      object instance = null;

      // Step 1: Try ComponentRegistry
      var registryContext = _componentRegistry.GetComponent(targetComponent.Code);

      if (registryContext is not null)
      {
        // A registered component is used only when it is ACTIVE and has an instance; otherwise
        // resolution falls through to the next steps.
        if (registryContext.Status == Models.ComponentStatus.ACTIVE
            && registryContext.ComponentInstance is not null)
        {
          instance = registryContext.ComponentInstance;
        }
        else
        {
          Console.WriteLine($"[InvokeRunAction] Component in registry but not active or null instance, falling back to service provider");
        }
      }

      // Step 2: Resolve the core component from the service provider
      if (instance is null)
      {
        try
        {
          Type resolveType = null;

          // Only this one component code has a service-provider interface mapping; other
          // components go on to the assembly step.
          if (targetComponent.Code == "OBROVIK_CORE")
          {
            resolveType = typeof(ITalteRexCore);
          }

          if (resolveType is not null)
          {
            instance = _globalServiceProvider.GetService(resolveType);
          }
        }
        catch (Exception ex)
        {
          Console.WriteLine("[InvokeRunAction] Error getting from service provider: " + ex.Message);
        }
      }

      // Step 3: Fallback - Load component assembly and resolve via service provider
      if (instance is null)
      {
        // MainFile is used as a type name within the component assembly. The instance must be
        // registered in the global service provider for GetService to return it.
        var componentAssembly = ComponentAssemblyHelper.GetComponentAssembly(targetComponent.AssemblyName, targetComponent.Code);
        if (componentAssembly is not null)
        {
          var type = componentAssembly.GetType(targetAction.MainFile);
          if (type is not null)
          {
            instance = _globalServiceProvider.GetService(type);
          }
        }
      }

      // Step 4: No instance could be resolved
      if (instance is null)
      {
        // Log diagnostic information
        var allRegistryComponents = _componentRegistry.GetAllComponents();
        foreach (var comp in allRegistryComponents)
        {
          Console.WriteLine($"  - {comp.Code}: Status={comp.Status}, Instance={comp.ComponentInstance is not null}");
        }

        // This exception is not a TalteRexException, so the generic catch reports it as
        // INVOKE_ERROR.
        throw new System.Security.SecurityException("Component " + targetComponent.Code + " instance could not be resolved");
      }

      // Step 5: Find and invoke method
      var methodInfo = instance.GetType().GetMethod(targetAction.Function);
      if (methodInfo is null)
      {
        foreach (var method in instance.GetType().GetMethods())
        {
          Console.WriteLine($"  - {method.Name}");
        }
        throw new TalteRexException(ErrorCodes.Get().Core().FUNCTION_NOT_FOUND);
      }

      // Step 6: Build method arguments
      var parameters = methodInfo.GetParameters();
      var methodArgs = BuildMethodArguments(parameters, actionCallerContext, action, previousActionResult);

      // A synchronous throw from the method arrives wrapped by reflection and so lands in the
      // generic catch. An exception from an awaited task is rethrown unwrapped and can hit the
      // TalteRexException catch.
      var result = methodInfo.Invoke(instance, methodArgs);

      if (result is Task task)
      {
        await task;

        // A task that produces no value yields a fixed success result instead of reading Result.
        if (RoslynHelper.IsVoidTask(task.GetType()))
        {
          return new APIResult()
          {
            Success = true,
            Message = "ACTION_COMPLETED_WITHOUT_RESULT"
          };
        }

        // The task's generic type is unknown at compile time, so Result is read by reflection. A
        // result that is not an APIResult fails the cast and becomes INVOKE_ERROR.
        var apiResult = (APIResult)task.GetType().GetProperty("Result").GetValue(task);
        return apiResult;
      }

      // A synchronous method must return APIResult; a void method makes this null.
      return (APIResult)result;
    }
    catch (TalteRexException ex)
    {
      return ex.GetAPIResult();
    }
    catch (Exception ex)
    {
      var message = GetInvokeExceptionMessage(ex);
      Console.WriteLine("[InvokeRunAction] ERROR action='" + action.Action + "': " + message);
      return ErrorCodes.Get()
        .Core()
        .INVOKE_ERROR
        .GetAPIResult(message);
    }
    finally
    {
      // Restores the outer context on every path, including errors.
      ActionCallerContextAccessor.SetCurrent(previousCaller);
    }
  }

  /// <summary>
  /// Walks to the innermost exception so reflection wrappers don't hide the real cause. For
  /// example, a wrapper around an exception with message "x" yields "x".
  /// </summary>
  private static string GetInvokeExceptionMessage(Exception ex)
  {
    var inner = ex;
    while (inner.InnerException is not null)
    {
      inner = inner.InnerException;
    }

    return inner.Message;
  }

  /// <summary>
  /// Unlike RunAction, no caller type gets interceptors. Component callers are checked with a
  /// request holding only the action name, so a null form request is reported as ACTION_NOT_FOUND.
  /// </summary>
  public async Task<APIResult> RunFormAction(ActionCallerContext actionCallerContext, TalteRexComponentFormActionRequest action, APIResult previousActionResult = null)
  {
    if (actionCallerContext is null)
    {
      throw new TalteRexException(ErrorCodes.Get().Core().CONTEXT_NOT_FOUND);
    }

    if (actionCallerContext.Type == CallerType.COMPONENT)
    {
      var permissionResult = CheckComponentActionPermission(actionCallerContext, new TalteRexComponentActionRequest { Action = action?.Action });
      if (permissionResult is not null)
      {
        return permissionResult;
      }
    }

    var result = await this.InvokeRunFormAction(action, previousActionResult);
    return result;
  }

  /// <summary>
  /// Public and callable without a caller context. It sets no ambient context and does no
  /// permission check itself. Instance resolution follows RunAction's order, but a missing instance
  /// gives INSTANCE_NOT_FOUND instead of a security exception.
  /// </summary>
  public async Task<APIResult> InvokeRunFormAction(TalteRexComponentFormActionRequest action, APIResult previousActionResult = null)
  {
    try
    {
      var allActions = ComponentStore.GetAllActions() ?? [];
      var targetAction = allActions.FirstOrDefault(
          x => x.Name.Equals(action.Action, StringComparison.InvariantCulture))
        ?? throw new TalteRexException(ErrorCodes.Get().Core().ACTION_NOT_FOUND);

      var allComponents = Helpers.ComponentCollectionHelper.GetAllComponents();

      var targetComponent = allComponents
        .FirstOrDefault(c => string.Equals(c.AssemblyName, targetAction.AssemblyName, StringComparison.InvariantCultureIgnoreCase))
        ?? throw new TalteRexException(ErrorCodes.Get().Core().ASSEMBLY_NOT_FOUND);

      object instance = null;

      // First try ComponentRegistry (properly initialized components with access to services)
      var registryContextInfo = _componentRegistry.GetComponent(targetComponent.Code);
      if (registryContextInfo?.ComponentInstance is not null && registryContextInfo.Status == Models.ComponentStatus.ACTIVE)
      {
        instance = registryContextInfo.ComponentInstance;
      }
      else
      {
        var type = targetComponent.Code == "OBROVIK_CORE" ? typeof(ITalteRexCore) : null;
        if (type is not null)
        {
          instance = _globalServiceProvider.GetService(type);
        }

        if (instance is null)
        {
          var componentAssembly = ComponentAssemblyHelper.GetComponentAssembly(targetComponent.AssemblyName, targetComponent.Code);
          if (componentAssembly is not null)
          {
            var componentMainFileType = componentAssembly.GetType(targetAction.MainFile);
            if (componentMainFileType is not null)
            {
              instance = _globalServiceProvider.GetService(componentMainFileType);
            }
          }
        }
      }

      if (instance is null)
      {
        throw new TalteRexException(ErrorCodes.Get().Core().INSTANCE_NOT_FOUND);
      }

      var methodInfo = instance.GetType().GetMethod(targetAction.Function)
        ?? throw new TalteRexException(ErrorCodes.Get().Core().FUNCTION_NOT_FOUND);

      var parameters = methodInfo.GetParameters();

      // Arguments are bound by type in this order: previous result, the form request, a single
      // IFormFile, then a file collection. Every other parameter receives the request's Data, so
      // two such parameters both get the same data.
      var methodArgs = parameters.Select(p =>
      {
        if (p.ParameterType == typeof(APIResult))
        {
          return previousActionResult;
        }

        if (p.ParameterType == typeof(TalteRexComponentFormActionRequest))
        {
          return action;
        }

        // This check comes before the collection check, so a parameter of type IFormFile always
        // gets the single file.
        if (typeof(Microsoft.AspNetCore.Http.IFormFile).IsAssignableFrom(p.ParameterType))
        {
          return action.FormFile;
        }

        if (typeof(IEnumerable<Microsoft.AspNetCore.Http.IFormFile>).IsAssignableFrom(p.ParameterType))
        {
          return action.FormFiles;
        }

        var data = action.Data;
        // JSON data is deserialized with case-insensitive property names, so {"name":"x"} fills a
        // property called Name.
        if (data is System.Text.Json.JsonElement element)
        {
          return System.Text.Json.JsonSerializer.Deserialize(element, p.ParameterType, new System.Text.Json.JsonSerializerOptions
          {
            PropertyNameCaseInsensitive = true
          });
        }

        // Non-JSON data is passed unchanged; a type mismatch makes Invoke throw and the call ends
        // as INVOKE_ERROR. Null data gets a new instance, which throws for types without a
        // parameterless constructor.
        return action.Data ?? Activator.CreateInstance(p.ParameterType);
      }).ToArray();

      var result = methodInfo.Invoke(instance, methodArgs);

      if (result is Task task)
      {
        await task;

        if (RoslynHelper.IsVoidTask(task.GetType()))
        {
          return new APIResult()
          {
            Success = true,
            Message = "Form action completed without any result"
          };
        }

        return (APIResult)task.GetType().GetProperty("Result").GetValue(task);
      }

      return (APIResult)result;
    }
    catch (TalteRexException ex)
    {
      return ex.GetAPIResult();
    }
    catch (Exception ex)
    {
      var message = GetInvokeExceptionMessage(ex);
      Console.WriteLine("[InvokeRunFormAction] ERROR action='" + action.Action + "': " + message);
      return ErrorCodes.Get()
        .Core()
        .INVOKE_ERROR
        .GetAPIResult(message);
    }
  }

  /// <summary>
  /// Fills one argument per parameter by type, in priority order: caller context, previous result,
  /// CancellationToken.None, then the request Data converted to the parameter type. Without Data,
  /// parameters get a default. Every data-bound parameter receives the whole Data.
  /// </summary>
  private object[] BuildMethodArguments(
    System.Reflection.ParameterInfo[] parameters,
    ActionCallerContext actionCallerContext,
    TalteRexComponentActionRequest action,
    APIResult previousActionResult)
  {
    var methodArgs = new object[parameters.Length];

    for (int i = 0; i < parameters.Length; i++)
    {
      var param = parameters[i];

      if (param.ParameterType == typeof(ActionCallerContext))
      {
        methodArgs[i] = actionCallerContext;
      }
      else if (param.ParameterType == typeof(APIResult))
      {
        methodArgs[i] = previousActionResult;
      }
      else if (param.ParameterType == typeof(CancellationToken))
      {
        methodArgs[i] = CancellationToken.None;
      }
      else if (action?.Data is not null)
      {
        try
        {
          if (param.ParameterType == typeof(Dictionary<string, string>))
          {
            if (action.Data is Dictionary<string, string> dictString)
            {
              methodArgs[i] = dictString;
            }
            else if (action.Data is Dictionary<string, object> dictObj)
            {
              // Values are stringified, and null values become empty strings, so {"n": 5} becomes
              // {"n": "5"}.
              methodArgs[i] = dictObj.ToDictionary(kvp => kvp.Key, kvp => kvp.Value?.ToString() ?? string.Empty);
            }
            else
            {
              // Other data shapes round-trip through JSON. A JSON object with non-string values
              // fails to deserialize here and falls to the catch, which supplies an empty
              // dictionary.
              var json = System.Text.Json.JsonSerializer.Serialize(action.Data);
              methodArgs[i] = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            }
          }
          else if (param.ParameterType == typeof(object))
          {
            methodArgs[i] = action.Data;
          }
          else
          {
            // Dictionaries and JSON are re-serialized and bound case-insensitively onto the
            // parameter type's properties.
            if (action.Data is Dictionary<string, object> or Dictionary<string, string> or System.Text.Json.JsonElement)
            {
              var json2 = System.Text.Json.JsonSerializer.Serialize(action.Data);
              methodArgs[i] = System.Text.Json.JsonSerializer.Deserialize(json2, param.ParameterType, new System.Text.Json.JsonSerializerOptions
              {
                PropertyNameCaseInsensitive = true
              });
            }
            else
            {
              // Handles simple convertible values, for example the string "5" into an int
              // parameter as 5.
              methodArgs[i] = Convert.ChangeType(action.Data, param.ParameterType);
            }
          }
        }
        catch (Exception ex)
        {
          Console.WriteLine($"[Parameter {i}] Conversion FAILED: {ex.Message}");
          Console.WriteLine($"[Parameter {i}] Creating default instance of {param.ParameterType.Name}");
          // Falls back to a fresh instance. A type without a parameterless constructor, such as
          // string, throws out of this method, and InvokeRunAction reports INVOKE_ERROR.
          methodArgs[i] = Activator.CreateInstance(param.ParameterType);
        }
      }
      else
      {
        // With no data, value types get their default (an int gets 0), types with a parameterless
        // constructor get a new instance, and others such as string get null.
        methodArgs[i] = param.ParameterType.IsValueType || param.ParameterType.GetConstructor(Type.EmptyTypes) is not null
          ? Activator.CreateInstance(param.ParameterType)
          : null;
      }
    }

    return methodArgs;
  }
}
