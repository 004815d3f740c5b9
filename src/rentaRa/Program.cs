/*
 * Runs the process as a Windows service, passing one Service1 instance to ServiceBase.Run.
 */
using System.ServiceProcess;

namespace rentaRa
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new Service1() 
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
