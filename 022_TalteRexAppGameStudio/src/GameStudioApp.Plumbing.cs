/*
 * Handles the module's uninstall phases and holds the shared plumbing its actions run on, plus the
 * game overview read. Every database or provider call goes through
 * `_componentContext.Actions.RunAction`. The wrappers `Db`, `Query`, `Count`, `Insert` and
 * `UpdateWhere` throw a `GameStudioResultException` that carries the failed result, and `Run`
 * turns it back into an `APIResult`. `NO_DATA_FOUND` counts as "nothing there" rather than a
 * failure. `RunAdmin` adds a manager check on top of `RunStaff`, and `IsGameManager` remembers its
 * answer in `HttpContext.Items` for the rest of the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Database;
using GameStudioCollections = TalteRex.App.GameStudio.Constants.GameStudioCollections;
using static TalteRex.App.GameStudio.Helpers.GsJson;

namespace TalteRex.App.GameStudio
{
    public partial class GameStudioApp : TalteRexAppBase
    {
        /// <summary>
        /// Each phase call handles exactly one phase. Data is cleared and tables are dropped in
        /// separate calls, both walking `UninstallOrder`. Any phase not matched below still reports
        /// `COMPONENT_UNINSTALLED`.
        /// </summary>
        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                if (phase == OBROVIKUnInstallationPhase.PreUninstall)
                {
                    return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
                }
                if (phase == OBROVIKUnInstallationPhase.Data)
                {
                    // The first failing collection stops the loop and its result is returned as
                    // is. For example, if the second collection fails, the first is already
                    // cleared and the rest are left untouched.
                    foreach (string collection in GameStudioCollections.UninstallOrder)
                    {
                        APIResult result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                            Data = new DeleteCollectionInformationModel { Code = GetCode(), CollectionName = collection }
                        });
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
                }
                if (phase == OBROVIKUnInstallationPhase.Schema)
                {
                    // Tables are dropped in the same order the data was cleared. A retry after a
                    // failure repeats the collections that already succeeded.
                    foreach (string collection in GameStudioCollections.UninstallOrder)
                    {
                        APIResult result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollection,
                            Data = new DeleteCollectionModel { Collection = collection }
                        });
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
                }
                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception e)
            {
                // An exception in any phase becomes a `GENERIC` result whose text carries the
                // exception message.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + e.Message);
            }
        }

        /// Throws instead of returning an APIResult, so call sites never repeat the error handling.
        private static GameStudioResultException Fail(ErrorCode code, string additional = "")
        {
            return new GameStudioResultException(code.GetAPIResult(additional));
        }

        private static GameStudioErrorCodes Errors => ErrorCodes.Get().GameStudio();

        private static GameStudioSuccessCodes Successes => SuccessCodes.Get().GameStudio();

        /// Builtin success results serialize only their Code, so Data must be attached explicitly.
        private static APIResult Ok(SuccessCode code, object data = null)
        {
            // The code's result is built first and then given the payload, so callers get one
            // object holding both the success code and the data.
            APIResult result = code.GetAPIResult();
            result.Data = data;
            return result;
        }

        /// A dictionary payload, so callers can build it inline with new() { ... }.
        private static APIResult Ok(SuccessCode code, Dictionary<string, object> data) => Ok(code, (object)data);

        /// Wraps one operation: wait for the schema, map a thrown failure to its result,
        /// and convert anything unexpected into a logged error.
        private async Task<APIResult> Run(string action, Func<Task<APIResult>> body)
        {
            try
            {
                // The schema wait sits inside the try, so a failure while waiting is turned into a
                // result like any other.
                await WaitForSchema();
                return await body();
            }
            catch (GameStudioResultException error)
            {
                // Deliberate failures come back unchanged, carrying the original code and message.
                return error.Result;
            }
            catch (TalteRexException error)
            {
                return error.GetAPIResult();
            }
            catch (Exception error)
            {
                // Only errors of other types reach this point. The full exception is logged, but
                // the caller sees just the action name followed by "failed".
                _logger.LogError(error, "[GameStudio] {Action} failed", action);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(action + " failed");
            }
        }

        /// The signed-in user. A guest and a missing context are the same failure here, so both
        /// report NOT_SIGNED_IN.
        private async Task<Guid> RequireUser()
        {
            try
            {
                APIResult user = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Authentication().GetUserId,
                    Data = new GetUserIdModel { User = _contextAccessor?.HttpContext?.User ?? new ClaimsPrincipal() }
                });
                // A successful call that yields `Guid.Empty` or a non-Guid value is rejected the
                // same way as a failed call.
                if (user.Success && user.Data is Guid id && id != Guid.Empty)
                {
                    return id;
                }
            }
            catch
            {
                // Not authenticated - treated like a guest below.
            }
            // Reached both after a thrown lookup and after an unusable result, so every path
            // without a real user id ends here.
            throw Fail(Errors.NOT_SIGNED_IN);
        }

        /// Runs a database action, throwing on failure.
        private async Task<APIResult> Db(string action, object data)
        {
            // A failed action becomes an exception wrapping the provider's own result. `Run` then
            // returns that result to the caller untouched.
            APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest { Action = action, Data = data });
            if (!result.Success)
            {
                throw new GameStudioResultException(result);
            }
            return result;
        }

        private static DatabaseQuerySearchItem Eq(string name, object value)
        {
            // Matching is exact and case-sensitive. Use `Contains` for case-insensitive text
            // search.
            return new DatabaseQuerySearchItem { Name = name, Condition = AttributeCondition.Equal, Value = value, CaseSensitive = true };
        }

        private static DatabaseQuerySearchItem Cmp(string name, AttributeCondition condition, object value)
        {
            return new DatabaseQuerySearchItem { Name = name, Condition = condition, Value = value, CaseSensitive = true };
        }

        /// Normalized rows. NO_DATA_FOUND is "no rows", not an error.
        private async Task<List<Dictionary<string, object>>> Query(string collection, List<DatabaseQuerySearchItem> conditions = null, SelectSettings select = null)
        {
            APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = collection,
                    Parameters = conditions ?? new List<DatabaseQuerySearchItem>(),
                    SelectSettings = select ?? new SelectSettings()
                }
            });
            if (!result.Success)
            {
                // An empty result set is reported by the provider as an error. Here it becomes an
                // empty list, and only other errors are thrown.
                if (result.ErrorCode == ErrorCodes.Get().Database().NO_DATA_FOUND.Code)
                {
                    return new List<Dictionary<string, object>>();
                }
                throw new GameStudioResultException(result);
            }
            // Every row is normalized against `JsonColumns` before callers see it, so JSON-typed
            // columns come back in one consistent shape.
            return Rows(result.Data)
                .Select(row => Normalize(row, GameStudioCollections.JsonColumns))
                .ToList();
        }

        /// First row or null.
        private async Task<Dictionary<string, object>> QueryOne(string collection, params DatabaseQuerySearchItem[] conditions)
        {
            // Asks for one row on page 1 and returns null when nothing matches.
            return (await Query(collection, conditions.ToList(), new SelectSettings { PageSize = 1, Page = 1 })).FirstOrDefault();
        }

        private async Task<long> Count(string collection, List<DatabaseQuerySearchItem> conditions)
        {
            APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetCountByConditions,
                Data = new GetCountByConditionsModel { Collection = collection, Parameters = conditions, SelectSettings = new SelectSettings() }
            });
            if (!result.Success)
            {
                if (result.ErrorCode == ErrorCodes.Get().Database().NO_DATA_FOUND.Code)
                {
                    // Mirrors `Query`: no matching rows gives 0 instead of an error.
                    return 0;
                }
                throw new GameStudioResultException(result);
            }
            return Helpers.GsJson.Count(result.Data);
        }

        /// The new row's Id, or throws.
        private async Task<Guid> Insert(string collection, Dictionary<string, object> data, Guid? userId = null)
        {
            Guid? id = InsertedId((await Db(Actions.Get().Provider().Database().InsertRecord, new InsertRecordModel
            {
                Collection = collection,
                Data = data.Where(pair => pair.Value != null).ToDictionary(pair => pair.Key, pair => pair.Value),
                UserId = userId
            })).Data);
            if (id == null)
            {
                // A successful insert that yields no readable id is still treated as a failure,
                // reported as `SAVE_FAILED` with the collection name.
                throw Fail(Errors.SAVE_FAILED, collection);
            }
            return id.Value;
        }

        /// Inserts a row guarded by a UNIQUE constraint, reporting "already taken" as null
        /// rather than an error. Everything else still throws.
        private async Task<Guid?> TryInsertUnique(string collection, Dictionary<string, object> data, Guid? userId = null)
        {
            try
            {
                return await Insert(collection, data, userId);
            }
            catch (GameStudioResultException error) when (IsUniqueViolation(error.Result))
            {
                return null;
            }
        }

        /// Whether a failed write was a UNIQUE-constraint conflict, judged by the error code,
        /// the message and the additional error information.
        private static bool IsUniqueViolation(APIResult result)
        {
            // Any one of the three signs is enough. The message test ignores case, while the
            // additional information is searched ordinally for the code string.
            return result.ErrorCode == ErrorCodes.Get().Database().ATTRIBUTE_CAN_CONTAIN_ONLY_UNIQUE_VALUES.Code
                || (result.Message ?? "").Contains("UNIQUE", StringComparison.OrdinalIgnoreCase)
                || (result.AdditionalErrorInformation?.ToString() ?? "").Contains("23505", StringComparison.Ordinal);
        }

        /// Zero rows matched is a no-op rather than an error.
        private async Task Update(string collection, Guid id, Dictionary<string, object> data)
        {
            // An empty change set returns before any database call.
            if (data.Count == 0)
            {
                return;
            }
            await Db(Actions.Get().Provider().Database().UpdateRecordById, new UpdateRecordByIdModel
            {
                Collection = collection,
                Id = id,
                Data = data.ToDictionary(pair => pair.Key, pair => pair.Value)
            });
        }

        /// Updates every row matching the conditions. Zero matched rows is a no-op, as in Update.
        private async Task UpdateWhere(string collection, List<DatabaseQuerySearchItem> conditions, Dictionary<string, object> data)
        {
            APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                Data = new UpdateRecordsByConditionsModel
                {
                    Collection = collection,
                    Parameters = conditions,
                    Data = data.ToDictionary(pair => pair.Key, pair => pair.Value)
                }
            });
            // No matching rows (`NO_DATA_FOUND`, or `RECORDS_UPDATION_FAILED` without detail) is
            // tolerated here, so nothing changes; any other failure throws.
            if (!result.Success && result.ErrorCode != ErrorCodes.Get().Database().NO_DATA_FOUND.Code
                && !(result.ErrorCode == ErrorCodes.Get().Database().RECORDS_UPDATION_FAILED.Code && string.IsNullOrEmpty(result.AdditionalErrorInformation?.ToString())))
            {
                throw new GameStudioResultException(result);
            }
        }

        private static Guid RowId(IDictionary<string, object> row)
        {
            // A missing or unparsable Id yields `Guid.Empty`. Comparisons against a real id then
            // fail instead of throwing.
            return ToGuid(Get(row, "Id")) ?? Guid.Empty;
        }

        private static string Text(IDictionary<string, object> row, string column)
        {
            return ToText(Get(row, column));
        }

        private static Guid? Uuid(IDictionary<string, object> row, string column)
        {
            return ToGuid(Get(row, column));
        }

        // ===== Actions =====

        public Task<APIResult> ManageGames(object obj)
        {
            // Returns `COMPONENT_LOADED` without reading `obj` or touching the database.
            return Task.FromResult(SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult());
        }

        /// Whether the signed-in user may manage games. Super users always may; otherwise the
        /// answer is computed once per request and cached in HttpContext.Items.
        private async Task<bool> IsGameManager()
        {
            // A super user needs a claim whose value parses as true; "true" and "True" both pass.
            // A missing claim, a false claim or an unparsable value falls through to the normal
            // check.
            Claim superClaim = _contextAccessor?.HttpContext?.User?.Claims?.FirstOrDefault(c => c.Type == JWTClaimTypes.IsRoot.ToString());
            if (superClaim != null && bool.TryParse(superClaim.Value, out bool isSuper) && isSuper)
            {
                return true;
            }
            IDictionary<object, object> items = _contextAccessor?.HttpContext?.Items;
            // Only a cached bool is trusted. Any other value stored under the key is ignored and
            // the check runs again.
            if (items != null && items.TryGetValue(ManagerItemKey, out object cached) && cached is bool cachedBool)
            {
                return cachedBool;
            }
            bool manager = false;
            try
            {
                APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Authorization().IsActionAllowed,
                    Data = new IsActionAllowedModel { ComponentCode = GetCode(), ActionName = ManageGamesAction }
                });
                // Permission is read straight from the action's success flag. A thrown exception
                // is logged as a warning and leaves the answer false.
                manager = result.Success;
            }
            catch (Exception error)
            {
                _logger.LogWarning("[GameStudio] Checking MANAGE_GAMES failed: {Message}", error.Message);
            }
            if (items != null)
            {
                // The false result of a failed check is cached too, so later calls in the same
                // request don't retry. Without an `HttpContext`, nothing is cached and every call
                // asks the provider again.
                items[ManagerItemKey] = manager;
            }
            return manager;
        }

        private Task<APIResult> RunAdmin(string action, object obj, Func<StaffCall, Task<APIResult>> body)
        {
            return RunStaff(action, obj, async call =>
            {
                // The manager check runs inside the body passed to `RunStaff`, so `NOT_A_MANAGER`
                // is thrown only after that wrapper's own steps have run.
                if (!await IsGameManager())
                {
                    throw Fail(Errors.NOT_A_MANAGER);
                }
                return await body(call);
            });
        }

        /// Returns the player with its game. The player must exist and belong to the game.
        private async Task<(Dictionary<string, object> Game, Dictionary<string, object> Player)> RequireOwnPlayer(StaffCall call)
        {
            Dictionary<string, object> game = await RequireOwnGame(call, call.Text("Game"));
            // `PlayerId` must convert to a Guid; anything else is `DATA_NOT_VALID`.
            if (ToGuid(Get(call.Input, "PlayerId")) is not Guid playerId)
            {
                throw Fail(Errors.DATA_NOT_VALID, "PlayerId");
            }
            // The player is looked up by `PlayerId` alone and then compared with the game's Id. A
            // player of another game therefore gets the same `PLAYER_NOT_FOUND` as one that
            // doesn't exist.
            Dictionary<string, object> player = await QueryOne("OBROVIK_APP_GAME_STUDIO_PLAYERS", Eq("PlayerId", playerId));
            if (player == null || Uuid(player, "Game") != RowId(game))
            {
                throw Fail(Errors.PLAYER_NOT_FOUND);
            }
            return (game, player);
        }

        private static (int Page, int PageSize) Paging(StaffCall call, int defaultSize = 50)
        {
            // Page defaults to 1 and is raised to at least 1. PageSize defaults to `defaultSize`
            // and is clamped to 1..`MaxFriends`. For example, Page 0 and PageSize 0 become page 1
            // with one row.
            return (Math.Max(1, ToInt(Get(call.Input, "Page"), 1)), Math.Clamp(ToInt(Get(call.Input, "PageSize"), defaultSize), 1, MaxFriends));
        }

        /// Case-insensitive search wrapped in wildcards. Wildcards in the text itself are
        /// escaped, so a search for "a%b_c" matches only that text.
        private static DatabaseQuerySearchItem Contains(string name, string text)
        {
            return new DatabaseQuerySearchItem
            {
                Name = name,
                Condition = AttributeCondition.Equal,
                Value = "%" + text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%",
                CaseSensitive = false
            };
        }

        // ===== Board reads =====

        public Task<APIResult> GetGameOverview(object obj)
        {
            return RunStaff("GET_GAME_OVERVIEW", obj, async call =>
            {
                // The caller's "Game" input must resolve through `RequireOwnGame` before any
                // figure is read.
                Dictionary<string, object> game = await RequireOwnGame(call, call.Text("Game"));
                Guid gameId = RowId(game);
                // The time is taken once, so all five 24-hour counts share the same cutoff.
                DateTime now = DateTime.UtcNow;
                // Fetches the 30 most recent daily rows, newest first. They are re-sorted oldest
                // first when building "Days".
                List<Dictionary<string, object>> days = await Query("OBROVIK_APP_GAME_STUDIO_DAILY_STATS",
                    new List<DatabaseQuerySearchItem> { Eq("Game", gameId) },
                    new SelectSettings { Page = 1, PageSize = 30, OrderDescendingBy = "Day" });
                // Boards are loaded once and serve both the total and the visible count.
                List<BoardInfo> boards = await LoadBoards(gameId);
                return Ok(Successes.OVERVIEW_LOADED, new Dictionary<string, object>
                {
                    ["Game"] = GameView(game),
                    ["Players"] = await Count("OBROVIK_APP_GAME_STUDIO_PLAYERS", new List<DatabaseQuerySearchItem> { Eq("Game", gameId) }),
                    ["ActivePlayers24h"] = await Count("OBROVIK_APP_GAME_STUDIO_PLAYERS", new List<DatabaseQuerySearchItem> { Eq("Game", gameId), Cmp("LastSeenAt", AttributeCondition.GreaterThan, now.AddDays(-1)) }),
                    ["NewPlayers24h"] = await Count("OBROVIK_APP_GAME_STUDIO_PLAYERS", new List<DatabaseQuerySearchItem> { Eq("Game", gameId), Cmp("CreatedOn", AttributeCondition.GreaterThan, now.AddDays(-1)) }),
                    ["Submissions24h"] = await Count("OBROVIK_APP_GAME_STUDIO_SUBMISSIONS", new List<DatabaseQuerySearchItem> { Eq("Game", gameId), Cmp("ReceivedAt", AttributeCondition.GreaterThan, now.AddDays(-1)) }),
                    ["Rejected24h"] = await Count("OBROVIK_APP_GAME_STUDIO_SUBMISSIONS", new List<DatabaseQuerySearchItem> { Eq("Game", gameId), Eq("Verdict", "REJECTED"), Cmp("ReceivedAt", AttributeCondition.GreaterThan, now.AddDays(-1)) }),
                    ["Leaderboards"] = boards.Count,
                    ["VisibleLeaderboards"] = boards.Count(board => board.IsVisible),
                    ["Days"] = days.Select(DayView).OrderBy(day => (string)day["Day"], StringComparer.Ordinal).ToList()
                });
            });
        }
    }
}
