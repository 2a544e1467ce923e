using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AccessUtils;
using Xunit;

namespace SupremaServer.Tests
{
    /// <summary>
    /// The server's jobs, each with terminals played over TCP. Port 1471 is fixed, so the tests
    /// of this one class run one at a time.
    /// </summary>
    public class SupremaServerTests : IDisposable
    {
        const string Unknown = "127.0.0.99";
        readonly SupremaServer server = new SupremaServer();
        readonly BlockingCollection<LogEventArgs> events = new BlockingCollection<LogEventArgs>();

        public SupremaServerTests()
        {
            server.OnLogEvent += (sender, e) => events.Add(e);
            Assert.True(server.startService());
        }

        public void Dispose()
        {
            server.stopService();
        }

        static byte[] Templates(int fingers)
        {
            return Enumerable.Range(0, fingers * 768).Select(i => (byte)(i % 251)).ToArray();
        }

        /// <summary>
        /// Enrolls a user with one finger, password 1234, card 777 and group 3.
        /// </summary>
        void Enroll(Terminal terminal, int id)
        {
            Assert.True(server.PerformSetUserInfo(terminal.Ip, id, "", 1234, true, 0, 777, 1, Templates(1), 1, 3));
            terminal.Expect("user " + id);
        }

        [Fact]
        public void ConnectedTerminalIsTrackedUntilItCloses()
        {
            Terminal terminal = new Terminal(2);
            Assert.True(server.checkConnect(terminal.Ip));

            terminal.Dispose();
            Terminal.WaitFor(() => !server.checkConnect(terminal.Ip));
        }

        [Fact]
        public void AllUsersAreReadWithTemplates()
        {
            using (Terminal terminal = new Terminal(2))
            {
                Assert.Empty(server.BuildAllUserInfoTable(terminal.Ip, true).Rows);
                Enroll(terminal, 5);
                Enroll(terminal, 6);

                DataTable users = server.BuildAllUserInfoTable(terminal.Ip, true);
                Assert.Equal(new object[] { 5u, 6u }, users.Rows.Cast<DataRow>().Select(row => row["EnrollNumber"]));
                DataTable fingers = (DataTable)users.Rows[1]["FingerPrints"];
                Assert.Equal(Templates(1), fingers.Rows[0]["Template"]);
            }
        }

        [Fact]
        public void LogDownloadKeepsUserEventsOfAllReads()
        {
            using (Terminal terminal = new Terminal(2))
            {
                StringBuilder lines = new StringBuilder();
                lines.Insert(0, "log 1 55 100 0\n", 8200);
                lines.Append("log 0 55 100 0\nlog 2147483647 55 100 0\nlog 3 55 -1 0\nlog 3 1 100 0\nlog 2147483646 39 100 4");
                terminal.Send(lines.ToString());
                terminal.Sync();

                DataTable log = server.GetGeneralLogData(terminal.Ip);
                Assert.Equal(8201, log.Rows.Count);
                Assert.Equal(new object[] { "2147483646", 0, 0, 0, new DateTime(1970, 1, 1, 0, 1, 40), "-1", 4 }, log.Rows[8200].ItemArray);
            }
        }

        [Fact]
        public void SystemInfoOfBothLayouts()
        {
            using (Terminal basic = new Terminal(2))
            using (Terminal text = new Terminal(3, 0))
            {
                Assert.Equal("1001;00:17:FC:01:02:03;1.8", server.ReadSystemInfo(basic.Ip).Replace("\0", ""));
                Assert.Equal("1001;00:17:FC:01:02:03;1.8", server.ReadSystemInfo(text.Ip).Replace("\0", ""));
                Assert.Equal("1.8", server.FirmwareVersion(basic.Ip));
            }
        }

        [Fact]
        public void NetworkSettingsAreWrittenAndReadBack()
        {
            using (Terminal basic = new Terminal(2))
            using (Terminal text = new Terminal(3, 0))
            {
                server.ReadConfig(basic.Ip);
                Assert.True(server.SetConfigurations(basic.Ip, true, true, true, "10.0.0.5", "10.0.0.1", "255.255.255.0", "10.0.0.2", "1471"));
                string written = "True;True;True;83886090;16777226;16777215;33554442;1471";
                Assert.Equal(written, server.ReadConfig(basic.Ip));
                Assert.False(server.SetConfigurations(basic.Ip, false, false, false, "10.0.0.x", "10.0.0.1", "255.255.255.0", "10.0.0.2", "1"));
                Assert.Equal(written, server.ReadConfig(basic.Ip));

                server.ReadConfig(text.Ip);
                Assert.True(server.SetConfigurations(text.Ip, false, true, false, "10.0.0.5", "10.0.0.1", "255.255.255.0", "10.0.0.2", "1471"));
                Assert.Equal("False;True;False;10.0.0.5;10.0.0.1;255.255.255.0;10.0.0.2;0;1471", server.ReadConfig(text.Ip));
            }
        }
    }
}
