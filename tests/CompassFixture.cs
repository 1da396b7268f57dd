using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using gov.compass.broker.manager;
using Microsoft.Win32;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace CompassTests
{
    /// <summary>
    /// The tests that share the broker of this process, and the programs joined to it, run one
    /// after the other in this collection.
    /// </summary>
    [CollectionDefinition("compass")]
    public class CompassCollection : ICollectionFixture<CompassFixture>
    {
    }

    /// <summary>
    /// Starts the broker, then installs the manager with its settings and starts it as Program
    /// does. Its GPS listens by UDP and sends to two replicators, one raw and one in the airlink
    /// form.
    /// </summary>
    public class CompassFixture
    {
        public const string SettingsPath = "/usr/share/CoMPASS/manager/Settings.config";
        public readonly string InstallDir = Env.TempDir();
        public readonly int GpsPort = Env.FreePort();
        public readonly UdpClient RawReplica = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        public readonly UdpClient AirlinkReplica = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly MemoryTarget myManagerLog = new MemoryTarget();

        public CompassFixture()
        {
            Env.StartBroker();

            string replicators = "<UDP host='127.0.0.1' port='" + ((IPEndPoint)RawReplica.Client.LocalEndPoint).Port + "' airlink='false'/>" +
                "<UDP host='127.0.0.1' port='" + ((IPEndPoint)AirlinkReplica.Client.LocalEndPoint).Port + "' airlink='true'/>";
            File.WriteAllText(Path.Combine(InstallDir, "Settings.config"), Env.Settings("Airlink", GpsPort, "", true, replicators));
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\CoMPASS\Manager");
            key.SetValue("InstallPath", InstallDir);
            key.Flush();
            if (File.Exists(SettingsPath)) File.Delete(SettingsPath);

            myManagerLog.Layout = "${message}";
            SimpleConfigurator.ConfigureForTargetLogging(myManagerLog, LogLevel.Debug);

            CompassProcessManager.Instance.Start();
        }

        public bool ManagerLogged(string text, int seconds = 5)
        {
            return Env.WaitUntil(() => myManagerLog.Logs.ToArray().Any(l => l.Contains(text)), seconds);
        }
    }
}
