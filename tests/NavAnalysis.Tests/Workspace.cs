using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using NavDbClassLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NavAnalysis.Tests
{
    /// <summary>
    /// A workspace in a temp folder, built through NavDb as the host builds one: an empty file,
    /// tables created with Jet SQL, rows inserted with Jet literals, each table registered in TOT.
    /// </summary>
    internal sealed class Workspace : IDisposable
    {
        public const string EventColumns = "[ID] COUNTER, [Event Code] TEXT(8) NOT NULL DEFAULT '', [Date/Time] DATETIME, [Date/Time Ticks] DOUBLE, " +
            "[Seq #] LONG, [Controller] TEXT(16) NOT NULL DEFAULT '8680 M', [Firmware] TEXT(16) NOT NULL DEFAULT '10001000', " +
            "[Baselevel] TEXT(16) NOT NULL DEFAULT 'HSV340', [Severity] TEXT(16) NOT NULL DEFAULT 'Informational', " +
            "[Description] MEMO NOT NULL DEFAULT '', [WWID] TEXT(32) NOT NULL DEFAULT '', [Port] TEXT(8) NOT NULL DEFAULT '', " +
            "[Position] TEXT(16) NOT NULL DEFAULT '', [AL-PA] TEXT(2) NOT NULL DEFAULT '', [Sk/Asc/Ascq] TEXT(16) NOT NULL DEFAULT '', " +
            "[Reason] MEMO NOT NULL DEFAULT '', [Extra] MEMO NOT NULL DEFAULT '', [UUID1] TEXT(32) NOT NULL DEFAULT '', " +
            "[UUID2] TEXT(32) NOT NULL DEFAULT '', [UUID3] TEXT(32) NOT NULL DEFAULT '', [Alerts] TEXT(255)";

        public static readonly DateTime T0 = new DateTime(2011, 3, 1, 12, 0, 0);

        public readonly string File;
        public readonly NavDb Db = new NavDb();
        private readonly string _folder;
        private int _seq;

        public Workspace()
        {
            _folder = Path.Combine(Path.GetTempPath(), "navtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_folder);
            File = Path.Combine(_folder, "workspace.nav");
            System.IO.File.Create(File).Close();
            Assert.True(Db.WsOpen(File), Db.TxtStatus);
        }

        /// <summary>Run Jet SQL; fails the test when the statement fails.</summary>
        public void Sql(string sql)
        {
            Assert.True(Db.SqlExecute(sql), Db.TxtStatus + " in: " + sql);
        }

        /// <summary>Create a table and register it in TOT with the given type and date range.</summary>
        public void Table(string name, string type, string columns, DateTime oldest, DateTime newest, string links = "")
        {
            Sql(String.Format("CREATE TABLE [{0}] ({1})", name, columns));
            Register(name, type, oldest, newest, links);
        }

        public void Register(string name, string type, DateTime oldest, DateTime newest, string links = "")
        {
            Assert.True(Db.TableSet(name, type, DateTime.Now, oldest, newest, "50001FE1500B8680", links, "", "", ""), Db.TxtStatus);
        }

        /// <summary>An event table named Events (type ED) spanning the given times.</summary>
        public void EventTable(string name = "Events", DateTime? oldest = null, DateTime? newest = null)
        {
            Table(name, "ED", EventColumns, oldest ?? T0, newest ?? T0.AddDays(1));
        }

        /// <summary>
        /// Insert an event: code, time, then column/value pairs. Seq # increases by one per event
        /// unless given; Description defaults to "code; title".
        /// </summary>
        public void Event(string code, DateTime time, params object[] columnValues)
        {
            var values = new Dictionary<string, object>
            {
                { "Event Code", code }, { "Date/Time", time }, { "Date/Time Ticks", (double)time.Ticks },
                { "Seq #", ++_seq }, { "Description", code + "; event" }
            };
            for (var i = 0; i < columnValues.Length; i += 2) values[(string)columnValues[i]] = columnValues[i + 1];
            if (values["Seq #"] is int) _seq = (int)values["Seq #"];
            Insert("Events", values);
        }

        /// <summary>Insert a row of column/value pairs into a table.</summary>
        public void Insert(string table, IDictionary<string, object> values)
        {
            Sql(String.Format("INSERT INTO [{0}] ({1}) VALUES ({2})", table,
                String.Join(", ", values.Keys.Select(k => "[" + k + "]")),
                String.Join(", ", values.Values.Select(Literal))));
        }

        public void Insert(string table, params object[] columnValues)
        {
            var values = new Dictionary<string, object>();
            for (var i = 0; i < columnValues.Length; i += 2) values[(string)columnValues[i]] = columnValues[i + 1];
            Insert(table, values);
        }

        private static string Literal(object value)
        {
            if (value == null) return "NULL";
            if (value is DateTime) return "#" + ((DateTime)value).ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) + "#";
            if (value is string) return "'" + ((string)value).Replace("'", "''") + "'";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>Close the workspace, run the routine on its Events table as a host does, and expect success.</summary>
        public Analysis Run(string routine)
        {
            Close();
            var analysis = new Analysis();
            analysis.GetAnalysisProcedureListForType("ED");
            Assert.True(analysis.Analyze(routine, File, "Events", "", "", "", false), analysis.Status);
            return analysis;
        }

        /// <summary>Close the workspace so that Analysis opens it.</summary>
        public void Close()
        {
            Db.WsClose();
        }

        public void Dispose()
        {
            Db.WsClose();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }
    }
}
