using System;
using System.IO;
using System.Threading;
using gov.compass.broker.client;
using gov.compass.broker.client.Messages;

namespace gov.compass.broker.client.example
{
    /// <summary>
    /// The client library's example: BrokerExample.exe NAME [NODE | FILE]... connects as the
    /// system NAME with the broker's password from BROKER_PASSWORD, subscribes to each node given
    /// and prints each message that arrives; each file given is published as the BrokerMessage it
    /// holds. It runs until it is stopped.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            NLog.Config.SimpleConfigurator.ConfigureForConsoleLogging(NLog.LogLevel.Info);

            BrokerConnectionManager bcm = BrokerConnectionManager.GetInstance();
            bcm.MessageReceived += new BrokerMessageReceivedEvent(bcm_MessageReceived);
            bcm.Connect(args[0], Environment.GetEnvironmentVariable("BROKER_PASSWORD"));
            Console.WriteLine("Connected as " + bcm.SystemName);

            for (int i = 1; i < args.Length; i++)
            {
                if (File.Exists(args[i]))
                {
                    bcm.SendBrokerMessage(new FileMessage(File.ReadAllText(args[i])));
                    Console.WriteLine("Published " + args[i]);
                }
                else
                {
                    bcm.SubscribeToNode(args[i]);
                    Console.WriteLine("Subscribed to " + args[i]);
                }
            }
            Thread.Sleep(Timeout.Infinite);
        }

        static void bcm_MessageReceived(string node, string type, string message)
        {
            Console.WriteLine(DateTime.Now.ToLongTimeString() + " " + node + " " + type + ": " + message);
        }

        /// <summary>
        /// A BrokerMessage whose XML is given as text, such as the content of a file.
        /// </summary>
        class FileMessage : BrokerMessage
        {
            private readonly string myXml;

            public FileMessage(string xml)
            {
                myXml = xml;
            }

            public override string Serialize()
            {
                return myXml;
            }
        }
    }
}
