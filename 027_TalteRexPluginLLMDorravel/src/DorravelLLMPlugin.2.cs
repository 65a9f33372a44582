/*
 * Adapts the host's LLM provider contract to one remote chat endpoint. Chat and Complete each turn
 * their input into a role-tagged message list, fill in a token limit through ResolveMaxTokens, and
 * hand the body to PostChat. PostChat returns either the service's own APIResult or a
 * REQUEST_FAILED result. Embed and GetModels answer with CAPABILITY_NOT_SUPPORTED and make no
 * network call. The injected component context is the shared state: it supplies the HTTP client,
 * and it holds the config store where SaveConfiguration writes the max-token setting that
 * ResolveMaxTokens later reads.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.LLM;
using TalteRex.Plugin.LLM.Dorravel.Constants;
using TalteRex.Plugin.LLM.Dorravel.Extensions;
using TalteRex.Plugin.LLM.Dorravel.Models;

namespace TalteRex.Plugin.LLM.Dorravel
{
    /// <summary>
    /// Thin client that routes chat and completion requests through the
    /// licensing service's stateless LLM endpoint.
    /// </summary>
    public class DorravelLLMPlugin : TalteRexPluginBase, ILLMProviderPlugin
    {
        /// <summary>
        /// Host services supplied at construction; every HTTP call and every config read or write
        /// goes through it.
        /// </summary>
        private readonly IComponentContext _componentContext;

        /// <summary>
        /// This code is also the config scope for the max-tokens setting in both SaveConfiguration
        /// and ResolveMaxTokens, so both methods find the same entry only while they share it.
        /// </summary>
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
            Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        /// <summary>
        /// Stores the max-token setting as text without checking that it is numeric; a bad value
        /// such as "abc" is ignored later by ResolveMaxTokens, which then falls back to 400.
        /// </summary>
        public override APIResult SaveConfiguration(Dictionary<string, object?> configs)
        {
            configs ??= [];

            string key = OBROVIKConfiguration.Get().Plugin().DorravelLLM().MaxTokens;
            string? maxTokens = configs.GetValueOrDefault(key)?.ToString();

            // A missing or blank entry stores the default instead, e.g. saving an empty dictionary
            // writes "400" under the key.
            _componentContext.Config.SetConfig(GetCode(), key,
                string.IsNullOrWhiteSpace(maxTokens) ? DorravelLLMPluginConstants.DefaultMaxTokens.ToString() : maxTokens);

            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object?>? user)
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

        /// <summary>
        /// A null context throws at once, since every request path and every config access depends
        /// on it.
        /// </summary>
        public DorravelLLMPlugin(IComponentContext componentContext)
        {
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in DorravelLLMPlugin");
        }

        // ILLMProviderPlugin

        public IEnumerable<LLMCapability> GetCapabilities()
        {
            // Kept in line with Embed and GetModels, which reject their calls.
            return new[] { LLMCapability.Chat, LLMCapability.Complete };
        }

        public async Task<APIResult> Chat(LLMChatRequestModel request)
        {
            // A null request is treated as empty, so it ends at the empty-messages check instead
            // of throwing.
            request ??= new LLMChatRequestModel();

            List<DorravelLLMChatApiMessage> messages = [];
            // The system prompt is added first so that it precedes the conversation turns.
            if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
                messages.Add(new DorravelLLMChatApiMessage { Role = "system", Content = request.SystemPrompt! });
            foreach (LLMChatMessageModel message in request.Messages ?? new List<LLMChatMessageModel>())
            {
                // Null entries and entries with blank content are dropped; an entry with a blank
                // role is sent as a user turn.
                if (message is null || string.IsNullOrWhiteSpace(message.Content)) continue;
                messages.Add(new DorravelLLMChatApiMessage { Role = string.IsNullOrWhiteSpace(message.Role) ? "user" : message.Role, Content = message.Content });
            }

            // Fails without a network call only when nothing is left after filtering; a system
            // prompt alone still counts, e.g. SystemPrompt set with no messages sends a
            // one-message request.
            if (!messages.Any())
                return ErrorCodes.Get().DorravelLLM().MESSAGES_CANNOT_BE_EMPTY.GetAPIResult();

            return await PostChat(new DorravelLLMChatApiRequest
            {
                Messages = messages,
                MaxTokens = ResolveMaxTokens(request.MaxTokens),
                Model = request.Model,
                Temperature = request.Temperature,
                TopP = request.TopP,
                StopSequences = request.StopSequences,
            });
        }

        public async Task<APIResult> Complete(LLMCompletionRequestModel request)
        {
            // A null request becomes empty, so it fails at the prompt check with
            // PROMPT_CANNOT_BE_EMPTY.
            request ??= new LLMCompletionRequestModel();

            if (string.IsNullOrWhiteSpace(request.Prompt))
                return ErrorCodes.Get().DorravelLLM().PROMPT_CANNOT_BE_EMPTY.GetAPIResult();

            List<DorravelLLMChatApiMessage> messages = [];
            if (!string.IsNullOrWhiteSpace(request.SystemPrompt))
                messages.Add(new DorravelLLMChatApiMessage { Role = "system", Content = request.SystemPrompt! });
            // The prompt is sent as a single user turn, after the optional system message.
            messages.Add(new DorravelLLMChatApiMessage { Role = "user", Content = request.Prompt });

            return await PostChat(new DorravelLLMChatApiRequest
            {
                Messages = messages,
                MaxTokens = ResolveMaxTokens(request.MaxTokens),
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
        /// The licensing endpoint returns its own APIResult, which is passed
        /// through as-is.
        /// </summary>
        private async Task<APIResult> PostChat(DorravelLLMChatApiRequest body)
        {
            try
            {
                string payload = JsonSerializer.Serialize(body);
                using var content = new StringContent(payload, Encoding.UTF8, "application/json");
                var response = await _componentContext.Http.PostAsync(DorravelLLMPluginConstants.ChatUrl, content);
                // A non-success status is reported as REQUEST_FAILED with the status and the body
                // text, and the body is not parsed.
                if (!response.IsSuccessStatusCode)
                    return ErrorCodes.Get().DorravelLLM().REQUEST_FAILED.GetAPIResult($"{response.StatusCode}: {response.Content}");

                return ReadChatResponse(response.Content);
            }
            catch (Exception ex)
            {
                // Any exception from serialization, transport or parsing becomes REQUEST_FAILED
                // carrying only the exception message.
                return ErrorCodes.Get().DorravelLLM().REQUEST_FAILED.GetAPIResult(ex.Message);
            }
        }

        private APIResult ReadChatResponse(string? content)
        {
            try
            {
                // Case-insensitive matching lets camelCase or PascalCase fields bind to APIResult.
                // A null body throws ArgumentNullException, which this method does not catch, so
                // it ends in PostChat's handler.
                APIResult? result = JsonSerializer.Deserialize<APIResult>(content!,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // A literal JSON null body deserializes to null and drops to the fallback below.
                if (result is not null)
                    return result;
            }
            catch (JsonException)
            {
                // fall through to the generic shape below
            }

            // The raw body text becomes the detail of REQUEST_FAILED.
            return ErrorCodes.Get().DorravelLLM().REQUEST_FAILED.GetAPIResult(content);
        }

        /// <summary>
        /// Picks the token limit in this order: a positive requested value, then a positive integer
        /// from config, then 400. E.g. requested 0 with config "250" gives 250; requested null with
        /// config "-5" gives 400.
        /// </summary>
        private int ResolveMaxTokens(int? requested)
        {
            if (requested.HasValue && requested.Value > 0) return requested.Value;
            try
            {
                // Blocks on the async config read because this method is synchronous; any failure
                // in the read is swallowed and the default is used.
                object? configured = _componentContext.Config.GetConfig(GetCode(),
                    OBROVIKConfiguration.Get().Plugin().DorravelLLM().MaxTokens).GetAwaiter().GetResult();
                if (configured is not null && int.TryParse(configured.ToString(), out int n) && n > 0) return n;
            }
            catch (Exception)
            {
                // fall through to the default below
            }
            return DorravelLLMPluginConstants.DefaultMaxTokens;
        }
    }
}
