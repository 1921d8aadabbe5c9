/*
 * Times paired start and finish events read from an event table, and reports each pair, lone event
 * and other event as a grid row plus a text summary. A constructor fixes the routine name, the
 * output columns and the start and end code lists; the lists are upper-cased for matching, while
 * eventCodes keeps the original spelling for the query. Analyze selects every row whose event code
 * is in eventCodes, sorted by date and sequence, and groups the rows by the value of the first
 * output column. It then walks each group, pairing a start with the event right after it only if
 * that event is an end. Counts from the walk feed the summary written to args.results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Windows.Forms;

namespace NavAnalysis
{
    public class MatchedPair
    {
        /// <summary>
        /// Column headers of the results grid. Analyze creates these columns in its own fixed
        /// order, not in declaration order.
        /// </summary>
        public const string reportColumnNameIndex = "Index";
        public const string reportColumnNameStatus = "Status";
        public const string reportColumnNameDTStart = "Start Date/Time";
        public const string reportColumnNameDTEnd = "Finish Date/Time";
        public const string reportColumnNameSNStart = "Start Seq #";
        public const string reportColumnNameSNEnd = "Finish Seq #";
        public const string reportColumnNameDuration = "Duration";
        public const string reportColumnNameAlert = "Alerts";

        /// <summary>
        /// Values written to the Status column; reportStatusSlow is appended to
        /// reportStatusSuccess, giving "Success/Slow".
        /// </summary>
        public const string reportStatusSuccess = "Success";
        public const string reportStatusSlow = "/Slow";
        public const string reportStatusUnmatchedStart = "Unmatched Start";
        public const string reportStatusUnmatchedFinish = "Unmatched Finish";
        public const string reportStatusNoEndFound = "No End Found";


        string routineName;			// Descriptive name for analysis
        string[] outputColumns;		// Column for event element being timed (extra uniqueness)
        string[] eventCodes;		// Starting and ending events (pairs are detected)

        /// <summary>
        /// Upper-cased start and end codes that each event's upper-cased code is compared against;
        /// several codes may count as starts or as ends.
        /// </summary>
        readonly List<string> startEvents = new List<string>();
        readonly List<string> endEvents = new List<string>();

        /// <summary>
        /// -1, or any value of 0 or below, switches the slow check off, because Analyze also
        /// requires the level to be positive.
        /// </summary>
        int warningLevelMinutes = -1;	// If duration exceeds this level, generate warning

        /// <summary>
        /// When true, a row whose grouping value is empty is grouped by the position looked up from
        /// its WWID instead.
        /// </summary>
        readonly bool _findPosition;

        /// <summary>
        /// Leaves outputColumns and eventCodes null and both match lists empty, so the properties
        /// must be set before Analyze is called.
        /// </summary>
        public MatchedPair()
        {
            routineName = "";
            warningLevelMinutes = -1;
            startEvents.Clear();
            endEvents.Clear();
        }

        /// <summary>
        /// EventCodes needs at least two entries: index 0 is the start code and index 1 the finish
        /// code. Any further codes are still queried but match neither list, so they show up as
        /// other events.
        /// </summary>
        public MatchedPair(string RoutineName, string[] OutputColumns, string[] EventCodes)
        {
            this.routineName = RoutineName;
            this.outputColumns = OutputColumns;
            this.eventCodes = EventCodes;
            this.warningLevelMinutes = -1;

            startEvents.Add(eventCodes[0].ToUpper());
            endEvents.Add(eventCodes[1].ToUpper());
        }

        /// <summary>
        /// Same as the three-argument form, with a slow threshold in minutes.
        /// </summary>
        public MatchedPair(string RoutineName, string[] OutputColumns, string[] EventCodes, int WarningLevelMinutes)
        {
            this.routineName = RoutineName;
            this.outputColumns = OutputColumns;
            this.eventCodes = EventCodes;
            this.warningLevelMinutes = WarningLevelMinutes;

            startEvents.Add(eventCodes[0].ToUpper());
            endEvents.Add(eventCodes[1].ToUpper());
        }

        /// <summary>
        /// Accepts several start and finish codes; eventCodes becomes their concatenation, starts
        /// first, for use in the query. For example, starts {"a"} and ends {"b","c"} give
        /// eventCodes {"a","b","c"}, startEvents {"A"} and endEvents {"B","C"}.
        /// </summary>
        public MatchedPair(string RoutineName, string[] OutputColumns, string[] StartEvents, string[] EndEvents)
        {
            this.routineName = RoutineName;
            this.outputColumns = OutputColumns;
            this.warningLevelMinutes = -1;

            int p = 0;
            eventCodes = new string[StartEvents.Length + EndEvents.Length];
            for (int i = 0; i < StartEvents.Length; i++)
            {
                startEvents.Add(StartEvents[i].ToUpper());
                eventCodes[p++] = StartEvents[i];
            }
            for (int i = 0; i < EndEvents.Length; i++)
            {
                endEvents.Add(EndEvents[i].ToUpper());
                eventCodes[p++] = EndEvents[i];
            }
        }

        /// <summary>
        /// When findPosition is true, Analyze reads the WWID and Position columns from every event
        /// row.
        /// </summary>
        public MatchedPair(string RoutineName, string[] OutputColumns, string[] StartEvents, string[] EndEvents,
            bool findPosition)
        {
            this.routineName = RoutineName;
            this.outputColumns = OutputColumns;
            this.warningLevelMinutes = -1;

            int p = 0;
            eventCodes = new string[StartEvents.Length + EndEvents.Length];
            for (int i = 0; i < StartEvents.Length; i++)
            {
                startEvents.Add(StartEvents[i].ToUpper());
                eventCodes[p++] = StartEvents[i];
            }
            for (int i = 0; i < EndEvents.Length; i++)
            {
                endEvents.Add(EndEvents[i].ToUpper());
                eventCodes[p++] = EndEvents[i];
            }
            this._findPosition = findPosition;
        }


        public string RoutineName
        {
            get {
                return (routineName);
            }
            set {
                routineName = value;
            }
        }


        public string[] OutputColumns
        {
            get {
                return (outputColumns);
            }
            set {
                outputColumns = value;
            }
        }


        public string[] EventCodes
        {
            get {
                return (eventCodes);
            }
            // Setting the codes rebuilds both match lists from the first two entries only; with
            // fewer than two entries both lists stay empty and Analyze rejects the setup.
            set {
                eventCodes = value;
                startEvents.Clear();
                endEvents.Clear();
                if (value != null && value.Length >= 2) {
                    startEvents.Add(value[0].ToUpper());
                    endEvents.Add(value[1].ToUpper());
                }
            }
        }


        public int WarningLevelMinutes
        {
            get {
                return (warningLevelMinutes);
            }
            set {
                warningLevelMinutes = value;
            }
        }


        /// <summary>
        /// Returns false with args.status set when the setup is incomplete or the read fails.
        /// Otherwise it returns true and fills args.results, and unless args.buildSummaryOnly is
        /// set, it adds a table named after the routine to args.ds.
        /// </summary>
        public bool Analyze(ref AnalysisParameters args)
        {
            // Validate predefined parameters
            if (outputColumns.GetLength(0) < 1) {
                args.status = "No output columns specified.";
                return (false);
            }
            if (startEvents.Count < 1 || endEvents.Count < 1) {
                args.status = "Event codes for start and finish events not specified.";
                return (false);
            }

            // Build selection list
            StringBuilder s = new StringBuilder(4096);

            // Add specified "where" clause to base selection statement
            s.AppendFormat("SELECT * FROM {0} WHERE [{1}] IN (", args.eventTable, "Event Code");
            foreach (string code in eventCodes) {
                // Each code becomes a double-quoted literal with embedded quotes doubled; codes
                // {"A","B"} give ... IN ("A","B", until the trailing comma is removed.
                s.AppendFormat("\"{0}\",", code == null ? code : code.Replace("\"", "\"\""));
            }
            // Drops the comma after the last code; the list check above ensures that at least one
            // code was appended.
            s.Remove(s.Length - 1, 1);
            // Sorting by date and then by sequence number puts each group's events in time order,
            // which the pairing walk depends on.
            s.AppendFormat(") ORDER BY [{0}] ASC, [{1}] ASC", "Date/Time", "Seq #");

            // Perform database read
            DataSet events = new DataSet();
            // On failure, DatasetFill's own status text is passed back to the caller.
            if (!args.dbHandle.DatasetFill(events, args.eventTable, s.ToString())) {
                args.status = args.dbHandle.TxtStatus;
                return (false);
            }

            // Analyze and build output
            DataTable output = null;
            // With no rows, no grid table is added and the summary is a single line.
            if (events.Tables[0].Rows.Count == 0) {
                // No data available, blank results
                args.results = System.String.Format("{0} Summary:\r\n  No events found.\r\n", routineName);
                args.status = "Analysis completed successfully.";
                args.displayAsGrid = false;
                return true;
            }

            int resultsIndex = 1;
            int successCount = 0;		// number of completed sequences
            int otherCount = 0;			// number of other events encountered
            int warningCount = 0;		// number of warnings encountered
            int unmatchedCount = 0;		// number of events without matching pairs
            int noEndFoundCount = 0;	// number of unmatched starts encountered
            // Maps each grouping value to an ArrayList of its events, kept in query order.
            Hashtable _outerTable = new Hashtable();
            StringBuilder summary = new StringBuilder(4096);

            // Set outputs
            if (args.buildSummaryOnly) {
                // Summary only, no results
                args.displayAsGrid = false;
            } else {
                // Set up for display as grid
                args.displayAsGrid = true;
                args.ds.DataSetName = "Analysis: " + routineName;
                output = args.ds.Tables.Add(routineName);
                output.Columns.Add(reportColumnNameIndex, typeof(int));
                DataColumnCollection outDC = events.Tables[0].Columns;

                foreach (string column in outputColumns) {
                    // An output column takes the data type of the event column with the same name,
                    // or string when the event table lacks that column.
                    Type dataType = outDC.Contains(column) ? outDC[column].DataType : typeof(string);
                    output.Columns.Add(column, dataType);
                }
                output.Columns.Add(reportColumnNameStatus, typeof(string));
                output.Columns.Add(reportColumnNameDuration, typeof(TimeSpan));
                output.Columns.Add(reportColumnNameSNStart, typeof(int));
                output.Columns.Add(reportColumnNameDTStart, typeof(DateTime));
                output.Columns.Add(reportColumnNameSNEnd, typeof(int));
                output.Columns.Add(reportColumnNameDTEnd, typeof(DateTime));
                output.Columns.Add(reportColumnNameAlert, typeof(string));
            }

            // Maps each WWID to the first Position seen for it; later rows with the same WWID
            // reuse that value even if their own Position differs.
            Hashtable posTable = new Hashtable();
            //populate list of unique components
            foreach (DataRow dr in events.Tables[0].Rows) {
                // The first output column is the grouping key, so events pair only with events
                // that have the same value.
                string outerKey = (string)dr[outputColumns[0]];
                if (_findPosition) {
                    string wwi = dr["WWID"].ToString().Trim();
                    if (!posTable.ContainsKey(wwi)) {
                        string position = dr["Position"].ToString().Replace('?', ' ').Trim();
                        posTable.Add(wwi, position);
                    }
                    // A row with an empty key falls back to the position recorded for its WWID,
                    // which may have come from this same row.
                    if (string.IsNullOrEmpty(outerKey) && posTable.ContainsKey(wwi))
                        outerKey = ((string)posTable[wwi]).Trim();
                }
                if (!_outerTable.ContainsKey(outerKey))
                    _outerTable.Add(outerKey, new ArrayList());

                Occurance occ = new Occurance();
                occ.dt = (DateTime)dr["Date/Time"];
                occ.seqNum = (int)dr["Seq #"];
                occ.eventCode = (string)dr["Event Code"];
                occ.description = (string)dr["Description"];
                occ.outputColumnData = new string[outputColumns.GetLength(0)];
                int c = 0;
                foreach (string column in outputColumns) {
                    // Missing columns and database nulls are stored as null; other values are
                    // stored as text.
                    occ.outputColumnData[c] = dr.Table.Columns.Contains(column) && dr[column] != DBNull.Value
                        ? dr[column].ToString() : null;
                    // An empty Position column shows the resolved grouping key instead.
                    if (column == "Position" && string.IsNullOrEmpty(occ.outputColumnData[c]) && _findPosition)
                        occ.outputColumnData[c] = outerKey;
                    c++;
                }
                ((ArrayList)_outerTable[outerKey]).Add(occ);
            }

            // Groups are visited in hashtable enumeration order, which is not sorted; rows within
            // a group keep their time order.
            int outerCount = _outerTable.Count;
            IDictionaryEnumerator DictEnum = _outerTable.GetEnumerator();
            while (DictEnum.MoveNext())
            {
                ArrayList a = (ArrayList)DictEnum.Value;
                for (int i = 0; i < a.Count; i++) {
                    Occurance o1 = (Occurance)a[i];
                    DataRow row = null;

                    // Add results item
                    if (!args.buildSummaryOnly) {
                        if (output != null)
                            row = output.NewRow();
                        if (row != null) {
                            // The row starts out describing o1: its index, start time and sequence
                            // number are filled in whatever kind of event o1 turns out to be.
                            row[reportColumnNameIndex] = resultsIndex;
                            row[reportColumnNameDTStart] = o1.dt;
                            row[reportColumnNameSNStart] = o1.seqNum;
                        }
                        int k = 0;
                        foreach (string val in o1.outputColumnData) {
                            if (row != null) row[outputColumns[k]] = val;
                            k++;
                        }
                    }

                    // Only the immediately next event in the group is checked for an end. So
                    // start, start, end pairs the second start and reports the first one as no end
                    // found.
                    if (startEvents.Contains(o1.eventCode.ToUpper()))		// see if it is a start event
                    {
                        if (i + 1 == a.Count) {		// last occurrence has no ending pair
                            unmatchedCount++;
                            if (!args.buildSummaryOnly) {
                                if(row != null) row[reportColumnNameStatus] = reportStatusUnmatchedStart;
                            }
                        }
                        else 	// not last element, search for possible future ending pair
                        {
                            Occurance o2 = (Occurance)a[i + 1];
                            if (endEvents.Contains(o2.eventCode.ToUpper()))	// see if it is an end event
                            {
                                successCount++;
                                if (!args.buildSummaryOnly) {
                                    if (row != null) {
                                        row[reportColumnNameDTEnd] = o2.dt;
                                        row[reportColumnNameSNEnd] = o2.seqNum;
                                    }
                                    // Example: with a warning level of 5, a start at 10:00 and a
                                    // finish at 10:07 give 7 minutes, which is over 5, so the
                                    // status is "Success/Slow" and warningCount goes up by 1.
                                    TimeSpan ts = o2.dt - o1.dt;
                                    if (row != null) row[reportColumnNameDuration] = ts;

                                    string status = reportStatusSuccess;
                                    if (ts.TotalMinutes > warningLevelMinutes && warningLevelMinutes > 0) {
                                        status += reportStatusSlow;
                                        warningCount++;
                                    }
                                    if (row != null) row[reportColumnNameStatus] = status;

                                    int k = 0;
                                    // The output columns are overwritten with the finish event's
                                    // values, so a paired row shows what the finish recorded.
                                    foreach (string val in o2.outputColumnData) {
                                        if (row != null) row[outputColumns[k]] = val;
                                        k++;
                                    }
                                }
                                // Consumes the end event so it is not reported again as an
                                // unmatched finish.
                                i++;		// skip to next event since we've already processed the successful pair
                            }
                            else
                            {
                                // The following event is not consumed here; it is handled in its
                                // own iteration.
                                noEndFoundCount++;
                                if (!args.buildSummaryOnly) {
                                    if (row != null) row[reportColumnNameStatus] = reportStatusNoEndFound;
                                    if (row != null) row[reportColumnNameAlert] = reportStatusNoEndFound;
                                }
                            }
                        }
                    }
                    else if (endEvents.Contains(o1.eventCode.ToUpper()))	// see if it is an end event
                    {
                        unmatchedCount++;
                        if (!args.buildSummaryOnly) {
                            if (row != null) row[reportColumnNameStatus] = reportStatusUnmatchedFinish;
                            // A lone finish moves its time and sequence number from the start
                            // columns to the finish columns, then clears the start columns.
                            if (row != null) row[reportColumnNameDTEnd] = row[reportColumnNameDTStart];
                            if (row != null) row[reportColumnNameDTStart] = DBNull.Value;
                            if (row != null) row[reportColumnNameSNEnd] = row[reportColumnNameSNStart];
                            if (row != null) row[reportColumnNameSNStart] = DBNull.Value;
                        }
                    }
                    else		// other event
                    {
                        otherCount++;
                        if (!args.buildSummaryOnly) {
                            // An event that matches neither list shows its description as its
                            // status.
                            if (row != null) row[reportColumnNameStatus] = o1.description;
                        }
                    }

                    // Advance results tracking index
                    if (!args.buildSummaryOnly) {
                        if (output != null && row != null) output.Rows.Add(row);
                        // The index advances once per built row, so a pair uses a single number.
                        resultsIndex++;
                    }
                }
            }

            // Build summary text
            summary.AppendFormat("{0} Summary:\r\n", routineName);
            // Count words are singular for 0 and 1 and plural above 1.
            summary.AppendFormat("  {0} event{1} analyzed.\r\n", events.Tables[0].Rows.Count,
                events.Tables[0].Rows.Count > 1 ? "s" : "");
            summary.AppendFormat("  {0} unique identifier{1} found.\r\n", outerCount, outerCount > 1 ? "s" : "");

            summary.AppendFormat("  {0} successful sequences identified.\r\n", successCount);
            // Unmatched starts and lone finishes are added to the no-end count. For example, one
            // trailing start, one lone finish and one start followed by a non-end event are
            // reported as 3 unmatched events.
            noEndFoundCount += unmatchedCount;
            // Slow pairs are counted only while rows are being built, so a summary-only run
            // reports no warnings.
            if (warningCount > 0)
                summary.AppendFormat("  {0} successful sequence{1} with warning{1} identified.\r\n", warningCount,
                    warningCount > 1 ? "s" : "");
            if (otherCount > 0)
                summary.AppendFormat("  {0} significant additional event{1} identified.\r\n", otherCount,
                    otherCount > 1 ? "s" : "");
            if (noEndFoundCount > 0)
                summary.AppendFormat("  {0} unmatched event{1} identified.\r\n", noEndFoundCount,
                    noEndFoundCount > 1 ? "s" : "");
            args.results = summary.ToString();
            args.status = "Analysis completed successfully.";

            return true;
        }
    }
}
