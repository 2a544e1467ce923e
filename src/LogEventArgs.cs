using System;

namespace SupremaServer
{
    /// <summary>
    /// Handles a live access event of a terminal.
    /// </summary>
    public delegate void LogEventHandler(object sender, LogEventArgs e);

    /// <summary>
    /// A live access event: the terminal's deviceID and IP, the user, the event type, the time
    /// and the T&amp;A event.
    /// </summary>
    public class LogEventArgs : EventArgs
    {
        public readonly uint deviceID;
        public readonly string ip;
        public readonly int userID;
        public readonly int eventType;
        public readonly DateTime time;
        public readonly int tnaEvent;

        public LogEventArgs(uint deviceID, string ip, int userID, int eventType, DateTime time, int tnaEvent)
        {
            this.deviceID = deviceID;
            this.ip = ip;
            this.userID = userID;
            this.eventType = eventType;
            this.time = time;
            this.tnaEvent = tnaEvent;
        }
    }
}
