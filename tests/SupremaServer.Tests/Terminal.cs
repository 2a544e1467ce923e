using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SupremaServer.Tests
{
    /// <summary>
    /// A terminal played over TCP from its own loopback address 127.0.0.host. It is connected
    /// once it has the time line that the server sends to each new terminal.
    /// </summary>
    class Terminal : IDisposable
    {
        public readonly string Ip;
        readonly TcpClient client;
        readonly StreamReader reader;
        readonly StreamWriter writer;

        public Terminal(int host, int deviceType = 1, uint deviceID = 1001)
        {
            Ip = "127.0.0." + host;
            client = new TcpClient(new IPEndPoint(IPAddress.Parse(Ip), 0));
            client.Connect(IPAddress.Loopback, 1471);
            client.ReceiveTimeout = 10000;
            reader = new StreamReader(client.GetStream());
            writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            Send(deviceID + " " + deviceType + " 00:17:FC:01:02:03 1.8");
            Expect("time ");
        }

        public void Send(string line)
        {
            writer.WriteLine(line);
        }

        /// <summary>
        /// Reads up to the first line that starts with prefix, and returns it.
        /// </summary>
        public string Expect(string prefix)
        {
            string line;
            do
            {
                line = reader.ReadLine();
                Assert.NotNull(line);
            }
            while (!line.StartsWith(prefix));
            return line;
        }

        /// <summary>
        /// Returns once the server has handled every line sent before.
        /// </summary>
        public void Sync()
        {
            Send("userinfo 0");
            Expect("userinfo 0 ");
        }

        /// <summary>
        /// True when the server closes the connection before another line comes.
        /// </summary>
        public bool Closed()
        {
            return reader.ReadLine() == null;
        }

        public void Dispose()
        {
            client.Close();
        }

        /// <summary>
        /// Waits up to five seconds for the condition.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 500 && !condition(); i++)
            {
                Thread.Sleep(10);
            }
            Assert.True(condition());
        }
    }
}
