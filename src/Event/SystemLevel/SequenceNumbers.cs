using System;
using System.Data;
using System.Data.OleDb;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.XPath;

namespace NavAnalysis.Event.SystemLevel
{
    /// <summary>
    /// Reads every event in sequence-number order and reports duplicate runs, gaps, backward time
    /// jumps and "events not reported" totals.
    /// </summary>
    public class SequenceNumbers : AnalysisReportBaseClass
    {
        public const string routineName = "Sequence Number Checks";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.System_Level;

        private const string columnNameType = "Alerts";
        private const string columnNameRange = "Sequence Number Range";
        private const string _columnNameCount = "Count";
        private const string _columnNameDateRange = "Date Range";

        private const string EventCodeLocalEventsNotReported = "04060803";
        private const string EventCodeRemoteEventsNotReported = "04070803";

        /// <summary>
        /// This routine checks the event sequence numbers for gaps, duplicates and backward time changes,
        /// and totals the local/remote events that were not reported.
        /// </summary>
        /// <param name="args">
        /// an instance of AnalysisParameters containing the relevant parameters for the plugin:
        ///     1. dbHandle: a valid handle to the database being accessed for analysis.
        ///     2. status: a status message
        /// </param>
        /// <returns>true if the routine completed successfully.  false if it did not.</returns>
        public override bool Analyze(ref AnalysisParameters args)
        {
            DataTable table = null;
            StringBuilder query = new StringBuilder(4096);
            StringBuilder result = new StringBuilder(4096);
            int maxSeqNo = 0;
            int minSeqNo = -1;
            int dupCount = 0;
            int gapCount = 0;
            int localNotReported = 0;
            int remoteNotReported = 0;
            // -1 means no previous row yet; it also stops the first row counting as a gap.
            int prevSeqNo = -1;
            // The sequence number two rows back, used to tell when a duplicate run has ended.
            int lastSeqNo = -1;
            int abruptCount = 0; //abrupt time changes in the wrong direction
            bool inDupSeq = false;
            int dupStart = -1;
            int dupEnd = -1;

            query.AppendFormat(@"SELECT * FROM {0} ORDER BY [{1}] ASC", args.eventTable, "Seq #");

            OleDbDataReader dr = args.dbHandle.DataReader(args.eventTable, query.ToString());
            if (dr == null)
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            if (!dr.HasRows)
            {
                result.AppendFormat("{0} Summary:\r\n  No events found.\r\n", routineName);
                args.results = result.ToString();
                args.status = "Analysis completed successfully.";
                args.displayAsGrid = false; //Set to false for larger text size
                return true;
            }
            args.displayAsGrid = false; //Set to false for larger text size, not that there is anything in the grid

            //Examine sequence numbers
            int evRecs = 0;
            // DateTime.Today marks "no date read yet", so the first row only seeds lastDate.
            DateTime lastDate = DateTime.Today;
            int currSeqNo;
            while (dr.Read())
            {
                currSeqNo = (int) dr["Seq #"];

                evRecs++;
                if (minSeqNo < 0) { minSeqNo = (int)dr["Seq #"]; }
                maxSeqNo = (int)dr["Seq #"];

                if (lastDate == DateTime.Today)
                {
                    lastDate = (DateTime) dr["Date/Time"];
                }
                else if (currSeqNo >= prevSeqNo)
                {
                    string abruptMsg = CheckTimeStamp((DateTime) dr["Date/Time"], lastDate, prevSeqNo, currSeqNo);
                    if (!string.IsNullOrEmpty(abruptMsg))
                    {
                        AddRow(ref table, args, "Abrupt Time Change", prevSeqNo, currSeqNo, abruptMsg);
                        abruptCount++;
                    }
                }

                //See if we are in a sequence of duplicates
                if (inDupSeq)
                {
                    //All consider cases where we ARE in a dup sequence
                    if ((currSeqNo != prevSeqNo && currSeqNo != prevSeqNo + 1) || (currSeqNo == prevSeqNo + 1 && prevSeqNo == lastSeqNo + 1))
                    {
                        inDupSeq = false;
                        dupCount++;
                        if (!args.buildSummaryOnly) { AddRow(ref table, args, "Duplicate", dupStart, dupEnd, null); }
                    }
                }
                
                
                // Any step other than +1 after the first row is either a repeat or a gap,
                // including a backward step.
                if (currSeqNo != prevSeqNo + 1 && prevSeqNo != -1)//gap or dups
                {
                    if (currSeqNo == prevSeqNo)
                    {
                        if (!inDupSeq)
                        {
                            dupStart = currSeqNo;
                            inDupSeq = true;
                        }
                        dupEnd = currSeqNo;
                    }
                    else
                    {
                        gapCount++;
                        // Reports the missing numbers, e.g. 10 then 14 gives range 11 - 13 with
                        // count 3.
                        if (!args.buildSummaryOnly) { AddRow(ref table, args, "Gap", prevSeqNo + 1, currSeqNo - 1, null); }
                    }
                }

                lastDate = (DateTime) dr["Date/Time"];
                // Shifted before prevSeqNo so lastSeqNo keeps the value from two rows back.
                lastSeqNo = prevSeqNo;
                prevSeqNo = currSeqNo;
            }
            dr.Close();

            // A duplicate run still open at the last row is counted here.
            if (inDupSeq)
            {
                dupCount++;
                if (!args.buildSummaryOnly) { AddRow(ref table, args, "Duplicate", dupStart, dupEnd, null); }
            }

            //Search for local/remote events not reported
            Regex regEx = new Regex(@"(?<type>(Local|Remote))\s+events\s+not\s+reported\s*:\s*(?<cnt>\d+)", RegexOptions.IgnoreCase);

            //Get all local/remote events not reported events in the database
            DataSet ds = new DataSet();
            // Only the two not-reported event codes, oldest first; the code values are quoted as
            // strings.
            string lerSql = String.Format(@"SELECT * FROM {0} WHERE [{1}] IN (""{2}"", ""{3}"") ORDER BY [{4}] ASC",
                args.eventTable, "Event Code", EventCodeLocalEventsNotReported, EventCodeRemoteEventsNotReported,
                "Date/Time");
            if (!args.dbHandle.DatasetFill(ds, args.eventTable, lerSql))
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            foreach (DataRow row in ds.Tables[0].Rows)
            {
                // A row with a null or unexpected column type is skipped without stopping the
                // totals.
                try
                {
                    string evCode = ((string)row["Event Code"]).Trim();
                    string reason = ((string)row["Reason"]).Trim();
                    DateTime date = (DateTime)row["Date/Time"];

                    Match m = regEx.Match(reason);
                    string msg = (m.Success) ? m.Groups["type"].ToString() + " " : string.Empty;
                    msg += string.Format("Events Not Reported  (ec={0})", evCode);
                    // Takes the count from the reason text, e.g. "Local events not reported: 12"
                    // adds 12; with no match the row shows 0 and adds nothing.
                    int evTot = (m.Success) ? Convert.ToInt32(m.Groups["cnt"].ToString()) : 0;
                    string dateMsg = string.Format("before {0}", date.ToString(@"yyyy-MMM-dd HH:mm:ss"));
                    AddRow(ref table, args, msg, evTot, dateMsg);
                    
                    // The total goes by event code, not by the Local/Remote word in the text.
                    if (evCode == EventCodeLocalEventsNotReported)
                        localNotReported += evTot;
                    else if (evCode == EventCodeRemoteEventsNotReported)
                        remoteNotReported += evTot;
                }
                catch { }
            }


            result.AppendFormat("{0} Summary:\r\n", routineName);
            result.AppendFormat("  {0} event{1} analyzed.\r\n", evRecs, ((evRecs == 1) ? "" : "s"));
            result.AppendFormat("  Sequence numbers ranged from {0} to {1}.\r\n", minSeqNo, maxSeqNo);
            result.AppendFormat("  {0} duplicate sequence number range{1} found.\r\n", dupCount, ((dupCount == 1) ? "" : "s"));
            result.AppendFormat("  {0} gap{1} found in the sequence numbers.\r\n", gapCount, ((gapCount == 1) ? "" : "s"));
            result.AppendFormat("  {0} abrupt time change (backwards) found as sequence number increases.\r\n", abruptCount);
            result.AppendFormat("  {0} local event{1} not reported.\r\n", localNotReported, ((localNotReported == 1) ? "" : "s"));
            result.AppendFormat("  {0} remote event{1} not reported.\r\n", remoteNotReported, ((remoteNotReported == 1) ? "" : "s"));
            args.results = result.ToString();
            args.status = "Analysis completed successfully.";
            return true;
        }

        /// <summary>
        /// This routine checks whether the date went backwards in order to recommend searching for a firmware upgrade entry
        /// which results in an increase in sequence number with backwards dating.
        /// </summary>
        /// <param name="currDate">The current date/time</param>
        /// <param name="prevDate">The most recent date/time</param>
        /// <param name="prevSeqNo">The previous sequence number.</param>
        /// <param name="currSeqNo">The current sequence number.</param>
        /// <returns>A message indicating the discrepancy, if any.</returns>
        private string CheckTimeStamp(DateTime currDate, DateTime prevDate, int prevSeqNo, int currSeqNo)
        {
            int dateComp = currDate.CompareTo(prevDate);
            if (dateComp < 0)
            {
                // Negative here, so Duration() is used for the size of the jump.
                TimeSpan diffTimeSpan = currDate - prevDate;

                //Since Power on Diagnostics can cause a datetimestamp earlier than multiple events, that we consider to
                //be potential firmware upgrade triggers, let's make sure the POD time difference is greater than 12
                //hours before reporting the firmware upgrade.
                TimeSpan timeDiff = diffTimeSpan.Duration();
                // A backward step of 12 hours or less is ignored; only larger jumps are reported.
                if (timeDiff.TotalHours > 12)
                {
                    return string.Format("{0} <- {1} ({2:0.00} hrs.)", prevDate.ToString(@"yyyy-MMM-dd HH:mm:ss"),
                                                                          currDate.ToString(@"yyyy-MMM-dd HH:mm:ss"),
                                                                          diffTimeSpan.Duration().TotalHours);
                }
            }
            return null;
        }

        /// <summary>
        /// This method adds a gap, duplicate or abrupt time change row to the datatable.
        /// </summary>
        /// <param name="table">the data table to modify</param>
        /// <param name="args">the analysis parameters</param>
        /// <param name="result">"Gap", "Duplicate" or "Abrupt Time Change"</param>
        /// <param name="start">the initial sequence number</param>
        /// <param name="end">the end sequence number</param>
        private static void AddRow(ref DataTable table, AnalysisParameters args, string result, int start, int end, string dateRange)
        {
            // The output table is built only when the first row is added, so a run with no
            // findings leaves displayAsGrid false.
            if (table == null)
                table = InitializeOutputDataSet(args);

            DataRow row = table.NewRow();
            row[columnNameType] = result;
            row[columnNameRange] = start + " - " + end;
            // Gap and duplicate rows count end - start + 1; abrupt time rows always count 1.
            row[_columnNameCount] = (result.IndexOf(@"Abrupt") == -1) ? (end - start + 1) : 1;
            if (!string.IsNullOrEmpty(dateRange)) { row[_columnNameDateRange] = dateRange; }
            table.Rows.Add(row);
        }

        private static void AddRow(ref DataTable table, AnalysisParameters args, string alertType, int count, string dateMsg)
        {
            if (table == null) { table = InitializeOutputDataSet(args); }

            DataRow row = table.NewRow();
            row[columnNameType] = alertType;
            row[columnNameRange] = string.Empty;
            row[_columnNameCount] = count;
            if (!string.IsNullOrEmpty(dateMsg)) { row[_columnNameDateRange] = dateMsg; }
            table.Rows.Add(row);
        }

        /// <summary>
        /// Initializes the output table to be displayed when the analysis is complete
        /// </summary>
        /// <param name="args">the Analysis Parameters.</param>
        /// <returns></returns>       
        private static DataTable InitializeOutputDataSet(AnalysisParameters args)
        {
            // Turns the grid on and groups it by the alert type column.
            args.displayAsGrid = true;

            args.displayGridInGroupBy = true;
            args.displayGridGroupExpanded = true;
            args.displayGridGroupExpandLevel = 0;
            args.columnNamesForGrouping = new string[1];
            args.columnNamesForGrouping[0] = columnNameType;
            
            args.ds.DataSetName = "Analysis: " + routineName;
            DataTable table = args.ds.Tables.Add(routineName);
            table.Columns.Add(columnNameType, typeof(string));
            table.Columns.Add(columnNameRange, typeof(string));
            table.Columns.Add(_columnNameCount, typeof(int));
            table.Columns.Add(_columnNameDateRange, typeof(string));
            return table;
        }

        #region Analysis Plugin Public Methods  *** No need to modify these. ***

        /// <summary>
        /// Gets the name of this routine as a public constant
        /// </summary>

        public override string RoutineName
        {
            get
            {
                return routineName;
            }
        }

        /// <summary>
        /// Gets the category of this routine as a public constant.
        /// </summary>
        public override Analysis.AnalysisCategory RoutineCategory
        {
            get
            {
                return Analysis.AnalysisCategory.System_Level;
            }
        }
        #endregion
    }

}
