/*
 * Runs the player-profile side of the game platform: it creates missing tables, searches profiles,
 * shows another player's profile and games, saves privacy, avatar and showcase settings, and lists
 * friendships with per-game presence. Every public method goes through RunProfileClient, which
 * hands the lambda the caller's profile, profile id and input. Block, friendship and privacy
 * checks are built by BlockedBoth, FriendRows and Relation, and PublicProfile then trims each
 * result to what that relation allows. QueryIn loads many rows at once for the friend list, and
 * falls back to one query per id when the list search is refused.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.GameStudio.Helpers;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.GameStudio;

public partial class GameStudioApp : TalteRexAppBase
{
	private async Task<APIResult> CreateCollectionIfMissing(string collection)
	{
		// A one-row read tells whether the table exists. It succeeds on a filled table and reports
		// NO_DATA_FOUND on an empty one, so either answer skips creation.
		var probe = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
		{
			Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Database().GetRecords,
			Data = new GetRecordsModel
			{
				Collection = collection,
				Parameters = new List<DatabaseQuerySearchItem>(),
				SelectSettings = new SelectSettings { PageSize = 1 }
			}
		});
		if (probe.Success || probe.ErrorCode == ErrorCodes.Get().Database().NO_DATA_FOUND.Code)
		{
			return probe.Success ? probe : SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
		}

		// The table definition comes from a file named after the collection, for example
		// OBROVIK_APP_GAME_STUDIO_BLOCKS.json, and the same object drives both the creation and the
		// catalog insert.
		var definition = _componentContext.Storage.ReadFileFromInstallation($"{collection}.json");
		var created = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
		{
			Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
			Data = new CreateCollectionUsingDefinitionFileObjectModel
			{
				CollectionDefinition = definition
			}
		});
		// An already-existing table still goes on to the catalog insert, so a run that stopped
		// between the two steps is completed on the next call.
		if (!created.Success && !AlreadyExists(created))
		{
			return created;
		}

		var catalog = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
		{
			Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Database().InsertCollectionInformation,
			Data = new InsertCollectionInformationModel
			{
				CollectionDefinition = definition
			}
		});
		if (catalog.Success || AlreadyExists(catalog))
		{
			_logger.LogInformation("[GameStudio] Created collection {Collection}", collection);
			return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
		}
		return catalog;
	}

	/// <summary>
	/// Reads both the extra error details and the message, because an already-existing table can be
	/// reported in either.
	/// </summary>
	private static bool AlreadyExists(APIResult result)
	{
		var details = result.AdditionalErrorInformation?.ToString() ?? "";
		// Postgres 42P07 / "already exists" means the table is there: good enough.
		return details.Contains("already exists", StringComparison.OrdinalIgnoreCase)
		       || details.Contains("42P07", StringComparison.Ordinal)
		       || (result.Message ?? "").Contains("ALREADY_EXIST", StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Orders the two ids so that (a, b) and (b, a) give the same key, each id written as 32 hex
	/// digits without hyphens.
	/// </summary>
	private static string PairKey(Guid a, Guid b) =>
		a.CompareTo(b) < 0 ? $"{a:N}:{b:N}" : $"{b:N}:{a:N}";

	/// <summary>Filters on a list of values; when the database provider refuses the
	/// list search, falls back to one equality query per value.</summary>
	private async Task<List<Dictionary<string, object?>>> QueryIn(
		string collection, string column, IReadOnlyCollection<Guid> ids,
		List<DatabaseQuerySearchItem>? more = null, SelectSettings? select = null)
	{
		// An empty id list returns at once, so no IN query with an empty value array is ever sent.
		if (ids.Count == 0)
		{
			return new List<Dictionary<string, object?>>();
		}
		// Copies the extra conditions into a new list, so the caller's list is never changed by
		// the added IN condition.
		var parameters = new List<DatabaseQuerySearchItem>(more ?? new())
		{
			new() { Name = column, Condition = AttributeCondition.Includes, Value = ids.ToArray(), CaseSensitive = true }
		};
		try
		{
			return await Query(collection, parameters, select);
		}
		catch (GameStudioResultException e)
		{
			_logger.LogWarning(
				"[GameStudio] List query on {Collection}.{Column} refused ({Message}); querying one by one",
				collection, column, e.Result.Message);
		}
		var rows = new List<Dictionary<string, object?>>();
		// In the fallback the select settings apply to each single query, so a page size limits
		// rows per id, not the total.
		foreach (var id in ids)
		{
			rows.AddRange(await Query(collection,
				new List<DatabaseQuerySearchItem>(more ?? new()) { Eq(column, id) }, select));
		}
		return rows;
	}

	/// <summary>Cross-user blocks, in either direction, as a set of profile ids.</summary>
	private async Task<HashSet<Guid>> BlockedBoth(Guid profileId)
	{
		var ids = new HashSet<Guid>();
		// A block counts in both directions: ids the profile blocked and ids that blocked it go
		// into one set.
		foreach (var row in await Query("OBROVIK_APP_GAME_STUDIO_BLOCKS", new() { Eq("Blocker", profileId) }))
		{
			ids.Add(Uuid(row, "Blocked") ?? Guid.Empty);
		}
		foreach (var row in await Query("OBROVIK_APP_GAME_STUDIO_BLOCKS", new() { Eq("Blocked", profileId) }))
		{
			ids.Add(Uuid(row, "Blocker") ?? Guid.Empty);
		}
		// Rows without a readable id were added as Guid.Empty; removing it keeps the set to real
		// profiles.
		ids.Remove(Guid.Empty);
		return ids;
	}

	/// <summary>Friendship rows of one profile, keyed by the other profile's id.</summary>
	private async Task<Dictionary<Guid, Dictionary<string, object?>>> FriendRows(Guid profileId)
	{
		var rows = new Dictionary<Guid, Dictionary<string, object?>>();
		foreach (var row in await Query("OBROVIK_APP_GAME_STUDIO_FRIENDSHIPS", new() { Eq("ProfileA", profileId) }))
		{
			// The caller can be stored as either ProfileA or ProfileB, so both sides are read. If
			// one other id shows up on both sides, the second query's row replaces the first.
			rows[Uuid(row, "ProfileB") ?? Guid.Empty] = row;
		}
		foreach (var row in await Query("OBROVIK_APP_GAME_STUDIO_FRIENDSHIPS", new() { Eq("ProfileB", profileId) }))
		{
			rows[Uuid(row, "ProfileA") ?? Guid.Empty] = row;
		}
		rows.Remove(Guid.Empty);
		return rows;
	}

	private async Task<List<Guid>> FriendIds(Guid profileId)
	{
		return (await FriendRows(profileId))
			.Where(p => Text(p.Value, "Status") == "ACCEPTED")
			.Select(p => p.Key).ToList();
	}

	/// <summary>Relation of the caller towards another profile.</summary>
	private static string Relation(Guid me, Guid other, Dictionary<Guid, Dictionary<string, object?>> friends)
	{
		if (!friends.TryGetValue(other, out var row))
		{
			return "NONE";
		}
		if (Text(row, "Status") == "ACCEPTED")
		{
			return "FRIEND";
		}
		// A pending row whose RequestedBy is missing or is the other profile reads as INCOMING.
		return Uuid(row, "RequestedBy") == me
			? "OUTGOING"
			: "INCOMING";
	}

	/// <summary>The public view of another profile: nothing beyond the name unless the
	/// relation and the privacy level allow it.</summary>
	private static Dictionary<string, object?> PublicProfile(Dictionary<string, object?> profile, string relation)
	{
		var friend = relation == "FRIEND";
		// A profile with no Privacy value is treated as EVERYONE.
		var privacy = Text(profile, "Privacy") ?? "EVERYONE";
		return new Dictionary<string, object?>
		{
			["ProfileId"] = Uuid(profile, "ProfileId"),
			["GamerName"] = Text(profile, "GamerName"),
			["FriendCode"] = (friend || privacy == "EVERYONE")
				? Text(profile, "FriendCode") : null,
			["Avatar"] = GsJson.Get(profile, "Avatar"),
			["Badges"] = GsJson.Get(profile, "Badges"),
			["Relation"] = relation,
			["LastSeenAt"] = friend ? GsJson.ToDate(GsJson.Get(profile, "LastSeenAt")) : null
		};
	}

	private Task<Dictionary<string, object?>?> ActiveProfile(Guid profileId) =>
		QueryOne("OBROVIK_APP_GAME_STUDIO_PROFILES",
			Eq("ProfileId", profileId),
			Eq("Status", "ACTIVE"));

	public Task<APIResult> ClientFindProfiles(object? obj) => RunProfileClient("CLIENT_FIND_PROFILES", obj, async call =>
	{
		// Allows at most 60 searches per minute for each calling profile, keyed on its id.
		Limit($"find:{call.ProfileId:N}", 60, TimeSpan.FromMinutes(1));
		var blocked = await BlockedBoth(call.ProfileId);
		var friends = await FriendRows(call.ProfileId);
		var code = GsJson.ToText(GsJson.Get(call.Input, "code"))?.ToUpperInvariant();
		var name = GsJson.ToText(GsJson.Get(call.Input, "name"));
		List<Dictionary<string, object?>> candidates;
		// When both are given, the code wins and the name is ignored. The code is upper-cased
		// before the exact match.
		if (code != null)
		{
			// A friend code reveals the profile whoever the privacy level: that is the
			// point of a friend code. HIDDEN hides the profile even from its code.
			var byCode = await Query("OBROVIK_APP_GAME_STUDIO_PROFILES",
				new() { Eq("FriendCode", code), Eq("Status", "ACTIVE") });
			candidates = byCode.Where(p => Text(p, "Privacy") != "HIDDEN").ToList();
		}
		else if (name != null && name.Length >= 3)
		{
			// Only audiences that opted in to being found are open to a name search.
			var like = NamePolicy.Lower(name).Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_") + "%";
			candidates = await Query("OBROVIK_APP_GAME_STUDIO_PROFILES",
				new()
				{
					new DatabaseQuerySearchItem { Name = "GamerNameLower", Condition = AttributeCondition.Equal, Value = like, CaseSensitive = false },
					Eq("Status", "ACTIVE"),
					Eq("Privacy", "EVERYONE")
				},
				new SelectSettings { Page = 1, PageSize = 25, OrderBy = "GamerNameLower" });
		}
		else
		{
			throw Fail(GameStudioApp.Errors.DATA_NOT_VALID, "code|name");
		}
		// Drops the caller and blocked profiles before the cap of 20. With a name search, the
		// 25-row page leaves room for five such drops.
		var result = candidates
			.Where(p => { var q = Uuid(p, "ProfileId"); return q != null && q != call.ProfileId && !blocked.Contains(q.Value); })
			.Take(20)
			.Select(p => PublicProfile(p, Relation(call.ProfileId, Uuid(p, "ProfileId")!.Value, friends)))
			.ToList();
		return Ok(GameStudioApp.Successes.PROFILES_LOADED, new Dictionary<string, object?>
		{
			["Profiles"] = result
		});
	});

	public Task<APIResult> ClientGetProfile(object? obj) => RunProfileClient("CLIENT_GET_PROFILE", obj, async call =>
	{
		var target = GsJson.ToGuid(GsJson.Get(call.Input, "profileId"))
			?? throw Fail(GameStudioApp.Errors.DATA_NOT_VALID, "profileId");
		// The caller's own profile is returned through ProfileView, without block or privacy
		// checks.
		if (target == call.ProfileId)
		{
			return Ok(GameStudioApp.Successes.PROFILE_LOADED, ProfileView(call.Profile));
		}
		var profile = await ActiveProfile(target)
			?? throw Fail(GameStudioApp.Errors.PROFILE_NOT_FOUND);
		// A blocked profile simply does not exist for either side.
		if ((await BlockedBoth(call.ProfileId)).Contains(target))
		{
			// A blocked target gets the same error as a missing one, so the caller cannot tell the
			// two apart.
			throw Fail(GameStudioApp.Errors.PROFILE_NOT_FOUND);
		}
		var friends = await FriendRows(call.ProfileId);
		var relation = Relation(call.ProfileId, target, friends);
		var privacy = Text(profile, "Privacy") ?? "EVERYONE";
		// FRIEND_CODE audience: the profile is found by its code only, never browsed.
		if (relation != "FRIEND" && privacy != "EVERYONE")
		{
			throw Fail(GameStudioApp.Errors.PROFILE_NOT_FOUND);
		}
		var view = PublicProfile(profile, relation);
		if (relation == "FRIEND" || privacy == "EVERYONE")
		{
			var players = await Query("OBROVIK_APP_GAME_STUDIO_PLAYERS", new() { Eq("Profile", target) });
			var games = new List<Dictionary<string, object?>>();
			foreach (var player in players.Where(p => Text(p, "Status") == "ACTIVE"))
			{
				// Only active player rows whose game loads and is not ARCHIVED are listed, and
				// each needs its own LoadGame call.
				if (Uuid(player, "Game") is Guid gameId && await LoadGame(gameId) is { } game
				    && game.Status != "ARCHIVED")
				{
					games.Add(new Dictionary<string, object?>
					{
						["Game"] = game.Code,
						["Name"] = game.Name,
						["PlayerId"] = Uuid(player, "PlayerId")
					});
				}
			}
			view["Games"] = games;
			view["ShowBests"] = GsJson.Get(profile, "ShowBests");
		}
		return Ok(GameStudioApp.Successes.PROFILE_LOADED, view);
	});

	public Task<APIResult> ClientUpdateProfile(object? obj) => RunProfileClient("CLIENT_UPDATE_PROFILE", obj, async call =>
	{
		var data = new Dictionary<string, object?>();
		// Only keys present in the input are written. Privacy is upper-cased and must be one of
		// the three known levels.
		var privacy = GsJson.ToText(GsJson.Get(call.Input, "Privacy"))?.ToUpperInvariant();
		if (privacy != null)
		{
			if (privacy is not ("EVERYONE" or "FRIEND_CODE" or "HIDDEN"))
			{
				throw Fail(GameStudioApp.Errors.DATA_NOT_VALID, "Privacy");
			}
			data["Privacy"] = privacy;
		}
		// Avatar and showcase travel as JSON values; they are stored as JSON text.
		foreach (var key in new[] { "Avatar", "ShowBests" })
		{
			if (GsJson.Get(call.Input, key) is { } value)
			{
				var text = GsJson.Serialize(value);
				// The limit is on the serialized JSON text, so it counts characters after
				// serialization, not in the input as sent.
				if (text.Length > 2048)
				{
					throw Fail(GameStudioApp.Errors.DATA_NOT_VALID, key);
				}
				data[key] = text;
			}
		}
		await Update("OBROVIK_APP_GAME_STUDIO_PROFILES", RowId(call.Profile), data);
		foreach (var entry in data)
		{
			// Mirrors the saved values into the caller's profile, turning the stored JSON text
			// back into values, so ProfileView sees the same shape a freshly loaded row would
			// have.
			call.Profile[entry.Key] = entry.Key == "Privacy" ? entry.Value : GsJson.ParseStored(entry.Value);
		}
		return Ok(GameStudioApp.Successes.PROFILE_UPDATED, ProfileView(call.Profile));
	});

	public Task<APIResult> ClientGetFriends(object? obj) => RunProfileClient("CLIENT_GET_FRIENDS", obj, async call =>
	{
		var rows = await FriendRows(call.ProfileId);
		var blocked = await BlockedBoth(call.ProfileId);
		// Blocked profiles are left out here, and rows whose profile is not ACTIVE drop out in the
		// loop, because the loop skips any id missing from profiles.
		var otherIds = rows.Keys.Where(id => !blocked.Contains(id)).ToList();
		var profiles = (await QueryIn("OBROVIK_APP_GAME_STUDIO_PROFILES", "ProfileId", otherIds,
			new() { Eq("Status", "ACTIVE") }))
			.Where(p => Uuid(p, "ProfileId") != null)
			.ToDictionary(p => Uuid(p, "ProfileId")!.Value, p => p);
		// Presence is meaningful per game: with a game filter, "online" means looking at
		// that game right now, not at any game of mine.
		var playerIds = new Dictionary<Guid, Guid>();
		// The game filter is optional. Without it, or with an unknown code, playerIds stays empty
		// and every entry is reported OFFLINE.
		if (GsJson.ToText(GsJson.Get(call.Input, "game"))?.ToUpperInvariant() is { } gameCode
		    && await QueryOne("OBROVIK_APP_GAME_STUDIO_GAMES", Eq("Code", gameCode)) is { } game)
		{
			var players = await QueryIn("OBROVIK_APP_GAME_STUDIO_PLAYERS", "Profile",
				profiles.Keys.ToList(), new() { Eq("Game", RowId(game)) });
			foreach (var player in players)
			{
				if (Uuid(player, "Profile") is Guid profile
				    && Uuid(player, "PlayerId") is Guid playerId
				    && Text(player, "Status") == "ACTIVE")
				{
					// Only ACTIVE player rows in the chosen game give a player id, at most one per
					// profile, with a later row replacing an earlier one.
					playerIds[profile] = playerId;
				}
			}
		}
		var friends = new List<Dictionary<string, object?>>();
		var incoming = new List<Dictionary<string, object?>>();
		var outgoing = new List<Dictionary<string, object?>>();
		foreach (var entry in rows)
		{
			if (!profiles.TryGetValue(entry.Key, out var other))
			{
				continue;
			}
			var status = Text(entry.Value, "Status");
			var byMe = Uuid(entry.Value, "RequestedBy") == call.ProfileId;
			// Copies PublicProfile's result so that this entry can gain or lose keys. The relation
			// comes straight from the row, the same way Relation derives it.
			var row = new Dictionary<string, object?>(PublicProfile(other, status == "ACCEPTED"
				? "FRIEND" : byMe ? "OUTGOING" : "INCOMING"));
			var hasPlayer = playerIds.TryGetValue(entry.Key, out var playerId);
			if (hasPlayer)
			{
				row["PlayerId"] = playerId;
			}
			if (hasPlayer && status == "ACCEPTED")
			{
				// A missing LastSeenAt becomes DateTime.MinValue, which always counts as IDLE. If
				// PresenceWindowMinutes were 5, a friend seen 3 minutes ago would be ONLINE and
				// one seen 7 minutes ago IDLE.
				var seen = GsJson.ToDate(other.GetValueOrDefault("LastSeenAt"))?.ToUniversalTime()
				           ?? DateTime.MinValue;
				row["LastSeenAt"] = GsJson.ToDate(other.GetValueOrDefault("LastSeenAt"));
				row[PLACEHOLDER_PRESENCE] = seen > DateTime.UtcNow.AddMinutes(-PresenceWindowMinutes)
					? GameEnums.PRESENCE_ONLINE : GameEnums.PRESENCE_IDLE;
			}
			else
			{
				// Without a game there is no presence: "online" would mean nothing.
				// Pending requests get no presence either: it is for friends only.
				row.Remove("LastSeenAt");
				// PublicProfile already added LastSeenAt for friends, so removing it here hides it
				// from friends who have no player in the chosen game.
				row[PLACEHOLDER_PRESENCE] = GameEnums.PRESENCE_OFFLINE;
			}
			(status == "ACCEPTED" ? friends : byMe ? outgoing : incoming).Add(row);
		}
		return Ok(GameStudioApp.Successes.FRIENDS_LOADED, new Dictionary<string, object?>
		{
			["Friends"] = friends,
			["Incoming"] = incoming,
			["Outgoing"] = outgoing
		});
	});
}
