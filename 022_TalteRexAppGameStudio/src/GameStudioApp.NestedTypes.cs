/*
 * Lets a player report another player's profile, and defines the nested data shapes and economy
 * rules that the rest of the game studio app shares. ClientReportProfile hands a lambda to
 * RunProfileClient, which receives a ProfileCall. The lambda checks the target and kind, applies a
 * per-reporter limit, resolves an optional game code, and stores an OPEN report under the client
 * key's organisation. EconomyRules reads one game's settings and falls back to built-in defaults
 * where a setting is absent. The static patterns, caches and time spans are shared by every
 * instance, and the caches pair each cached value with a DateTime.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using TalteRex.App.GameStudio.Helpers;
using TalteRex.App.GameStudio.Rules;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.AspNetCore.Http;

namespace TalteRex.App.GameStudio;

public partial class GameStudioApp : TalteRexAppBase
{
    /// <summary>
    /// Carries one profile-scoped request; Now is set once at construction, so every step of the
    /// call sees the same timestamp.
    /// </summary>
    private sealed class ProfileCall
    {
        public required Dictionary<string, object?> Input { get; init; }
        public required ClientKeyInfo Key { get; init; }
        public required Dictionary<string, object?> Device { get; init; }
        public required Dictionary<string, object?> Profile { get; init; }
        public required string ClientIp { get; init; }
        public Guid ProfileId => Uuid(Profile, "ProfileId") ?? Guid.Empty;
        public DateTime Now { get; } = DateTime.UtcNow;
    }

    public Task<APIResult> ClientReportProfile(object? obj) =>
        RunProfileClient("CLIENT_REPORT_PROFILE", obj, async call =>
        {
            // A missing or unparsable ProfileId is rejected before the kind check and before any
            // rate-limit slot is used.
            var target = GsJson.ToGuid(GsJson.Get(call.Input, "ProfileId")) ?? throw Fail(Errors.DATA_NOT_VALID, "ProfileId");
            var kind = GsJson.ToText(GsJson.Get(call.Input, "Kind"))?.ToUpperInvariant() ?? "";
            // Kind is upper-cased before the check, so "cheating" is accepted; a player reporting
            // their own profile gets the same Kind error as an unknown kind.
            if (!new[] { "NAME", "CHEATING", "HARASSMENT", "AVATAR", "OTHER" }.Contains(kind) || target == call.ProfileId)
                throw Fail(Errors.DATA_NOT_VALID, "Kind");
            // The limit key is built from the reporter's own profile id, so each reporter has a
            // separate count of 5 per day; because it runs after validation, rejected inputs never
            // reach it.
            Limit($"report:{call.ProfileId:N}", 5, TimeSpan.FromDays(1));
            Guid? gameId = null;
            // Game is optional, and an unknown code leaves gameId null instead of failing the
            // report.
            if (GsJson.ToText(GsJson.Get(call.Input, "Game")) is { } gameCode)
            {
                var game = await QueryOne("OBROVIK_APP_GAME_STUDIO_GAMES", Eq("Code", gameCode.ToUpperInvariant()));
                if (game != null) gameId = RowId(game);
            }
            // The insert runs inside the key's organisation scope, and the organisation is also
            // stored on the row; the note is clipped to 200 characters.
            await InOrganization(call.Key.Organization, () => Insert("OBROVIK_APP_GAME_STUDIO_REPORTS", new()
            {
                ["Organization"] = call.Key.Organization,
                ["Game"] = gameId,
                ["ReporterProfile"] = call.ProfileId,
                ["TargetProfile"] = target,
                ["Kind"] = kind,
                ["Note"] = Clip(GsJson.ToText(GsJson.Get(call.Input, "Note")), 200),
                ["Status"] = "OPEN"
            }));
            return Ok(Successes.REPORT_SENT, new() { ["Received"] = true });
        });

    /// <summary>
    /// An uppercase letter followed by 2 to 39 of A-Z, 0-9 or underscore, so codes are 3 to 40
    /// characters: "ABC" matches and "AB" does not.
    /// </summary>
    static readonly Regex GameCodePattern = new("^[A-Z][A-Z0-9_]{2,39}$", RegexOptions.Compiled);
    /// <summary>
    /// A lowercase letter followed by 1 to 39 more characters, so board codes are 2 to 40
    /// characters long.
    /// </summary>
    static readonly Regex BoardCodePattern = new("^[a-z][a-z0-9_]{1,39}$", RegexOptions.Compiled);
    /// <summary>
    /// The key cache uses ordinal comparison, so two key strings that differ only in case are
    /// cached separately.
    /// </summary>
    static readonly ConcurrentDictionary<string, (ClientKeyInfo? Key, DateTime At)> KeyCache = new(StringComparer.Ordinal);
    static readonly ConcurrentDictionary<Guid, (GameInfo, DateTime)> GameCache = new();
    static readonly TimeSpan SubmissionRetention = TimeSpan.FromDays(180);
    static readonly TimeSpan ActivityRetention = TimeSpan.FromDays(90);
    static readonly ConcurrentDictionary<Guid, (List<BoardInfo>, DateTime)> BoardCache = new();
    static readonly TimeSpan ReleaseFetchTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Slot names are 1 to 32 lowercase letters, digits or underscores, with no required leading
    /// letter.
    /// </summary>
    static readonly Regex SlotPattern = new("^[a-z0-9_]{1,32}$", RegexOptions.Compiled);
    static readonly string[] AddedCollections =
    {
        "OBROVIK_APP_GAME_STUDIO_LEAGUE_PERIODS",
        "OBROVIK_APP_GAME_STUDIO_LEAGUE_STANDINGS",
        "OBROVIK_APP_GAME_STUDIO_LEAGUE_ENTRIES",
        "OBROVIK_APP_GAME_STUDIO_RELEASE_CHECKS"
    };
    static readonly object SchemaLock = new();
    static readonly TimeSpan SchemaRetry = TimeSpan.FromMinutes(10);
    static readonly TimeSpan SchemaWait = TimeSpan.FromSeconds(10);

    sealed class StaffCall
    {
        public required Guid UserId { get; init; }
        public required Guid Organization { get; init; }
        public required Dictionary<string, object?> Input { get; init; }
        public string? Text(string name) => GsJson.ToText(GsJson.Get(Input, name));
    }

    sealed class ClientKeyInfo
    {
        public Guid Id { get; init; }
        public Guid? Game { get; init; }
        public Guid Organization { get; init; }
        public DateTime? ExpiresAt { get; init; }
        public string Kind { get; init; } = "";
        public string Status { get; init; } = "";
    }

    sealed class GameInfo
    {
        public Guid Id { get; init; }
        public Guid Organization { get; init; }
        public string? WalletCode { get; init; }
        /// <summary>
        /// Reads a setting as an integer and lets GsJson.ToInt decide when the fallback is used.
        /// </summary>
        public int SettingInt(string name, int fallback) => GsJson.ToInt(GsJson.Get(Settings, name), fallback);
        public string? SettingText(string name) => GsJson.ToText(GsJson.Get(Settings, name));
        /// <summary>
        /// A setting that is not a list yields an empty list, and items that don't convert to text
        /// are dropped, so callers never see null entries.
        /// </summary>
        public List<string> SettingList(string name) =>
            GsJson.Get(Settings, name) is IEnumerable<object?> items
                ? items.Select(GsJson.ToText).Where(item => item != null).Select(item => item!).ToList()
                : new List<string>();
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public string Status { get; init; } = "";
        public Dictionary<string, object?> Settings { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, object?> PowerupWalletCodes { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    }

    sealed class ClientCall
    {
        public required Dictionary<string, object?> Input { get; init; }
        public required ClientKeyInfo Key { get; init; }
        public required GameInfo Game { get; init; }
        public required string ClientIp { get; init; }
        public string? Platform { get; init; }
        public string? ClientVersion { get; init; }
        public Dictionary<string, object?>? Device { get; set; }
        public Dictionary<string, object?>? Player { get; set; }
        public string? Text(string name) => GsJson.ToText(GsJson.Get(Input, name));
        /// <summary>
        /// Both ids read as Guid.Empty until Device or Player has been assigned.
        /// </summary>
        public Guid DeviceId => Device == null ? Guid.Empty : RowId(Device);
        public Guid PlayerId => Player == null ? Guid.Empty : Uuid(Player, "PlayerId") ?? Guid.Empty;
        public DateTime Now { get; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Carries a finished APIResult as an exception, with the result's message as the exception
    /// message.
    /// </summary>
    sealed class GameStudioResultException : Exception
    {
        public APIResult Result { get; }
        public GameStudioResultException(APIResult result) : base(result.Message)
        {
            Result = result;
        }
    }

    sealed class EconomyRules
    {
        public required GameInfo Game { get; init; }
        public required Dictionary<string, object?> Settings { get; init; }
        /// <summary>
        /// Games without a wallet code throw ECONOMY_OFF here, so any gem operation fails for them.
        /// </summary>
        public string GemsPool => Game.WalletCode ?? throw Fail(Errors.ECONOMY_OFF);

        /// <summary>
        /// A kind with no wallet code throws DATA_NOT_VALID, and the kind is named in the error
        /// detail.
        /// </summary>
        public string PowerupPool(string kind) =>
            GsJson.ToText(GsJson.Get(Game.PowerupWalletCodes, kind)) ?? throw Fail(Errors.DATA_NOT_VALID, $"powerup:{kind}");
        public IEnumerable<string> PowerupKinds => Game.PowerupWalletCodes.Keys;

        Dictionary<string, object?> Map(string name) => GsJson.Map(GsJson.Get(Settings, name));
        decimal Number(string name, decimal fallback) => GsJson.ToDecimal(GsJson.Get(Settings, name)) ?? fallback;

        public decimal DailyGems => Number("DailyGems", 10m);
        public decimal AdRefill => Number("AdRefill", 3m);
        /// <summary>
        /// The decimal setting is truncated by the cast, so 20.9 gives 20 refills.
        /// </summary>
        public int AdRefillsPerDay => (int)Number("AdRefillsPerDay", 20m);
        public decimal MaxGemsPerDayFromRewards => Number("MaxGemsPerDayFromRewards", 1000m);

        public Dictionary<string, decimal> Welcome
        {
            get
            {
                // A configured Welcome map replaces the three defaults entirely, and values that
                // are not numbers become 0.
                var welcome = Map("Welcome");
                if (welcome.Count == 0)
                    welcome = new(StringComparer.OrdinalIgnoreCase) { ["hammer"] = 5, ["swap"] = 3, ["shuffle"] = 3 };
                return welcome.ToDictionary(p => p.Key, p => GsJson.ToDecimal(p.Value) ?? 0m, StringComparer.OrdinalIgnoreCase);
            }
        }

        public decimal? Price(string group, string item)
        {
            // The group's defaults apply only when the configured group is empty. With Prices.skin
            // = {ocean: 50}, "sunset" returns null, not 15. An unknown group always returns null.
            var prices = GsJson.Map(GsJson.Get(Map("Prices"), group));
            if (prices.Count == 0)
                prices = group switch
                {
                    "skin" => new(StringComparer.OrdinalIgnoreCase) { ["sunset"] = 15, ["ocean"] = 80, ["mosaic"] = 120 },
                    "powerup" => new(StringComparer.OrdinalIgnoreCase) { ["hammer"] = 15, ["swap"] = 20, ["shuffle"] = 20 },
                    _ => new(StringComparer.OrdinalIgnoreCase)
                };
            return GsJson.ToDecimal(GsJson.Get(prices, item));
        }
        public decimal? PriceNumber(string name) => GsJson.ToDecimal(GsJson.Get(Map("Prices"), name));

        public decimal? LevelGems(long id) => GsJson.ToDecimal(GsJson.Get(Map("LevelGems"), id.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        /// <summary>
        /// Keys that are not plain digits parse to 0 and are dropped, so "12" is kept while "-3",
        /// "1.5" and "0" are not.
        /// </summary>
        public IEnumerable<long> LevelIds => Map("LevelGems").Keys
            .Select(k => long.TryParse(k, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : 0).Where(id => id > 0);

        public decimal DailyLevelGems => Number("DailyLevelGems", 0m);
        public string DailyLevelBoard =>
            (GsJson.ToText(GsJson.Get(Settings, "DailyLevelBoard")) ?? "daily").ToLowerInvariant();

        /// <summary>
        /// Keys become day numbers; entries whose key is not a positive integer or whose amount is
        /// not above 0 are dropped. For example {"7": 50, "x": 5, "3": 0} gives {7: 50}.
        /// </summary>
        public Dictionary<int, decimal> StreakGifts =>
            Map("StreakGifts").Select(p => (Day: int.TryParse(p.Key, NumberStyles.None, CultureInfo.InvariantCulture, out var d) ? d : 0, Gems: GsJson.ToDecimal(p.Value) ?? 0m))
                .Where(p => p.Day > 0 && p.Gems > 0).ToDictionary(p => p.Day, p => p.Gems);
        /// <summary>
        /// The cycle length defaults to 21, and a decimal setting is truncated.
        /// </summary>
        public int StreakCycle => (int)Number("StreakCycle", 21);

        /// <summary>
        /// A missing Level reads as -1, so the unlock is null unless a level of 0 or more and an
        /// amount above 0 are both set.
        /// </summary>
        public (long Level, decimal Amount)? Unlock(string kind)
        {
            var u = GsJson.Map(GsJson.Get(Map("Unlocks"), kind));
            var level = GsJson.ToLong(GsJson.Get(u, "Level"), -1L);
            var amount = GsJson.ToDecimal(GsJson.Get(u, "Amount")) ?? 0m;
            return level < 0 || amount <= 0 ? null : (level, amount);
        }

        /// <summary>
        /// Default item names are merged with configured ones, so the defaults are always listed
        /// even when their price is null. Skin names are de-duplicated case-sensitively, and
        /// powerup names case-insensitively.
        /// </summary>
        public object PricesView => new Dictionary<string, object?>
        {
            ["skin"] = new[] { "sunset", "ocean", "mosaic" }.Concat(GsJson.Map(GsJson.Get(Map("Prices"), "skin")).Keys)
                .Distinct().ToDictionary(k => k, k => Price("skin", k)),
            ["powerup"] = PowerupKinds.Concat(new[] { "hammer", "swap", "shuffle" }).Distinct(StringComparer.OrdinalIgnoreCase).ToDictionary(k => k, k => Price("powerup", k)),
            ["continue"] = GsJson.Get(Map("Prices"), "continue"), ["life"] = PriceNumber("life"),
            ["item"] = GsJson.Get(Map("Prices"), "item"),
            ["DailyGems"] = DailyGems
        };

        /// <summary>
        /// Both milestone methods pass the whole settings map to EconomyLadder, along with the tile
        /// or power and the difficulty.
        /// </summary>
        public int MilestoneReward(long tile, int difficulty) =>
            EconomyLadder.MilestoneReward(Settings, tile, difficulty);
        public int MilestoneRewardForPower(int power, int difficulty) =>
            EconomyLadder.MilestoneRewardForPower(Settings, power, difficulty);
    }

    internal sealed class LevelEvidence
    {
        public long MaxLevel { get; set; }
        /// <summary>
        /// LiveDays compares DateTime values, while DailyDays holds ordinal strings, so keys
        /// differing only in case count as separate days.
        /// </summary>
        public HashSet<DateTime> LiveDays { get; } = new();
        public HashSet<string> DailyDays { get; } = new(StringComparer.Ordinal);
    }

    sealed class BoardInfo
    {
        public Guid Id { get; init; }
        public string Code { get; init; } = "";
        public string Name { get; init; } = "";
        public string SortOrder { get; init; } = "DESC";
        public decimal? MaxScore { get; init; }
        public Dictionary<string, object?> Rules { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public string Period { get; init; } = "ALL_TIME";
        public string SubmitPolicy { get; init; } = "BEST";
        public bool IsVisible { get; init; }
        public int Position { get; init; }
        /// <summary>
        /// Any SortOrder other than exactly "ASC", including "asc", counts as higher-is-better.
        /// </summary>
        public bool HigherIsBetter => SortOrder != "ASC";
    }
}
