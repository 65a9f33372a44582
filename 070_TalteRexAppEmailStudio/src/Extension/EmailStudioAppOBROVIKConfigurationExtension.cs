/*
 * Supplies the setting key for the contact email address, reached via
 * OBROVIKConfiguration.Get().EmailStudio().
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.EmailStudio.Extension
{
    public class EmailStudioAppOBROVIKConfiguration
    {
        /// <summary>
        /// Install, SaveConfiguration and SendContactMessage all use this key. Renaming it hides
        /// previously stored values.
        /// </summary>
        public string ContactEmail = "OBROVIK_APP_EMAIL_STUDIO_CONTACT_EMAIL";
    }

    public static class EmailStudioAppOBROVIKConfigurationExtension
    {
        public static EmailStudioAppOBROVIKConfiguration EmailStudio(this OBROVIKConfiguration ev)
        {
            return new EmailStudioAppOBROVIKConfiguration();
        }
    }
}
