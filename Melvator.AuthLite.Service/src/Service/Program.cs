using System.ServiceProcess;

namespace Melvator.AuthLite.Service
{
    /// <summary>
    /// Service process entry point. ServiceBase.Run blocks until the service control manager stops
    /// the service.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            AuthLiteService service = new AuthLiteService();
            ServiceBase.Run(service);
        }
    }
}
