using System;
using System.Collections.Generic;
using System.Data;
using log4net;

namespace AccessUtils
{
    /// <summary>
    /// Shared helpers of the access-control program: the log and the empty tables that
    /// SupremaServer fills.
    /// </summary>
    public static class AccessUtils
    {
        /// <summary>
        /// The log that SupremaServer writes its messages to.
        /// </summary>
        public static readonly ILog Log = LogManager.GetLogger(typeof(AccessUtils));

        /// <summary>
        /// Returns an empty table of users. A row holds 10 or 11 values: the last table column is
        /// filled only by ReadUser.
        /// </summary>
        public static DataTable GenerateUserInformationTable()
        {
            DataTable table = new DataTable();
            table.Columns.Add("EnrollNumber", typeof(uint));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("Password", typeof(string));
            table.Columns.Add("Privilege", typeof(int));
            table.Columns.Add("Enable", typeof(bool));
            table.Columns.Add("CardNumber", typeof(string));
            table.Columns.Add("FingerPrints", typeof(DataTable));
            table.Columns.Add("Flag", typeof(bool));
            table.Columns.Add("CardCustomID", typeof(int));
            table.Columns.Add("Table1", typeof(DataTable));
            table.Columns.Add("Table2", typeof(DataTable));
            return table;
        }

        /// <summary>
        /// Returns an empty table of fingers, one row per finger of a user.
        /// </summary>
        public static DataTable GenerateFingerTable()
        {
            DataTable table = new DataTable();
            table.Columns.Add("FingerIndex", typeof(int));
            table.Columns.Add("Text", typeof(string));
            table.Columns.Add("TemplateSize", typeof(int));
            table.Columns.Add("Template", typeof(byte[]));
            return table;
        }

        /// <summary>
        /// Returns an empty table of log records.
        /// </summary>
        public static DataTable GenerateGeneralLogTable()
        {
            DataTable table = new DataTable();
            table.Columns.Add("EnrollNumber", typeof(string));
            table.Columns.Add("Number1", typeof(int));
            table.Columns.Add("Number2", typeof(int));
            table.Columns.Add("Number3", typeof(int));
            table.Columns.Add("Time", typeof(DateTime));
            table.Columns.Add("Text", typeof(string));
            table.Columns.Add("TnaEvent", typeof(int));
            return table;
        }
    }

    /// <summary>
    /// One block of a day's schedule, from StartHour to StopHour. Only the hour and minute count.
    /// </summary>
    public class DayScheduleBlock
    {
        public DateTime StartHour { get; set; }
        public DateTime StopHour { get; set; }
    }

    /// <summary>
    /// The blocks of one day.
    /// </summary>
    public class DayScheduleBlockCollection : List<DayScheduleBlock>
    {
    }
}
