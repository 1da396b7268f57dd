// Stand-in for the commercial Kjs.AppLife.Update updater, which no package registry serves and
// whose work (download from an update server, signature check, replacing the running program)
// would outgrow its one caller. It keeps the settings that UpdateManager gives it, makes no
// network call, and CheckForUpdate always reports that there is no update.

using System;
using System.ComponentModel;

namespace Kjs.AppLife.Update
{
    public enum UpdateElevationType
    {
        AlwaysElevate
    }

    [Flags]
    public enum ApplyUpdateOptions
    {
        SendSignalRenameBeforeStartingNewApp = 1
    }
}

namespace Kjs.AppLife.Update.Controller
{
    public class UpdateController : IDisposable
    {
        public UpdateElevationType ElevationType { get; set; }
        public bool UseHostAssemblyVersion { get; set; }
        public Version Version { get; set; }
        public Guid ApplicationId { get; set; }
        public string UpdateLocation { get; set; }
        public string PublicKeyToken { get; set; }

        /// <summary>
        /// Never busy: nothing is ever downloaded.
        /// </summary>
        public bool IsBusy
        {
            get { return false; }
        }

        public event AsyncCompletedEventHandler DownloadUpdateCompleted;

        /// <summary>
        /// There is no update server to ask, so there is never an update.
        /// </summary>
        public bool CheckForUpdate()
        {
            return false;
        }

        /// <summary>
        /// Completes at once with an error, as there is nothing to download.
        /// </summary>
        public void DownloadUpdateAsync()
        {
            if (DownloadUpdateCompleted != null)
            {
                DownloadUpdateCompleted(this, new AsyncCompletedEventArgs(new NotSupportedException("No update server"), false, null));
            }
        }

        /// <summary>
        /// Applies nothing.
        /// </summary>
        public bool ApplyUpdate(ApplyUpdateOptions options)
        {
            return false;
        }

        public void CancelAsync()
        {
        }

        public void Dispose()
        {
        }
    }
}
