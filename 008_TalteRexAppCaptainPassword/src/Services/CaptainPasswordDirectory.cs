/*
 * Resolves vault users through the host: an email becomes a user id, and a set of ids becomes a
 * dictionary of roster summaries. A static counter per caller caps lookups in each UTC minute.
 * Both lookups go through the store's RunRaw, so they share its warm-up retries, and both answer a
 * failure with an empty result rather than an exception. ReadPeople turns the provider's user
 * payload into CaptainPasswordPerson values, whether it arrives as typed summaries or as JSON, and
 * drops entries that have no readable id.
 */
using System.Collections.Concurrent;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;

namespace TalteRex.App.Captain.Password.Services;

/// <summary>A bounded roster summary for the rendered component. Unknown users are simply absent.</summary>
internal sealed class CaptainPasswordPerson
{
    public Guid UserId { get; init; }
    public string Username { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Email { get; init; } = "";
    public string? Photo { get; init; }
}

/// <summary>Serialized server-side user lookup with bounded per-user rate limiting.</summary>
internal sealed class CaptainPasswordDirectory
{
    // Directory lookup makes this App an oracle for the host-owned user list, so each end user gets a
    // small bounded key-discovery budget.
    private static readonly ConcurrentDictionary<Guid, (long Minute, int Count)> LookupBudget = new();
    private readonly CaptainPasswordStore _store;

    public CaptainPasswordDirectory(CaptainPasswordStore store) => _store = store;

    public async Task<Guid> FindUserIdByEmail(string email)
    {
        // Blank input returns Guid.Empty without calling the provider, the same value as for an
        // unknown email or a failed call.
        if (string.IsNullOrWhiteSpace(email)) return Guid.Empty;
        var result = await _store.RunRaw(Actions.Get().Provider().Authentication().FindUserIdByEmail,
            new FindUserIdByEmailModel { Email = email.Trim() });
        // Data is rendered as invariant-culture text and parsed, so both a Guid and its string
        // form work; anything unparseable yields Guid.Empty.
        return result is { Success: true, Data: not null }
            && Guid.TryParse(Convert.ToString(result.Data, System.Globalization.CultureInfo.InvariantCulture), out var id)
                ? id : Guid.Empty;
    }

    public async Task<Dictionary<Guid, CaptainPasswordPerson>> GetPeople(IReadOnlyCollection<Guid> ids)
    {
        var people = new Dictionary<Guid, CaptainPasswordPerson>();
        // Empty ids are dropped and duplicates collapsed, so [a, a, Empty, b] asks for [a, b];
        // input of only empty ids makes no call.
        var wanted = ids.Where(id => id != Guid.Empty).Distinct().ToList();
        if (wanted.Count == 0) return people;
        var result = await _store.RunRaw(Actions.Get().Provider().Authentication().GetUsersByIds, new GetUsersByIdsModel { Ids = wanted });
        if (result is not { Success: true, Data: not null }) return people;
        // Keying by UserId means a repeated id keeps its last entry, and ids the provider does not
        // return are simply absent.
        foreach (var person in ReadPeople(result.Data)) if (person.UserId != Guid.Empty) people[person.UserId] = person;
        return people;
    }

    public static bool TrySpendLookup(Guid caller)
    {
        // Whole minutes in UTC ticks; a change of this value resets the count, so the window is a
        // fixed calendar minute, not a sliding sixty seconds.
        var minute = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMinute;
        bool allowed = false;
        // A first call stores count 1 and is allowed. Within the same minute, counts below 30 are
        // bumped and allowed, so the 30th call is the last one allowed and the 31st gets false
        // with the entry unchanged. A new minute restarts at 1.
        LookupBudget.AddOrUpdate(caller,
            _ => { allowed = true; return (minute, 1); },
            (_, current) =>
            {
                if (current.Minute != minute) { allowed = true; return (minute, 1); }
                if (current.Count < 30) { allowed = true; return (minute, current.Count + 1); }
                allowed = false; return current;
            });
        return allowed;
    }

    private static List<CaptainPasswordPerson> ReadPeople(object data)
    {
        var result = new List<CaptainPasswordPerson>();
        if (data is IEnumerable<UserSummary> many) { result.AddRange(many.Select(FromSummary)); return result; }
        if (data is UserSummary one) { result.Add(FromSummary(one)); return result; }
        try
        {
            // A string is parsed as JSON text; any other object is serialized first, so
            // dictionaries and other shapes are read the same way.
            using var document = System.Text.Json.JsonDocument.Parse(data as string ?? System.Text.Json.JsonSerializer.Serialize(data));
            if (document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var element in document.RootElement.EnumerateArray()) { var p = FromElement(element); if (p is not null) result.Add(p); }
            else if (document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object) { var p = FromElement(document.RootElement); if (p is not null) result.Add(p); }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // The people read before the failure are returned, which is none when the parse itself
            // fails; cancellation still propagates.
            Console.Error.WriteLine("[captain-password] Directory provider returned an unreadable user summary payload.");
        }
        return result;
    }

    private static CaptainPasswordPerson FromSummary(UserSummary summary) => new()
    {
        UserId = summary.Id, Username = summary.Username,
        DisplayName = summary.DisplayName, Email = summary.Email, Photo = summary.Photo,
    };

    private static CaptainPasswordPerson? FromElement(System.Text.Json.JsonElement element)
    {
        // Non-object entries and objects without a parseable Id are skipped rather than failing
        // the whole read.
        if (element.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
        var id = ReadGuid(element, nameof(UserSummary.Id));
        if (id == Guid.Empty) return null;
        // DisplayName falls back to a Fullname property and then to empty; only Photo stays null
        // when absent.
        return new CaptainPasswordPerson
        {
            UserId = id,
            Username = ReadString(element, nameof(UserSummary.Username)) ?? "",
            DisplayName = ReadString(element, nameof(UserSummary.DisplayName)) ?? ReadString(element, "Fullname") ?? "",
            Email = ReadString(element, nameof(UserSummary.Email)) ?? "",
            Photo = ReadString(element, nameof(UserSummary.Photo)),
        };
    }

    private static Guid ReadGuid(System.Text.Json.JsonElement element, string name)
        => Guid.TryParse(ReadString(element, name), out var value) ? value : Guid.Empty;

    private static string? ReadString(System.Text.Json.JsonElement element, string name)
    {
        // Names match case-insensitively and the first match wins. A string gives its value and
        // null gives null; numbers, booleans, objects and arrays give raw JSON text, so 42 becomes
        // "42" and, as an Id, fails to parse.
        foreach (var property in element.EnumerateObject())
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                return property.Value.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.String => property.Value.GetString(),
                    System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null => null,
                    _ => property.Value.GetRawText(),
                };
        return null;
    }
}
