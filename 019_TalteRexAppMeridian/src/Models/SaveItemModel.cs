using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TalteRex.App.Meridian.Models
{
    // -----------------------------------------------------------------
    //  Request payloads can reach the handlers as Newtonsoft JToken
    //  rather than the CLR type.  JsonElement is a struct, and
    //  Newtonsoft's ToObject() cannot construct one.
    //
    //  So payloads are read through System.Text.Json, and each handler
    //  reads the JsonElement buckets with the typed MeridianJson
    //  converters.
    // -----------------------------------------------------------------
    public class SaveItemModel
    {
        public Guid? Id { get; set; }

        // Known keys: Kind, Title, Body, Tags, Priority, Status, Completed,
        // DueAt, Todos, Trigger, CanvasX/Y
        public Dictionary<string, JsonElement> Data { get; set; }

        public Guid? SpawnedFrom { get; set; }
    }

    public class ItemIdModel
    {
        public Guid Id { get; set; }
    }

    public class ItemPositionModel
    {
        public Guid Id { get; set; }
        public int  X { get; set; }
        public int  Y { get; set; }
    }

    public class MoveItemsModel
    {
        public List<ItemPositionModel> Positions { get; set; }
    }

    public class SetTaskStateModel
    {
        public Guid   Id { get; set; }
        public string Action { get; set; }
    }

    public class SaveLinkModel
    {
        public Guid   SourceItem { get; set; }
        public Guid   TargetItem { get; set; }
        public string Kind { get; set; }
    }

    public class GetBriefingModel
    {
        public bool Refresh { get; set; }
        public int  TimeZoneOffsetMinutes { get; set; }
    }

    public class AiItemModel
    {
        public Guid Id { get; set; }
        public int  TimeZoneOffsetMinutes { get; set; }
    }
}
