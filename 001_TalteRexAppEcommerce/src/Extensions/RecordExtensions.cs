/*
 * Short forms of CommerceRecords.Get and CommerceRecords.Id for a record held as a dictionary.
 */
using TalteRex.App.Ecommerce.Helpers;

namespace TalteRex.App.Ecommerce.Extensions;

public static class RecordExtensions
{
    public static object? Get(this IDictionary<string, object?> row, string key) => CommerceRecords.Get(row, key);

    public static Guid? Id(this IDictionary<string, object?> row) => CommerceRecords.Id(row);
}
