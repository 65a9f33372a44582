/*
 * Handles game-client authentication, player accounts and the staff game list for one part of the
 * app class. A profile-level client call passes an IP rate limit, an app-key check and a
 * per-key-and-IP limit. Its device token then resolves to a device row and a profile, and the
 * handler runs with all of them bundled in a ProfileCall. Account linking finds or creates the
 * signed-in user's profile. It then either ties the current player row to that profile or folds it
 * into the account's existing player for the game, moving scores and devices. Staff calls resolve
 * the user and organization, run inside that organization and check that a named game belongs to
 * it.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.GameStudio.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using System.Security.Cryptography;

namespace TalteRex.App.GameStudio
{
  public partial class GameStudioApp : TalteRexAppBase
  {
    // Crockford-style: no 0/O or 1/I, so codes survive being read aloud.
    private const string FriendCodeAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    public const string Code = "OBROVIK_APP_GAME_STUDIO";

    private readonly IHttpContextAccessor _contextAccessor;
    private readonly IComponentContext _componentContext;
    private readonly ILogger<GameStudioApp> _logger;

    private const string ManageGamesAction = "OBROVIK_APP_GAME_STUDIO_MANAGE_GAMES";
    private const string ManagerItemKey = "OBROVIK_APP_GAME_STUDIO_IS_MANAGER";
    private const string WalletDeposit = "OBROVIK_APP_DIGITAL_WALLET_DEPOSIT_CREDITS";
    private const string WalletDeduct = "OBROVIK_APP_DIGITAL_WALLET_DEDUCT_CREDITS";
    private const string WalletBalance = "OBROVIK_APP_DIGITAL_WALLET_GET_WALLET_BALANCE";
    private const string WalletCatalog = "OBROVIK_APP_DIGITAL_WALLET_LIST_STORE_CATALOG";
    private const string RegisterRecurringAction = "OBROVIK_PROVIDER_BACKGROUND_JOBS_RUN_RECCURING_BACKGOUND_JOB";
    private static int _jobRegistrationStarted;
    private const int LeagueLookBack = 7;
    private const int LeagueResultsShown = 14;
    private const string NexusGetChannels = "OBROVIK_APP_NEXUS_GET_CHANNELS";
    private const string NexusShare = "OBROVIK_APP_NEXUS_SHARE_TO_CONVERSATION";
    private const int ReleaseCardMaxBytes = 65536;
    private static Task<bool>? _schemaEnsured;
    private static DateTime _schemaTriedAt;
    private const int MaxFriends = 200;
    private const int MaxPendingOut = 50;
    private const string PLACEHOLDER_PRESENCE = "Presence";
    private const int PresenceWindowMinutes = 5;

    #region Client authentication — gsk_ app identity + gsd_ device token

    /// <summary>
    /// The IP limit of 600 a minute is taken before the key is checked, so requests with a bad key
    /// still use it up. The tighter limit of 120 a minute is keyed by key id plus IP and applies
    /// only once the key is valid.
    /// </summary>
    private Task<APIResult> RunProfileClient(string action, object obj, Func<ProfileCall, Task<APIResult>> body) => Run(action, async () =>
    {
      // With no HTTP context the call fails as an invalid client key, with NO_REQUEST as detail.
      HttpContext? http = _contextAccessor?.HttpContext ?? throw Fail(Errors.CLIENT_KEY_NOT_VALID, "NO_REQUEST");
      string ip = ClientAddress(http);
      Limit("ip:" + ip, 600, TimeSpan.FromMinutes(1));       // never favour a bad key
      ClientKeyInfo key = await ResolveClientKey(http.Request.Headers["X-Client-Key"].ToString());
      Limit($"addr:{key.Id:N}:{ip}", 120, TimeSpan.FromMinutes(1));
      string token = http.Request.Headers["X-Device-Token"].ToString();
      // An empty header, a missing gsd_ prefix or a token over 128 characters never reaches the
      // database and ends in DEVICE_TOKEN_NOT_VALID below.
      if (token.StartsWith("gsd_", StringComparison.Ordinal) && token.Length <= 128)
      {
        // Devices are matched by the hash of the token, so the TokenHash column must hold the same
        // Secrets.Hash output.
        Dictionary<string, object?>? device = await QueryOne("OBROVIK_APP_GAME_STUDIO_DEVICES", [Eq("TokenHash", Secrets.Hash(token))]);
        if (device is null) throw Fail(Errors.DEVICE_TOKEN_NOT_VALID);
        // Any non-null RevokedAt rejects the device; ClientUnlinkDevice and ClientRevokeAllDevices
        // set this column.
        if (GsJson.Get(device, "RevokedAt") is not null) throw Fail(Errors.DEVICE_REVOKED);
        // A third limit, 60 a minute per device row, so one device cannot use the key's whole 120.
        Limit($"dev:{RowId(device):N}", 60, TimeSpan.FromMinutes(1));
        // A device with no Profile, or whose profile row is gone, cannot make profile-level calls.
        Guid profileId = Uuid(device, "Profile") ?? throw Fail(Errors.ACCOUNT_REQUIRED);
        Dictionary<string, object?> profile = await QueryOne("OBROVIK_APP_GAME_STUDIO_PROFILES", [Eq("ProfileId", profileId)]) ?? throw Fail(Errors.ACCOUNT_REQUIRED);
        // Only the exact status SUSPENDED blocks; a null or any other status passes.
        if (Text(profile, "Status") == "SUSPENDED") throw Fail(Errors.PROFILE_SUSPENDED);
        return await body(new ProfileCall
        {
          Input = GsJson.Payload(obj),
          Key = key,
          Device = device,
          Profile = profile,
          ClientIp = ip
        });
      }
      throw Fail(Errors.DEVICE_TOKEN_NOT_VALID);
    });

    /// <summary>
    /// The signed-in Dorravel identity, if there is one — read from the host
    /// auth component, as every other caller does. A missing identity and a
    /// failed lookup both mean the same thing here: no account to attach.
    /// </summary>
    private async Task<Guid?> SignedInUser()
    {
      ClaimsPrincipal? user = _contextAccessor?.HttpContext?.User;
      if (user?.Identity?.IsAuthenticated != true) return null;
      try
      {
        APIResult id = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
          Action = Actions.Get().Provider().Authentication().GetUserId,
          Data = new GetUserIdModel { User = user }
        }, null);
        // A failed call, data that is not a Guid and Guid.Empty all count as no user.
        return id.Success && id.Data is Guid found && found != Guid.Empty ? found : null;
      }
      catch { return null; }
    }
    #endregion
    #region Profiles — a player's account; purely a convenience

    /// <summary>
    /// Five picks from the 32-letter alphabet give 32^5 = 33,554,432 codes of the form "HZ-7QK4M".
    /// Uniqueness is not checked here; every retry in EnsureProfile builds a fresh code.
    /// </summary>
    private static string NewFriendCode()
    {
      Span<char> buffer = stackalloc char[5];
      // GetInt32(32) returns 0 to 31 from a cryptographic generator, so each letter is equally
      // likely.
      for (int i = 0; i < buffer.Length; i++) buffer[i] = FriendCodeAlphabet[RandomNumberGenerator.GetInt32(FriendCodeAlphabet.Length)];
      return "HZ-" + new string(buffer);
    }

    /// <summary>
    /// The profile for a user, creating one on first sign-in. Created from the
    /// gamertag the player already has, so joining an account does not throw
    /// away the wins accumulated under it.
    /// </summary>
    private async Task<Dictionary<string, object?>> EnsureProfile(Guid user, string? preferred)
    {
      Dictionary<string, object?>? existing = await QueryOne("OBROVIK_APP_GAME_STUDIO_PROFILES", [Eq("User", user)]);
      if (existing != null) return existing;

      // A preferred name starting with "Player " is dropped, and so is one NamePolicy.Check
      // rejects with a null first item. Either way wanted is null and every attempt uses
      // GuestName.
      string? wanted = preferred is not null && preferred.StartsWith("Player ", StringComparison.Ordinal)
          ? null : NamePolicy.Check(preferred, null).Item1;
      for (int attempt = 0; attempt < 8; attempt++)
      {
        // Attempt 0 tries wanted as is. Attempts 1 to 4 cut it to 11 characters, trim it and add a
        // number from 1000 to 9999, so "DragonSlayerX" becomes "DragonSlaye 4821". Attempts 5 to 7
        // use GuestName.
        string name = attempt == 0 && wanted is not null ? wanted
            : wanted is not null && attempt < 5 ? $"{(wanted.Length > 11 ? wanted[..11].TrimEnd() : wanted)} {RandomNumberGenerator.GetInt32(1000, 10000)}"
            : NamePolicy.GuestName();
        var row = new Dictionary<string, object?>
        {
          ["ProfileId"] = Guid.NewGuid(),
          ["User"] = user,
          ["GamerName"] = name,
          ["GamerNameLower"] = NamePolicy.Lower(name),
          ["FriendCode"] = NewFriendCode(),
          ["Privacy"] = "EVERYONE",
          ["Status"] = "ACTIVE",
          ["LastSeenAt"] = DateTime.UtcNow
        };
        // When the insert returns no id, the loop checks whether a profile for this user now
        // exists before retrying with a new name and friend code.
        if (await TryInsertUnique("OBROVIK_APP_GAME_STUDIO_PROFILES", row, user) is Guid id)
        {
          // Putting the new id on the row lets callers treat it like a profile read back from the
          // table.
          row["Id"] = id;
          return row;
        }
        // A concurrent first sign-in may have won the race.
        Dictionary<string, object?>? raced = await QueryOne("OBROVIK_APP_GAME_STUDIO_PROFILES", [Eq("User", user)]);
        if (raced != null) return raced;
      }
      // Reached only after eight failed inserts with no profile for the user appearing in between.
      throw Fail(Errors.SAVE_FAILED, "Profile");
    }

    /// <summary>
    /// The client-facing subset of a profile. It leaves out User, LastSeenAt and GamerNameLower,
    /// and defaults Privacy to EVERYONE and Status to ACTIVE when absent.
    /// </summary>
    private static Dictionary<string, object?> ProfileView(Dictionary<string, object?> profile)
    {
      return new()
      {
        ["ProfileId"] = Uuid(profile, "ProfileId"),
        ["GamerName"] = Text(profile, "GamerName"),
        ["FriendCode"] = Text(profile, "FriendCode"),
        ["Privacy"] = Text(profile, "Privacy") ?? "EVERYONE",
        ["Status"] = Text(profile, "Status") ?? "ACTIVE",
        ["Avatar"] = GsJson.Get(profile, "Avatar")
      };
    }

    /// <summary>
    /// Null when the player has no Profile link, and also when the linked profile row is missing.
    /// </summary>
    private async Task<Dictionary<string, object?>?> ProfileOf(Dictionary<string, object?> player)
    {
      return Uuid(player, "Profile") is not { } profileId
          ? null
          : await QueryOne("OBROVIK_APP_GAME_STUDIO_PROFILES", [Eq("ProfileId", profileId)]);
    }

    /// <summary>Attach this origin to the signed-in user's cloud profile.</summary>
    public Task<APIResult> ClientLinkAccount(object obj) => RunGameClient("CLIENT_LINK_ACCOUNT", obj, DeviceNeed.Required, true, async call =>
    {
      // Device-only callers with no host sign-in are refused with the TOKEN detail.
      Guid user = await SignedInUser() ?? throw Fail(Errors.ACCOUNT_REQUIRED, "TOKEN");
      // Ten link attempts per hour per player.
      Limit($"link:{call.PlayerId:N}", 10, TimeSpan.FromHours(1));         // account attaching is rare; slow brute force

      // Sign in with an unrelated account is refused — we never steal wins
      // between two players.
      Dictionary<string, object?> current = call.Player;
      // On first link the new profile takes the player's display name, under the naming rules in
      // EnsureProfile.
      Dictionary<string, object?> profile = await EnsureProfile(user, Text(current, "DisplayName"));
      if (Text(profile, "Status") == "SUSPENDED") throw Fail(Errors.PROFILE_SUSPENDED);
      Guid profileId = Uuid(profile, "ProfileId")!.Value;
      // Relinking to the same profile is allowed: it skips the merge and refreshes the device and
      // LastSeenAt.
      if (Uuid(current, "Profile") is { } linked && linked != profileId) throw Fail(Errors.ALREADY_LINKED);

      bool merged = false;
      // An unlinked player either becomes the account's player for this game or, if the account
      // already has one, is merged into it.
      if (Uuid(current, "Profile") == null)
      {
        Dictionary<string, object?>? survivor = await QueryOne("OBROVIK_APP_GAME_STUDIO_PLAYERS", [Eq("Game", call.Game.Id), Eq("Profile", profileId)]);
        if (survivor == null)
        {
          await Update("OBROVIK_APP_GAME_STUDIO_PLAYERS", RowId(current), new Dictionary<string, object?> { ["Profile"] = profileId });
          current["Profile"] = profileId;
        }
        else
        {
          // The account already has a player row for this game.
          await MergeGuest(call, current, survivor, profileId);
          // call.Player is switched to the survivor so the identity view describes the account's
          // player, not the hidden guest.
          call.Player = survivor;
          merged = true;
        }
      }
      // Stores the profile and player on the device, so later profile-level calls from this token
      // pass the ACCOUNT_REQUIRED check.
      await Update("OBROVIK_APP_GAME_STUDIO_DEVICES", call.DeviceId, new Dictionary<string, object?>
      {
        ["Profile"] = profileId,
        ["Player"] = call.PlayerId
      });
      await Update("OBROVIK_APP_GAME_STUDIO_PROFILES", RowId(profile), new Dictionary<string, object?> { ["LastSeenAt"] = call.Now });
      // Only the "main" save slot is reported back.
      var save = await QueryOne("OBROVIK_APP_GAME_STUDIO_SAVES", [Eq("Game", call.Game.Id), Eq("Player", call.PlayerId), Eq("Slot", "main")]);
      Dictionary<string, object?> view = IdentityView(call, null, profile);
      view["Merged"] = merged;
      view["CloudSave"] = save is null ? null : SaveSummary(save);
      return Ok(Successes.ACCOUNT_LINKED, view);
    }, false);

    /// <summary>
    /// Works through the guest's score rows one by one, then repoints every device that used the
    /// guest and marks the guest row HIDDEN with MergedInto. The guest row is kept, not deleted.
    /// </summary>
    private async Task MergeGuest(ClientCall call, Dictionary<string, object?> guest, Dictionary<string, object?> survivor, Guid profileId)
    {
      Guid guestId = Uuid(guest, "PlayerId")!.Value, survivorId = Uuid(survivor, "PlayerId")!.Value;
      string survivorName = Text(survivor, "DisplayName") ?? "Player";
      // Any status other than ACTIVE marks the moved score rows as hidden.
      bool survivorHidden = Text(survivor, "Status") != "ACTIVE";

      // One surviving player per account per game: fold this origin's scores in,
      // keeping whichever number is better so nothing is lost or gamed.
      var boards = (await LoadBoards(call.Game.Id)).ToDictionary(b => b.Id);
      foreach (Dictionary<string, object?> row in await Query("OBROVIK_APP_GAME_STUDIO_SCORES", [Eq("Player", guestId)], null))
      {
        // A score with no leaderboard is grouped under Guid.Empty; a missing period becomes "ALL".
        Guid board = Uuid(row, "Leaderboard") ?? Guid.Empty;
        string period = Text(row, "PeriodKey") ?? "ALL";
        decimal score = GsJson.ToDecimal(GsJson.Get(row, "Score")) ?? 0;
        // A leaderboard not found in LoadBoards is treated as higher-is-better.
        bool higherIsBetter = !boards.TryGetValue(board, out BoardInfo? info) || info.HigherIsBetter;
        Dictionary<string, object?>? existing = await QueryOne("OBROVIK_APP_GAME_STUDIO_SCORES", [Eq("Leaderboard", board), Eq("PeriodKey", period), Eq("Player", survivorId)]);
        // With no survivor row for this board and period, the guest row is simply reassigned, with
        // the survivor's name and hidden flag.
        if (existing == null)
        {
          await Update("OBROVIK_APP_GAME_STUDIO_SCORES", RowId(row), new Dictionary<string, object?>
          {
            ["Player"] = survivorId,
            ["DisplayName"] = survivorName,
            ["Hidden"] = survivorHidden
          });
        }
        else
        {
          // A best score and the run that produced it move together, or the
          // board points at nothing. Only the better number endures.
          await UpdateWhere("OBROVIK_APP_GAME_STUDIO_SCORES", [Eq("Id", RowId(existing)), Cmp("Score", higherIsBetter ? AttributeCondition.LessThan : AttributeCondition.GreaterThan, score)],
            new Dictionary<string, object?>
            {
              ["Score"] = score,
              ["Meta"] = GsJson.Serialize(GsJson.Get(row, "Meta")),
              ["SubmittedAt"] = GsJson.ToDate(GsJson.Get(row, "SubmittedAt")) ?? call.Now,
              ["RunId"] = Uuid(row, "RunId")
            });
          // The guest row is deleted whether or not the update matched, leaving one row per board
          // and period.
          await DeleteById("OBROVIK_APP_GAME_STUDIO_SCORES", RowId(row));
        }
      }
      // Moves all of the guest's devices, not only the calling one.
      await UpdateWhere("OBROVIK_APP_GAME_STUDIO_DEVICES", [Eq("Player", guestId)], new Dictionary<string, object?>
      {
        ["Player"] = survivorId,
        ["Profile"] = profileId
      });
      await Update("OBROVIK_APP_GAME_STUDIO_PLAYERS", RowId(guest), new Dictionary<string, object?>
      {
        ["MergedInto"] = survivorId,
        ["Status"] = "HIDDEN"
      });
    }

    /// <summary>The current origin and, if there is one, the account it is linked to.</summary>
    public Task<APIResult> ClientGetMe(object obj)
    {
      // With no gameCode the call is profile-level and returns the account view. With one, the
      // game-client path returns the player together with its profile, if any.
      if (GsJson.Get(GsJson.Payload(obj), "gameCode") is null)
      {
        return RunProfileClient("CLIENT_GET_ME", obj, call => Task.FromResult(Ok(Successes.PROFILE_LOADED, ProfileView(call.Profile))));
      }
      return RunGameClient("CLIENT_GET_ME", obj, DeviceNeed.Required, false, async call => Ok(Successes.PLAYER_LOADED, IdentityView(call, null, await ProfileOf(call.Player))), true);
    }

    /// <summary>
    /// Sign this origin out of the account. The origin keeps its own wins and
    /// progress; only this device's ties to the account are severed.
    /// </summary>
    public Task<APIResult> ClientUnlinkDevice(object obj) => RunProfileClient("CLIENT_UNLINK_DEVICE", obj, async call =>
    {
      // Only this device is revoked; from then on its token fails with DEVICE_REVOKED. Player and
      // profile rows are left as they are.
      await Update("OBROVIK_APP_GAME_STUDIO_DEVICES", RowId(call.Device), new Dictionary<string, object?> { ["RevokedAt"] = call.Now });
      return Ok(Successes.DEVICE_UNLINKED, new Dictionary<string, object?> { ["SignedOut"] = 1 });
    });

    /// <summary>Sign out of every account game, everywhere. For a lost phone.</summary>
    public Task<APIResult> ClientRevokeAllDevices(object obj) => RunProfileClient("CLIENT_REVOKE_ALL_DEVICES", obj, async call =>
    {
      // Counted before the update, so SignedOut includes the calling device, which is revoked with
      // the rest.
      long active = await Count("OBROVIK_APP_GAME_STUDIO_DEVICES", [Eq("Profile", call.ProfileId), Eq("RevokedAt", null)]);
      await UpdateWhere("OBROVIK_APP_GAME_STUDIO_DEVICES", [Eq("Profile", call.ProfileId), Eq("RevokedAt", null)],
        new Dictionary<string, object?> { ["RevokedAt"] = call.Now });
      return Ok(Successes.DEVICES_REVOKED, new Dictionary<string, object?> { ["SignedOut"] = active });
    });

    /// <summary>Rename a linked player. The account name moves with the origin's.</summary>
    private async Task RenameLinked(ClientCall call, string name)
    {
      // The player row is renamed first, then the profile. A name clash on the profile restores
      // the player's previous name, or an empty string if it had none.
      Dictionary<string, object?> profile = await ProfileOf(call.Player) ?? throw Fail(Errors.ACCOUNT_REQUIRED);
      string previous = Text(call.Player, "DisplayName") ?? "";
      try { await Update("OBROVIK_APP_GAME_STUDIO_PLAYERS", RowId(call.Player), new Dictionary<string, object?> { ["DisplayName"] = name, ["NameLower"] = NamePolicy.Lower(name) }); }
      catch (GameStudioResultException ex) when (IsUniqueViolation(ex.Result)) { throw Fail(Errors.NAME_TAKEN); }
      try { await Update("OBROVIK_APP_GAME_STUDIO_PROFILES", RowId(profile), new Dictionary<string, object?> { ["GamerName"] = name, ["GamerNameLower"] = NamePolicy.Lower(name) }); }
      catch (GameStudioResultException ex) when (IsUniqueViolation(ex.Result))
      {
        await Update("OBROVIK_APP_GAME_STUDIO_PLAYERS", RowId(call.Player), new Dictionary<string, object?> { ["DisplayName"] = previous, ["NameLower"] = NamePolicy.Lower(previous) });
        throw Fail(Errors.NAME_TAKEN);
      }
    }
    #endregion

    #region Staff API — GameStudioProvider (WorkspaceExecute / API)

    /// <summary>
    /// Requires a signed-in user and runs the handler inside the resolved organization.
    /// </summary>
    private Task<APIResult> RunStaff(string action, object obj, Func<StaffCall, Task<APIResult>> body) => Run(action, async () =>
    {
      Guid user = await RequireUser();
      Guid organization = await CurrentOrganizationRecords.GetOrganizationId(_componentContext.Actions);
      StaffCall call = new() { UserId = user, Organization = organization, Input = GsJson.Payload(obj) };
      return await InOrganization(organization, () => body(call));
    });

    /// <summary>A game in this organization, or a refusal. Every staff action that names a game goes through here.</summary>
    private async Task<Dictionary<string, object?>> RequireOwnGame(StaffCall call, string code)
    {
      // The code is trimmed and upper-cased; an empty code skips the lookup.
      string wanted = (code ?? "").Trim().ToUpperInvariant();
      Dictionary<string, object?>? game = wanted.Length == 0 ? null : await QueryOne("OBROVIK_APP_GAME_STUDIO_GAMES", [Eq("Code", wanted)]);
      // A game owned by another organization fails exactly like a missing one, so callers learn
      // nothing about other organizations' codes.
      if (game is null || Uuid(game, "Organization") != call.Organization) throw Fail(Errors.GAME_NOT_FOUND, wanted);
      return game;
    }

    /// <summary>
    /// Before and after are stored as serialized JSON, with null kept as null. The acting user is
    /// also passed to the insert.
    /// </summary>
    private async Task Audit(StaffCall call, Guid? game, string action, string target, object? before, object? after, string? note = null)
    {
      await Insert("OBROVIK_APP_GAME_STUDIO_AUDIT_LOG", new Dictionary<string, object?>
      {
        ["Organization"] = call.Organization,
        ["Game"] = game,
        ["Actor"] = call.UserId,
        ["Action"] = action,
        ["Target"] = target,
        ["Before"] = before == null ? null : GsJson.Serialize(before),
        ["After"] = after == null ? null : GsJson.Serialize(after),
        ["Note"] = note
      }, call.UserId);
    }
    #endregion

    #region Staff handlers

    public Task<APIResult> GetGames(object obj) => RunStaff("GET_GAMES", obj, async call =>
    {
      List<Dictionary<string, object?>> rows = await Query("OBROVIK_APP_GAME_STUDIO_GAMES", [Eq("Organization", call.Organization)], null);
      // Sorted by the view's Name with the default string comparer, which puts null names first.
      return Ok(Successes.GAMES_LOADED, rows.Select(GameView).OrderBy(game => (string?)game["Name"]).ToList());
    });
    #endregion
  }
}
