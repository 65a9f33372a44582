/*
 * Request bodies for the studio's record, page, theme, branding, tracking and AI operations, as
 * data classes with no logic. Record requests name a collection by string and identify records by
 * Guid, and the condition-based ones carry DatabaseQuerySearchItem lists. Theme requests share
 * ThemeId through ThemeRequestModel, while ApplyThemeRequestModel carries a whole theme package
 * with its pages and chrome. Content, variables, settings and values are kept as JToken, so any
 * JSON shape passes through unchanged.
 */
using TalteRex.Abstractions.Providers.Database;
using Newtonsoft.Json.Linq;

namespace TalteRex.App.Website.Studio.Models
{
    public class CollectionRequestModel
    {
        public string Collection { get; set; } = "";
    }

    public class GetRecordsRequestModel
    {
        public string Collection { get; set; } = "";
        /// <summary>
        /// Page and PageSize default to -1 rather than 0 when not supplied, so any check for an
        /// unset value must compare against -1.
        /// </summary>
        public int Page { get; set; } = -1;
        public int PageSize { get; set; } = -1;
        public string? FilterText { get; set; }
    }

    public class GetRecordsByConditionsRequestModel
    {
        public string Collection { get; set; } = "";
        public int Page { get; set; } = -1;
        public int PageSize { get; set; } = -1;
        /// <summary>
        /// Parameters may be null, which is distinct from an empty list of conditions.
        /// </summary>
        public List<DatabaseQuerySearchItem>? Parameters { get; set; }
        public string? OrderBy { get; set; }
        public string? OrderDescendingBy { get; set; }
        public string? GroupBy { get; set; }
    }

    public class RecordByIdRequestModel
    {
        public string Collection { get; set; } = "";
        /// <summary>
        /// Id is a non-nullable Guid, so an absent Id arrives as Guid.Empty.
        /// </summary>
        public Guid Id { get; set; }
    }

    public class InsertRecordRequestModel
    {
        public string Collection { get; set; } = "";
        /// <summary>
        /// Data starts as an empty dictionary, so an omitted Data is an empty set of fields rather
        /// than null.
        /// </summary>
        public Dictionary<string, object?> Data { get; set; } = new();
    }

    public class UpdateRecordRequestModel
    {
        public string Collection { get; set; } = "";
        public Guid Id { get; set; }
        public Dictionary<string, object?> Data { get; set; } = new();
    }

    public class UpdateRecordsByConditionsRequestModel
    {
        public string Collection { get; set; } = "";
        public Dictionary<string, object?> Data { get; set; } = new();
        /// <summary>
        /// The conditions select which records receive Data. A null list is possible, and its
        /// meaning is left to the handler.
        /// </summary>
        public List<DatabaseQuerySearchItem>? Parameters { get; set; }
    }

    public class GetPageBySlugRequestModel
    {
        /// <summary>
        /// Slug defaults to an empty string rather than null.
        /// </summary>
        public string Slug { get; set; } = "";
    }

    public class ConditionsRequestModel
    {
        public string Collection { get; set; } = "";
        public List<DatabaseQuerySearchItem>? Parameters { get; set; }
    }

    public class GetSitePageRequestModel
    {
        /// <summary>
        /// Path is nullable here, unlike the non-null path that BuildSitePage takes.
        /// </summary>
        public string? Path { get; set; }
    }

    public class RenderSitePageRequestModel
    {
        public string? Path { get; set; }
    }

    public class ApplyThemeRequestModel
    {
        /// <summary>
        /// Code and Name default to empty. Overwrite is a plain bool that defaults to false, while
        /// Publish and ThemeId are nullable, so an absent value is distinct from false or
        /// Guid.Empty.
        /// </summary>
        public string? Version { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Target { get; set; }
        public string? BaseUrl { get; set; }
        public List<string>? Styles { get; set; }
        public List<string>? Fonts { get; set; }
        public JToken? Settings { get; set; }
        public JToken? Values { get; set; }
        public List<ThemePageModel>? Pages { get; set; }
        public ThemeChromeModel? Navbar { get; set; }
        public ThemeChromeModel? Footer { get; set; }
        public bool Overwrite { get; set; }
        public Guid? ThemeId { get; set; }
        public bool? Publish { get; set; }
    }

    public class ThemeRequestModel
    {
        public Guid ThemeId { get; set; }
    }

    public class PublishThemeRequestModel: ThemeRequestModel
    {
        /// <summary>
        /// Lists page Ids to publish and is null when not sent.
        /// </summary>
        public List<Guid>? Pages { get; set; }
    }

    public class RenameThemeRequestModel : ThemeRequestModel
    {
        public string Name { get; set; } = "";
    }

    public class DuplicateThemeRequestModel : ThemeRequestModel
    {
        public string? Name { get; set; }
    }

    public class SaveThemeContentRequestModel : ThemeRequestModel
    {
        /// <summary>
        /// Each page is addressed by Id with JSON content. Navbar and Footer here are plain
        /// strings, whereas ApplyThemeRequestModel uses ThemeChromeModel objects.
        /// </summary>
        public List<ThemePageContentModel>? Pages { get; set; }
        public string? Navbar { get; set; }
        public string? Footer { get; set; }
        public JToken? Values { get; set; }
        public JToken? Settings { get; set; }
    }

    public class AskAiRequestModel
    {
        public string? Instruction { get; set; }
        public string? Knowledge { get; set; }
        public string? Context { get; set; }
        /// <summary>
        /// History is an ordered list of earlier turns, each holding an optional Role and Content.
        /// </summary>
        public List<AskAiTurnModel>? History { get; set; }
    }

    public class AskAiTurnModel
    {
        public string? Role { get; set; }
        public string? Content { get; set; }
    }

    public class ThemePageContentModel
    {
        public Guid Id { get; set; }
        public JToken? Content { get; set; }
    }

    public class ThemePageModel
    {
        /// <summary>
        /// Key is the only string here that is never null by default. ShowInSearchEngine is
        /// nullable, so an unset value is distinct from false.
        /// </summary>
        public string Key { get; set; } = "";
        public string? Name { get; set; }
        public string? Slug { get; set; }
        public string? Route { get; set; }
        public string? Role { get; set; }
        public JToken? Content { get; set; }
        public string? Layout { get; set; }
        public string? Description { get; set; }
        public JToken? Variables { get; set; }
        public bool? ShowInSearchEngine { get; set; }
    }

    public class ThemeChromeModel
    {
        public string? Name { get; set; }
        public string? Content { get; set; }
    }

    public class SaveThemeValuesRequestModel
    {
        /// <summary>
        /// Code defaults to empty and ThemeId is optional, so a request can carry either one.
        /// </summary>
        public string Code { get; set; } = "";
        public Guid? ThemeId { get; set; }
        public JToken? Values { get; set; }
    }

    public class SaveBrandingRequestModel
    {
        public JToken? Values { get; set; }
    }

    public class SaveTrackingRequestModel
    {
        public JToken? Values { get; set; }
        /// <summary>
        /// PublishNewPolicy defaults to false when omitted.
        /// </summary>
        public bool PublishNewPolicy { get; set; }
    }
}
