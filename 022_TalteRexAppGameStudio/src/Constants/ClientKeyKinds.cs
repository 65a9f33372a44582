/*
 * The two client key kinds, as upper-case text compared by exact value.
 */
namespace TalteRex.App.GameStudio.Constants;

// What a client key is for: "GAME" keys sign a specific game's players in; "COMPANION"
// keys are the game's own companion apps.
public static class ClientKeyKinds
{
	public const string Game = "GAME";
	public const string Companion = "COMPANION";
}
