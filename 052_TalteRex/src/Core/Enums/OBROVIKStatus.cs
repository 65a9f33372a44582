/*
 * Names the workspace setup stages in order: installing components, configuring them, setting up
 * the root user, then INITIALIZED. The explicit values 0 to 3 fix that order.
 */
namespace TalteRex.Core.Enums;

public enum OBROVIKStatus
{
    INSTALL_COMPONENTS = 0, // Installing necesserary components like database, authentication and authorization providers and plugins
    CONFIGURE_COMPONENTS = 1, // Migrate  necesserary components like database, authentication, authorization and other components that requires database and configuration
    CONFIGURE_ROOT_USER = 2, // Setting up the root user
    INITIALIZED = 3, // Workspace is initialized and ready to use
}
