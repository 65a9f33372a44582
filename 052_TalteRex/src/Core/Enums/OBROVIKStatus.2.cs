/*
 * Four status values, declared from INSTALL_COMPONENTS through INITIALIZED.
 */
namespace TalteRex.Core.Enums;

public enum OBROVIKStatus
{
    INSTALL_COMPONENTS,
    CONFIGURE_COMPONENTS,
    CONFIGURE_ROOT_USER,
    INITIALIZED,
}
