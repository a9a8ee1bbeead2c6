/*
 * Holds message type string constants; CloseApp is the only one defined.
 */
namespace Melvivex.AppSdk;

public static class HostMessageTypes
{
    public const string CloseApp = "host.closeApp";
}
