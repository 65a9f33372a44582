/*
 * Adapts a hosted language model to the platform's LLM plugin contract. Chat and Complete turn
 * their requests into role-tagged messages, resolve a token cap, and hand them to PostChat.
 * PostChat charges the caller's organization through a wallet action, calls SendChat, and refunds
 * through RefundAsync when the result is not a success. Caller identity comes only from the
 * current request's claims through CallerLabels, which also feeds the label headers, the
 * scoped-token body and the permission check on the limit endpoints. Limit reads, limit writes and
 * token requests are forwarded to the hosted service, and Envelope turns the JSON reply into an
 * APIResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.LLM;
using TalteRex.Plugin.LLM.Dorravel.Constants;
using TalteRex.Plugin.LLM.Dorravel.Extensions;
using TalteRex.Plugin.LLM.Dorravel.Models;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Plugin.LLM.Dorravel;

/// <summary>
/// The Dorravel hosted LLM, spoken in the standard LLM plugin contract.
///
/// Chat and completion requests are built into OpenAI-format role messages and posted
/// to the hosted service. Each call first deducts a charge from the calling
/// organization's digital wallet, when the instance prices one, and refunds it if the
/// service fails.
/// </summary>
public class DorravelLLMPlugin : TalteRexPluginBase, ILLMProviderPlugin
{
    /// <summary>
    /// Header names under which LabelHeaders passes the caller's ids along with each chat post.
    /// </summary>
    private const string LabelUserHeader = "X-OBROVIK-Label-User";
    private const string LabelOrganizationHeader = "X-OBROVIK-Label-Organization";

    /// <summary>
    /// The constructor requires _componentContext; the other two may be null, and every use of them
    /// below is null-guarded.
    /// </summary>
    private readonly IComponentContext _componentContext;
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly IHWSEntitlements _obrovikEntitlements;

    /// <summary>
    /// The calling user and organization, read from the claims of the current request.
    /// Empty Guids when a claim is missing or not a Guid.
    /// </summary>
    private (Guid UserId, Guid OrganizationId) CallerLabels()
    {
        // Outside a request, or with no user, both lookups fail to parse and yield Guid.Empty, so
        // callers test for Guid.Empty rather than for null.
        var user = _contextAccessor?.HttpContext?.User;
        var userId = Guid.TryParse(user?.FindFirst(JWTClaimTypes.Id.ToString())?.Value, out var parsedUser)
            ? parsedUser
            : Guid.Empty;
        var organizationId = Guid.TryParse(user?.FindFirst(JWTClaimTypes.OrganizationId.ToString())?.Value, out var parsedOrganization)
            ? parsedOrganization
            : Guid.Empty;
        return (userId, organizationId);
    }

    /// <summary>
    /// An id that came back as Guid.Empty is left out. When both ids are missing the method returns
    /// null instead of an empty map; a token with only a user id yields a single header.
    /// </summary>
    private IReadOnlyDictionary<string, string> LabelHeaders()
    {
        var (userId, organizationId) = CallerLabels();
        var headers = new Dictionary<string, string>();
        if (userId != Guid.Empty)
            headers[LabelUserHeader] = userId.ToString();
        if (organizationId != Guid.Empty)
            headers[LabelOrganizationHeader] = organizationId.ToString();
        return headers.Count == 0 ? null : headers;
    }

    /// <summary>
    /// Requests a token under the LLM scope for the calling user and, when present,
    /// the calling organization.
    /// </summary>
    public async Task<APIResult> GetScopedToken(object obj)
    {
        try
        {
            var (callerUserId, callerOrganizationId) = CallerLabels();

            // A caller without a user id claim is refused before any outbound call. A missing
            // organization is allowed and is sent as null.
            if (callerUserId == Guid.Empty)
                return ErrorCodes.Get().Authentication().SESSION_NOT_FOUND.GetAPIResult("");

            var audit = JsonSerializer.Serialize(new
            {
                Service = "llm",
                UserId = callerUserId.ToString(),
                OrganizationId = callerOrganizationId == Guid.Empty
                    ? null
                    : callerOrganizationId.ToString(),
            });
            using var content = new StringContent(audit, Encoding.UTF8, "application/json");
            var instanceResult = await _componentContext.Http.PostAsync(
                ServiceUrl("https://api.llm-host.example/api/v1/instance/scoped-tokens"),
                content);
            // The hosted reply is returned as parsed when it reads as an APIResult; otherwise
            // Envelope reports only the HTTP status.
            return Envelope(instanceResult);
        }
        catch (Exception e)
        {
            // Only the exception's type name is logged, not its message, and the caller gets a
            // generic request failure.
            Console.WriteLine("[DorravelLLM] Scoped token not issued: " + e.GetType().Name);
            return ErrorCodes.Get().DorravelLLM().REQUEST_FAILED.GetAPIResult("");
        }
    }

    /// <summary>
    /// Reads the per-organization AI limits held for the instance's hosted LLM.
    /// </summary>
    public async Task<APIResult> GetAiLimits(object obj)
    {
        // The permission check runs outside the try block, so an exception thrown by the access
        // check propagates instead of becoming REQUEST_FAILED.
        if (!await MayManageLimitsAsync("OBROVIK_PLUGIN_LLM_DORRAVEL_GET_AI_LIMITS"))
            return ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED.GetAPIResult("");

        try
        {
            var instanceResult = await _componentContext.Http.GetAsync(
                ServiceUrl("https://api.llm-host.example/api/v1/instance/llm/sub-limits"));
            return Envelope(instanceResult);
        }
        catch (Exception e)
        {
            Console.WriteLine("[DorravelLLM] AI limits not read: " + e.GetType().Name);
            return ErrorCodes.Get().DorravelLLM().REQUEST_FAILED.GetAPIResult("");
        }
    }

    /// <summary>
    /// Writes the monthly AI credit limit of one organization for the instance's hosted LLM.
    /// A missing or non-numeric amount is sent as null.
    /// </summary>
    public async Task<APIResult> SetAiLimit(object obj)
    {
        if (!await MayManageLimitsAsync("OBROVIK_PLUGIN_LLM_DORRAVEL_SET_AI_LIMIT"))
            return ErrorCodes.Get().Authentication().ORGANIZATION_PERMISSION_DENIED.GetAPIResult("");

        try
        {
            // The payload is serialized to a JsonElement so that it can be read the same way
            // whatever object type it arrived as, e.g.
            // {"OrganizationId":"…","MonthlyCredits":500}.
            var data = ActionHelper.DeserializeSingleValue<object>(obj);
            var element = JsonSerializer.SerializeToElement(data);
            // OrganizationId must be a JSON string that parses to a non-empty Guid. A JSON null
            // fails the parse, and a number makes GetString throw, which the catch turns into a
            // generic failure.
            if (element.ValueKind != JsonValueKind.Object
                || !element.TryGetProperty("OrganizationId", out var organizationElement)
                || !Guid.TryParse(organizationElement.GetString(), out var organizationId)
                || organizationId == Guid.Empty)
                return ErrorCodes.Get().DorravelLLM().REQUEST_FAILED.GetAPIResult("OrganizationId is required.");

            // MonthlyCredits stays null unless it is a JSON number that fits a long: 500 is kept,
            // while "500" as a string or 2.5 is sent as null.
            long? monthlyCredits = null;
            if (element.TryGetProperty("MonthlyCredits", out var credits)
                && credits.ValueKind == JsonValueKind.Number
                && credits.TryGetInt64(out var parsed)) monthlyCredits = parsed;

            // Only these two fields are forwarded, so any other properties of the input are
            // dropped.
            var forward = JsonSerializer.Serialize(new
            {
                OrganizationId = organizationId.ToString(),
                MonthlyCredits = monthlyCredits,
            });
            using var content = new StringContent(forward, Encoding.UTF8, "application/json");
            var instanceResult = await _componentContext.Http.PutAsync(
                ServiceUrl("https://api.llm-host.example/api/v1/instance/llm/sub-limits"),
                content);
            return Envelope(instanceResult);
        }
        catch (Exception e)
        {
            Console.WriteLine("[DorravelLLM] AI limit not saved: " + e.GetType().Name);
            return ErrorCodes.Get().DorravelLLM().REQUEST_FAILED.GetAPIResult("");
        }
    }

    /// <summary>
    /// Whether the caller may read or write the hosted-LLM limits: an identified caller
    /// that passes the instance access check for the given action.
    /// </summary>
    private async Task<bool> MayManageLimitsAsync(string action)
    {
        // Only the user id matters here; the organization claim plays no part in this check.
        var (userId, _) = CallerLabels();
        return userId != Guid.Empty
            && await InstanceAccess.HasAsync(_componentContext, userId, action, "OBROVIK_PLUGIN_LLM_DORRAVEL");
    }

    /// <summary>
    /// An empty body throws JsonException and the literal null deserializes to null; both fall back
    /// to REQUEST_FAILED carrying just the status code. The status is not otherwise checked, so a
    /// non-2xx reply whose body parses is returned as parsed.
    /// </summary>
    private static APIResult Envelope(HttpClientResponse response)
    {
        try
        {
            var result = JsonSerializer.Deserialize<APIResult>(
                response.Content ?? "",
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (result != null)
                return result;
        }
        catch (JsonException)
        {
            // Fall through to the error below.
        }

        return ErrorCodes.Get().DorravelLLM().REQUEST_FAILED
            .GetAPIResult($"{response.StatusCode}");
    }

    /// <summary>
    /// The hosted service's URL, moved to the base that OBROVIK_PLUGIN_LLM_DORRAVEL_API_URL names when that is set.
    /// </summary>
    private string ServiceUrl(string url)
    {
        string baseUrl = _componentContext.Environment.GetEnv("OBROVIK_PLUGIN_LLM_DORRAVEL_API_URL");
        return string.IsNullOrWhiteSpace(baseUrl) ? url : baseUrl.TrimEnd('/') + new Uri(url).PathAndQuery;
    }

    public override string GetCode()
    {
        return "OBROVIK_PLUGIN_LLM_DORRAVEL";
    }

    public override string GetProvider()
    {
        return "OBROVIK_PROVIDER_LLM";
    }

    public override void Load()
    {
        this.Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Persists only the max-tokens setting. A missing, null or blank value is stored as 400, which
    /// matches the fallback in ResolveMaxTokens. Any other text is stored as given, so "abc" is
    /// saved and later ignored when it fails to parse.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        if (configs == null)
            configs = new Dictionary<string, object>();

        var maxTokensKey = OBROVIKConfiguration.Get().Plugin().DorravelLLM().MaxTokens;
        // ToString on the raw object means a numeric 800 is stored as the text "800".
        var maxTokensRaw = configs.GetValueOrDefault(maxTokensKey)?.ToString();

        _componentContext.Config.SetConfig(this.GetCode(), maxTokensKey,
            string.IsNullOrWhiteSpace(maxTokensRaw) ? DorravelLLMPluginConstants.DefaultMaxTokens.ToString() : maxTokensRaw);

        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    /// <summary>
    /// Install and UnInstall do no work and report success for every phase.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
    {
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception e)
        {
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
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    public DorravelLLMPlugin(IComponentContext componentContext, IHttpContextAccessor contextAccessor, IHWSEntitlements obrovikEntitlements)
    {
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in DorravelLLMPlugin");
        _contextAccessor = contextAccessor;
        _obrovikEntitlements = obrovikEntitlements;
    }

    /// <summary>
    /// Only chat and completion are advertised. Embed and GetModels answer CAPABILITY_NOT_SUPPORTED
    /// without contacting the service.
    /// </summary>
    public IEnumerable<LLMCapability> GetCapabilities()
    {
        return new[] { LLMCapability.Chat, LLMCapability.Completion };
    }

    public async Task<APIResult> Chat(LLMChatRequestModel request)
    {
        // A null request is treated like an empty one and so ends in MESSAGES_CANNOT_BE_EMPTY.
        request ??= new LLMChatRequestModel();

        var messages = new List<DorravelLLMChatApiMessage>();

        if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
            messages.Add(new DorravelLLMChatApiMessage { Role = "system", Content = request.SystemPrompt });

        // Entries that are null or have blank content are skipped, and a blank role becomes
        // "user". For example, system prompt "Be brief" with [null, {Role:"", Content:"Hi"},
        // {Role:"assistant", Content:" "}] yields system "Be brief" followed by user "Hi".
        foreach (var message in request.Messages ?? new List<LLMChatMessageModel>())
        {
            if (message == null || string.IsNullOrWhiteSpace(message.Content))
                continue;

            messages.Add(new DorravelLLMChatApiMessage
            {
                Role = string.IsNullOrWhiteSpace(message.Role) ? "user" : message.Role,
                Content = message.Content,
            });
        }

        // Rejected before PostChat runs, so an empty conversation is never charged.
        if (!messages.Any())
            return ErrorCodes.Get().DorravelLLM().MESSAGES_CANNOT_BE_EMPTY.GetAPIResult("");

        // Model, Temperature, TopP and StopSequences pass through untouched; only the token cap is
        // resolved.
        return await PostChat(new DorravelLLMChatApiRequest
        {
            Messages = messages,
            MaxTokens = await ResolveMaxTokens(request.MaxTokens),
            Model = request.Model,
            Temperature = request.Temperature,
            TopP = request.TopP,
            StopSequences = request.StopSequences,
        });
    }

    public async Task<APIResult> Complete(LLMCompletionRequestModel request)
    {
        request ??= new LLMCompletionRequestModel();

        // A null request gets an empty prompt and is rejected here, before any charge.
        if (string.IsNullOrWhiteSpace(request.Prompt))
            return ErrorCodes.Get().DorravelLLM().PROMPT_CANNOT_BE_EMPTY.GetAPIResult("");

        var messages = new List<DorravelLLMChatApiMessage>();
        if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
            messages.Add(new DorravelLLMChatApiMessage { Role = "system", Content = request.SystemPrompt });
        // The prompt always becomes a single user message, placed after the optional system
        // message.
        messages.Add(new DorravelLLMChatApiMessage { Role = "user", Content = request.Prompt });

        return await PostChat(new DorravelLLMChatApiRequest
        {
            Messages = messages,
            MaxTokens = await ResolveMaxTokens(request.MaxTokens),
            Model = request.Model,
            Temperature = request.Temperature,
            TopP = request.TopP,
            StopSequences = request.StopSequences,
        });
    }

    public Task<APIResult> Embed(LLMEmbeddingRequestModel request)
    {
        return Task.FromResult(ErrorCodes.Get().DorravelLLM().CAPABILITY_NOT_SUPPORTED
            .GetAPIResult("Embeddings are not served by the Dorravel LLM service"));
    }

    public Task<APIResult> GetModels(LLMModelsRequestModel request)
    {
        return Task.FromResult(ErrorCodes.Get().DorravelLLM().CAPABILITY_NOT_SUPPORTED
            .GetAPIResult("The Dorravel LLM service does not publish a model list"));
    }

    /// <summary>
    /// Charges the calling organization before the model is asked, and refunds the
    /// charge when the model then fails.
    /// </summary>
    private async Task<APIResult> PostChat(DorravelLLMChatApiRequest body)
    {
        // A non-null blocked result means the charge was refused and the model is never called. A
        // null charge with nothing blocked marks a free call, which has nothing to refund.
        var (blocked, charge) = await ChargeOpenOrganizationAsync();
        if (blocked != null)
            return blocked;

        var result = await SendChat(body);
        // Only a failed result triggers a refund, so a charged call that succeeds keeps its
        // deduction. SendChat catches its own exceptions, so every model failure arrives here as a
        // result rather than a throw.
        if (!result.Success && charge != null)
            await RefundAsync(charge);
        return result;
    }

    /// <summary>
    /// Deducts one call's charge up front, keyed on a fresh reference.
    ///
    /// Only a call with both a user and an organization claim is charged, and only when
    /// the organization's `OBROVIK_AI_CREDITS_PER_CALL` entitlement is a positive amount;
    /// otherwise the call goes on free of charge.
    /// </summary>
    private async Task<(APIResult, AiCharge)> ChargeOpenOrganizationAsync()
    {
        var caller = _contextAccessor?.HttpContext?.User;
        // A missing organization id, a missing user id or a missing entitlements service makes the
        // call free: the method returns (null, null) and PostChat goes straight to the model.
        if (!Guid.TryParse(caller?.FindFirst(JWTClaimTypes.OrganizationId.ToString())?.Value, out var organizationId) || organizationId == Guid.Empty)
            return (null, null);
        if (!Guid.TryParse(caller?.FindFirst(JWTClaimTypes.Id.ToString())?.Value, out var userId) || userId == Guid.Empty)
            return (null, null);
        if (_obrovikEntitlements == null)
            return (null, null);

        var rate = await _obrovikEntitlements.GetEntitlementByCode("OBROVIK_AI_CREDITS_PER_CALL", organizationId);
        // The entitlement value is read as an invariant-culture decimal. "2.5" charges 2.5
        // credits, while "0", "-1", "abc" or a missing entitlement leave the call free.
        if (!decimal.TryParse(rate?.Value?.ToString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amount) || amount <= 0)
            return (null, null);

        const string WalletCode = "dorravel_credits";
        // Each call gets a fresh Guid, so two identical requests are charged separately. The key
        // is used both as the transaction reference and as the idempotency key, which guards only
        // against a repeat of this one deduction.
        var key = $"ai-call:{organizationId}:{Guid.NewGuid()}";

        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = "OBROVIK_APP_DIGITAL_WALLET_DEDUCT_CREDITS",
            Data = new Dictionary<string, object>
            {
                ["UserId"] = userId,
                ["OrganizationId"] = organizationId,
                ["Amount"] = amount,
                ["WalletCode"] = WalletCode,
                ["TransactionType"] = "AI_Call",
                ["ExternalReferenceId"] = key,
                ["IdempotencyKey"] = key,
            },
        });

        if (result.Success)
            return (null, new AiCharge(userId, organizationId, amount, key));

        // An insufficient balance is reported with the per-call price. Any other wallet error is
        // passed on with its code and details, and the text is trimmed so that missing details
        // leave no trailing space.
        return result.ErrorCode == "OBROVIK_APP_DIGITAL_WALLET_INSUFFICIENT_BALANCE"
            ? (ErrorCodes.Get().DorravelLLM().NOT_ENOUGH_CREDITS.GetAPIResult($"This AI call costs {amount} credits."), null)
            : (ErrorCodes.Get().DorravelLLM().CHARGE_FAILED.GetAPIResult($"{result.ErrorCode} {result.AdditionalErrorInformation}".Trim()), null);
    }

    /// <summary>
    /// Gives a charge back when the model failed, through the same wallet. A refund that
    /// itself fails is written to the log rather than reported over the answer.
    /// </summary>
    private async Task RefundAsync(AiCharge charge)
    {
        // ExternalReferenceId repeats the deduction's key, tying the deposit to it. The ":refund"
        // suffix gives the deposit an idempotency key that differs from the deduction's, e.g.
        // "ai-call:{org}:{guid}:refund".
        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = "OBROVIK_APP_DIGITAL_WALLET_DEPOSIT_CREDITS",
            Data = new Dictionary<string, object>
            {
                ["UserId"] = charge.UserId,
                ["OrganizationId"] = charge.OrganizationId,
                ["Amount"] = charge.Amount,
                ["WalletCode"] = "dorravel_credits",
                ["TransactionType"] = "AI_Refund",
                ["ExternalReferenceId"] = charge.Key,
                ["IdempotencyKey"] = charge.Key + ":refund",
            },
        });

        // A failed refund is only logged; the caller still receives the model's original failure.
        if (!result.Success)
            Console.WriteLine($"[DorravelLLM] Refund of {charge.Amount} credits for failed call {charge.Key} not written: {result.ErrorCode} {result.AdditionalErrorInformation}");
    }

    private async Task<APIResult> SendChat(DorravelLLMChatApiRequest body)
    {
        try
        {
            var json = JsonSerializer.Serialize(body);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            // The label headers may be null when the caller has no usable ids.
            var response = await _componentContext.Http.PostAsync(ServiceUrl("https://api.llm-host.example/api/v1/llm/chat"), content, false, LabelHeaders());
            // A non-success status is reported with both the status and the raw response body.
            if (!response.IsSuccessStatusCode)
                return ErrorCodes.Get().DorravelLLM().REQUEST_FAILED
                    .GetAPIResult($"{response.StatusCode}: {response.Content}");

            // A success status still depends on the body: its Success flag decides whether
            // PostChat refunds.
            return ReadChatResponse(response.Content);
        }
        catch (Exception e)
        {
            Console.WriteLine($"[Error] {e}");
            return ErrorCodes.Get().DorravelLLM().REQUEST_FAILED.GetAPIResult("");
        }
    }

    /// <summary>
    /// A body that is not valid JSON, or is the literal null, becomes REQUEST_FAILED with the raw
    /// body as detail.
    /// </summary>
    private APIResult ReadChatResponse(string content)
    {
        try
        {
            var result = JsonSerializer.Deserialize<APIResult>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
            });
            if (result != null)
                return result;
        }
        catch (JsonException)
        {
            // Fall through to the error below with the raw body.
        }

        return ErrorCodes.Get().DorravelLLM().REQUEST_FAILED.GetAPIResult(content);
    }

    /// <summary>
    /// A positive requested value wins. Otherwise the stored setting is used when it parses to a
    /// positive int, and 400 is the last resort: a request of 0 with "800" configured gives 800,
    /// and with "abc" configured gives 400.
    /// </summary>
    private async Task<int> ResolveMaxTokens(int? requested)
    {
        if (requested.HasValue && requested.Value > 0)
            return requested.Value;

        try
        {
            var configured = (await _componentContext.Config.GetConfig(
                    this.GetCode(),
                    OBROVIKConfiguration.Get().Plugin().DorravelLLM().MaxTokens))
                ?.ToString();

            if (int.TryParse(configured, out var value) && value > 0)
                return value;
        }
        catch (Exception)
        {
            // Fall back to the default below.
        }

        return DorravelLLMPluginConstants.DefaultMaxTokens;
    }

    /// <summary>
    /// Holds exactly what RefundAsync needs to reverse one deduction: the same user, organization,
    /// amount and key.
    /// </summary>
    private sealed record AiCharge(Guid UserId, Guid OrganizationId, decimal Amount, string Key);
}
