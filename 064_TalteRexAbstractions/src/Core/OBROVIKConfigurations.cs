/*
 * OBROVIKConfiguration is one instance, built when the type initializes and returned by Get().
 * Generic() returns a new GenericOBROVIKConfiguration on each call, carrying default directory and
 * JSON file names, so editing one object never changes the defaults other callers see.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core
{
    public class GenericOBROVIKConfiguration
    {
        public string ConfigurationDirectory = "Configurations";

        public string CollectionsJson = "Collections.json";
    }

    public static class GenericOBROVIKConfigurationExtension
    {
        public static GenericOBROVIKConfiguration Generic(this OBROVIKConfiguration ev)
        {
            return new GenericOBROVIKConfiguration();
        }
    }

    public class OBROVIKConfiguration
    {
        private static readonly OBROVIKConfiguration instance = new OBROVIKConfiguration();

        public static OBROVIKConfiguration Get()
        {
            return instance;
        }
    }
}
