/*
 * Runs a background update loop through UpdateController. GetInstance creates the single
 * UpdateManager on its first call, and the constructor starts the thread. The thread sets up the
 * controller with the version read from version.dat, waits five minutes, and then every two hours
 * checks for an update while the controller is idle and no apply is under way, downloading any
 * update asynchronously. The download-completed handler applies the update, and Dispose ends the
 * loop and cancels the controller.
 */
using System;
using Kjs.AppLife.Update;
using System.Threading;
using Kjs.AppLife.Update.Controller;
using System.ComponentModel;

namespace gov.compass.broker.updater
{
    /// <summary>
    /// Wrapper class for AppUpdater with convenient methods
    /// </summary>
    public class UpdateManager
    {
        static readonly log4net.ILog myLog = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
        private static UpdateManager myUpdateManager;

        private const int UPDATE_CHECK_INTERVAL = 120;  //minutes
        private Thread myUpdateThread;
        private const int STARTUP_DELAY = 300;  //How long to wait after startup

        private UpdateController myUpdateController;
        /// <summary>
        /// Set true when a download completes and left true after ApplyUpdate, so the loop starts
        /// no further check; it is cleared only when the download or the apply fails.
        /// </summary>
        private bool myStartingUpdate;

        /// <summary>
        /// The update thread uses the sleep event to figure out how often
        /// it should look for updates.
        /// </summary>
        private AutoResetEvent myUpdateSleepEvent;
        /// <summary>
        /// Cleared by Dispose; the loop tests it after each wait.
        /// </summary>
        private bool myRun = true;
        
        private UpdateManager()
        {
            myLog.Debug("Starting Update Manager");

            myUpdateThread = new Thread(run);
            myUpdateThread.IsBackground = true;
            myUpdateSleepEvent = new AutoResetEvent(false);
            myUpdateThread.Start(); 
            
        }

        private void run()
        {
            try
            {
                myUpdateController = new UpdateController();
                myUpdateController.ElevationType = UpdateElevationType.AlwaysElevate;
                myUpdateController.UseHostAssemblyVersion = false;
                // Fallback used when version.dat is missing or holds text that Version cannot
                // parse.
                Version v = new Version("0.0.0.1");
                if (System.IO.File.Exists(BrokerManager.EXEDirectory + "\\version.dat"))
                {
                    try
                    {
                        string vers = System.IO.File.ReadAllText(BrokerManager.EXEDirectory + "\\version.dat");
                        v = new Version(vers);

                    }
                    catch (Exception ex)
                    {
                        myLog.Error("Error getting version", ex);
                    }
                }

                myLog.Debug("Current version:" + v.ToString());
                myUpdateController.Version = v;
                myUpdateController.ApplicationId = new Guid("00000000-0000-0000-0000-000000000000");
                myUpdateController.UpdateLocation = "http://updates.example/compass/broker";
                myUpdateController.PublicKeyToken = "<RSAKeyValue><Modulus>yMwTaUdK5YpqPf2BUq1XVoKu+U9B5A05z8ZphqrMF8SRLsriF6t26bRV3Se/je302cap9n0OE/0G+WXdmmeY+qD/8Q8yguAucoYfuBz8Ak4x7jWxoUo9zVg25QMWyiTUDLo6P9+puA6IQU4TIkYgW9i/boXFDzfVWkAOi/ONN+E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

                // Hooked before the first check, so a download started in the loop always reaches
                // the handler.
                myUpdateController.DownloadUpdateCompleted += myUpdateController_DownloadUpdateCompleted;
                
                //Wait at start to give things a chance to settle.
                Thread.Sleep(STARTUP_DELAY*1000);
                // Follows the 300*1000 ms (five-minute) startup wait above; that wait is a plain
                // Sleep, so Dispose cannot shorten it.
                myStartingUpdate = false;
            }
            catch (Exception ex)
            {
                myLog.Error("Error initializing thread", ex);
                // Any setup failure ends the thread, so this process runs no update checks.
                return;
            }

            
            while (myRun)
            {
                myLog.Debug("Checking for update:" + myUpdateController.IsBusy.ToString() + " " + myStartingUpdate.ToString());
                try
                {
                    // Skips the check while a download is still busy or an apply has already
                    // started.
                    if (!myUpdateController.IsBusy && !myStartingUpdate)
                    {
                        bool updateAvailable = myUpdateController.CheckForUpdate();
                        myLog.Debug("Check update:" + updateAvailable);
                        if (updateAvailable)
                        {
                            myUpdateController.DownloadUpdateAsync();
                        }
                    }
                }
                catch (Exception ex)
                {
                    myLog.Error("Error checking for updates", ex);
                }
                // 120*60*1000 gives 7,200,000 ms, which is two hours; Dispose sets the event to
                // end the wait so the loop sees myRun as false.
                myUpdateSleepEvent.WaitOne(UPDATE_CHECK_INTERVAL*60*1000);
            }
            
            myLog.Debug("Thread exiting");
        }

        private void myUpdateController_DownloadUpdateCompleted(object sender, AsyncCompletedEventArgs e)
        {
            /*
             * ApplyUpdateOptions.SendSignalRenameBeforeStartingNewApp does a
             * rename of the broker.exe to broker.bak, and then copies
             * over the new file.
             * 
             * Then	it starts the service based on broker.bak, and re-starts the
             * service using broker.exe
             */
            
            myStartingUpdate = true;
            try
            {
                myLog.Debug("Download complete");

                if (e.Error != null)
                {
                    myLog.Error("Update not valid", e.Error);
                    // A failed download clears the flag so the next cycle can try again.
                    myStartingUpdate = false;
                    return;
                }

                myLog.Debug("Starting update apply");
                bool applyStatus = myUpdateController.ApplyUpdate(ApplyUpdateOptions.SendSignalRenameBeforeStartingNewApp);

                myLog.Debug("Apply retured:" + applyStatus);
            }
            catch (Exception ex)
            {
                myLog.Error("Error processing download",ex);
                
                myStartingUpdate = false;
            }
        }

        public static UpdateManager GetInstance()
        {
            // Created on the first call, which comes from BrokerManager.Initialize; Shutdown calls
            // GetInstance again to reach the same instance's Dispose.
            if (myUpdateManager == null) myUpdateManager = new UpdateManager();
            return myUpdateManager;
        }

        /// <summary>
        /// Ends and wakes the loop, then cancels any asynchronous download and releases the
        /// controller.
        /// </summary>
        public void Dispose()
        {
            myLog.Debug("Disposing update manager");
            myRun = false;
            myUpdateSleepEvent.Set();
            myUpdateController.CancelAsync();
            myUpdateController.Dispose();
        }
    }
}
