/*
 * Drives the records app against the portal's holidays collection. The rows are first created
 * through the portal's own save action, because the records app's insert is refused without an
 * entitlement. After that one test browses, pages, filters, updates and deletes its three rows.
 * Every row name holds the test's random suffix, so filtering by the suffix sees only that test's
 * rows. Ok prefixes the records app's action name, runs it as root and fails unless Success is
 * true.
 */
using System.Text.Json;

namespace TalteRex.Tests.WorkspaceApps;

/// <summary>The records app: browsing, filtering and editing the records of any collection.</summary>
[Collection(HostCollection.Name)]
public class RecordsTests(HostFixture host)
{
    private const string Prefix = "OBROVIK_APP_RECORDS_";
    private const string Holidays = "OBROVIK_APP_PORTAL_HOLIDAYS";
    private readonly string _suffix = Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task Records_are_browsed_filtered_read_updated_and_deleted()
    {
        var ids = new List<string>();
        // Three holidays whose names all contain the suffix, so FilterText = _suffix matches
        // exactly these three.
        foreach (string day in new[] { "2030-01-01", "2030-01-02", "2030-01-03" })
        {
            var saved = await host.RunAsRoot("OBROVIK_APP_PORTAL_SAVE_HOLIDAY", new { Holiday = $"Day {_suffix} {day}", HolidayDate = day });
            ids.Add(saved.GetProperty("Data").GetString());
        }

        // The collections information is keyed by full collection name, and each entry lists its
        // attributes.
        var holidays = (await Ok("GET_COLLECTIONS_INFORMATION", new { })).GetProperty("Data").GetProperty(Holidays);
        Assert.Contains(holidays.GetProperty("CollectionAttributes").EnumerateArray(), a => a.GetProperty("Name").GetString() == "HolidayDate");

        // With page size 2, the first page holds two rows, while Total in the pagination meta
        // still counts all three matches.
        var page = await Ok("GET_RECORDS_DATA", new { Collection = Holidays, FilterText = _suffix, PageSize = 2, Page = 1 });
        Assert.Equal(2, page.GetProperty("Data").GetArrayLength());
        Assert.Equal(3, page.GetProperty("Meta").GetProperty("Pagination").GetProperty("Total").GetInt32());
        // "Paramteres" is spelled the way the action reads it. The Id parameter narrows the suffix
        // matches to the first holiday.
        var first = await Ok("GET_RECORDS_DATA", new { Collection = Holidays, FilterText = _suffix, Paramteres = new[] { new { Name = "Id", Value = ids[0], Condition = 0 } } });
        Assert.Equal(ids[0], Assert.Single(first.GetProperty("Data").EnumerateArray()).GetProperty("Id").GetString());

        var filtered = await Ok("GET_FILTER_DATA", new { Collection = Holidays, Paramteres = new[] { new { Name = "Id", Value = ids[0], Condition = 0 } } });
        Assert.Equal($"Day {_suffix} 2030-01-01", Assert.Single(filtered.GetProperty("Data").EnumerateArray()).GetProperty("Holiday").GetString());

        // Only Year is sent. Reading the row back by id shows that field changed.
        await Ok("UPDATE_RECORD", new { Collection = Holidays, Id = ids[0], Data = new { Year = "2031" } });
        Assert.Equal("2031", (await Ok("GET_RECORD_BY_ID", new { Collection = Holidays, Id = ids[0] })).GetProperty("Data").GetProperty("Year").GetString());

        await Ok("DELETE_RECORD", new { Collection = Holidays, Id = ids[0] });
        // Skip(1) passes the two remaining ids in one batch delete.
        await Ok("DELETE_RECORDS_BY_IDS", new { Collection = Holidays, Ids = ids.Skip(1) });
        var none = await host.RunAsRoot(Prefix + "GET_RECORDS_DATA", new { Collection = Holidays, FilterText = _suffix });
        // When nothing matches, the action reports an error code rather than an empty list.
        Assert.Equal("OBROVIK_APP_RECORDS_NO_DATA_FOUND", none.GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public async Task Inserting_a_record_answers_as_the_plan_allows()
    {
        // A standalone workspace is granted no records-per-collection limit.
        var inserted = await host.RunAsRoot(Prefix + "INSERT_RECORD", new { Collection = Holidays, Data = new { Holiday = "Refused " + _suffix } });
        Assert.Equal("ENTITLEMENT_INSUFICENT", inserted.GetProperty("ErrorCode").GetString());
    }

    private async Task<JsonElement> Ok(string action, object data)
    {
        var result = await host.RunAsRoot(Prefix + action, data);
        Assert.True(result.GetProperty("Success").GetBoolean(), action + ": " + result);
        return result;
    }
}
