/*
 * Declares the module's operations as one contract. Every method takes a single untyped object and
 * returns a Task of APIResult, so decoding the request and reporting the outcome are left to the
 * implementation.
 */
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
namespace TalteRex.App.Website.Studio.Interfaces
{
	public interface IWebsiteStudioApp
	{
		/// <summary>
		/// Each method name matches a field in WebsiteStudioAppActions, so a new operation needs a
		/// name there too.
		/// </summary>
		Task<APIResult> GetData(object obj);
		Task<APIResult> GetCollectionsList(object obj);
		Task<APIResult> GetForeignCollections(object obj);
		Task<APIResult> GetCollectionAttributes(object obj);
		Task<APIResult> GetRecords(object obj);
		Task<APIResult> GetRecordsByConditions(object obj);
		Task<APIResult> GetRecordById(object obj);
		Task<APIResult> GetPageBySlug(object obj);
		Task<APIResult> GetSitePage(object obj);
		Task<APIResult> GetSiteTheme(object obj);
		Task<APIResult> ApplyTheme(object obj);
		Task<APIResult> SaveThemeValues(object obj);
		Task<APIResult> GetCountByConditions(object obj);
		Task<APIResult> InsertRecord(object obj);
		Task<APIResult> UpdateRecord(object obj);
		Task<APIResult> UpdateRecordsByConditions(object obj);
		Task<APIResult> DeleteRecord(object obj);
		Task<APIResult> DeleteRecordsByConditions(object obj);
	}
}
