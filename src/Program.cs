using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using AgentStorage;

namespace SelbeRia
{
    public static class Program
    {
        /// <summary>
        /// The agent's folder is its root; its temp folder lies in it. The service is handed to
        /// the host (the Service Control Manager, or mono-service).
        /// </summary>
        public static void Main(string[] args)
        {
            string rootPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            AgentPaths.SetRootPath(rootPath);
            AgentPaths.SetTempPath(Path.Combine(rootPath, "temp"));

            SelbeRia service = new SelbeRia(new AutoResetEvent(false));
            service.CanPauseAndContinue = true;
            ServiceBase.Run(service);
        }
    }
}
