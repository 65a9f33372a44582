/*
 * Orders vault roles by number, from None (0) up to Owner (3).
 */
namespace TalteRex.App.Captain.Password.Enums;

public enum CaptainPasswordRole
{
    None = 0,
    Viewer = 1,
    Editor = 2,
    Owner = 3
}
