/*
 * Records game score submissions and decides each player's standing per leaderboard and period. It
 * also maintains daily statistics and retention for the same data. A client call resolves a
 * visible board through a time-limited per-game board cache. SubmitOne then validates the score
 * and stores the submission once under a key built from board, player and run. For accepted
 * scores, KeepBetter makes the one conditional write to the player's score row, and Standing reads
 * rank and total back. RollUpDay counts one day's figures and upserts a daily stats row, and
 * RunPruneJob deletes old submissions and activity under system access.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.GameStudio.Constants;
using TalteRex.App.GameStudio.Helpers;
using TalteRex.App.GameStudio.Rules;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.GameStudio
{
    /// <summary>
    /// Game Studio: score boards / leaderboards.
    /// </summary>
    public partial class GameStudioApp : TalteRexAppBase
    {
        /// <summary>
        /// Rolls up one day of a game's figures, stores them in the daily stats row and returns them.
        /// </summary>
        private async Task<Dictionary<string, object>> RollUpDay(GameStudioApp.GameInfo game, DateTime day)
        {
            // The window is half-open: it starts at midnight of the given day and ends just before
            // the next midnight, so a record stamped exactly at the next midnight falls to the
            // following day.
            DateTime start = day.Date, end = start.AddDays(1);

            // Builds the shared filter for every count below: this game, the named timestamp field
            // inside the day window, plus any extra conditions. Each call returns a new list, so
            // the extras of one count never leak into another.
            List<DatabaseQuerySearchItem> Lf(string field, params DatabaseQuerySearchItem[] extra)
            {
                var items = new List<DatabaseQuerySearchItem>
                {
                    Eq("Game", game.Id),
                    Cmp(field, AttributeCondition.GreaterThan, start),
                    Cmp(field, AttributeCondition.LessThan, end)
                };
                items.AddRange(extra);
                return items;
            }

            // Only boards with at least one accepted submission that day get an entry, keyed by
            // board code; boards with 4 and 0 accepted give a single entry holding 4.
            var perBoard = new Dictionary<string, object>();
            foreach (BoardInfo board in await LoadBoards(game.Id))
            {
                long accepted = await Count("OBROVIK_APP_GAME_STUDIO_SUBMISSIONS", Lf("ReceivedAt", Eq("Leaderboard", board.Id), Eq("Verdict", "ACCEPTED")));
                if (accepted > 0) perBoard[board.Code] = accepted;
            }

            // Rejected is derived rather than counted: 10 submissions with 7 accepted store 3
            // rejected.
            long submissions = await Count("OBROVIK_APP_GAME_STUDIO_SUBMISSIONS", Lf("ReceivedAt"));
            long acceptedAll = await Count("OBROVIK_APP_GAME_STUDIO_SUBMISSIONS", Lf("ReceivedAt", Eq("Verdict", "ACCEPTED")));
            // The day key uses invariant culture so it does not change with the server's locale;
            // it is both the lookup key and the stored Day value.
            string dayKey = start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            // Counts come back as long and are narrowed to int for the stored row, and PerBoard is
            // stored as serialized JSON text.
            var data = new Dictionary<string, object>
            {
                ["NewPlayers"] = (int)await Count("OBROVIK_APP_GAME_STUDIO_PLAYERS", Lf("CreatedOn")),
                ["ActivePlayers"] = (int)await Count("OBROVIK_APP_GAME_STUDIO_PLAYERS", Lf("LastSeenAt")),
                ["LinkedPlayers"] = 0,
                ["Submissions"] = (int)submissions,
                ["Accepted"] = (int)acceptedAll,
                ["Rejected"] = (int)(submissions - acceptedAll),
                ["PerBoard"] = GsJson.Serialize(perBoard)
            };

            // A row left by an earlier run for the same day is overwritten with freshly counted
            // figures rather than added to.
            Dictionary<string, object> existing = await QueryOne("OBROVIK_APP_GAME_STUDIO_DAILY_STATS", Eq("Game", game.Id), Eq("Day", dayKey));
            if (existing == null)
            {
                // A new row carries the figures plus the identifying columns, while the update
                // path below only sends the figures and leaves those columns as they are.
                var created = new Dictionary<string, object>(data)
                {
                    ["Organization"] = game.Organization,
                    ["Game"] = game.Id,
                    ["Day"] = dayKey
                };

                // Two jobs refreshing the same day at once both see no row; the one that loses the insert
                // updates the row the winner just created.
                Guid? inserted = await TryInsertUnique("OBROVIK_APP_GAME_STUDIO_DAILY_STATS", created);
                // A null from TryInsertUnique is taken as losing the insert to another writer, so
                // that writer's row is read back to be updated below.
                if (inserted == null)
                {
                    existing = await QueryOne("OBROVIK_APP_GAME_STUDIO_DAILY_STATS", Eq("Game", game.Id), Eq("Day", dayKey));
                }
            }

            // A row inserted just now already holds these figures.
            if (existing != null) await Update("OBROVIK_APP_GAME_STUDIO_DAILY_STATS", RowId(existing), data);

            // After storing, the returned dictionary gains the day key, and PerBoard's stored JSON
            // text is swapped for the dictionary itself, so callers see structured per-board
            // counts.
            data["Day"] = dayKey;
            data["PerBoard"] = perBoard;

            return data;
        }

        #region Catalogue

        /// <summary>
        /// Removes submissions and activity older than their retention and reports the cutoffs used.
        /// </summary>
        public Task<APIResult> RunPruneJob(object obj)
        {
            return Run("RUN_PRUNE_JOB", async () =>
            {
                // Submissions are cut against SubmissionRetention and activity against
                // ActivityRetention, each measured back from the current UTC time.
                DateTime cutoff = DateTime.UtcNow - SubmissionRetention;

                // Nobody is signed in while the platform sweeps, so this runs with the system's own access.
                await AsSystem("prune", async () =>
                {
                    APIResult removed = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                        Data = new DeleteRecordsByConditionsModel
                        {
                            Collection = "OBROVIK_APP_GAME_STUDIO_SUBMISSIONS",
                            Parameters = new List<DatabaseQuerySearchItem> { Cmp("ReceivedAt", AttributeCondition.LessThan, cutoff) }
                        }
                    });

                    // NO_DATA_FOUND means nothing was old enough to delete and is not treated as a
                    // failure. Any other failed result is raised as a GameStudioResultException
                    // carrying that result.
                    if (!removed.Success && removed.ErrorCode != ErrorCodes.Get().Database().NO_DATA_FOUND.Code)
                        throw new GameStudioResultException(removed);

                    await DeleteWhere("OBROVIK_APP_GAME_STUDIO_ACTIVITY", new List<DatabaseQuerySearchItem> { Cmp("OccurredAt", AttributeCondition.LessThan, DateTime.UtcNow - ActivityRetention) });

                    return true;
                });

                // The reply reports the cutoffs so a caller can see which instants the sweep used.
                return Ok(Successes.JOB_COMPLETED, new Dictionary<string, object>
                {
                    ["SubmissionsBefore"] = cutoff,
                    ["ActivityBefore"] = DateTime.UtcNow - ActivityRetention
                });
            });
        }

        /// <summary>
        /// Boards for a game are served from BoardCache while the cached entry is younger than
        /// GameStudioDefaults.LookupCacheTtl. Otherwise they are re-queried and the entry is
        /// replaced with a fresh timestamp.
        /// </summary>
        private async Task<List<BoardInfo>> LoadBoards(Guid gameId)
        {
            if (BoardCache.TryGetValue(gameId, out (List<BoardInfo> Boards, DateTime At) cached) &&
                DateTime.UtcNow - cached.At < GameStudioDefaults.LookupCacheTtl)
                return cached.Boards;

            List<Dictionary<string, object>> rows = await Query("OBROVIK_APP_GAME_STUDIO_LEADERBOARDS", new List<DatabaseQuerySearchItem> { Eq("Game", gameId) }, null);

            // Ordering by Position and then by Code with ordinal comparison gives a fixed order
            // even when two boards share a position.
            List<BoardInfo> boards = rows.Select(ToBoardInfo).OrderBy(board => board.Position).ThenBy(board => board.Code, StringComparer.Ordinal).ToList();

            BoardCache[gameId] = (boards, DateTime.UtcNow);
            return boards;
        }

        /// <summary>
        /// Missing text columns fall back to defaults: SortOrder DESC, Period ALL_TIME and
        /// SubmitPolicy BEST, and an absent code or name becomes an empty string.
        /// </summary>
        private static BoardInfo ToBoardInfo(Dictionary<string, object> row)
        {
            return new BoardInfo
            {
                Id = RowId(row),
                Code = Text(row, "Code") ?? "",
                Name = Text(row, "Name") ?? "",
                SortOrder = Text(row, "SortOrder") ?? "DESC",
                Period = Text(row, "Period") ?? "ALL_TIME",
                SubmitPolicy = Text(row, "SubmitPolicy") ?? "BEST",
                MaxScore = GsJson.ToDecimal(GsJson.Get(row, "MaxScore")),
                Rules = GsJson.Map(GsJson.Get(row, "Rules")),
                IsVisible = GsJson.ToBool(GsJson.Get(row, "IsVisible")),
                Position = GsJson.ToInt(GsJson.Get(row, "Position"))
            };
        }

        /// <summary>
        /// Dropping the cache entry makes the next LoadBoards for this game read the boards from
        /// the database again, whatever the cache age.
        /// </summary>
        private static void ForgetBoards(Guid gameId)
        {
            BoardCache.TryRemove(gameId, out _);
        }

        private async Task<BoardInfo> RequireBoard(ClientCall call, string code)
        {
            // A null code becomes empty, and the requested code is trimmed and lower-cased before
            // an exact comparison with stored codes. A board therefore matches only when its
            // stored code is lower case and it is visible; otherwise the call fails with
            // LEADERBOARD_NOT_FOUND.
            string wanted = (code ?? "").Trim().ToLowerInvariant();
            return (await LoadBoards(call.Game.Id)).FirstOrDefault(board => board.IsVisible && board.Code == wanted)
                ?? throw Fail(Errors.LEADERBOARD_NOT_FOUND, wanted);
        }

        #endregion

        #region Score submission

        public Task<APIResult> ClientSubmitScore(object obj)
        {
            return RunGameClient("CLIENT_SUBMIT_SCORE", obj, DeviceNeed.Required, true, async call =>
            {
                // The board comes from the boardCode field, and the rest of the same input is
                // handed to SubmitOne as the score entry.
                BoardInfo board = await RequireBoard(call, call.Text("boardCode"));
                var code = Successes.SCORE_SUBMITTED;
                Dictionary<string, object> result = await SubmitOne(call, board, call.Input);
                return Ok(code, result);
            });
        }

        public Task<APIResult> ClientSubmitScores(object obj)
        {
            return RunGameClient("CLIENT_SUBMIT_SCORES", obj, DeviceNeed.Required, true, async call =>
            {
                object raw = GsJson.Get(call.Input, "Scores");
                // Scores must arrive as a sequence; anything else, including a missing field,
                // fails the whole call with DATA_NOT_VALID.
                if (raw is not IEnumerable<object> many)
                    throw Fail(Errors.DATA_NOT_VALID, "Scores");

                // Items that are not objects are dropped. Each kept entry is copied with
                // case-insensitive keys, so Score, score and SCORE are read alike.
                List<Dictionary<string, object>> entries = many.OfType<Dictionary<string, object>>()
                    .Select(item => new Dictionary<string, object>(item, StringComparer.OrdinalIgnoreCase))
                    .ToList();

                // Between 1 and 20 usable entries are accepted; 21 entries, or a list whose items
                // were all dropped, fail the whole batch.
                if (entries.Count == 0 || entries.Count > 20)
                    throw Fail(Errors.DATA_NOT_VALID, $"Scores:1-{20}");

                var results = new List<Dictionary<string, object>>();
                // Entries are processed one at a time in order, each through SubmitOne exactly
                // like a single submission, so each entry also counts against the per-player
                // limit.
                foreach (Dictionary<string, object> entry in entries)
                {
                    string code = GsJson.ToText(GsJson.Get(entry, "Leaderboard"));
                    // Only GameStudioResultException becomes a per-entry failure row with its
                    // error code and detail. Any other exception escapes the loop and fails the
                    // whole call, with earlier entries already written.
                    try
                    {
                        BoardInfo board = await RequireBoard(call, code);
                        results.Add(await SubmitOne(call, board, entry));
                    }
                    catch (GameStudioResultException blocked)
                    {
                        results.Add(new Dictionary<string, object>
                        {
                            ["Leaderboard"] = code,
                            ["RunId"] = GsJson.ToText(GsJson.Get(entry, "RunId")),
                            ["Accepted"] = false,
                            ["ErrorCode"] = blocked.Result.ErrorCode,
                            ["Detail"] = blocked.Result.AdditionalErrorInformation
                        });
                    }
                }

                return Ok(Successes.SCORES_SUBMITTED, new Dictionary<string, object> { ["Results"] = results });
            });
        }

        /// <summary>
        /// Validates one score, records it, and answers where the player stands on the board.
        /// </summary>
        private async Task<Dictionary<string, object>> SubmitOne(ClientCall call, BoardInfo board, Dictionary<string, object> input)
        {
            // Score and RunId are both required; a value that does not convert fails with
            // DATA_NOT_VALID naming the field.
            decimal? raw = GsJson.ToDecimal(GsJson.Get(input, "Score"));
            if (raw == null)
                throw Fail(Errors.DATA_NOT_VALID, "Score");
            decimal score = raw.Value;

            Guid? given = GsJson.ToGuid(GsJson.Get(input, "RunId"));
            if (given == null)
                throw Fail(Errors.DATA_NOT_VALID, "RunId");
            Guid runId = given.Value;

            Dictionary<string, object> meta = GsJson.Map(GsJson.Get(input, "Meta"));
            // The limit applies to the serialized text, so Meta whose JSON exceeds 2048 characters
            // is refused before anything is written.
            string metaJson = GsJson.Serialize(meta);
            if (metaJson.Length > 2048)
                throw Fail(Errors.DATA_NOT_VALID, "Meta");

            // Limit is keyed per player with a one-hour window, and the allowance comes from the
            // game's SubmissionsPerHourPerPlayer setting, 240 when unset.
            int ratePerHour = call.Game.SettingInt("SubmissionsPerHourPerPlayer", 240);
            Limit($"sub:{call.PlayerId:N}", ratePerHour, TimeSpan.FromHours(1));

            // A null reason from the validator means accepted. Any reason text rejects the score,
            // but the submission is still stored with verdict REJECTED and that reason.
            string reason = ScoreValidator.Check(new ScoreSubmission { Score = score, RunId = runId, Meta = meta, ReceivedAt = call.Now },
                new BoardRules { Code = board.Code, MaxScore = board.MaxScore, Rules = board.Rules },
                call.Game.SettingText("Rules"));
            string verdict = reason == null ? "ACCEPTED" : "REJECTED";

            // The key is deterministic, so a retried call converges on the one already written rather
            // than adding a second attempt and a second row.
            string submissionKey = $"{board.Id:N}:{call.PlayerId:N}:{runId:N}";

            var submission = new Dictionary<string, object>
            {
                ["SubmissionKey"] = submissionKey,
                ["Leaderboard"] = board.Id,
                ["Game"] = call.Game.Id,
                ["Player"] = call.PlayerId,
                ["Device"] = call.DeviceId,
                ["RunId"] = runId,
                ["Score"] = score,
                ["Meta"] = metaJson,
                ["Verdict"] = verdict,
                ["Reason"] = reason,
                ["ClientIp"] = call.ClientIp,
                ["ReceivedAt"] = call.Now
            };

            // The row is looked up by key first and inserted only when absent. If the unique
            // insert reports no row, another request wrote the same key meanwhile, and its row is
            // read back.
            Dictionary<string, object> previous = await QueryOne("OBROVIK_APP_GAME_STUDIO_SUBMISSIONS", Eq("SubmissionKey", submissionKey));
            if (previous == null && await TryInsertUnique("OBROVIK_APP_GAME_STUDIO_SUBMISSIONS", submission) == null)
            {
                previous = await QueryOne("OBROVIK_APP_GAME_STUDIO_SUBMISSIONS", Eq("SubmissionKey", submissionKey));
            }
            // An existing row means a repeated run id, and the new score replaces it only when it
            // beats the stored one in the board's direction. On a higher-is-better board with 500
            // stored, resubmitting 500 is answered as a duplicate with the earlier verdict, while
            // 600 overwrites the row and carries on.
            if (previous != null)
            {
                decimal earlier = GsJson.ToDecimal(GsJson.Get(previous, "Score")) ?? 0;
                bool better = board.HigherIsBetter ? score > earlier : score < earlier;
                if (!better)
                {
                    verdict = Text(previous, "Verdict") ?? "REJECTED";
                    return await Standing(call, board, verdict == "ACCEPTED", false, true);
                }
                await Update("OBROVIK_APP_GAME_STUDIO_SUBMISSIONS", RowId(previous), submission);
            }

            // Rejected scores stop here after logging, so they never touch the player's score row;
            // the answer still shows the current best.
            if (verdict != "ACCEPTED")
            {
                LogRefused(call, board, score, reason);
                return await Standing(call, board, false, false, false);
            }

            // The period key comes from the board's period and the call time, so the score lands
            // in the current period's row.
            string periodKey = Periods.KeyFor(board.Period, call.Now);
            bool newBest = await KeepBetter(call, board, periodKey, score, runId, metaJson);
            if (newBest) await NoteNewBest(call, board, score);

            // League entry happens for every period except ALL_TIME, after the score row has been
            // written.
            if (board.Period != "ALL_TIME") await EnterLeagues(call, board, periodKey, score, meta);

            return await Standing(call, board, true, newBest, false);
        }

        private void LogRefused(ClientCall call, BoardInfo board, decimal score, string reason)
        {
            // Logged at information level, with the score formatted by GsJson.ScoreText.
            _logger.LogInformation("[GameStudio] Refused {Game}/{Board} score {Score} from player {Player}: {Reason}",
                call.Game.Code, board.Code, GsJson.ScoreText(score), call.PlayerId, reason);
        }

        /// <summary>
        /// The single point that decides what a player's score on a board/period is now.
        /// Row level: one conditional write that, under the BEST policy, only ever improves it.
        /// Returns true only when this score is the new personal best.
        /// </summary>
        private async Task<bool> KeepBetter(ClientCall call, BoardInfo board, string periodKey, decimal score, Guid runId, string metaJson)
        {
            // Hidden is true for any player whose Status is not ACTIVE, which keeps the row out of
            // rank and totals; DisplayName falls back to "Player".
            var values = new Dictionary<string, object>
            {
                ["Score"] = score,
                ["Meta"] = metaJson,
                ["SubmittedAt"] = call.Now,
                ["RunId"] = runId,
                ["Platform"] = call.Platform,
                ["ClientVersion"] = call.ClientVersion,
                ["DisplayName"] = Text(call.Player, "DisplayName") ?? "Player",
                ["Hidden"] = Text(call.Player, "Status") != "ACTIVE"
            };

            var mine = new List<DatabaseQuerySearchItem> { Eq("Leaderboard", board.Id), Eq("PeriodKey", periodKey), Eq("Player", call.PlayerId) };
            Dictionary<string, object> existing = await QueryOne("OBROVIK_APP_GAME_STUDIO_SCORES", mine.ToArray());

            // The first score in a period creates the row and counts as a new best. A failed
            // unique insert means a concurrent request created the row, so it is re-read, and
            // SAVE_FAILED is raised only if it still cannot be found.
            if (existing == null)
            {
                var createdScore = new Dictionary<string, object>(values)
                {
                    ["Leaderboard"] = board.Id,
                    ["Game"] = call.Game.Id,
                    ["Player"] = call.PlayerId,
                    ["PeriodKey"] = periodKey
                };

                if (await TryInsertUnique("OBROVIK_APP_GAME_STUDIO_SCORES", createdScore) != null)
                    return true;

                existing = await QueryOne("OBROVIK_APP_GAME_STUDIO_SCORES", mine.ToArray());
                if (existing == null) throw Fail(Errors.SAVE_FAILED, "Score");
            }

            // Under BEST, a score that does not beat the stored one ends here without a write,
            // while under LATEST the row is always overwritten. With 800 stored and 750 sent on a
            // higher-is-better board, BEST returns false and LATEST writes 750 and still returns
            // false.
            decimal current = GsJson.ToDecimal(GsJson.Get(existing, "Score")) ?? 0;
            bool keepLatest = board.SubmitPolicy == "LATEST";
            bool better = board.HigherIsBetter ? score > current : score < current;
            if (!keepLatest && !better) return false;

            // The comparison rides on the update itself. A concurrent writer that lands first simply makes
            // this condition fail, so the better score is the one that survives either way.
            var conditions = new List<DatabaseQuerySearchItem> { Eq("Id", RowId(existing)) };
            // Under BEST the update only matches while the stored score is worse than this one:
            // submitting 900 on a higher-is-better board adds Score < 900.
            if (!keepLatest)
                conditions.Add(Cmp("Score", board.HigherIsBetter ? AttributeCondition.LessThan : AttributeCondition.GreaterThan, score));

            await UpdateWhere("OBROVIK_APP_GAME_STUDIO_SCORES", conditions, values);
            if (keepLatest) return better;

            // Under BEST the row is read back, and this score counts as the new best only if it is the one stored.
            Dictionary<string, object> stored = await QueryOne("OBROVIK_APP_GAME_STUDIO_SCORES", mine.ToArray());
            return stored != null && GsJson.ToDecimal(GsJson.Get(stored, "Score")) == score;
        }

        private async Task<Dictionary<string, object>> Standing(ClientCall call, BoardInfo board, bool accepted, bool newBest, bool duplicate)
        {
            // Standing reads the score row back rather than using the score just sent, so Best is
            // the stored value for the current period and can differ from that score.
            string periodKey = Periods.KeyFor(board.Period, call.Now);

            Dictionary<string, object> existing = await QueryOne("OBROVIK_APP_GAME_STUDIO_SCORES", Eq("Leaderboard", board.Id), Eq("PeriodKey", periodKey), Eq("Player", call.PlayerId));
            decimal? best = existing == null ? null : GsJson.ToDecimal(GsJson.Get(existing, "Score"));
            bool hidden = existing != null && GsJson.ToBool(GsJson.Get(existing, "Hidden"));

            // Rank is left null when the player has no row or the row is hidden, and Total counts
            // only visible rows.
            var answer = new Dictionary<string, object>
            {
                ["Leaderboard"] = board.Code,
                ["Accepted"] = accepted,
                ["Duplicate"] = duplicate,
                ["NewBest"] = newBest,
                ["Best"] = best == null ? null : (object)GsJson.ScoreText(best.Value),
                ["Rank"] = best == null || hidden ? null : await RankOf(board, periodKey, best.Value),
                ["Total"] = await TotalOf(board, periodKey),
                ["PeriodKey"] = periodKey
            };
            return answer;
        }

        /// <summary>
        /// Place on the board is one plus the number of visible entries that beat this score. Ties share
        /// a place.
        /// </summary>
        private async Task<long> RankOf(BoardInfo board, string periodKey, decimal score)
        {
            // On a higher-is-better board, only visible rows strictly above the score count as
            // ahead. Scores 900, 800, 800 and 700 put both 800s at rank 2 and 700 at rank 4.
            long ahead = await Count("OBROVIK_APP_GAME_STUDIO_SCORES", new List<DatabaseQuerySearchItem>
            {
                Eq("Leaderboard", board.Id), Eq("PeriodKey", periodKey), Eq("Hidden", false),
                Cmp("Score", board.HigherIsBetter ? AttributeCondition.GreaterThan : AttributeCondition.LessThan, score)
            });
            return ahead + 1;
        }

        private Task<long> TotalOf(BoardInfo board, string periodKey)
        {
            // Total uses the same board, period and visibility filter as RankOf without the score
            // condition, so a visible player's rank and the total are counted over the same set of
            // rows.
            return Count("OBROVIK_APP_GAME_STUDIO_SCORES", new List<DatabaseQuerySearchItem> { Eq("Leaderboard", board.Id), Eq("PeriodKey", periodKey), Eq("Hidden", false) });
        }

        #endregion
    }
}
