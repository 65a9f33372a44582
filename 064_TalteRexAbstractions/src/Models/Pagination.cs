/*
 * Holds paging state. new Pagination() binds to the parameterless constructor, which leaves
 * PageSize and Page at 0 rather than the -1 defaults.
 */
namespace TalteRex.Abstractions.Core;

public class Pagination
{
    public int PageSize { get; set; }
    public int Page { get; set; }
    public int PageCount { get; set; }
    public int Total { get; set; }

    public Pagination(int pageSize = -1, int page = -1)
    {
        PageSize = pageSize;
        Page = page;
        Total = 0;
        PageCount = 0;
    }

    public Pagination()
    {
    }
}
