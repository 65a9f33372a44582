/*
 * Stand-in for the hosted LLM routes that the Dorravel LLM plugin calls (through
 * OBROVIK_PLUGIN_LLM_DORRAVEL_API_URL). It runs no model: a chat is answered from its own input.
 *   POST /api/v1/llm/chat   { Messages [{ Role, Content }], MaxTokens, Model?, StopSequences? } ->
 *        Data { Model, Text, FinishReason, Usage }: the reply repeats the last user message, cut
 *        before the first stop sequence, and after MaxTokens words (FinishReason "length");
 *        tokens are counted as words. A conversation without content answers 400.
 *   POST /api/v1/instance/scoped-tokens   { Service, UserId, OrganizationId? } -> Data { Token, Service,
 *        ExpiresAt }: the claims signed with a key made at start, valid for an hour
 *   GET  /api/v1/instance/llm/sub-limits  the monthly credit limits set per organization
 *   PUT  /api/v1/instance/llm/sub-limits  { OrganizationId, MonthlyCredits } sets one; null removes it
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public static class Llm
{
    public static void MapLlm(this WebApplication app)
    {
        var signingKey = RandomNumberGenerator.GetBytes(32);
        var limits = new ConcurrentDictionary<Guid, long>();
        IResult Ok(object data) => Results.Json(new { Success = true, Data = data });
        IResult Fail(string code, string information) => Results.Json(new { Success = false, ErrorCode = code, AdditionalErrorInformation = information }, statusCode: 400);
        string[] Words(string? text) => text?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries) ?? [];

        app.MapPost("/api/v1/llm/chat", (ChatRequest request) =>
        {
            var messages = (request.Messages ?? []).Where(m => !string.IsNullOrWhiteSpace(m.Content)).ToList();
            if (messages.Count == 0) return Fail("LLM_NO_MESSAGES", "At least one message with content is required.");
            string text = (messages.LastOrDefault(m => m.Role == "user") ?? messages[^1]).Content!;
            foreach (var stop in (request.StopSequences ?? []).Where(s => s.Length > 0))
            {
                int at = text.IndexOf(stop, StringComparison.Ordinal);
                if (at >= 0) text = text[..at];
            }
            var words = Words(text);
            bool cut = request.MaxTokens > 0 && words.Length > request.MaxTokens;
            if (cut) words = words[..request.MaxTokens];
            int promptTokens = messages.Sum(m => Words(m.Content).Length);
            return Ok(new
            {
                Model = request.Model ?? "default",
                Text = string.Join(' ', words),
                FinishReason = cut ? "length" : "stop",
                Usage = new { PromptTokens = promptTokens, CompletionTokens = words.Length, TotalTokens = promptTokens + words.Length }
            });
        });

        app.MapPost("/api/v1/instance/scoped-tokens", (ScopedTokenRequest request) =>
        {
            if (!Guid.TryParse(request.UserId, out var userId) || userId == Guid.Empty) return Fail("USER_REQUIRED", "UserId is required.");
            var expiresAt = DateTimeOffset.UtcNow.AddHours(1);
            string claims = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { request.Service, UserId = userId, request.OrganizationId, Expires = expiresAt.ToUnixTimeSeconds() }));
            string token = claims + "." + Convert.ToHexString(HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes(claims)));
            return Ok(new { Token = token, request.Service, ExpiresAt = expiresAt.ToString("O") });
        });

        app.MapGet("/api/v1/instance/llm/sub-limits", () =>
            Ok(limits.OrderBy(l => l.Key).Select(l => new { OrganizationId = l.Key, MonthlyCredits = l.Value }).ToList()));

        app.MapPut("/api/v1/instance/llm/sub-limits", (SubLimit limit) =>
        {
            if (limit.OrganizationId == Guid.Empty) return Fail("ORGANIZATION_REQUIRED", "OrganizationId is required.");
            if (limit.MonthlyCredits < 0) return Fail("LIMIT_NOT_VALID", "MonthlyCredits cannot be negative.");
            if (limit.MonthlyCredits is long credits) limits[limit.OrganizationId] = credits;
            else limits.TryRemove(limit.OrganizationId, out _);
            return Ok(limit);
        });
    }
}

record ChatMessage(string? Role, string? Content);
record ChatRequest(List<ChatMessage>? Messages, int MaxTokens, string? Model, List<string>? StopSequences);
record ScopedTokenRequest(string? Service, string? UserId, string? OrganizationId);
record SubLimit(Guid OrganizationId, long? MonthlyCredits);
