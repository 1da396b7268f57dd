/*
 * Forwards GPS data to one IPv4 address and port over UDP. In Airlink mode, which is on by
 * default, each Send splits the incoming text into '$' sentences and remembers the latest GPRMC,
 * GPGGA and GPVTG with their arrival times. It then sends, instead of the raw bytes, those
 * remembered sentences that are under two seconds old, in GGA, RMC, VTG order. With the mode off,
 * the data goes out unchanged. Send and Shutdown log failures instead of throwing.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using NLog;

namespace gov.compass.broker.manager.gps.replicators
{
    class UDPReplicator : BaseReplicator
    {
        private static readonly Logger myLog = LogManager.GetCurrentClassLogger();

        IPEndPoint myIPEndPoint;
        bool myIsAirlinkFormat;
        UdpClient myUDPClient;

        string myLastGGA;
        DateTime? myLastGGATime;
        string myLastRMC;
        DateTime? myLastRMCTime;
        string myLastVTG;
        DateTime? myLastVTGTime;

        public UDPReplicator(string hostname, int port)
        {
            myLog.Info("Instantiating UDP Replicator:" + hostname + ":" + port);
            // IPAddress.Parse accepts only a literal address, not a host name. A string it cannot
            // parse throws from this constructor.
            myIPEndPoint = new IPEndPoint(IPAddress.Parse(hostname), port);
            // The client is not bound to a destination; the endpoint is passed on each Send.
            myUDPClient = new UdpClient();
            myIsAirlinkFormat = true;
        }

        public bool IsAirlinkFormat
        {
            get { return myIsAirlinkFormat; }
            set { myIsAirlinkFormat = value; }
        }

        #region BaseReplicator Members

        public override void Send(byte[] data)
        {
            try
            {
                if (myIsAirlinkFormat)
                {
                    data = ExtractAirlinkSet(data);
                }


                // When no sentence is fresh, Airlink mode yields an empty array, which still goes
                // out as a zero-length datagram.
                if (data != null)
                {
                    myUDPClient.Send(data, data.Length, myIPEndPoint);
                }
            }
            catch (Exception ex)
            {
                myLog.Info("Send UDP failed to:" + myIPEndPoint.ToString(), ex);
            }
        }

        public override void Shutdown()
        {
            try
            {
                myUDPClient.Close();
            }
            catch (Exception ex)
            {
                myLog.ErrorException("Error closing UDP client:" + myIPEndPoint.ToString(), ex);
            }
        }

        #endregion

        private byte[] ExtractAirlinkSet(byte[] data)
        {
            // The remembered sentences are updated first, so sentences in this same block count as
            // fresh.
            ExtractAirlinkData(data);
            byte[] returnData;

            string GGA;
            // The age must be strictly under 2 seconds. A GGA stored 1.5 s ago is sent, while one
            // 2.0 s old is replaced by "".
            if (myLastGGATime != null && (DateTime.Now - myLastGGATime).Value.TotalSeconds < 2)
            {
                GGA = myLastGGA;
            }
            else
            {
                GGA = "";
            }

            string RMC;
            if (myLastRMCTime != null && (DateTime.Now - myLastRMCTime).Value.TotalSeconds < 2)
            {
                RMC = myLastRMC;
            }
            else
            {
                RMC = "";
            }

            string VTG;
            if (myLastVTGTime != null && (DateTime.Now - myLastVTGTime).Value.TotalSeconds < 2)
            {
                VTG = myLastVTG;
            }
            else
            {
                VTG = "";
            }

            returnData = Encoding.ASCII.GetBytes(GGA + RMC + VTG);

            return returnData;
        }

        private void ExtractAirlinkData(byte[] data)
        {
            string Data = Encoding.ASCII.GetString(data);
            // Example: "$GPGGA,1\r\n$GPRMC,2\r\n" splits into "", "GPGGA,1\r\n" and "GPRMC,2\r\n".
            // The stored copies get the '$' back and keep their line endings, and if a type
            // appears twice in one block the later copy wins.
            string[] lines = Data.Split('$');

            foreach (string line in lines)
            {
                // Pieces of five characters or fewer are skipped, and the tag is matched
                // case-insensitively through ToUpper.
                if (line.Length > 5)
                {
                    if (line.Substring(0, 5).ToUpper() == "GPRMC")
                    {
                        myLastRMC = "$" + line;
                        myLastRMCTime = DateTime.Now;
                    }

                    if (line.Substring(0, 5).ToUpper() == "GPGGA")
                    {
                        myLastGGA = "$" + line;
                        myLastGGATime = DateTime.Now;
                    }

                    if (line.Substring(0, 5).ToUpper() == "GPVTG")
                    {
                        myLastVTG = "$" + line;
                        myLastVTGTime = DateTime.Now;
                    }
                }
            }
        }

        private void CheckAgeOfOldAirlinkData()
        {
            if (myLastGGATime != null)
            {
                if ((DateTime.Now - myLastGGATime).Value.TotalSeconds > 2)
                {
                    myLastGGATime = null;
                    myLastGGA = "";
                }
            }

            if (myLastRMCTime != null)
            {
                if ((DateTime.Now - myLastRMCTime).Value.TotalSeconds > 2)
                {
                    myLastRMCTime = null;
                    myLastRMC = "";
                }
            }

            if (myLastVTGTime != null)
            {
                if ((DateTime.Now - myLastVTGTime).Value.TotalSeconds > 2)
                {
                    myLastVTGTime = null;
                    myLastVTG = "";
                }
            }

        }
    }
}
