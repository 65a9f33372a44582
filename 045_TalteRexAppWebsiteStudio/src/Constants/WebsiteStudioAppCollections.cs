/*
 * Holds the string names of the database collections the module uses as compile-time constants,
 * plus an All array that lists ten of the twelve.
 */
namespace TalteRex.App.Website.Studio.Constants
{
	public class WebsiteStudioAppCollections
	{
		public const string CollectionInformation = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION";
		public const string I18n = "OBROVIK_PROVIDER_INTERNATIONALIZATION_I18N";
		public const string PageModes = "OBROVIK_APP_WEBSITE_STUDIO_PAGE_MODES";
		public const string Pages = "OBROVIK_APP_WEBSITE_STUDIO_PAGES";
		public const string PageCache = "OBROVIK_APP_WEBSITE_STUDIO_PAGE_CACHE";
		public const string Templates = "OBROVIK_APP_WEBSITE_STUDIO_TEMPLATES";
		public const string Navbars = "OBROVIK_APP_WEBSITE_STUDIO_NAVBARS";
		public const string Menus = "OBROVIK_APP_WEBSITE_STUDIO_MENUS";
		public const string Footers = "OBROVIK_APP_WEBSITE_STUDIO_FOOTERS";
		public const string Settings = "OBROVIK_APP_WEBSITE_STUDIO_SETTINGS";
		public const string Forms = "OBROVIK_APP_WEBSITE_STUDIO_FORMS";
		/// <summary>
		/// All does not pick up a new constant by itself, so a new collection must be added to the
		/// array by hand. The array lists Forms before Settings, which is the reverse of the order
		/// they are declared in.
		/// </summary>
		public const string Themes = "OBROVIK_APP_WEBSITE_STUDIO_THEMES";

		/// <summary>
		/// All of the module's own collections. Excludes framework internals
		/// (CollectionInformation, I18n).
		/// </summary>
		public static readonly string[] All = new[]
		{
			PageModes,
			Pages,
			PageCache,
			Templates,
			Navbars,
			Menus,
			Footers,
			Forms,
			Settings,
			Themes,
		};
	}
}
