using System;
using System.Data;
using System.Reflection;
using log4net;
using log4net.Config;

namespace Example
{
    /// <summary>
    /// Runs the terminal server and prints each access event; on Enter, prints one terminal's
    /// system info, users and log, and stops.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            BasicConfigurator.Configure(LogManager.GetRepository(Assembly.GetEntryAssembly()));
            string ip = args.Length > 0 ? args[0] : "127.0.0.1";

            SupremaServer.SupremaServer server = new SupremaServer.SupremaServer();
            server.OnLogEvent += (sender, e) => Console.WriteLine("Event: device " + e.deviceID + ", ip " + e.ip + ", user " + e.userID
                + ", type " + e.eventType + ", time " + e.time.ToString("yyyy-MM-dd HH:mm:ss") + ", T&A " + e.tnaEvent);
            if (!server.startService())
            {
                Console.WriteLine("The server did not start.");
                return;
            }
            Console.WriteLine("Press Enter to read the terminal " + ip + ".");
            Console.ReadLine();

            Console.WriteLine("System info: " + server.ReadSystemInfo(ip).Replace("\0", string.Empty));
            Print("Users", server.BuildAllUserInfoTable(ip, false));
            Print("Log", server.GetGeneralLogData(ip));
            server.stopService();
        }

        static void Print(string title, DataTable table)
        {
            Console.WriteLine(title + ":");
            foreach (DataRow row in table.Rows)
            {
                // Cells are joined by their ToString, so a DBNull cell gives an empty word and a
                // nested DataTable cell prints as its table name.
                Console.WriteLine("  " + string.Join(" ", row.ItemArray));
            }
        }
    }
}
