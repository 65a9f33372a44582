/*
 * Request shapes for the campaign draft lifecycle. A draft spec with its ads is saved under a
 * project, drafts are listed by state, and a draft is sent for approval, approved with a content
 * hash or rejected with a reason. A live campaign's status is set by its Meta campaign id. Every
 * property is nullable, so an omitted field arrives as null and no field is required at the type
 * level.
 */
namespace TalteRex.App.AdsManager.Models
{
    public class CampaignDraftAd
    {
        public string? Name { get; set; }
        public string? MediaId { get; set; }
        public string? PrimaryText { get; set; }
        public string? Headline { get; set; }
        public string? Description { get; set; }
        public string? CallToAction { get; set; }
        public string? LinkUrl { get; set; }
        public string? UrlTags { get; set; }
    }

    public class CampaignDraftSpec
    {
        public string? Name { get; set; }
        public string? Objective { get; set; }
        public string? ConversionEvent { get; set; }
        public string? BudgetType { get; set; }
        /// <summary>
        /// Budget is decimal, so money amounts keep exact cents rather than binary fractions.
        /// </summary>
        public decimal? Budget { get; set; }
        /// <summary>
        /// StartAt and EndAt are plain strings, and nothing here parses them or checks them as
        /// dates.
        /// </summary>
        public string? StartAt { get; set; }
        public string? EndAt { get; set; }
        public List<string>? Countries { get; set; }
        /// <summary>
        /// Nothing here bounds AgeMin and AgeMax or checks that AgeMin does not exceed AgeMax.
        /// </summary>
        public int? AgeMin { get; set; }
        public int? AgeMax { get; set; }
        public string? Gender { get; set; }
        public List<string>? Platforms { get; set; }
        public List<CampaignDraftAd>? Ads { get; set; }
    }

    public class SaveCampaignDraftModel
    {
        public string? ProjectId { get; set; }
        public string? CampaignId { get; set; }
        public CampaignDraftSpec? Draft { get; set; }
    }

    public class CampaignRefModel
    {
        public string? ProjectId { get; set; }
        public string? CampaignId { get; set; }
    }

    public class ListCampaignDraftsModel
    {
        public string? ProjectId { get; set; }
        public List<string>? States { get; set; }
    }

    public class RequestCampaignApprovalModel
    {
        public string? ProjectId { get; set; }
        public string? CampaignId { get; set; }
        public string? Note { get; set; }
    }

    public class ApproveCampaignModel
    {
        public string? ProjectId { get; set; }
        public string? CampaignId { get; set; }
        /// <summary>
        /// ContentHash is carried as an opaque string; this shape neither computes it nor compares
        /// it.
        /// </summary>
        public string? ContentHash { get; set; }
    }

    public class RejectCampaignModel
    {
        public string? ProjectId { get; set; }
        public string? CampaignId { get; set; }
        public string? Reason { get; set; }
    }

    public class SetCampaignStatusModel
    {
        public string? ProjectId { get; set; }
        /// <summary>
        /// Unlike the other shapes here, which use CampaignId, this shape names the campaign by
        /// MetaCampaignId.
        /// </summary>
        public string? MetaCampaignId { get; set; }
        public string? Note { get; set; }
    }
}
