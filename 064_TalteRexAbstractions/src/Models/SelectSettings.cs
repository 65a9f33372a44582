/*
 * Query options for selecting rows: paging, ordering and grouping.
 */
namespace TalteRex.Abstractions.Core;

public class SelectSettings
{
    public int PageSize { get; set; }
    public int Page { get; set; }
    public string? OrderBy { get; set; }
    public string? OrderDescendingBy { get; set; }
    public string? GroupBy { get; set; }

    public SelectSettings()
    {
    }

    public SelectSettings(string? orderBy, string? orderDescendingBy, string? groupBy, int limit = -1, int offset = -1)
    {
        // limit is stored as PageSize and offset as Page; both default to -1 when omitted.
        PageSize = limit;
        Page = offset;
        OrderBy = orderBy;
        OrderDescendingBy = orderDescendingBy;
        GroupBy = groupBy;
    }
}
