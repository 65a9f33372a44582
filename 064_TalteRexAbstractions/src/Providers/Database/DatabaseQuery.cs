/*
 * One description for every kind of query, from schema changes to record reads and writes, with
 * its collections initialised empty so callers can add to them without null checks.
 */
namespace TalteRex.Abstractions.Providers.Database
{
    /// <summary>What a QueryDesigner builds and a query builder turns into SQL.</summary>
    public class DatabaseQuery
    {
        /// <summary>
        /// Null is the default, so a query whose Action is never set names no action.
        /// </summary>
        public DatabaseQueryAction Action { get; set; } = DatabaseQueryAction.Null;
        public string? SchemaName { get; set; }
        public string? CollectionName { get; set; }
        public string? AttributeName { get; set; }
        public AttributeInfo? AttributeDefinition { get; set; }
        public List<AttributeInfo>? AttributeDefinitions { get; set; }
        public List<AddForeignCollections> AddForeignCollections { get; set; } = new();
        public bool RemoveDependants { get; set; }
        public string? CustomQuery { get; set; }
        public Dictionary<string, object?> Parameters { get; set; } = new();
        public List<Dictionary<string, object?>> Records { get; set; } = new();
        public List<DatabaseQuerySearchItem> Conditions { get; set; } = new();
        public Dictionary<string, string> SelectedOutputAttributes { get; set; } = new();
        public string? OrderBy { get; set; }
        public bool IsOrderDescending { get; set; }
        public string? GroupBy { get; set; }
        /// <summary>
        /// Null Limit and Offset mean no value was given, which is not the same as zero.
        /// </summary>
        public int? Limit { get; set; }
        public int? Offset { get; set; }
    }
}
