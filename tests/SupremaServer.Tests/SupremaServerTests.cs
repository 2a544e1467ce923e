/*
 * Runs the server through each of its jobs against simulated terminals that connect over TCP from
 * their own loopback addresses. xUnit builds a new class instance for every test, so each test
 * gets a freshly started server, and Dispose stops it again. Log events raised on the server's
 * threads are gathered in a blocking collection so tests can wait for them. Terminal.Sync asks for
 * a reply that comes only after the server has handled every earlier line, so a check that follows
 * it sees all of those lines' effects.
 */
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
        /// <summary>
        /// No terminal in these tests binds this address, so it shows how each call answers for a
        /// terminal that is not connected: handle -1, the string "-1", or false.
        /// </summary>
        const string Unknown = "127.0.0.99";
        readonly SupremaServer server = new SupremaServer();
        /// <summary>
        /// The handler adds to this from the server's threads. TryTake with a timeout lets a test
        /// wait for an event, and Assert.Empty after a Sync shows that no further event was raised.
        /// </summary>
        readonly BlockingCollection<LogEventArgs> events = new BlockingCollection<LogEventArgs>();

        public SupremaServerTests()
        {
            // Subscribing before startService means that no event raised once terminals connect
            // can be missed.
            server.OnLogEvent += (sender, e) => events.Add(e);
            // False here means port 1471 is still held, for example by a server that an earlier
            // test never stopped.
            Assert.True(server.startService());
        }

        public void Dispose()
        {
            // Frees port 1471 so that the next test's constructor can start a server. In
            // StopClosesTerminalsAndPortTakenFailsStart this stops the server that the test itself
            // restarted.
            server.stopService();
        }

        /// <summary>
        /// Each finger takes 768 bytes whose values cycle through 0 to 250, so byte 251 is 0 again.
        /// Three fingers give 2304 bytes, and the pattern lets a template that comes back be
        /// compared byte for byte.
        /// </summary>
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
            // Reads past the server's user line so that later Expect calls in the test do not meet
            // it.
            terminal.Expect("user " + id);
        }

        [Fact]
        public void ConnectedTerminalIsTrackedUntilItCloses()
        {
            Terminal terminal = new Terminal(2);
            Assert.True(server.checkConnect(terminal.Ip));

            // The server notices the disconnect on its own thread, so the check polls for up to
            // five seconds instead of asserting at once.
            terminal.Dispose();
            Terminal.WaitFor(() => !server.checkConnect(terminal.Ip));
        }

        [Fact]
        public void StopClosesTerminalsAndPortTakenFailsStart()
        {
            using (Terminal terminal = new Terminal(2))
            {
                server.stopService();
                // stopService must close live terminal connections, so the terminal's next read
                // returns end of stream.
                Assert.True(terminal.Closed());
                Terminal.WaitFor(() => !server.checkConnect(terminal.Ip));
            }
            Assert.True(server.startService());
            // The first server holds port 1471 again, so a second instance cannot start.
            Assert.False(new SupremaServer().startService());
        }

        [Fact]
        public void TerminalsAreTrackedByIp()
        {
            Terminal first = new Terminal(2, 4, 1002);
            DevicesValues values = server.getHandle(first.Ip);
            Assert.Equal(4, values.deviceType);
            Assert.Equal(1002u, values.serialNumber);
            Assert.Equal(first.Ip, server.getIp(values));

            // A second terminal with the same ID and type but a different address gets its own
            // handle, which shows that terminals are tracked by IP.
            using (Terminal second = new Terminal(2, 4, 1002))
            {
                int handle = server.getHandle(second.Ip).handle;
                Assert.NotEqual(values.handle, handle);
                first.Dispose();
                // The fixed pause gives the server time to drop the first terminal, and the second
                // terminal's handle must not change because of it.
                Thread.Sleep(300);
                Assert.Equal(handle, server.getHandle(second.Ip).handle);
            }
            Assert.Equal(-1, server.getHandle(Unknown).handle);
            Assert.Equal("-1", server.getIp(server.getHandle(Unknown)));
        }

        [Fact]
        public void LogLinesRaiseEventsByLayout()
        {
            LogEventArgs e;
            using (Terminal basic = new Terminal(2))
            {
                // Fields as the assertions read them: user 5, event 55, 86400 seconds after
                // 1970-01-01, which is 1970-01-02, and T&A event 3. Device ID 1001 is the Terminal
                // default.
                basic.Send("log 5 55 86400 3");
                Assert.True(events.TryTake(out e, 5000));
                Assert.Equal(1001u, e.deviceID);
                Assert.Equal(basic.Ip, e.ip);
                Assert.Equal(5, e.userID);
                Assert.Equal(55, e.eventType);
                Assert.Equal(new DateTime(1970, 1, 2), e.time);
                Assert.Equal(3, e.tnaEvent);

                // On this deviceType 1 terminal, neither user 0 nor event type 1 raises an event.
                // Sync makes sure both lines were handled before the emptiness check.
                basic.Send("log 0 55 86400 0");
                basic.Send("log 5 1 86400 0");
                basic.Sync();
                Assert.Empty(events);
            }
            using (Terminal extended = new Terminal(3, 4))
            {
                // On a deviceType 4 terminal the outcome reverses: user 5 with event 39 raises
                // nothing, while user 0 with event 55 raises the one event.
                extended.Send("log 5 39 86400 0");
                extended.Send("log 0 55 86400 0");
                extended.Sync();
                // A zero timeout is enough because Sync has already returned.
                Assert.True(events.TryTake(out e, 0));
                Assert.Equal(extended.Ip, e.ip);
                Assert.Equal(0, e.userID);
                Assert.Empty(events);
            }
        }

        [Fact]
        public void ImageLogsAreSavedForExtendedTerminals()
        {
            // The name is built from device ID, event and time. Deleting first keeps a file left
            // by an earlier run from passing the test, and the test needs a writable c:\temp.
            string file = "c:\\temp\\1001_55_86400.jpg";
            File.Delete(file);
            using (Terminal extended = new Terminal(2, 4))
            {
                // The hex text is stored as the four bytes it spells.
                extended.Send("image 55 86400 FFD8FFE0");
                extended.Sync();
            }
            // The file is checked only after Sync and disposal, so the server has written it by
            // then.
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xE0 }, File.ReadAllBytes(file));
            File.Delete(file);

            // The same line from a deviceType 1 terminal must write no file.
            using (Terminal basic = new Terminal(3))
            {
                basic.Send("image 55 86400 FFD8FFE0");
                basic.Sync();
            }
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void RequestsAreAnswered()
        {
            using (Terminal terminal = new Terminal(2))
            {
                terminal.Send("userinfo 7");
                Assert.Equal("userinfo 7 0", terminal.Expect("userinfo"));
                terminal.Send("match 7");
                Assert.Equal("match 7 0", terminal.Expect("match"));
            }
        }

        [Fact]
        public void ClockIsSetToLocalTimeOrOffset()
        {
            using (Terminal terminal = new Terminal(2))
            {
                // The current local time as seconds since 1970. Each time check allows 5 seconds
                // of drift.
                double now = (DateTime.Now - new DateTime(1970, 1, 1)).TotalSeconds;
                Assert.True(server.SetDeviceTime(terminal.Ip, 99));
                // Substring(5) drops "time ". An offset of 99 gives the local clock.
                Assert.InRange(int.Parse(terminal.Expect("time ").Substring(5)) - now, -5, 5);

                Assert.True(server.SetDeviceTime(terminal.Ip, 5));
                // With offset 5 the clock is shifted by (5 - local base offset) hours. For
                // example, at UTC+2 it is 3 hours, or 10800 seconds, ahead.
                double shift = (5 - TimeZoneInfo.Local.BaseUtcOffset.Hours) * 3600;
                Assert.InRange(int.Parse(terminal.Expect("time ").Substring(5)) - now - shift, -5, 5);
            }
            Assert.False(server.SetDeviceTime(Unknown, 0));
        }

        [Fact]
        public void EnrollWritesUserToBasicTerminals()
        {
            using (Terminal terminal = new Terminal(2))
            using (Terminal extended = new Terminal(3, 4))
            {
                Assert.True(server.PerformSetUserInfo(terminal.Ip, 5, "Ann", 1234, true, 1, 777, 3, Templates(3), 1, 3));
                // The trailing byte follows the group argument: 3 here, and 7 in
                // SetUserGroupKeepsTemplates.
                Assert.Equal("user 5 2 FFFFFF03", terminal.Expect("user "));
                // Read back without templates. Password and CardNumber come back as strings and
                // Privilege as an int.
                DataRow row = server.BuildAllUserInfoTable(terminal.Ip, false).Rows[0];
                Assert.Equal("1234", row["Password"]);
                Assert.Equal(1, row["Privilege"]);
                Assert.Equal("777", row["CardNumber"]);

                // The same enrollment on a deviceType 4 terminal is refused.
                Assert.False(server.PerformSetUserInfo(extended.Ip, 5, "Ann", 1234, true, 0, 777, 1, Templates(1), 1, 3));
            }
        }

        [Fact]
        public void StartEnrollJoinsTwoScans()
        {
            using (Terminal terminal = new Terminal(2))
            {
                terminal.Send("finger 01");
                terminal.Send("finger 02");
                terminal.Sync();
                // The two one-byte scans were queued before the call. Each fills a 384-byte half
                // of the 768-byte result, the first at 0 and the second at 384.
                byte[] scans = server.StartEnroll(terminal.Ip, 5, 0);
                Assert.Equal(768, scans.Length);
                Assert.Equal(1, scans[0]);
                Assert.Equal(2, scans[384]);

                // The scans were used up, so a call with none queued returns null.
                Assert.Null(server.StartEnroll(terminal.Ip, 5, 0));
            }
        }

        [Fact]
        public void ReadCardGivesCsnAndFacilityCode()
        {
            using (Terminal terminal = new Terminal(2))
            {
                terminal.Send("card 123456 7");
                terminal.Sync();
                // The CSN and facility code from the card line are joined by ';'.
                Assert.Equal("123456;7", server.ReadCard(terminal.Ip));
            }
            Assert.Equal("-1", server.ReadCard(Unknown));
        }

        [Fact]
        public void AllUsersAreReadWithTemplates()
        {
            using (Terminal terminal = new Terminal(2))
            {
                // A terminal with no users gives an empty table, not an error.
                Assert.Empty(server.BuildAllUserInfoTable(terminal.Ip, true).Rows);
                Enroll(terminal, 5);
                Enroll(terminal, 6);

                DataTable users = server.BuildAllUserInfoTable(terminal.Ip, true);
                // EnrollNumber is a uint in enrollment order, and FingerPrints holds a nested
                // DataTable with a Template column.
                Assert.Equal(new object[] { 5u, 6u }, users.Rows.Cast<DataRow>().Select(row => row["EnrollNumber"]));
                DataTable fingers = (DataTable)users.Rows[1]["FingerPrints"];
                Assert.Equal(Templates(1), fingers.Rows[0]["Template"]);
            }
        }

        [Fact]
        public void ReadUserGivesOneUserWithFingers()
        {
            using (Terminal terminal = new Terminal(2))
            {
                Enroll(terminal, 5);
                DataRow row = server.ReadUser(terminal.Ip, 5).Rows[0];
                Assert.Equal(5u, row["EnrollNumber"]);
                Assert.Equal(0, row["Privilege"]);
                Assert.Equal(Templates(1), ((DataTable)row["FingerPrints"]).Rows[0]["Template"]);

                // An unknown user gives an empty table rather than null.
                Assert.Empty(server.ReadUser(terminal.Ip, 6).Rows);
            }
        }

        [Fact]
        public void DeleteEnrollDataRemovesUser()
        {
            using (Terminal terminal = new Terminal(2))
            {
                Enroll(terminal, 5);
                Assert.True(server.DeleteEnrollData(terminal.Ip, 5, 0));
                Assert.Empty(server.ReadUser(terminal.Ip, 5).Rows);
            }
        }

        [Fact]
        public void SetUserGroupKeepsTemplates()
        {
            using (Terminal terminal = new Terminal(2))
            {
                Enroll(terminal, 5);
                Assert.True(server.SetUserGroup(terminal.Ip, 5, "", 7));
                // A group change rewrites the user line, yet the stored template must survive it.
                Assert.Equal("user 5 1 FFFFFF07", terminal.Expect("user "));
                Assert.Equal(Templates(1), ((DataTable)server.ReadUser(terminal.Ip, 5).Rows[0]["FingerPrints"]).Rows[0]["Template"]);
            }
        }

        [Fact]
        public void SchedulesAndGroupsAreWritten()
        {
            using (Terminal terminal = new Terminal(2))
            {
                DayScheduleBlockCollection monday = new DayScheduleBlockCollection();
                // 8:30 and 17:45 become 510 and 1065 minutes after midnight, under Monday, whose
                // DayOfWeek value is 1.
                monday.Add(new DayScheduleBlock { StartHour = new DateTime(1, 1, 1, 8, 30, 0), StopHour = new DateTime(1, 1, 1, 17, 45, 0) });
                Hashtable week = new Hashtable();
                week[DayOfWeek.Monday] = monday;
                Assert.True(server.SetTZInfo(terminal.Ip, 3, week, 0));
                Assert.Equal("schedule 3 AccessTZ_3 1:510-1065", terminal.Expect("schedule"));
                Assert.Equal("group 3 AccessGroup_3 1001 3", terminal.Expect("group"));

                // Five copies make six blocks for Monday, which is refused, as is a group of 33
                // schedule IDs.
                monday.AddRange(Enumerable.Repeat(monday[0], 5));
                Assert.False(server.SetTZInfo(terminal.Ip, 3, week, 0));
                Assert.False(server.SetGroupTZ(terminal.Ip, 4, new ArrayList(Enumerable.Range(1, 33).ToArray()), 0));
            }
        }

        [Fact]
        public void LogDownloadKeepsUserEventsOfAllReads()
        {
            using (Terminal terminal = new Terminal(2))
            {
                StringBuilder lines = new StringBuilder();
                // 8200 identical valid lines, then the lines with user 0, user int.MaxValue, time
                // -1 and event 1, which are all dropped. Only the last line is kept, giving 8201
                // rows.
                lines.Insert(0, "log 1 55 100 0\n", 8200);
                lines.Append("log 0 55 100 0\nlog 2147483647 55 100 0\nlog 3 55 -1 0\nlog 3 1 100 0\nlog 2147483646 39 100 4");
                terminal.Send(lines.ToString());
                terminal.Sync();

                DataTable log = server.GetGeneralLogData(terminal.Ip);
                Assert.Equal(8201, log.Rows.Count);
                // The kept row: user as a string, 100 seconds after 1970 as 00:01:40, then "-1"
                // and T&A event 4.
                Assert.Equal(new object[] { "2147483646", 0, 0, 0, new DateTime(1970, 1, 1, 0, 1, 40), "-1", 4 }, log.Rows[8200].ItemArray);
            }
        }

        [Fact]
        public void ClearingEmptiesLogThenUsers()
        {
            using (Terminal terminal = new Terminal(2))
            {
                Enroll(terminal, 5);
                terminal.Send("log 5 55 100 0");
                terminal.Sync();
                // ClearLog empties only the log, while ClearAllData below also removes users.
                Assert.True(server.ClearLog(terminal.Ip));
                Assert.Empty(server.GetGeneralLogData(terminal.Ip).Rows);
                Assert.Single(server.BuildAllUserInfoTable(terminal.Ip, false).Rows);

                terminal.Send("log 5 55 100 0");
                terminal.Sync();
                Assert.True(server.ClearAllData(terminal.Ip));
                Assert.Empty(server.GetGeneralLogData(terminal.Ip).Rows);
                Assert.Empty(server.BuildAllUserInfoTable(terminal.Ip, false).Rows);
            }
        }

        [Fact]
        public void UnlockDoorRelocksAfterDelay()
        {
            using (Terminal terminal = new Terminal(2))
            using (Terminal later = new Terminal(3))
            {
                Assert.True(server.UnlockDoor(terminal.Ip, 1, 0));
                Assert.True(server.UnlockDoor(later.Ip, 2, 0));
                // Timing is measured from after both calls return. Both terminals get door 2
                // opened and then closed, the first within 0.8 to 3 seconds and the second within
                // 1.8 to 4 seconds.
                Stopwatch watch = Stopwatch.StartNew();
                Assert.Equal("door 2 open", terminal.Expect("door"));
                Assert.Equal("door 2 closed", terminal.Expect("door"));
                Assert.InRange(watch.ElapsedMilliseconds, 800, 3000);
                Assert.Equal("door 2 open", later.Expect("door"));
                Assert.Equal("door 2 closed", later.Expect("door"));
                Assert.InRange(watch.ElapsedMilliseconds, 1800, 4000);
            }
            Assert.False(server.UnlockDoor(Unknown, 1, 0));
        }

        [Fact]
        public void RestartResetsAndDisconnects()
        {
            using (Terminal terminal = new Terminal(2))
            {
                Assert.True(server.Restart(terminal.Ip));
                // The server sends reset and then drops the connection.
                terminal.Expect("reset");
                Assert.True(terminal.Closed());
                Terminal.WaitFor(() => !server.checkConnect(terminal.Ip));
            }
        }

        [Fact]
        public void SystemInfoOfBothLayouts()
        {
            using (Terminal basic = new Terminal(2))
            using (Terminal text = new Terminal(3, 0))
            {
                // Both layouts give device ID, MAC and version from the terminal's first line once
                // the NUL padding is stripped.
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
                // The first reads are made before anything is written, and their results are
                // ignored.
                server.ReadConfig(basic.Ip);
                Assert.True(server.SetConfigurations(basic.Ip, true, true, true, "10.0.0.5", "10.0.0.1", "255.255.255.0", "10.0.0.2", "1471"));
                string written = "True;True;True;83886090;16777226;16777215;33554442;1471";
                Assert.Equal(written, server.ReadConfig(basic.Ip));
                // An address that does not parse makes the call fail, and the earlier settings
                // stay in place.
                Assert.False(server.SetConfigurations(basic.Ip, false, false, false, "10.0.0.x", "10.0.0.1", "255.255.255.0", "10.0.0.2", "1"));
                Assert.Equal(written, server.ReadConfig(basic.Ip));

                server.ReadConfig(text.Ip);
                Assert.True(server.SetConfigurations(text.Ip, false, true, false, "10.0.0.5", "10.0.0.1", "255.255.255.0", "10.0.0.2", "1471"));
                // The text layout echoes the dotted addresses and has one more field, 0, before
                // the port.
                Assert.Equal("False;True;False;10.0.0.5;10.0.0.1;255.255.255.0;10.0.0.2;0;1471", server.ReadConfig(text.Ip));
            }
        }
    }
}
