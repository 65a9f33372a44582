/*
 * Declares install and uninstall phases. Uninstall orders Data before Schema, the reverse of
 * install.
 */
namespace TalteRex.Abstractions.Core
{
    public enum OBROVIKUnInstallationPhase
    {
        PreUninstall,
        Data,
        Schema,
        PostUninstall,
    }

    public enum OBROVIKInstallationPhase
    {
        PreInstall,
        Schema,
        Data,
        PostInstall
    }
}
