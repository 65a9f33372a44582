/*
 * Pairs a connection string with its name, both defaulting to empty strings.
 */
namespace TalteRex.App.Collections.Studio.Models
{
    public class CreateConnectionStringModel
    {
        public string Name { get; set; } = "";
        public string ConnectionString { get; set; } = "";
    }
}
