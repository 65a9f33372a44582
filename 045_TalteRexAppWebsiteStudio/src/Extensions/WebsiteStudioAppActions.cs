/*
 * Gives each operation of the module a string action name. There is one field for each method of
 * IWebsiteStudioApp, and each field has the same name as its method.
 */
namespace TalteRex.App.Website.Studio.Extensions
{
	/// <summary>
	/// The names are public instance fields, not constants, so they are read through an instance of
	/// this class. Each new instance starts with these values.
	/// </summary>
	public class WebsiteStudioAppActions
	{
		public string GetData = "OBROVIK_APP_WEBSITE_STUDIO_GET_DATA";
		public string GetCollectionsList = "OBROVIK_APP_WEBSITE_STUDIO_GET_COLLECTIONS_LIST";
		public string GetForeignCollections = "OBROVIK_APP_WEBSITE_STUDIO_GET_FOREIGN_COLLECTIONS";
		public string GetCollectionAttributes = "OBROVIK_APP_WEBSITE_STUDIO_GET_COLLECTION_ATTRIBUTES";
		public string GetRecords = "OBROVIK_APP_WEBSITE_STUDIO_GET_RECORDS";
		public string GetRecordsByConditions = "OBROVIK_APP_WEBSITE_STUDIO_GET_RECORDS_BY_CONDITIONS";
		public string GetRecordById = "OBROVIK_APP_WEBSITE_STUDIO_GET_RECORD_BY_ID";
		public string GetPageBySlug = "OBROVIK_APP_WEBSITE_STUDIO_GET_PAGE_BY_SLUG";
		public string GetCountByConditions = "OBROVIK_APP_WEBSITE_STUDIO_GET_COUNT_BY_CONDITIONS";
		public string InsertRecord = "OBROVIK_APP_WEBSITE_STUDIO_INSERT_RECORD";
		public string UpdateRecord = "OBROVIK_APP_WEBSITE_STUDIO_UPDATE_RECORD";
		public string UpdateRecordsByConditions = "OBROVIK_APP_WEBSITE_STUDIO_UPDATE_RECORDS_BY_CONDITIONS";
		public string DeleteRecord = "OBROVIK_APP_WEBSITE_STUDIO_DELETE_RECORD";
		public string DeleteRecordsByConditions = "OBROVIK_APP_WEBSITE_STUDIO_DELETE_RECORDS_BY_CONDITIONS";
		public string GetSitePage = "OBROVIK_APP_WEBSITE_STUDIO_GET_SITE_PAGE";

		/// <summary>
		/// These three theme action names pair with the GetSiteTheme, ApplyTheme and
		/// SaveThemeValues methods on the interface.
		/// </summary>
		public string GetSiteTheme = "OBROVIK_APP_WEBSITE_STUDIO_GET_SITE_THEME";
		public string ApplyTheme = "OBROVIK_APP_WEBSITE_STUDIO_APPLY_THEME";
		public string SaveThemeValues = "OBROVIK_APP_WEBSITE_STUDIO_SAVE_THEME_VALUES";

	}
}
