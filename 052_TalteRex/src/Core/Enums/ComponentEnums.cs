/*
 * Declares the component kinds and the status values the component registry records for each
 * component.
 */
namespace TalteRex.Core.Enums;

public enum ComponentType
{
    Core,
    Provider,
    Plugin,
    App,
    Theme
}

public enum ComponentStatus
{
    Active,
    Disabled,
    Error,
    Updating
}
