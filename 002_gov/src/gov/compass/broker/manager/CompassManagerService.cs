/*
 * Hosts the broker as a Windows service by starting the CompassProcessManager singleton in OnStart
 * and shutting it down in OnStop. Each call is wrapped so that an exception is logged instead of
 * escaping to the service controller. The service name and the component container are set by
 * InitializeComponent in the designer half of this partial class.
 */
using System;
using System.ServiceProcess;
using System.Timers;

using gov.compass.broker.client;
using org.fentetix.cmcf.gis.gps;

using NLog;

namespace gov.compass.broker.manager
{
    partial class CompassManagerService : ServiceBase
    {
        private static readonly Logger myLog = LogManager.GetCurrentClassLogger();

        public CompassManagerService()
        {
            InitializeComponent();

        }
        protected override void OnStart(string[] args)
        {

            try
            {
                CompassProcessManager.Instance.Start();
            }
            catch (Exception ex)
            {
                // Because the exception does not leave OnStart, the service still counts as
                // started even when the manager failed to start.
                myLog.ErrorException("Error starting service", ex);
            }


        }

        protected override void OnStop()
        {
            try
            {
            CompassProcessManager.Instance.Shutdown();
            }
            catch (Exception ex)
            {
                myLog.ErrorException("Error stopping service", ex);
            }
        }
    }
}
