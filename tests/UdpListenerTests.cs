/*
 * Starts UDPListener.exe on a free port and checks that it prints each datagram it receives,
 * prefixed by the time of day.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace CompassTests
{
    public class UdpListenerTests
    {
        [Fact]
        public void Prints_each_datagram_after_the_time()
        {
            int port = Env.FreePort();
            using (Child listener = new Child("UDPListener.exe", port.ToString()))
            {
                // Sending repeatedly until the text appears covers the time before the listener
                // binds, because datagrams sent earlier are lost.
                Assert.True(Env.WaitUntil(() =>
                {
                    Env.SendUdp(port, "$GPGGA,1");
                    return listener.Output.Contains("$GPGGA,1");
                }, 20));
                Env.SendUdp(port, "second datagram");
                Assert.True(listener.WaitFor("second datagram"));
                // Each output line is a 12- or 24-hour clock time, then a colon, then the datagram
                // text.
                Assert.Matches(new Regex(@"^\d{1,2}:\d\d:\d\d( [AP]M)?:second datagram$", RegexOptions.Multiline), listener.Output);
            }
        }
    }
}
