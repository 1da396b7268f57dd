/*
 * Listens on the UDP port given as the first argument and prints each non-empty datagram as ASCII
 * text, prefixed with the local time, forever.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;


namespace UDPListener {
    class Program {
        static void Main(string[] args) {
            // args[0] must be present and an integer, or this throws before any socket opens.
            var udpClient = new UdpClient(int.Parse(args[0]));
            while (true) {
                var remote = new IPEndPoint(IPAddress.Any, 0);
                // Blocks until a datagram arrives, writing the sender's address into remote.
                var data = udpClient.Receive(ref remote);
                if (data != null && data.Length > 0) {
                    var output = Encoding.ASCII.GetString(data);
                    Console.Write(DateTime.Now.ToLongTimeString() + ":");
                    Console.Write(output);
                    Console.WriteLine("");
                }

            }
        }

    
	}
}
