/*
 * The delivery record of one post on one target, kept in the post's Delivery column.
 */
namespace TalteRex.App.AdsManager;

/// <summary>
/// Status starts as "PENDING" and the id lists start empty rather than null, so items can be
/// added without a null check.
/// </summary>
public sealed class TargetDelivery
{
    public string Status { get; set; } = "PENDING";
    public string ContainerId { get; set; }
    public List<string> ChildIds { get; set; } = new();
    public List<string> PhotoIds { get; set; } = new();
    public string PostId { get; set; }
    public string Permalink { get; set; }
    public string Error { get; set; }
    public DateTime? SubmittedAt { get; set; }
}
