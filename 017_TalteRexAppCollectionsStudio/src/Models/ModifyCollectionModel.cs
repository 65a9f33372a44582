/*
 * Wraps modification data as a dictionary of nullable values that starts out empty.
 */
using System.Collections.Generic;

namespace TalteRex.App.Collections.Studio.Models
{
    public class ModifyCollectionModel
    {
        public Dictionary<string, object?> Data { get; set; } = new Dictionary<string, object?>();
    }
}
