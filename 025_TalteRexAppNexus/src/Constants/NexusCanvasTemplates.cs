/*
 * Supplies the fixed catalogue of built-in canvas templates and a lookup by id. Each entry pairs
 * resource keys for its name and description with an icon, a category, a default title and an
 * ordered array of (block type, text) pairs. NexusCanvasTemplate.NewBlocks turns those pairs into
 * blocks with fresh ids on every call, and it gives each "check" block Checked = false so
 * checklist items start unticked. The block types used here are p, h2, h3, ul, ol, check, quote
 * and code. Many texts are empty, so the block appears as a blank line to fill in. Find is the way
 * in: it maps a caller-supplied id to one entry or to null.
 */
namespace TalteRex.App.Nexus.Constants;

/// <summary>
/// Built-in canvas templates. Kept compact on purpose: a handful of task-shaped
/// starting points rather than a replica of a hosted gallery.
/// </summary>
public static class NexusCanvasTemplates
{
    /// <summary>
    /// Built once, when the type is first used, and exposed as IReadOnlyList, which offers no way
    /// to add or remove entries. Iteration follows the order written here. Ids must be unique: Find
    /// returns the first match, so a later entry that reused an id could never be found. Categories
    /// in use are meetings, projects, team and engineering. Entries hold literal English titles and
    /// block texts, and only the name and description go through resource keys.
    /// </summary>
    public static readonly IReadOnlyList<NexusCanvasTemplate> All =
    [
        new NexusCanvasTemplate
        {
            // Find compares ids exactly and case-sensitively after trimming the input. Ids are
            // therefore written in lowercase with hyphens, and renaming one changes the value
            // every caller has to pass.
            Id = "meeting-notes",
            NameKey = "OBROVIK_APP_NEXUS_TEMPLATE_MEETING",
            DescriptionKey = "OBROVIK_APP_NEXUS_TEMPLATE_MEETING_HINT",
            Icon = "heroicons-outline:calendar",
            Category = "meetings",
            Title = "Meeting notes",
            Blocks =
            [
                ("p", "**Date:** \n**Attendees:** "),
                ("h2", "Agenda"),
                ("ol", "First topic"),
                ("ol", "Second topic"),
                ("h2", "Notes"),
                ("p", ""),
                ("h2", "Decisions"),
                ("ul", ""),
                ("h2", "Action items"),
                ("check", "Owner — task — due date"),
                ("check", ""),
            ],
        },
        new NexusCanvasTemplate
        {
            Id = "project-brief",
            NameKey = "OBROVIK_APP_NEXUS_TEMPLATE_PROJECT",
            DescriptionKey = "OBROVIK_APP_NEXUS_TEMPLATE_PROJECT_HINT",
            Icon = "heroicons-outline:light-bulb",
            Category = "projects",
            Title = "Project brief",
            Blocks =
            [
                ("h2", "Goal"),
                ("p", "What are we trying to achieve, and why now?"),
                ("h2", "Scope"),
                ("ul", "In scope: "), ("ul", "Out of scope: "),
                ("h2", "Timeline"),
                ("ol", "Kick-off — "), ("ol", "First milestone — "), ("ol", "Launch — "),
                ("h2", "Team"),
                ("ul", "Lead: "), ("ul", "Members: "),
                ("h2", "Risks"),
                ("ul", ""),
                ("h2", "Links"),
                ("ul", ""),
            ],
        },
        new NexusCanvasTemplate
        {
            Id = "onboarding",
            NameKey = "OBROVIK_APP_NEXUS_TEMPLATE_ONBOARDING",
            DescriptionKey = "OBROVIK_APP_NEXUS_TEMPLATE_ONBOARDING_HINT",
            Icon = "heroicons-outline:user-add",
            Category = "team",
            Title = "Onboarding checklist",
            Blocks =
            [
                ("p", "Welcome to the team! Work through this list at your own pace."),
                ("h2", "First day"),
                ("check", "Set up your accounts and tools"),
                ("check", "Say hello in this channel"),
                ("check", "Meet your onboarding buddy"),
                ("h2", "First week"),
                ("check", "Read the team handbook"),
                ("check", "Join the recurring meetings"),
                ("check", "Ship a first small change"),
                ("h2", "Useful links"),
                ("ul", ""),
            ],
        },
        new NexusCanvasTemplate
        {
            Id = "weekly-update",
            NameKey = "OBROVIK_APP_NEXUS_TEMPLATE_WEEKLY",
            DescriptionKey = "OBROVIK_APP_NEXUS_TEMPLATE_WEEKLY_HINT",
            Icon = "heroicons-outline:chart-bar",
            Category = "team",
            Title = "Weekly update",
            Blocks =
            [
                ("p", "**Week of:** "),
                ("h2", "Highlights"),
                ("ul", ""),
                ("h2", "In progress"),
                ("ul", ""),
                ("h2", "Blockers"),
                ("ul", ""),
                ("h2", "Next week"),
                ("check", ""),
            ],
        },
        new NexusCanvasTemplate
        {
            Id = "decision-log",
            NameKey = "OBROVIK_APP_NEXUS_TEMPLATE_DECISION",
            DescriptionKey = "OBROVIK_APP_NEXUS_TEMPLATE_DECISION_HINT",
            Icon = "heroicons-outline:scale",
            Category = "projects",
            Title = "Decision log",
            Blocks =
            [
                ("h2", "Context"),
                ("p", "What problem are we deciding on?"),
                ("h2", "Options"),
                ("ol", "Option A — pros / cons"),
                ("ol", "Option B — pros / cons"),
                ("h2", "Decision"),
                ("quote", "We decided to … because …"),
                ("p", "**Decided by:** \n**Date:** "),
                ("h2", "Follow-ups"),
                ("check", ""),
            ],
        },
        new NexusCanvasTemplate
        {
            Id = "retrospective",
            NameKey = "OBROVIK_APP_NEXUS_TEMPLATE_RETRO",
            DescriptionKey = "OBROVIK_APP_NEXUS_TEMPLATE_RETRO_HINT",
            Icon = "heroicons-outline:refresh",
            Category = "meetings",
            Title = "Retrospective",
            Blocks =
            [
                ("h2", "What went well"),
                ("ul", ""),
                ("h2", "What could be better"),
                ("ul", ""),
                ("h2", "What we'll try next"),
                ("check", ""),
            ],
        },
        new NexusCanvasTemplate
        {
            Id = "one-on-one",
            NameKey = "OBROVIK_APP_NEXUS_TEMPLATE_ONE_ON_ONE",
            DescriptionKey = "OBROVIK_APP_NEXUS_TEMPLATE_ONE_ON_ONE_HINT",
            Icon = "heroicons-outline:users",
            Category = "meetings",
            Title = "1:1 notes",
            Blocks =
            [
                ("p", "**With:** \n**Date:** "),
                ("h2", "How are things going?"),
                ("p", ""),
                ("h2", "Topics"),
                ("ul", ""),
                ("h2", "Feedback"),
                ("ul", "Given: "), ("ul", "Received: "),
                ("h2", "Growth and goals"),
                ("p", ""),
                ("h2", "Action items"),
                ("check", ""),
            ],
        },
        new NexusCanvasTemplate
        {
            Id = "standup",
            NameKey = "OBROVIK_APP_NEXUS_TEMPLATE_STANDUP",
            DescriptionKey = "OBROVIK_APP_NEXUS_TEMPLATE_STANDUP_HINT",
            Icon = "heroicons-outline:clock",
            Category = "meetings",
            Title = "Daily standup",
            Blocks =
            [
                ("p", "Copy the section below each day and fill it in."),
                ("h2", "Today"),
                ("h3", "Yesterday"),
                ("ul", ""),
                ("h3", "Today"),
                ("ul", ""),
                ("h3", "Blockers"),
                ("ul", "None"),
            ],
        },
        new NexusCanvasTemplate
        {
            Id = "brainstorm",
            NameKey = "OBROVIK_APP_NEXUS_TEMPLATE_BRAINSTORM",
            DescriptionKey = "OBROVIK_APP_NEXUS_TEMPLATE_BRAINSTORM_HINT",
            Icon = "heroicons-outline:sparkles",
            Category = "meetings",
            Title = "Brainstorm",
            Blocks =
            [
                ("h2", "The question"),
                ("quote", "How might we …?"),
                ("h2", "Ideas"),
                ("p", "Add one idea per line; react with 👍 to vote."),
                ("ul", ""),
                ("h2", "Favourites"),
                ("ol", ""),
                ("h2", "Next steps"),
                ("check", ""),
            ],
        },
        new NexusCanvasTemplate
        {
            Id = "product-spec",
            NameKey = "OBROVIK_APP_NEXUS_TEMPLATE_SPEC",
            DescriptionKey = "OBROVIK_APP_NEXUS_TEMPLATE_SPEC_HINT",
            Icon = "heroicons-outline:document-text",
            Category = "projects",
            Title = "Product spec",
            Blocks =
            [
                ("p", "**Owner:** \n**Status:** Draft"),
                ("h2", "Problem"),
                ("p", "Who has this problem, and how do we know?"),
                ("h2", "Goals"),
                ("ul", ""),
                ("h2", "Non-goals"),
                ("ul", ""),
                ("h2", "User stories"),
                ("ul", "As a …, I want …, so that …"),
                ("h2", "Requirements"),
                ("check", "Must: "),
                ("check", "Should: "),
                ("check", "Could: "),
                ("h2", "Success metrics"),
                ("ul", ""),
                ("h2", "Open questions"),
                ("ul", ""),
            ],
        },
        new NexusCanvasTemplate
        {
            Id = "sprint-planning",
            NameKey = "OBROVIK_APP_NEXUS_TEMPLATE_SPRINT",
            DescriptionKey = "OBROVIK_APP_NEXUS_TEMPLATE_SPRINT_HINT",
            Icon = "heroicons-outline:flag",
            Category = "projects",
            Title = "Sprint planning",
            Blocks =
            [
                ("p", "**Sprint:** \n**Dates:** "),
                ("h2", "Sprint goal"),
                ("quote", ""),
                ("h2", "Committed work"),
                ("check", ""),
                ("h2", "Stretch"),
                ("check", ""),
                ("h2", "Capacity and time off"),
                ("ul", ""),
                ("h2", "Risks"),
                ("ul", ""),
            ],
        },
        new NexusCanvasTemplate
        {
            Id = "okrs",
            NameKey = "OBROVIK_APP_NEXUS_TEMPLATE_OKRS",
            DescriptionKey = "OBROVIK_APP_NEXUS_TEMPLATE_OKRS_HINT",
            Icon = "heroicons-outline:chart-pie",
            Category = "projects",
            Title = "Quarterly OKRs",
            Blocks =
            [
                ("p", "**Quarter:** "),
                ("h2", "Objective 1"),
                ("p", "What we want to achieve"),
                ("ol", "Key result — from … to …"),
                ("ol", "Key result — from … to …"),
                ("h2", "Objective 2"),
                ("p", ""),
                ("ol", "Key result — from … to …"),
                ("h2", "Check-ins"),
                ("ul", ""),
            ],
        },
        new NexusCanvasTemplate
        {
            Id = "launch-checklist",
            NameKey = "OBROVIK_APP_NEXUS_TEMPLATE_LAUNCH",
            DescriptionKey = "OBROVIK_APP_NEXUS_TEMPLATE_LAUNCH_HINT",
            Icon = "heroicons-outline:paper-airplane",
            Category = "projects",
            Title = "Launch checklist",
            Blocks =
            [
                ("p", "**Launch date:** \n**Owner:** "),
                ("h2", "Before launch"),
                ("check", "Feature complete and tested"),
                ("check", "Docs and help articles ready"),
                ("check", "Support team briefed"),
                ("check", "Announcement drafted"),
                ("h2", "Launch day"),
                ("check", "Release"),
                ("check", "Announce"),
                ("check", "Watch dashboards and feedback"),
                ("h2", "After launch"),
                ("check", "Review metrics after one week"),
                ("check", "Share learnings"),
            ],
        },
        new NexusCanvasTemplate
        {
            Id = "incident-postmortem",
            NameKey = "OBROVIK_APP_NEXUS_TEMPLATE_POSTMORTEM",
            DescriptionKey = "OBROVIK_APP_NEXUS_TEMPLATE_POSTMORTEM_HINT",
            Icon = "heroicons-outline:exclamation",
            Category = "engineering",
            Title = "Incident postmortem",
            Blocks =
            [
                ("p", "**Severity:** \n**Duration:** \n**Incident lead:** "),
                ("h2", "Summary"),
                ("p", "What happened, in two or three sentences."),
                ("h2", "Impact"),
                ("ul", "Who was affected and how"),
                ("h2", "Timeline"),
                ("ul", "HH:MM — "),
                ("h2", "Root cause"),
                ("p", ""),
                ("h2", "What went well"),
                ("ul", ""),
                ("h2", "What didn't"),
                ("ul", ""),
                ("h2", "Follow-up actions"),
                ("check", ""),
            ],
        },
        new NexusCanvasTemplate
        {
            Id = "bug-report",
            NameKey = "OBROVIK_APP_NEXUS_TEMPLATE_BUG",
            DescriptionKey = "OBROVIK_APP_NEXUS_TEMPLATE_BUG_HINT",
            Icon = "heroicons-outline:beaker",
            Category = "engineering",
            Title = "Bug report",
            Blocks =
            [
                ("p", "**Reported by:** \n**Priority:** "),
                ("h2", "What happened"),
                ("p", ""),
                ("h2", "Steps to reproduce"),
                ("ol", ""),
                ("ol", ""),
                ("h2", "Expected"),
                ("p", ""),
                ("h2", "Environment"),
                ("ul", "Browser / device: "),
                ("ul", "Version: "),
                ("h2", "Notes"),
                ("code", ""),
            ],
        },
        new NexusCanvasTemplate
        {
            Id = "team-handbook",
            NameKey = "OBROVIK_APP_NEXUS_TEMPLATE_HANDBOOK",
            DescriptionKey = "OBROVIK_APP_NEXUS_TEMPLATE_HANDBOOK_HINT",
            Icon = "heroicons-outline:book-open",
            Category = "team",
            Title = "Team handbook",
            Blocks =
            [
                ("h2", "Who we are"),
                ("p", "What this team does and why it matters."),
                ("h2", "People"),
                ("ul", "Name — role — what to ask them about"),
                ("h2", "How we work"),
                ("ul", "Meetings: "),
                ("ul", "Working hours: "),
                ("ul", "Where decisions are written down: "),
                ("h2", "Tools and links"),
                ("ul", ""),
                ("h2", "FAQ"),
                ("h3", "Question?"),
                ("p", "Answer."),
            ],
        },
    ];

    /// <summary>
    /// Returns null straight away for null, empty or whitespace-only input, without scanning.
    /// Otherwise it trims the argument and compares it with string ==, which is ordinal and
    /// case-sensitive. For example, " onboarding " finds the onboarding entry, while "Onboarding"
    /// returns null. FirstOrDefault walks All in order and stops at the first match. Callers must
    /// handle null for any unknown id.
    /// </summary>
    public static NexusCanvasTemplate? Find(string? id) =>
        string.IsNullOrWhiteSpace(id) ? null : All.FirstOrDefault(t => t.Id == id.Trim());
}
