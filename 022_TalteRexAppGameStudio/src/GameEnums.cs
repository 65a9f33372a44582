/*
 * A friend's presence in a game, as upper-case text.
 */
namespace TalteRex.App.GameStudio
{
    public static class GameEnums
    {
        public const string PRESENCE_ONLINE = "ONLINE";
        public const string PRESENCE_IDLE = "IDLE";
        public const string PRESENCE_OFFLINE = "OFFLINE";
    }
}
