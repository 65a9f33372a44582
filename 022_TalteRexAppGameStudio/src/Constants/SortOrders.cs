/*
 * The two sort directions, as the upper-case SQL keywords DESC and ASC.
 */
namespace TalteRex.App.GameStudio.Constants;

public static class SortOrders
{
	public const string Descending = "DESC";
	public const string Ascending = "ASC";
}
