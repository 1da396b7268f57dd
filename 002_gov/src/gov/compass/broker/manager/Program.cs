/*
 * Entry point for two ways of running. With a "noservice" argument it runs in the console: it
 * starts the process manager, prints each GPS reading, waits until the manager's myStopMe flag is
 * set, and then shuts down. Otherwise it hands a CompassManagerService to the service controller.
 */
using System;
using System.Linq;
using System.ServiceProcess;

namespace gov.compass.broker.manager
{
    static class Program
    {
        static void Main()
        {
            // Contains needs an exact, case-sensitive match on a whole argument.
            // GetCommandLineArgs also includes the program path as its first element.
            if (Environment.GetCommandLineArgs().Contains("noservice"))
            {
                Console.WriteLine("Starting");
                CompassProcessManager.Instance.Start();
                Processors.GPSProcessor.Instance.DataReceived += Program_DataReceived;
                // The loop ends only when something sets myStopMe on the manager, and the
                // one-second sleep caps how long it takes to notice.
                while (!CompassProcessManager.Instance.myStopMe)
                {
                    System.Threading.Thread.Sleep(1000);
                }
                Console.WriteLine("Closing");
                CompassProcessManager.Instance.Shutdown();
            }
            else
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] 
			    { 
				    new CompassManagerService() 
			    };
                ServiceBase.Run(ServicesToRun);
            }
        }

        /// <summary>
        /// Writes each value on its own line. A null Speed prints as an empty line.
        /// </summary>
        private static void Program_DataReceived(object sender, GPSDataReceivedEventArgs e)
        {
            Console.WriteLine(e.Latitude);
            Console.WriteLine(e.Longitude);
            Console.WriteLine(e.Speed);
            Console.WriteLine(e.Bearing);
        }
    }
}
