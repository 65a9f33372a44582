/*
 * Carries a channel's activity figures: member count, message, thread and active-person counts
 * over seven- and thirty-day windows, a per-week message series and per-person message tallies.
 */
namespace TalteRex.App.Nexus.Models;

public class ChannelInsightsDto
{
    public int Members { get; set; }

    public int MessagesLast7Days { get; set; }

    public int MessagesLast30Days { get; set; }

    public int ThreadsLast30Days { get; set; }

    public int ActivePeopleLast30Days { get; set; }

    /// <summary>
    /// Each entry pairs the start time of a week with that week's message count.
    /// </summary>
    public List<ChannelInsightWeek> Weeks { get; set; } = new();

    public List<ChannelInsightPerson> TopPeople { get; set; } = new();
}

public class ChannelInsightWeek
{
    public DateTime Start { get; set; }

    public int Messages { get; set; }
}

public class ChannelInsightPerson
{
    public Guid UserId { get; set; }

    public string DisplayName { get; set; } = "";

    public int Messages { get; set; }
}
