/*
 * Declares the operations the website studio must offer: generic record queries and writes, page
 * lookup and rendering, theme management, and assistant questions, each taking a dynamic argument
 * and returning a Task of APIResult.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Website.Studio.Interfaces;

/// <summary>
/// Every method has a same-named action string in WebsiteStudioAppActions. Because the argument is
/// dynamic, the request's shape is checked only at runtime, so a misspelt property shows up when
/// the method runs, not at compile time.
/// </summary>
public interface IWebsiteStudioApp
{
    Task<APIResult> GetData(dynamic obj);
    Task<APIResult> GetCollectionsList(dynamic obj);
    Task<APIResult> GetForeignCollections(dynamic obj);
    Task<APIResult> GetCollectionAttributes(dynamic obj);
    Task<APIResult> GetRecords(dynamic obj);
    Task<APIResult> GetRecordsByConditions(dynamic obj);
    Task<APIResult> GetRecordById(dynamic obj);
    Task<APIResult> GetPageBySlug(dynamic obj);
    Task<APIResult> GetSitePage(dynamic obj);
    Task<APIResult> RenderSitePage(dynamic obj);
    Task<APIResult> GetSiteTheme(dynamic obj);
    Task<APIResult> ApplyTheme(dynamic obj);
    Task<APIResult> SaveThemeValues(dynamic obj);
    Task<APIResult> PublishTheme(dynamic obj);
    Task<APIResult> UnpublishTheme(dynamic obj);
    Task<APIResult> RenameTheme(dynamic obj);
    Task<APIResult> DuplicateTheme(dynamic obj);
    Task<APIResult> DeleteTheme(dynamic obj);
    Task<APIResult> GetThemeForPreview(dynamic obj);
    Task<APIResult> SaveThemeContent(dynamic obj);
    Task<APIResult> AskAi(dynamic obj);
    Task<APIResult> GetCountByConditions(dynamic obj);
    Task<APIResult> InsertRecord(dynamic obj);
    Task<APIResult> UpdateRecord(dynamic obj);
    Task<APIResult> UpdateRecordsByConditions(dynamic obj);
    Task<APIResult> DeleteRecord(dynamic obj);
    Task<APIResult> DeleteRecordsByConditions(dynamic obj);
}
