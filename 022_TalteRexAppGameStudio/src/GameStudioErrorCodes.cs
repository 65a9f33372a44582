/*
 * Supplies the module's error results as ready-built ErrorCode objects, with one public read-only
 * field per failure case. Every field goes through one private factory, so all codes share the
 * same message prefix and Type. Callers reach the set through GameStudioCodeExtensions, which
 * builds a new object on each call, so the field initializers rebuild every code each time.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.GameStudio
{
    public class GameStudioErrorCodes
    {
        /// <summary>
        /// Passes null for all four constructor arguments and then sets the properties in an object
        /// initializer, which runs after the constructor, so Code, Message and Type end up holding
        /// the values given here. The message is the prefix joined directly to the code:
        /// Code("SAVE_CONFLICT") gives Message "OBROVIK_APP_GAME_STUDIO_SAVE_CONFLICT".
        /// </summary>
        private static ErrorCode Code(string code) => new ErrorCode(null, null, null, null)
        {
            Code = code,
            Message = "OBROVIK_APP_GAME_STUDIO_" + code,
            AdditionalErrorInformation = null,
            Type = "GameStudio"
        };

        /// <summary>
        /// These are instance fields, not static ones, so each new GameStudioErrorCodes creates its
        /// own ErrorCode objects, and codes from two instances are different objects even when
        /// their Code strings match.
        /// </summary>
        public readonly ErrorCode DATA_NOT_VALID = Code("DATA_NOT_VALID");
        public readonly ErrorCode NOT_SIGNED_IN = Code("NOT_SIGNED_IN");
        public readonly ErrorCode CLIENT_KEY_NOT_VALID = Code("CLIENT_KEY_NOT_VALID");
        public readonly ErrorCode CLIENT_KEY_NOT_ALLOWED = Code("CLIENT_KEY_NOT_ALLOWED");
        public readonly ErrorCode DEVICE_TOKEN_NOT_VALID = Code("DEVICE_TOKEN_NOT_VALID");
        public readonly ErrorCode DEVICE_REVOKED = Code("DEVICE_REVOKED");
        public readonly ErrorCode ACCOUNT_REQUIRED = Code("ACCOUNT_REQUIRED");
        public readonly ErrorCode RATE_LIMITED = Code("RATE_LIMITED");
        public readonly ErrorCode CLIENT_TOO_OLD = Code("CLIENT_TOO_OLD");
        public readonly ErrorCode GAME_NOT_FOUND = Code("GAME_NOT_FOUND");
        public readonly ErrorCode GAME_PAUSED = Code("GAME_PAUSED");
        public readonly ErrorCode LEADERBOARD_NOT_FOUND = Code("LEADERBOARD_NOT_FOUND");
        public readonly ErrorCode PLAYER_NOT_FOUND = Code("PLAYER_NOT_FOUND");
        public readonly ErrorCode PLAYER_BANNED = Code("PLAYER_BANNED");
        public readonly ErrorCode NAME_NOT_VALID = Code("NAME_NOT_VALID");
        public readonly ErrorCode NAME_TAKEN = Code("NAME_TAKEN");
        public readonly ErrorCode CODE_TAKEN = Code("CODE_TAKEN");
        public readonly ErrorCode CLIENT_KEY_NOT_FOUND = Code("CLIENT_KEY_NOT_FOUND");
        /// <summary>
        /// The field name and the code string differ here. Code is NOT_AUTHORIZED, so Message is
        /// OBROVIK_APP_GAME_STUDIO_NOT_AUTHORIZED, and anything that matches on the Code string must
        /// look for NOT_AUTHORIZED, not NOT_A_MANAGER.
        /// </summary>
        public readonly ErrorCode NOT_A_MANAGER = Code("NOT_AUTHORIZED");
        public readonly ErrorCode SCORE_NOT_FOUND = Code("SCORE_NOT_FOUND");
        public readonly ErrorCode ALREADY_LINKED = Code("ALREADY_LINKED");
        public readonly ErrorCode PROFILE_SUSPENDED = Code("PROFILE_SUSPENDED");
        public readonly ErrorCode PROFILE_NOT_FOUND = Code("PROFILE_NOT_FOUND");
        public readonly ErrorCode SAVE_CONFLICT = Code("SAVE_CONFLICT");
        public readonly ErrorCode SAVE_TOO_LARGE = Code("SAVE_TOO_LARGE");
        public readonly ErrorCode SAVE_NOT_FOUND = Code("SAVE_NOT_FOUND");
        public readonly ErrorCode ECONOMY_OFF = Code("ECONOMY_OFF");
        public readonly ErrorCode INSUFFICIENT_FUNDS = Code("INSUFFICIENT_FUNDS");
        public readonly ErrorCode REWARD_NOT_EARNED = Code("REWARD_NOT_EARNED");
        public readonly ErrorCode LEAGUE_NOT_FOUND = Code("LEAGUE_NOT_FOUND");
        public readonly ErrorCode FRIEND_LIMIT = Code("FRIEND_LIMIT");
        public readonly ErrorCode FRIEND_REQUEST_NOT_FOUND = Code("FRIEND_REQUEST_NOT_FOUND");
        public readonly ErrorCode ANNOUNCEMENT_NOT_FOUND = Code("ANNOUNCEMENT_NOT_FOUND");
        public readonly ErrorCode REPORT_NOT_FOUND = Code("REPORT_NOT_FOUND");
        public readonly ErrorCode ACTIVITY_NOT_FOUND = Code("ACTIVITY_NOT_FOUND");
        public readonly ErrorCode RELEASE_STEP_NOT_VERIFIABLE = Code("RELEASE_STEP_NOT_VERIFIABLE");
        public readonly ErrorCode SAVE_FAILED = Code("SAVE_FAILED");
    }
}
