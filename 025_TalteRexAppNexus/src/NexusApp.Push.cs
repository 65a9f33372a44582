/*
 * Web Push: the browser subscriptions the users register, their notification keywords, and the
 * sending itself. A push is encrypted for the subscription (RFC 8291, aes128gcm) and signed with
 * the app's VAPID key (RFC 8292, ES256); the push service's answer 404 or 410 marks the
 * subscription gone. Also the status reading NotifyMembers relies on (do-not-disturb).
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Nexus.Constants;
using TalteRex.App.Nexus.Models;
using TalteRex.App.Nexus.Services;

namespace TalteRex.App.Nexus;

public partial class NexusApp
{
    /// <summary>
    /// Registers browser push subscriptions and keeps the per-user status row that the people
    /// endpoints also use: SaveStatus upserts one row per user, and Status.Of derives the display
    /// fields and whether do-not-disturb is on at the moment of reading. Sending starts with
    /// GetPushSigner, which loads the private key from a secret and, as a side effect, sets
    /// _publicKey, so it must run before that key is used. SendPush then encrypts the payload with
    /// EncryptPush, signs a token for each subscription and reports endpoints the service calls
    /// gone. GetSubscriptions leaves out ids collected in ExpiredSubscriptions, reading that set
    /// under a lock. Notify keywords are a JSON list on the status row, and GetKeywordHits matches
    /// them as whole words.
    /// </summary>
    private const string PushSubscriptions = NexusAppCollections.PushSubscriptions;
    private const string UserStatus = NexusAppCollections.UserStatus;

    #region Subscriptions and keywords

    public Task<APIResult> GetPushConfig(object obj) => Execute(async () =>
    {
        await GetCurrentUserId();
        // Push is reported as enabled only when a public key is configured. The key is returned so
        // the browser can subscribe with it.
        string? publicKey = (await _componentContext.Config.GetConfig(Code, VapidPublicKey))?.ToString();
        return Success.SETTINGS_LOADED.GetAPIResult(new { Enabled = !string.IsNullOrEmpty(publicKey), PublicKey = publicKey });
    });

    public Task<APIResult> SavePushSubscription(object obj) => Execute(async () =>
    {
        PushSubscriptionModel input = Input<PushSubscriptionModel>(obj);
        Guid userId = await GetCurrentUserId();
        byte[]? key = FromBase64Url(input.P256dh);
        byte[]? auth = FromBase64Url(input.Auth);
        // The endpoint must be an absolute http or https URI. P256dh must decode to a 65-byte
        // uncompressed P-256 point, whose first byte is 0x04, and Auth must decode to 16 bytes.
        if (!Uri.TryCreate(input.Endpoint, UriKind.Absolute, out Uri? endpoint) || endpoint.Scheme is not ("https" or "http")
            || key is not { Length: 65 } || key[0] != 0x04 || auth is not { Length: 16 })
            throw Fail(Errors.INVALID_PUSH_SUBSCRIPTION);

        // One row per endpoint: a browser that subscribes again replaces its keys.
        NexusRecord? existing = await _store.FindOne(PushSubscriptions, [NexusStore.Where("Endpoint", input.Endpoint, AttributeCondition.Equal)]);
        // Updating an existing row also rewrites User, so an endpoint registered again by another
        // user moves to that user.
        Dictionary<string, object?> row = new() { ["User"] = userId, ["Endpoint"] = input.Endpoint, ["P256dh"] = input.P256dh, ["Auth"] = input.Auth };
        if (existing is null) await _store.Insert(PushSubscriptions, row, userId);
        else await _store.Update(PushSubscriptions, existing.Id, row);
        return Success.SETTINGS_LOADED.GetAPIResult(new { Saved = true });
    });

    public Task<APIResult> DeletePushSubscription(object obj) => Execute(async () =>
    {
        PushSubscriptionModel input = Input<PushSubscriptionModel>(obj);
        Guid userId = await GetCurrentUserId();
        // Only the caller's rows for that endpoint are deleted. A null endpoint is searched as "",
        // which SavePushSubscription never stores.
        foreach (NexusRecord row in await _store.Find(PushSubscriptions, [NexusStore.Where("User", userId), NexusStore.Where("Endpoint", input.Endpoint ?? "")]))
            await _store.Delete(PushSubscriptions, row.Id);
        return Success.SETTINGS_LOADED.GetAPIResult(new { Saved = false });
    });

    public Task<APIResult> GetNotifyKeywords(object obj) => Execute(async () =>
    {
        Guid userId = await GetCurrentUserId();
        NexusRecord? status = await GetStatusRow(userId);
        return Success.SETTINGS_LOADED.GetAPIResult(new NotifyKeywordsModel { Keywords = Parse<List<string>>(status?.GetString("Keywords")) ?? new() });
    });

    public Task<APIResult> SetNotifyKeywords(object obj) => Execute(async () =>
    {
        NotifyKeywordsModel input = Input<NotifyKeywordsModel>(obj);
        Guid userId = await GetCurrentUserId();
        // Keywords are trimmed and lowercased, kept when 2 to 50 characters long, de-duplicated,
        // and capped at 20. For example, ["  Deploy ", "deploy", "x"] becomes ["deploy"].
        List<string> keywords = (input.Keywords ?? new()).Select(k => k.Trim().ToLowerInvariant())
            .Where(k => k.Length >= 2 && k.Length <= 50).Distinct().Take(20).ToList();
        await SaveStatus(userId, new() { ["Keywords"] = Json(keywords) });
        return Success.SETTINGS_LOADED.GetAPIResult(new NotifyKeywordsModel { Keywords = keywords });
    });

    #endregion

    #region Status rows

    /// <summary>
    /// Returns the first status row whose User matches, or null when the user has none yet.
    /// </summary>
    private Task<NexusRecord?> GetStatusRow(Guid userId) => _store.FindOne(UserStatus, [NexusStore.Where("User", userId)]);

    private async Task SaveStatus(Guid userId, Dictionary<string, object?> values)
    {
        // A user's first write inserts a copy of the values with User added; later writes go to
        // the same row.
        if (await GetStatusRow(userId) is NexusRecord row) await _store.Update(UserStatus, row.Id, values);
        else await _store.Insert(UserStatus, new(values) { ["User"] = userId }, userId);
    }

    /// <summary>Status rows of the channel's members.</summary>
    private async Task<List<NexusRecord>> GetChannelStatuses(Guid channelId)
    {
        List<Guid> members = await GetChannelMemberIds(channelId);
        // An empty channel skips the query. Members without a status row are left out of the
        // result.
        return members.Count == 0 ? new()
            : await _store.Find(UserStatus, [NexusStore.Where("User", members.ToArray(), AttributeCondition.Includes)]);
    }

    /// <summary>Reads a status row; do-not-disturb is on until DndUntil or inside the weekly window.</summary>
    private static class Status
    {
        public static UserStatusDto Of(IReadOnlyDictionary<string, object?> values)
        {
            // Copies the values into a NexusRecord so its typed getters can read them.
            NexusRecord row = new(values.ToDictionary(v => v.Key, v => v.Value));
            DateTime now = DateTime.UtcNow;
            // An expired custom status hides Emoji, Text and ExpiresAt but leaves Away as it was.
            bool expired = row.GetDate("ExpiresAt") is DateTime expires && expires <= now;
            UserStatusDto status = new()
            {
                UserId = row.GetGuid("User") ?? Guid.Empty,
                Emoji = expired ? null : row.GetString("Emoji"),
                Text = expired ? null : row.GetString("Text"),
                ExpiresAt = expired ? null : row.GetDate("ExpiresAt"),
                Away = row.GetBool("Away"),
                DndUntil = row.GetDate("DndUntil") is DateTime until && until > now ? until : null,
                DndStart = row.GetString("DndStart"),
                DndEnd = row.GetString("DndEnd"),
                DndTimeZone = row.GetString("DndTimeZone"),
                DndDays = Parse<List<int>>(row.GetString("DndDays")),
            };
            // DND is active while DndUntil is in the future, or while the weekly window holds now.
            status.DndActive = status.DndUntil != null || InWindow(status, now);
            return status;
        }

        /// <summary>Whether now falls in the weekly window; a window past midnight belongs to the day it starts.</summary>
        private static bool InWindow(UserStatusDto s, DateTime utcNow)
        {
            // An unreadable or missing start or end means there is no window.
            if (!TimeSpan.TryParse(s.DndStart, out TimeSpan start) || !TimeSpan.TryParse(s.DndEnd, out TimeSpan end)) return false;
            // An unknown zone falls back to UTC, so the window is still checked.
            TimeZoneInfo zone = FindZone(s.DndTimeZone ?? "UTC") ?? TimeZoneInfo.Utc;
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(utcNow, zone);
            List<int> days = s.DndDays is { Count: > 0 } ? s.DndDays : [0, 1, 2, 3, 4, 5, 6];
            TimeSpan time = local.TimeOfDay;
            // A same-day window is half-open, from start up to but not including end. When start
            // equals end, the window is empty.
            if (start <= end) return days.Contains((int)local.DayOfWeek) && time >= start && time < end;
            // An overnight window belongs to the day it starts. For a 22:00 to 07:00 window on
            // Friday only, for example, Friday at 23:00 is inside, and Saturday at 06:00 is inside
            // because (6 + 6) % 7 = 5 is Friday. Friday at 06:00 is inside only if Thursday is
            // listed.
            return (days.Contains((int)local.DayOfWeek) && time >= start)
                || (days.Contains(((int)local.DayOfWeek + 6) % 7) && time < end);
        }
    }

    #endregion

    #region Sending

    private async Task<string?> GetVapidSecret()
    {
        try
        {
            // Any failure to read the secret is logged at debug level and treated as no key, so
            // pushes are skipped instead of throwing.
            return await _componentContext.Config.GetSecret(Code, VapidSecretKey);
        }
        catch (Exception e)
        {
            _logger.LogDebug(e, "Nexus: no push key");
            return null;
        }
    }

    /// <summary>The VAPID signer, and its public key into _publicKey.</summary>
    private async Task<ECDsa?> GetPushSigner()
    {
        // The secret is a base64 PKCS#8 private key. Without one there is no signer, and the
        // caller owns the ECDsa that is returned.
        string? secret = await GetVapidSecret();
        if (string.IsNullOrEmpty(secret)) return null;
        ECDsa signer = ECDsa.Create();
        signer.ImportPkcs8PrivateKey(Convert.FromBase64String(secret), out _);
        ECParameters p = signer.ExportParameters(false);
        // The public key is the uncompressed point, 0x04 followed by X and Y, encoded as base64url
        // for the k= part of the Authorization header.
        _publicKey = Base64Url([0x04, .. p.Q.X!, .. p.Q.Y!]);
        return signer;
    }

    /// <summary>Every stored subscription but those the push service reported gone.</summary>
    private List<NexusRecord> GetSubscriptions()
    {
        // Loads every subscription in the store, synchronously, before filtering.
        List<NexusRecord> all = _store.Find(PushSubscriptions).GetAwaiter().GetResult();
        // ExpiredSubscriptions is a shared set, so it is read under its own lock.
        lock (ExpiredSubscriptions)
            return all.Where(s => !ExpiredSubscriptions.Contains(s.Id)).ToList();
    }

    private async Task<string> GetMessageAuthor(MessageDto message)
    {
        // The name shown is chosen in order: the app name, then the message's author name, then
        // the author's directory display name, then empty.
        if (!string.IsNullOrWhiteSpace(message.AppName)) return message.AppName;
        if (!string.IsNullOrWhiteSpace(message.AuthorName)) return message.AuthorName;
        return (await _directory.Get(message.AuthorId))?.DisplayName ?? "";
    }

    private async Task<string> GetMessageLocation(MessageDto message)
    {
        NexusRecord? channel = await _store.GetById(Channels, message.ChannelId);
        // Returns an empty string for a missing or direct channel, and otherwise " in #name", with
        // a leading space so it can be appended straight to other text.
        return channel is null || IsDirect(channel) ? "" : " in #" + channel.GetString("Name");
    }

    /// <summary>A one-line text of the message: mention tokens become names, else what it carries.</summary>
    private static string PushText(MessageDto message)
    {
        // Each MentionToken match becomes "@" followed by its first capture group. Line breaks
        // become spaces so the text stays on one line.
        string text = MentionToken.Replace(message.Body ?? "", "@$1").Replace('\n', ' ').Trim();
        // A message with no body text falls back to its poll question, then its card title, then
        // its attachment names, and finally to "".
        if (text.Length > 0) return text;
        if (message.Poll is not null) return "📊 " + message.Poll.Question;
        if (message.Card is not null) return message.Card.Title;
        if (message.Attachments.Count > 0) return "📎 " + string.Join(", ", message.Attachments.Select(a => a.Name));
        return "";
    }

    /// <summary>For each recipient, the first of their keywords the message holds.</summary>
    private async Task<Dictionary<Guid, string>> GetKeywordHits(MessageDto message, List<Guid> recipients)
    {
        Dictionary<Guid, string> hits = new();
        if (recipients.Count == 0) return hits;
        // The body is lowercased because stored keywords are already lowercase.
        string body = (message.Body ?? "").ToLowerInvariant();
        foreach (NexusRecord row in await _store.Find(UserStatus, [NexusStore.Where("User", recipients.ToArray(), AttributeCondition.Includes)]))
        {
            // The escaped keyword must be bounded by the text's ends or by non-word characters.
            // For example, "deploy" matches "Deploy now!" but not "redeploy". Only the first match
            // in the stored order is kept.
            string? hit = (Parse<List<string>>(row.GetString("Keywords")) ?? new())
                .FirstOrDefault(k => Regex.IsMatch(body, @"(^|\W)" + Regex.Escape(k) + @"($|\W)"));
            // Recipients without a status row, or with no match, get no entry.
            if (hit is not null && row.GetGuid("User") is Guid user) hits[user] = hit;
        }
        return hits;
    }

    /// <summary>Sends one push; true when the push service says the subscription is gone.</summary>
    private async Task<bool> SendPush(NexusRecord subscription, string payload, string publicKey, ECDsa signer)
    {
        try
        {
            string endpoint = subscription.GetString("Endpoint") ?? "";
            // The null-forgiving operators rely on the keys having passed validation when the
            // subscription was saved.
            byte[] body = EncryptPush(Encoding.UTF8.GetBytes(payload), FromBase64Url(subscription.GetString("P256dh"))!, FromBase64Url(subscription.GetString("Auth"))!);
            // The audience is the endpoint's scheme, host and port, with no path.
            string audience = new Uri(endpoint).GetLeftPart(UriPartial.Authority);
            // Builds a JWT whose header and claims are encoded as base64url. The token expires 12
            // hours from now.
            string token = Base64Url(Encoding.UTF8.GetBytes("{\"typ\":\"JWT\",\"alg\":\"ES256\"}")) + "."
                + Base64Url(Encoding.UTF8.GetBytes(Json(new Dictionary<string, object>
                {
                    ["aud"] = audience,
                    ["exp"] = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds(),
                    ["sub"] = "mailto:nexus@" + (_contextAccessor?.HttpContext?.Request.Host.Host ?? "localhost"),
                })));
            // SignData returns the 64-byte r||s form by default, which is the format an ES256 JWT
            // signature uses.
            token += "." + Base64Url(signer.SignData(Encoding.ASCII.GetBytes(token), HashAlgorithmName.SHA256));

            ByteArrayContent content = new(body);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Headers.ContentEncoding.Add("aes128gcm");
            HttpClientResponse response = await _componentContext.Http.PostAsync(endpoint, content, false, new Dictionary<string, string>
            {
                ["Authorization"] = $"vapid t={token}, k={publicKey}",
                ["TTL"] = "86400",
            });
            // Only 404 and 410 mark a subscription as gone; any other status counts as delivered
            // or retryable.
            return response.StatusCode is 404 or 410;
        }
        catch (Exception e)
        {
            // The failure is logged and reported as not gone, so the exception does not reach the
            // caller and the subscription is kept.
            _logger.LogWarning(e, "Nexus: push to {Subscription} failed", subscription.Id);
            return false;
        }
    }

    /// <summary>RFC 8291: one aes128gcm record for the user agent's key and auth secret.</summary>
    private static byte[] EncryptPush(byte[] plaintext, byte[] userAgentKey, byte[] authSecret)
    {
        using ECDiffieHellman local = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        // A fresh key pair is made for each message. Its public point is sent in the header so the
        // browser can derive the same secret.
        ECParameters localParameters = local.ExportParameters(false);
        // This is the 65-byte uncompressed form, with 0x04, then the 32-byte X, then the 32-byte
        // Y.
        byte[] localPublic = [0x04, .. localParameters.Q.X!, .. localParameters.Q.Y!];
        using ECDiffieHellman remote = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = userAgentKey[1..33], Y = userAgentKey[33..65] },
        });
        // The ECDH secret comes from the message's own key and the browser's key, which is split
        // into X at bytes 1 to 32 and Y at bytes 33 to 64.
        byte[] shared = local.DeriveRawSecretAgreement(remote.PublicKey);
        // The 32-byte input key uses the subscription's auth secret as salt. Its info binds both
        // public keys, the browser's first.
        byte[] ikm = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, authSecret,
            [.. Encoding.ASCII.GetBytes("WebPush: info\0"), .. userAgentKey, .. localPublic]);
        // A random 16-byte salt per message makes the derived content key and nonce differ on each
        // send.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        byte[] key = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 16, salt, Encoding.ASCII.GetBytes("Content-Encoding: aes128gcm\0"));
        byte[] nonce = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 12, salt, Encoding.ASCII.GetBytes("Content-Encoding: nonce\0"));

        // The trailing 0x02 is the padding delimiter that marks the last record; the payload is
        // sent as this one record.
        byte[] padded = [.. plaintext, 0x02];
        byte[] cipher = new byte[padded.Length];
        byte[] tag = new byte[16];
        // The 16-byte tag follows the ciphertext. The header is 86 bytes: a 16-byte salt, a 4-byte
        // record size, a 1-byte key length and a 65-byte key. A 100-byte payload therefore becomes
        // 86 + 101 + 16 = 203 bytes.
        using (AesGcm aes = new(key, 16)) aes.Encrypt(nonce, padded, cipher, tag);
        // Header: salt, record size 4096, key id length, the sender's public key.
        return [.. salt, 0, 0, 0x10, 0, (byte)localPublic.Length, .. localPublic, .. cipher, .. tag];
    }

    private static byte[]? FromBase64Url(string? text)
    {
        // Blank input gives null, which SavePushSubscription treats as invalid.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Maps the URL-safe alphabet back to standard base64.
        string b = text.Trim().Replace('-', '+').Replace('_', '/');
        try
        {
            // Padding is restored to a multiple of 4. For example, 22 characters gain two '=' and
            // 20 gain none.
            return Convert.FromBase64String(b.PadRight(b.Length + (4 - b.Length % 4) % 4, '='));
        }
        catch (FormatException)
        {
            // Malformed input returns null instead of throwing.
            return null;
        }
    }

    #endregion
}
