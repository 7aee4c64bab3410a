/*
 * Stand-in for the Cimatron API interop assemblies interop.CimAppAccess and ApiShell's application
 * access: both routes return the running stand-in application (null when no part is loaded).
 */
using CimatronStandIn;
using interop.CimatronE;

namespace interop.CimAppAccess
{
    public interface IAppAccess
    {
        IApplication GetApplication();
    }

    public class AppAccessClass : IAppAccess
    {
        public IApplication GetApplication() => StandInApp.Running;
    }
}

namespace ApiShell
{
    public sealed class ApiShellApp
    {
        public static ApiShellApp Instance { get; } = new ApiShellApp();

        public IApplication GetCimApp() => StandInApp.Running;
    }
}
