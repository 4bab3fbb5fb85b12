/*
 * Base of the server-backed managers: holds the PsrApi object whose service client and realtime
 * connection they use.
 */
namespace PsrApi.Managers
{
    public abstract class BaseManager
    {
        internal readonly PsrApi _psrApi;

        internal BaseManager(PsrApi psrApi)
        {
            _psrApi = psrApi;
        }
    }
}
