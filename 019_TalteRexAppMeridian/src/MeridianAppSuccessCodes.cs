/*
 * Holds the Meridian app's success codes as readonly instance fields, mirroring the error code
 * set, and MeridianAppSuccessCodeExtension makes them reachable as a MeridianApp() call on a
 * SuccessCodes value. Each field has its own initializer and the extension constructs a new holder
 * on every call. As a result, two calls give distinct SuccessCode objects with equal contents, so
 * code that tells codes apart across calls should compare their Code values rather than
 * references.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Meridian;

public class MeridianAppSuccessCodes
{
    /// <summary>
    /// Every entry follows the same shape: Code repeats the field name, Message is that name with
    /// the Meridian app prefix added, AdditionalSuccessInformation starts null and Type is
    /// Meridian.
    /// </summary>
    public readonly SuccessCode WORKSPACE_LOADED = new SuccessCode() { Code = "WORKSPACE_LOADED", Message = "OBROVIK_APP_MERIDIAN_WORKSPACE_LOADED", AdditionalSuccessInformation = null, Type = "Meridian" };
    public readonly SuccessCode ITEM_SAVED = new SuccessCode() { Code = "ITEM_SAVED", Message = "OBROVIK_APP_MERIDIAN_ITEM_SAVED", AdditionalSuccessInformation = null, Type = "Meridian" };
    public readonly SuccessCode ITEM_DELETED = new SuccessCode() { Code = "ITEM_DELETED", Message = "OBROVIK_APP_MERIDIAN_ITEM_DELETED", AdditionalSuccessInformation = null, Type = "Meridian" };
    public readonly SuccessCode ITEMS_MOVED = new SuccessCode() { Code = "ITEMS_MOVED", Message = "OBROVIK_APP_MERIDIAN_ITEMS_MOVED", AdditionalSuccessInformation = null, Type = "Meridian" };
    public readonly SuccessCode TASK_STATE_CHANGED = new SuccessCode() { Code = "TASK_STATE_CHANGED", Message = "OBROVIK_APP_MERIDIAN_TASK_STATE_CHANGED", AdditionalSuccessInformation = null, Type = "Meridian" };
    public readonly SuccessCode LINK_SAVED = new SuccessCode() { Code = "LINK_SAVED", Message = "OBROVIK_APP_MERIDIAN_LINK_SAVED", AdditionalSuccessInformation = null, Type = "Meridian" };
    public readonly SuccessCode LINK_DELETED = new SuccessCode() { Code = "LINK_DELETED", Message = "OBROVIK_APP_MERIDIAN_LINK_DELETED", AdditionalSuccessInformation = null, Type = "Meridian" };
    public readonly SuccessCode NOTE_ANALYZED = new SuccessCode() { Code = "NOTE_ANALYZED", Message = "OBROVIK_APP_MERIDIAN_NOTE_ANALYZED", AdditionalSuccessInformation = null, Type = "Meridian" };
    public readonly SuccessCode NEXT_STEPS_SUGGESTED = new SuccessCode() { Code = "NEXT_STEPS_SUGGESTED", Message = "OBROVIK_APP_MERIDIAN_NEXT_STEPS_SUGGESTED", AdditionalSuccessInformation = null, Type = "Meridian" };
    public readonly SuccessCode BRIEFING_READY = new SuccessCode() { Code = "BRIEFING_READY", Message = "OBROVIK_APP_MERIDIAN_BRIEFING_READY", AdditionalSuccessInformation = null, Type = "Meridian" };
    public readonly SuccessCode WORKSPACE_ANSWERED = new SuccessCode() { Code = "WORKSPACE_ANSWERED", Message = "OBROVIK_APP_MERIDIAN_WORKSPACE_ANSWERED", AdditionalSuccessInformation = null, Type = "Meridian" };
}

public static class MeridianAppSuccessCodeExtension
{
    public static MeridianAppSuccessCodes MeridianApp(
        this SuccessCodes sc
    )
    {
        // A new holder per call means nothing is cached or shared between calls.
        return new MeridianAppSuccessCodes();
    }
}
