using System;
using System.Collections.Concurrent;
using Xunit;

namespace SupremaServer.Tests
{
    /// <summary>
    /// The server's jobs, each with terminals played over TCP. Port 1471 is fixed, so the tests
    /// of this one class run one at a time.
    /// </summary>
    public class SupremaServerTests : IDisposable
    {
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

        [Fact]
        public void ConnectedTerminalIsTrackedUntilItCloses()
        {
            Terminal terminal = new Terminal(2);
            terminal.Expect("time ");
            Assert.True(server.checkConnect(terminal.Ip));

            terminal.Dispose();
            Terminal.WaitFor(() => !server.checkConnect(terminal.Ip));
        }
    }
}
