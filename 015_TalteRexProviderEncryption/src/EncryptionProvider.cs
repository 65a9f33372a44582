/*
 * Routes encryption, decryption and key-rotation requests to an encryption plugin registered with
 * the component context. Each request operation deserializes its request and fills an empty key
 * name with the current user's id. It then passes a delegate to CallPlugin, which picks the plugin
 * and turns exceptions into error results. Load sets Status to loaded only when at least one
 * provider plugin exists. SaveConfiguration stores the default plugin code.
 */
using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Provider.Encryption;

using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Encryption;
using TalteRex.Provider.Encryption.Extensions;

public class EncryptionProvider : TalteRexProviderBase, IEncryptionProvider
{
	public override bool IsRequired => true;

	private ILogger<EncryptionProvider> _logger;
	private readonly IHttpContextAccessor _httpContextAccessor;
	private readonly IComponentContext _componentContext;

	public override string GetCode()
	{
		return "OBROVIK_PROVIDER_ENCRYPTION";
	}

	public override void Load()
	{
		var pluginAvailable = true;
		// Status reflects only whether any provider plugin is registered, not whether one
		// implements the encryption plugin interface.
		if (!_componentContext.GetProviderPlugins().Any())
		{
			pluginAvailable = false;
		}
		Status = pluginAvailable ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult() : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
	}

	public override APIResult SaveConfiguration(Dictionary<string, object?> configs)
	{
		if (configs == null)
		{
			configs = new Dictionary<string, object?>();
		}

		// The same key is read from the incoming dictionary and used as the stored configuration
		// key.
		var key = OBROVIKConfiguration.Get().Provider().Encryption().DefaultPlugin;
		var val = configs.GetValueOrDefault(key)?.ToString();
		if (string.IsNullOrWhiteSpace(val))
			val = _componentContext.GetProviderPlugins().FirstOrDefault()?.GetCode();
		if (string.IsNullOrWhiteSpace(val))
			return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
		// Blocks on the asynchronous configuration write so the method can return a plain result.
		_componentContext.Config.SetConfig(this.GetCode(), key, val).ConfigureAwait(false).GetAwaiter().GetResult();

		return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
	}

	public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object?> user)
	{
		try
		{
			return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
		}
		catch (Exception e)
		{
			_logger.LogError(e, e.Message);
			return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
		}
	}

	public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
	{
		try
		{
			return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
		}
		catch (Exception e)
		{
			return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + e.Message);
		}
	}

	public EncryptionProvider(IComponentContext componentContext, IHttpContextAccessor httpContextAccessor, ILogger<EncryptionProvider> logger)
	{
		_logger = logger;
		_httpContextAccessor = httpContextAccessor;
		_componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in EncryptionProvider");
	}

	/// <summary>
	/// Selection order is explicit name, then the context's default plugin, then the first
	/// encryption plugin. Exceptions from selection or from the delegate are logged and returned as
	/// a generic error carrying the message instead of propagating.
	/// </summary>
	public async Task<APIResult> CallPlugin(Func<IEncryptionProviderPlugin, Task<APIResult>> func, string? pluginName = null)
	{
		try
		{
			var encryptionPlugins = _componentContext.GetProviderPlugins().OfType<IEncryptionProviderPlugin>().ToList();
			if (!encryptionPlugins.Any())
				return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();

			IEncryptionProviderPlugin? selectedPlugin = null;

			// 1. Try explicit plugin name
			if (!string.IsNullOrEmpty(pluginName))
			{
				// Plugins that are not ITalteRexPlugin yield a null code and never match; an
				// unmatched name falls through to the default rather than failing.
				selectedPlugin = encryptionPlugins.FirstOrDefault(p => ((ITalteRexComponent)p as ITalteRexPlugin)?.GetCode() == pluginName);
			}

			// 2. Fallback to configured default plugin
			if (selectedPlugin == null)
			{
				// A default plugin that does not implement the encryption interface casts to null,
				// so selection drops to the first encryption plugin.
				selectedPlugin = _componentContext.GetProviderDefaultPlugin() as IEncryptionProviderPlugin;
			}

			// 3. Fallback to first available plugin
			if (selectedPlugin == null)
			{
				selectedPlugin = encryptionPlugins.FirstOrDefault();
			}

			if (selectedPlugin == null)
				return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();

			return await func(selectedPlugin);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error calling encryption plugin.");
			Console.WriteLine($"[Error] {ex}");
			return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
		}
	}

	public async Task<APIResult> Encrypt(object obj)
	{
		var requestData = obj.DeserializeSingleValue<EncryptRequestModel>();

		// If the user id lookup also comes back empty, an empty key name is passed to the plugin.
		var keyName = requestData?.KeyName ?? "";
		if (string.IsNullOrWhiteSpace(keyName))
		{
			keyName = await GetUserId();
		}

		// Missing fields become defaults: empty text, an empty options dictionary and
		// CreateIfNotExist false.
		return await CallPlugin(async (plugin) => await plugin.Encrypt(requestData?.Text ?? "", keyName, requestData?.Options ?? new Dictionary<string, object?>(), requestData?.CreateIfNotExist ?? false), requestData?.Plugin);
	}

	public async Task<APIResult> Decrypt(object obj)
	{
		var requestData = obj.DeserializeSingleValue<DecryptRequestModel>();
		
		var keyName = requestData?.KeyName ?? "";
		if (string.IsNullOrWhiteSpace(keyName))
		{
			keyName = await GetUserId();
		}

		// A missing EncryptedText is sent as an empty string; the chosen plugin name comes from
		// the request as in Encrypt.
		return await CallPlugin(async (plugin) => await plugin.Decrypt(requestData?.EncryptedText ?? "", keyName), requestData?.Plugin);
	}

	/// <summary>
	/// Asks the authentication provider for the user id through a component action; without an
	/// HttpContext an empty ClaimsPrincipal is sent. An unsuccessful or data-less result yields an
	/// empty string.
	/// </summary>
	private async Task<string> GetUserId()
	{
		var userId = "";
		var action = new TalteRexComponentActionRequest()
		{
			Action = Actions.Get().Provider().Authentication().GetUserId,
			Data = new GetUserIdModel()
			{
				User = _httpContextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal()
			}
		};

		APIResult result = await _componentContext.Actions.RunAction(action);
		if (result.Success && result.Data != null)
		{
			userId = result.Data.ToString() ?? "";
		}
		return userId;
	}

	public async Task<APIResult> RotateKey(object obj)
	{
		var requestData = obj.DeserializeSingleValue<CreateKeyRequestModel>();

		var keyName = requestData?.KeyName ?? "";
		if (string.IsNullOrWhiteSpace(keyName))
		{
			keyName = await GetUserId();
		}

		// No plugin name is passed here, so selection starts at the configured default plugin.
		return await CallPlugin(async (plugin) => await plugin.RotateKey(keyName));
	}
}
