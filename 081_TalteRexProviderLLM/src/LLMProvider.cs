/*
 * Routes chat, completion, embedding and model-listing requests to plugins drawn from the injected
 * component context. Chat, Complete and Embed each deserialize and validate their request, then
 * hand CallPlugin a delegate. CallPlugin picks the plugin, checks the required capability and
 * turns any exception into an error result. GetModels instead queries every matching plugin and
 * merges their model lists. SaveConfiguration records which plugin is the default, and Load sets
 * Status from whether any plugin is registered.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.LLM;
using TalteRex.Provider.LLM.Extensions;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Provider.LLM;

public class LLMProvider : TalteRexProviderBase, ILLMProvider
{
	private readonly IComponentContext _componentContext;
	public LLMProvider(IComponentContext componentContext, IHttpContextAccessor httpContextAccessor)
	{
		_componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in LLMProvider");
	}

	public override bool IsRequired => false;

	public override string GetCode()
	{
		return "OBROVIK_PROVIDER_LLM";
	}

	public override void Load()
	{
		bool isSuccess = true;
		// Any registered plugin counts here, whether or not it implements ILLMProviderPlugin.
		if (!_componentContext.GetProviderPlugins().Any())isSuccess = false;
		Status = isSuccess
			? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult()
			: ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
	}

	public override APIResult SaveConfiguration(Dictionary<string, object>? configs)
	{
		// A null dictionary is treated as empty, so the first-plugin fallback below applies.
		configs ??= new Dictionary<string, object>();
		string defaultPluginKey = OBROVIKConfiguration.Get().Provider().LLM().LLMProviderDefaultPlugin;
		var defaultPluginValue = configs.GetValueOrDefault(defaultPluginKey)?.ToString();

		// Fails only when no default was supplied and there is no plugin to fall back on.
		if (string.IsNullOrWhiteSpace(defaultPluginValue) && !_componentContext.GetProviderPlugins().Any()) return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
		// Stored under this provider's code; for example, with no value given and plugins A then B
		// registered, A's code is saved.
		_componentContext.Config.SetConfig(this.GetCode(), defaultPluginKey,
			(string.IsNullOrWhiteSpace(defaultPluginValue)
				? _componentContext.GetProviderPlugins().First().GetCode()
				: defaultPluginValue)!);

		return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
	}

	public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user)
	{
		try
		{

			return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
		}
		catch (Exception ex)
		{
			return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
		}

	}

	public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
	{
		try
		{
			return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
		}
		catch (Exception ex)
		{
			return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
		}
	}

	public async Task<APIResult> CallPlugin(
		string? pluginCode,
		LLMCapability capability,
		Func<ILLMProviderPlugin, Task<APIResult>> func)
	{
		try
		{
			var availablePlugins = _componentContext.GetProviderPlugins();
			// All plugins are kept for lookup by code, while the LLM subset feeds the capability
			// fallback.
			var llmPlugins = availablePlugins.OfType<ILLMProviderPlugin>().ToList();
			if (!llmPlugins.Any()) return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();

			ILLMProviderPlugin? selectedPlugin;
			if (!string.IsNullOrWhiteSpace(pluginCode))
			{
				// Matched case-insensitively; a plugin with that code that is not an LLM plugin
				// casts to null and gives the not-found error.
				selectedPlugin = availablePlugins.FirstOrDefault(p => string.Equals(p.GetCode(), pluginCode, StringComparison.OrdinalIgnoreCase)) as ILLMProviderPlugin;
				if (selectedPlugin == null) return ErrorCodes.Get().LLM().PLUGIN_NOT_FOUND.GetAPIResult("LLM plugin not found: " + pluginCode);
			}
			else
			{
				selectedPlugin = _componentContext.GetProviderDefaultPlugin() as ILLMProviderPlugin;
				// If the default is missing or lacks the capability, the first LLM plugin in
				// registration order that has it is used; if none has it, the default is kept so
				// the check below reports CAPABILITY_NOT_SUPPORTED rather than not found.
				if (selectedPlugin == null || !selectedPlugin.GetCapabilities().Contains(capability))
				{
					selectedPlugin = llmPlugins
						.FirstOrDefault(p => p.GetCapabilities().Contains(capability))
						?? selectedPlugin;
				}
			}

			if (selectedPlugin == null) return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
			// An explicitly named plugin reaches this check too, since its branch never tested
			// capability.
			if (!selectedPlugin.GetCapabilities().Contains(capability))
			{
				return ErrorCodes.Get().LLM().CAPABILITY_NOT_SUPPORTED.GetAPIResult($"Capability {capability} is not supported by the selected LLM plugin");
			}

			return await func(selectedPlugin);
		}
		catch (Exception ex)
		{
			// Also catches exceptions thrown by the delegate, so plugin failures come back as
			// REQUEST_FAILED.
			return ErrorCodes.Get().LLM().REQUEST_FAILED.GetAPIResult("Plugin call failed: " + ex.Message);
		}
	}

	public async Task<APIResult> Chat(object obj)
	{
		var requestData = obj.DeserializeSingleValue<LLMChatRequestModel>();
		if (requestData == null) return ErrorCodes.Get().LLM().INVALID_REQUEST.GetAPIResult();
		// Either non-empty messages or a system prompt is enough; only both missing counts as
		// empty.
		if ((requestData.Messages == null || !requestData.Messages.Any()) && string.IsNullOrWhiteSpace(requestData.SystemPrompt)) return ErrorCodes.Get().LLM().PROMPT_IS_EMPTY.GetAPIResult();

		return await CallPlugin(
			requestData.Plugin,
			LLMCapability.Chat,
			async plugin => await plugin.Chat(requestData)
		);
	}

	public async Task<APIResult> Complete(object obj)
	{
		var requestData = obj.DeserializeSingleValue<LLMCompletionRequestModel>();
		if (requestData == null) return ErrorCodes.Get().LLM().INVALID_REQUEST.GetAPIResult();
		if (string.IsNullOrWhiteSpace(requestData.Prompt)) return ErrorCodes.Get().LLM().PROMPT_IS_EMPTY.GetAPIResult();

		return await CallPlugin(
			requestData.Plugin,
			LLMCapability.Completion,
			async plugin => await plugin.Complete(requestData)
		);
	}

	public async Task<APIResult> Embed(object obj)
	{
		var requestData = obj.DeserializeSingleValue<LLMEmbeddingRequestModel>();
		if (requestData == null) return ErrorCodes.Get().LLM().INVALID_REQUEST.GetAPIResult();
		// Needs at least one non-blank entry: ["", " "] is rejected, while ["", "x"] passes with
		// the blank entry still sent.
		if (requestData.Input == null || !requestData.Input.Any(input => !string.IsNullOrWhiteSpace(input))) return ErrorCodes.Get().LLM().INPUT_IS_EMPTY.GetAPIResult();

		return await CallPlugin(
			requestData.Plugin,
			LLMCapability.Embedding,
			async plugin => await plugin.Embed(requestData)
		);
	}

	public async Task<APIResult> GetModels(object obj)
	{
		// An unreadable request falls back to a freshly constructed one instead of failing.
		var requestData = obj.DeserializeSingleValue<LLMModelsRequestModel>() ?? new LLMModelsRequestModel();
		var llmPlugins = _componentContext.GetProviderPlugins()
			.Where(p => p is ILLMProviderPlugin)
			.Where(p => string.IsNullOrWhiteSpace(requestData.Plugin) || string.Equals(p.GetCode(), requestData.Plugin, StringComparison.OrdinalIgnoreCase))
			.ToList();

		if (!llmPlugins.Any())
		{
			// A named plugin that is absent gets the LLM-specific error carrying its code;
			// otherwise the generic not-found error is returned.
			return string.IsNullOrWhiteSpace(requestData.Plugin)
				? ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult()
				: ErrorCodes.Get().LLM().PLUGIN_NOT_FOUND.GetAPIResult("LLM plugin not found: " + requestData.Plugin);
		}

		var models = new List<LLMModelInfoModel>();
		foreach (var plugin in llmPlugins)
		{
			var llmPlugin = (ILLMProviderPlugin)plugin;
			// Plugins lacking the requested capability are skipped without being called.
			if (requestData.Capability.HasValue && !llmPlugin.GetCapabilities().Contains(requestData.Capability.Value)) continue;

			try
			{
				APIResult result = await llmPlugin.GetModels(requestData);
				var pluginModels = result.Data.DeserializeListValue<LLMModelInfoModel>();
				// A failed or throwing plugin is skipped, so one broken plugin doesn't block the
				// others' models.
				if (!result.Success || pluginModels == null) continue;
				foreach (var model in pluginModels)
				{
					if (model != null)
					{
						// Tags each model with its source plugin unless the plugin already set
						// one.
						model.Plugin ??= plugin.GetCode();
						models.Add(model);
					}
				}
			}
			catch (Exception)
			{
				continue;
			}
		}

		// Succeeds even when every plugin was skipped, returning an empty list.
		return SuccessCodes.Get().LLM().MODELS_LOADED.GetAPIResult(models);
	}

}
