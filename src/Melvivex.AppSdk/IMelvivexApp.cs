/*
 * Sets the app entry point, which builds a session bound to a host.
 */
namespace Melvivex.AppSdk;

public interface IMelvivexApp
{
    IAppSession CreateSession(IAppHost host);
}
