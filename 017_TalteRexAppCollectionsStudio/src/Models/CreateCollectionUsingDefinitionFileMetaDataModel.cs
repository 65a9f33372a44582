/*
 * Holds nullable Tags metadata for creating a collection from definition files.
 */
namespace TalteRex.App.Collections.Studio.Models
{
    public class CreateCollectionUsingDefinitionFileMetaDataModel
    {
        public string? Tags { get; set; }
    }
}
