using System;
using System.ServiceProcess;

namespace gov.compass.broker.service
{
    /// <summary>
    /// The service that Program runs: starting it starts the broker manager, and stopping it shuts
    /// the manager down.
    /// </summary>
    class BrokerService : ServiceBase
    {
        static readonly log4net.ILog myLog = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        public BrokerService()
        {
            this.ServiceName = "BrokerService";
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                BrokerManager.GetInstance();
            }
            catch (Exception ex)
            {
                myLog.Error("Error starting service", ex);
            }
        }

        protected override void OnStop()
        {
            try
            {
                BrokerManager.GetInstance().Shutdown();
            }
            catch (Exception ex)
            {
                myLog.Error("Error stopping service", ex);
            }
        }
    }
}
