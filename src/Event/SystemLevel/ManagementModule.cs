/*
 * Lists management-module events from the event table and counts the warning and critical ones.
 * Analyze builds an IN query from every TbmEvents value and reads the rows in date and sequence
 * order. It copies the columns named by TbmColumns into one object array per row, putting Severity
 * into the Alerts slot for warning and critical events. DisplayResult turns those arrays into a
 * grid table. SummaryReport writes the totals kept in _warning and _critical, so it must run after
 * the read loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.ComponentModel;

namespace NavAnalysis.Event.SystemLevel
{
    class ManagementModule : AnalysisReportBaseClass
    {
        #region Fields declaration

        public const string routineName = "Management Module (ABM)";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.System_Level;

        #endregion

        #region Overriden Methods
        public override string RoutineName
        {
            get { return routineName; }
        }

        public override Analysis.AnalysisCategory RoutineCategory
        {
            get { return Analysis.AnalysisCategory.System_Level; }
        }

        #endregion

        public override bool Analyze(ref AnalysisParameters args)
        {
            StringBuilder queryStr = new StringBuilder(512);
            // The counters are instance fields, so they are reset here; otherwise a second run on
            // the same object would add to the first run's totals.
            _warning = _critical = 0;

            // ---------- Query management module events ------------
            queryStr.Remove(0, queryStr.Length);
            queryStr.AppendFormat("SELECT * from {0} WHERE [{1}] in (",
                                  args.eventTable,
                                  "Event Code");
            Array events = Enum.GetValues(typeof(TbmEvents));
            for (int i = 0; i < events.Length; i++)
            {
                // Enum format X gives hex padded to the 4-byte underlying size, so TbmInserted
                // becomes "0E2AEE29" with its leading zero kept.
                string evtCode = ((TbmEvents)events.GetValue(i)).ToString("X");
                queryStr.AppendFormat("\"{0}\",", evtCode);
            }
            // Removes the comma after the last code. The enum always has members, so there is
            // always one to remove.
            queryStr.Remove(queryStr.Length - 1, 1);
            queryStr.AppendFormat(") ORDER BY [{0}] ASC,[{1}] ASC",
                                  "Date/Time",
                                  "Seq #");

            // A null reader means the query failed, and the handle's status text is passed back.
            OleDbDataReader queryResult = args.dbHandle.DataReader(args.eventTable, queryStr.ToString());
            if (queryResult == null)
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }
            // If no rows, we're done. Set status to good, summarize, and leave.
            if (!queryResult.HasRows)
            {
                // The reader is closed on this path as well as after the read loop.
                queryResult.Close();
                args.displayAsGrid = false;
                StringBuilder reportStr = new StringBuilder(100);
                reportStr.AppendFormat("{0} Summary:\r\n", routineName);
                reportStr.Append("  No events found.\r\n");
                args.results = reportStr.ToString();
                args.status = "Analysis completed successfully.";
                return true;
            }

            ArrayList rows = new ArrayList();
            List<string> headers = new List<string>();

            // Prepare display table
            Array columns = Enum.GetValues(typeof(TbmColumns));

            // Add rows
            while (queryResult.Read())
            {
                if (headers.Count == 0)
                {
                    for (int i = 0; i < queryResult.FieldCount; i++)
                    {
                        headers.Add(queryResult.GetName(i));
                    }
                }

                // Slot i holds the column for TbmColumns value i, looked up by its Description or,
                // lacking one, by its member name. Every such name, Alerts included, must be a
                // column in the event table, or the reader indexer throws.
                object[] aRow = new object[columns.Length];
                for (int i = 0; i < aRow.Length; i++)
                {
                    TbmColumns col = (TbmColumns)columns.GetValue(i);
                    aRow[i] = queryResult[AnalysisHelpers.GetEnumDesc(col)].ToString().Trim();
                }
                // Severity is matched case-insensitively after trimming. Only critical and warning
                // replace the Alerts value read above, and they store the raw Severity value.
                if (string.Compare(queryResult["Severity"].ToString().Trim(), "critical", true) == 0)
                {
                    aRow[(int)TbmColumns.Alerts] = queryResult["Severity"];
                    _critical ++;
                }
                else if (string.Compare(queryResult["Severity"].ToString().Trim(), "warning", true) == 0)
                {
                    aRow[(int)TbmColumns.Alerts] = queryResult["Severity"];
                    _warning ++;
                }
                rows.Add(aRow);
            }
            queryResult.Close();

            // Display the result
            if (rows.Count > 0)
            {
                DisplayResult(args, rows);
            }

            // This runs even when no grid was built, and writes the counts gathered in the loop.
            SummaryReport(args, rows);

            return true;
        }

        #region Private Members

        /// <summary>
        /// Members take the default values 0 to 8 in order. The code uses each value as both an
        /// array index and a grid column position, so the members must keep this order with no
        /// explicit values.
        /// </summary>
        private enum TbmColumns
        {
            [Description("Event Code")]
                EventCode,
            [Description("Date/Time")]
                DateTime,
            [Description("Seq #")]
                SeqNo,
                Controller,
                Firmware,
                Baselevel,
                Description,
                Reason,
                Alerts
        }

        /// <summary>
        /// The query selects exactly these event codes, so adding a member adds its code to the IN
        /// list.
        /// </summary>
        private enum TbmEvents
        {
            TbmTrackingInfo = 0x0e0c8219,
            TbmInitStatus = 0x0e2a21e9,
            TbmInserted = 0x0e2aee29,
            TbmRemoved = 0x0e2c3e59,
            TbmNormal = 0x0e2cdbd9, // Severity = Info
            TbmMalfunctioned = 0x0e3e7969,
            TbmDegraded = 0x0e4d2e99,
            TbmStatusChange = 0x0e4d4ea9
        }

        private int _warning = 0;
        private int _critical = 0;

        #endregion

        #region Private Methods

        /// <summary>
        /// Turns grid display on without grouping and adds a table named after the routine. Each
        /// row array must be in TbmColumns order to line up with the columns.
        /// </summary>
        private static void DisplayResult(AnalysisParameters args,
                                          ArrayList rows)
        {
            args.displayAsGrid = true;
            args.displayGridInGroupBy = false;
            args.ds.DataSetName = String.Format("Analysis: {0}", routineName);
            DataTable tbmEventGrid = args.ds.Tables.Add(routineName);
            Array columns = Enum.GetValues(typeof(TbmColumns));

            for (int i = 0; i < columns.Length; i++)
            {
                Type colType;
                // Date/Time is typed DateTime and Seq # int; every other column is a string.
                if (i == (int)TbmColumns.DateTime)
                {
                    colType = typeof(DateTime);
                }
                else
                {
                    colType = ((i == (int)TbmColumns.SeqNo) ? typeof(int) : typeof(string));
                }
                tbmEventGrid.Columns.Add(AnalysisHelpers.GetEnumDesc((TbmColumns)i), colType);
            }

            // Add rows
            foreach (object[] r in rows)
            {
                tbmEventGrid.Rows.Add(r);
            }
        }

        /// <summary>
        /// The rows count is the number of events read; the status is not touched here.
        /// </summary>
        private void SummaryReport(AnalysisParameters args,
                                    ICollection rows)
        {
            StringBuilder reportStr = new StringBuilder();

            // Summary Report
            reportStr.AppendFormat("{0} Summary:\r\n", routineName);
            if (rows.Count == 0)
            {
                reportStr.AppendFormat("  No events found.\r\n");
            }
            else
            {
                reportStr.AppendFormat("  {0} Management module events found.\r\n", rows.Count);
                reportStr.AppendFormat("    {0} warning events found.\r\n", _warning);
                reportStr.AppendFormat("    {0} critical events found.\r\n", _critical);
            }

            args.results = reportStr.ToString();
        }

        #endregion
    }
}
