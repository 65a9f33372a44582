/*
 * Supplies the module's success results as SuccessCode objects, with one public read-only field
 * per completed operation. A private factory builds them the same way as the error set does: same
 * message prefix, same Type, and a Code string equal to the field's name. Callers reach the set
 * through GameStudioCodeExtensions, which returns a new instance on each call, so every field
 * initializer runs again and each call yields fresh SuccessCode objects.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.GameStudio
{
    public class GameStudioSuccessCodes
    {
        /// <summary>
        /// Builds each result with null constructor arguments and then assigns Code, Message,
        /// AdditionalSuccessInformation and Type in the initializer, which runs after the
        /// constructor. Message is the prefix followed directly by the code, with no separator
        /// added, so the joining underscore comes from the prefix: Code("WALLET_LOADED") gives
        /// "OBROVIK_APP_GAME_STUDIO_WALLET_LOADED".
        /// </summary>
        private static SuccessCode Code(string code) => new SuccessCode(null, null, null, null)
        {
            Code = code,
            Message = "OBROVIK_APP_GAME_STUDIO_" + code,
            AdditionalSuccessInformation = null,
            Type = "GameStudio"
        };

        /// <summary>
        /// Each field passes its own name as the code, so in this class a field's name, its Code
        /// and the end of its Message always match.
        /// </summary>
        public readonly SuccessCode DEVICE_REGISTERED = Code("DEVICE_REGISTERED");
        public readonly SuccessCode PLAYER_LOADED = Code("PLAYER_LOADED");
        public readonly SuccessCode PLAYER_UPDATED = Code("PLAYER_UPDATED");
        public readonly SuccessCode SCORE_SUBMITTED = Code("SCORE_SUBMITTED");
        /// <summary>
        /// Differs from SCORE_SUBMITTED above by one letter. The two are separate codes, so a
        /// prefix match on SCORE would catch both, and only the full Code string tells them apart.
        /// </summary>
        public readonly SuccessCode SCORES_SUBMITTED = Code("SCORES_SUBMITTED");
        public readonly SuccessCode LEADERBOARD_LOADED = Code("LEADERBOARD_LOADED");
        public readonly SuccessCode RANKS_LOADED = Code("RANKS_LOADED");
        public readonly SuccessCode CONFIG_LOADED = Code("CONFIG_LOADED");
        public readonly SuccessCode GAMES_LOADED = Code("GAMES_LOADED");
        public readonly SuccessCode GAME_SAVED = Code("GAME_SAVED");
        public readonly SuccessCode LEADERBOARDS_LOADED = Code("LEADERBOARDS_LOADED");
        public readonly SuccessCode LEADERBOARD_SAVED = Code("LEADERBOARD_SAVED");
        public readonly SuccessCode CLIENT_KEYS_LOADED = Code("CLIENT_KEYS_LOADED");
        public readonly SuccessCode CLIENT_KEY_CREATED = Code("CLIENT_KEY_CREATED");
        public readonly SuccessCode CLIENT_KEY_REVOKED = Code("CLIENT_KEY_REVOKED");
        public readonly SuccessCode OVERVIEW_LOADED = Code("OVERVIEW_LOADED");
        public readonly SuccessCode PLAYERS_LOADED = Code("PLAYERS_LOADED");
        public readonly SuccessCode SUBMISSIONS_LOADED = Code("SUBMISSIONS_LOADED");
        public readonly SuccessCode AUDIT_LOADED = Code("AUDIT_LOADED");
        public readonly SuccessCode SCORE_DELETED = Code("SCORE_DELETED");
        public readonly SuccessCode STATS_RECOMPUTED = Code("STATS_RECOMPUTED");
        public readonly SuccessCode JOB_COMPLETED = Code("JOB_COMPLETED");
        public readonly SuccessCode ACCOUNT_LINKED = Code("ACCOUNT_LINKED");
        public readonly SuccessCode PROFILE_LOADED = Code("PROFILE_LOADED");
        public readonly SuccessCode PROFILE_UPDATED = Code("PROFILE_UPDATED");
        public readonly SuccessCode DEVICE_UNLINKED = Code("DEVICE_UNLINKED");
        public readonly SuccessCode DEVICES_REVOKED = Code("DEVICES_REVOKED");
        public readonly SuccessCode SAVE_LOADED = Code("SAVE_LOADED");
        public readonly SuccessCode SAVE_STORED = Code("SAVE_STORED");
        public readonly SuccessCode SAVES_LOADED = Code("SAVES_LOADED");
        public readonly SuccessCode SAVE_RESTORED = Code("SAVE_RESTORED");
        public readonly SuccessCode SAVE_CLEARED = Code("SAVE_CLEARED");
        public readonly SuccessCode WALLET_LOADED = Code("WALLET_LOADED");
        public readonly SuccessCode REWARD_CLAIMED = Code("REWARD_CLAIMED");
        /// <summary>
        /// SPENT here and GRANTED below are bare verbs, so their messages are
        /// OBROVIK_APP_GAME_STUDIO_SPENT and OBROVIK_APP_GAME_STUDIO_GRANTED, with no subject naming what
        /// was spent or granted.
        /// </summary>
        public readonly SuccessCode SPENT = Code("SPENT");
        public readonly SuccessCode WALLET_MIGRATED = Code("WALLET_MIGRATED");
        public readonly SuccessCode ECONOMY_LOADED = Code("ECONOMY_LOADED");
        public readonly SuccessCode GRANTED = Code("GRANTED");
        public readonly SuccessCode PROFILES_LOADED = Code("PROFILES_LOADED");
        public readonly SuccessCode FRIENDS_LOADED = Code("FRIENDS_LOADED");
        public readonly SuccessCode FRIEND_REQUEST_SENT = Code("FRIEND_REQUEST_SENT");
        public readonly SuccessCode FRIEND_REQUEST_ANSWERED = Code("FRIEND_REQUEST_ANSWERED");
        public readonly SuccessCode FRIEND_REMOVED = Code("FRIEND_REMOVED");
        public readonly SuccessCode PROFILE_BLOCKED = Code("PROFILE_BLOCKED");
        public readonly SuccessCode FEED_LOADED = Code("FEED_LOADED");
        public readonly SuccessCode ANNOUNCEMENTS_LOADED = Code("ANNOUNCEMENTS_LOADED");
        public readonly SuccessCode ANNOUNCEMENT_SAVED = Code("ANNOUNCEMENT_SAVED");
        public readonly SuccessCode REPORT_SENT = Code("REPORT_SENT");
        public readonly SuccessCode REPORTS_LOADED = Code("REPORTS_LOADED");
        public readonly SuccessCode REPORT_RESOLVED = Code("REPORT_RESOLVED");
        public readonly SuccessCode ACTIVITY_LOADED = Code("ACTIVITY_LOADED");
        public readonly SuccessCode ACTIVITY_DELETED = Code("ACTIVITY_DELETED");
        /// <summary>
        /// This is a separate code from CLIENT_KEY_REVOKED, so retiring a client key and revoking
        /// one report different Code strings.
        /// </summary>
        public readonly SuccessCode CLIENT_KEY_RETIRED = Code("CLIENT_KEY_RETIRED");
        public readonly SuccessCode NEXUS_TARGETS_LOADED = Code("NEXUS_TARGETS_LOADED");
        public readonly SuccessCode LEAGUE_LOADED = Code("LEAGUE_LOADED");
        public readonly SuccessCode LEAGUES_LOADED = Code("LEAGUES_LOADED");
        public readonly SuccessCode RELEASE_LOADED = Code("RELEASE_LOADED");
        public readonly SuccessCode RELEASE_CARD_SAVED = Code("RELEASE_CARD_SAVED");
        public readonly SuccessCode RELEASE_STEP_SAVED = Code("RELEASE_STEP_SAVED");
        public readonly SuccessCode RELEASE_STEP_VERIFIED = Code("RELEASE_STEP_VERIFIED");
    }
}
