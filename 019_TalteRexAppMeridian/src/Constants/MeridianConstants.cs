/*
 * Names the three database collections and the definition files that create them, fixes the
 * install and uninstall order, and holds the string vocabularies for item kinds, link kinds,
 * reminder states, task actions and task states. ItemFields pairs each writable item column with
 * the AttributeDataType it is stored under. Its Json set marks columns whose values are parsed as
 * JSON, and it also names Timeline and Content, which Writable does not list. AiLimits bounds the
 * context handed to the model.
 */
using System;
using System.Collections.Generic;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.App.Meridian.Constants
{
    public static class MeridianCollections
    {
        public const string Items     = "OBROVIK_APP_MERIDIAN_ITEMS";
        public const string Links     = "OBROVIK_APP_MERIDIAN_LINKS";
        public const string Briefings = "OBROVIK_APP_MERIDIAN_BRIEFINGS";

        // Collection definition files, items before links/briefings.
        public static readonly IReadOnlyList<string> DefinitionFiles = new[]
        {
            Items + ".json", Links + ".json", Briefings + ".json"
        };

        /// <summary>
        /// Exactly the reverse of DefinitionFiles, so Items comes first on install and last on
        /// uninstall.
        /// </summary>
        public static readonly IReadOnlyList<string> UninstallOrder = new[]
        {
            Briefings, Links, Items
        };
    }

    public static class ItemKinds
    {
        public const string Note     = "note";
        public const string Task     = "task";
        public const string Reminder = "reminder";
        public const string Todo     = "todo";

        /// <summary>
        /// The set ignores case, so "Task" and "TASK" both count as members even though the
        /// constants are lowercase.
        /// </summary>
        public static readonly HashSet<string> All = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Note, Task, Reminder, Todo
        };
    }

    public static class LinkKinds
    {
        public const string Spawned = "spawned";
        public const string Related = "related";

        public static readonly HashSet<string> All = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Spawned, Related
        };
    }

    // Writable columns and the Abstractions dataType each must be saved under,
    // so a dataType is never guessed from a JSON value.
    public static class ItemFields
    {
        /// <summary>
        /// Lookups ignore case, so a payload key "dueat" resolves to DueAt with DateTime. A key
        /// that is absent from this map has no declared dataType here.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, AttributeDataType> Writable = new Dictionary<string, AttributeDataType>(StringComparer.OrdinalIgnoreCase)
        {
            ["Kind"]      = AttributeDataType.ShortText,
            ["Title"]     = AttributeDataType.ShortText,
            ["Body"]      = AttributeDataType.LongText,
            ["Tags"]      = AttributeDataType.LongText,
            ["Priority"]  = AttributeDataType.Integer,
            ["Status"]    = AttributeDataType.ShortText,
            ["Completed"] = AttributeDataType.Boolean,
            ["DueAt"]     = AttributeDataType.DateTime,
            ["Todos"]     = AttributeDataType.Json,
            ["Trigger"]   = AttributeDataType.Json,
            ["CanvasX"]   = AttributeDataType.Integer,
            ["CanvasY"]   = AttributeDataType.Integer
        };

        // Columns that hold JSON.
        public static readonly HashSet<string> Json = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Todos", "Trigger", "Timeline", "Content"
        };
    }

    // Context the model is allowed to see.  Bounded so a large workspace can
    // never blow the provider's limit.
    public static class AiLimits
    {
        public const int NoteChars       = 6000;
        public const int CandidateItems  = 60;
        public const int MaxTokens       = 900;
    }

    /// <summary>
    /// Unlike ItemKinds and LinkKinds, the reminder, task-action and task-state groups have no All
    /// set, so these classes offer no ready membership test.
    /// </summary>
    public static class ReminderStates
    {
        public const string Pending   = "pending";
        public const string Fired     = "fired";
        public const string Dismissed = "dismissed";
    }

    public static class TaskActions
    {
        public const string Start  = "start";
        public const string Pause  = "pause";
        public const string Resume = "resume";
        public const string Stop   = "stop";
        public const string Done   = "done";
        public const string Reopen = "reopen";
    }

    /// <summary>
    /// TaskStates.Done and TaskActions.Done are the same string "done", so that value reads the
    /// same whether it is taken as an action or as a state.
    /// </summary>
    public static class TaskStates
    {
        public const string Idle    = "idle";
        public const string Running = "running";
        public const string Paused  = "paused";
        public const string Stopped = "stopped";
        public const string Done    = "done";
    }
}
