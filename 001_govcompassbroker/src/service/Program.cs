using System;
using System.Linq;
using System.Threading;

using System.ServiceProcess;

namespace gov.compass.broker.service
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            //The only reason this is here, is for debug use.
            if (Environment.GetCommandLineArgs().Contains("noservice"))
            {
                BrokerManager bm = BrokerManager.GetInstance();
                // Loops until stopme is set; nothing here sets it, so in practice the process is
                // ended from outside.
                while (!bm.stopme)
                {
                    Thread.Sleep(1000);
                }
                Console.WriteLine("Closing");
                bm.Shutdown();
               
                return;
            }

                
            ServiceBase[] ServicesToRun;

            //Debug: to run debug debug, just run from the visual studio dialog, and type "noservice" in the argument
            //On the command line: broker.exe noservice
            
            ServicesToRun = new ServiceBase[] 
			{ 
				new BrokerService() 
			};

            //Starts the service
            ServiceBase.Run(ServicesToRun);
           
        }
    }
}
