/*
 * Checks a table of controller events for three kinds of problems: event dates before 2000, gaps
 * in event reporting longer than an allowed span, and adjacent events from two controllers whose
 * clocks disagree by more than a minute. Analyze loads the event rows into the shared localDS and,
 * unless only a summary is wanted, builds a grouped output table. It then runs the three checks in
 * a fixed order; each adds problem rows to that table and counts what it saw. The first check
 * deletes the uninitialized rows from localDS and may widen the gap limit based on firmware
 * numbers, so the other two checks depend on running after it. The counts feed a text summary in
 * args.results.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using NavAdvisories;

namespace NavAnalysis.Event.SystemLevel
{
    public class TimeSynch : AnalysisReportBaseClass
    {
        public const string routineName = "Time Synch Check";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.System_Level;
        private string problemLargeTimeGap = "Twelve Hour Event Gap";
        /// <summary>
        /// Cutoff for the uninitialized check: any event whose ticks give a date earlier than
        /// midnight on 2000-01-01 is reported and dropped from the later checks.
        /// </summary>
        private readonly DateTime uninitializedDateTime = new DateTime(2000, 1, 1, 0, 0, 0);
        /// <summary>
        /// One minute. The clock check reports when adjacent events from two controllers are more
        /// than this apart while the current controller's own earlier event is less than this
        /// apart.
        /// </summary>
        private readonly TimeSpan maxDeltaTimeAllowed = new TimeSpan(0, 1, 0);
        private const string outputNameProblem = "Problem";
        private const string outputNameDateTime1 = "Date/Time-1";
        private const string outputNameSeqNum1 = "Seq #-1";
        private const string outputNameDateTime2 = "Date/Time-2";
        private const string outputNameSeqNum2 = "Seq #-2";
        private const string outputNameDateTime3 = "Date/Time-3";
        private const string outputNameSeqNum3 = "Seq #-3";
        private const string outputNameController1_2 = "Controller 1&2";
        private const string outputNameController3 = "Controller 3";
        private const string outputNameDelta1_2 = "Delta 1-2";
        private const string outputNameDelta2_3 = "Delta 2-3";
        private const string problemUninitializedDate = "Uninitialized Date";
        private const string problemClockSynch = "Contoller Clock Synch";
        /// <summary>
        /// Set at the start of each Analyze and possibly widened by FindUninitializedDates; read by
        /// FindLargeTimeGaps and by the summary line.
        /// </summary>
        private TimeSpan maxGapAllowed;

        /// <summary>
        /// Compared against upper-cased event codes in FindClockSyncProblems; the boot start code
        /// counts as both a start and an end event.
        /// </summary>
        private const string eventCodeBootStart = "0303000A";
        private const string eventCodeFinished = "0304000A";
        private const string eventCodeJoined = "0305000A";
        private const string eventCodeResynch = "0B000010";

        /// <summary>
        /// Holds the loaded event rows for one run. All the Find methods and CompareByDateAtIndex
        /// index into its first table, so rows removed by one check are gone for the next.
        /// </summary>
        private DataSet localDS;

        #region IAnalysis Members
        public override bool Analyze(ref AnalysisParameters args)
        {
            // Reset on each run, with the gap's name, because FindUninitializedDates may widen it to
            // 16:30 for newer firmware.
            maxGapAllowed = new TimeSpan(12, 15, 0); // The maximum time before we should see and event.
            problemLargeTimeGap = "Twelve Hour Event Gap";
            int uninitializedDateSeen;
            int outOfSyncSeen;
            int largeTimeGapSeen;
            DataTable table = null;
            StringBuilder results = new StringBuilder(4096);
            StringBuilder sb = new StringBuilder(4096);

            localDS = new DataSet();

            // Both the tick count and the DateTime column are read. The uninitialized and clock
            // checks build dates from ticks, while the gap check sorts and measures by the
            // Date/Time column.
            sb.AppendFormat("SELECT [{0}], [{1}], [{2}], [{3}], [{4}], [{5}] FROM {6}", 
                                        "Date/Time Ticks", "Date/Time", "Controller", 
                                        "Seq #", "Event Code", "Firmware", args.eventTable);

            if (!args.dbHandle.DatasetFill(localDS, args.eventTable, sb.ToString()))
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            // Counted before uninitialized rows are removed, so the summary's event count includes
            // them.
            int numEvents = localDS.Tables[0].Rows.Count;

            // In summary-only mode no output table is created. The table stays null, and the
            // checks only count problems without writing rows.
            if (args.buildSummaryOnly)
            {
                args.displayAsGrid = false;
            }
            else
            {
                args.displayAsGrid = true;
                args.displayGridInGroupBy = true;
                args.displayGridGroupExpanded = true;
                args.displayGridGroupExpandLevel = 1;
                args.columnNamesForGrouping = new string[1];
                args.columnNamesForGrouping[0] = outputNameProblem;
                args.columnNameForSorting = outputNameDateTime2;
                args.columnNameForIndexing = String.Empty;
                args.ds.DataSetName = "Analysis: Time Synch Check";
                table = args.ds.Tables.Add(routineName);
                table.Columns.Add(outputNameProblem, System.Type.GetType("System.String"));
                table.Columns.Add(outputNameDateTime1, System.Type.GetType("System.DateTime"));
                table.Columns.Add(outputNameSeqNum1, System.Type.GetType("System.Int32"));
                table.Columns.Add(outputNameDateTime2, System.Type.GetType("System.DateTime"));
                table.Columns.Add(outputNameSeqNum2, System.Type.GetType("System.Int32"));
                table.Columns.Add(outputNameController1_2, System.Type.GetType("System.String"));
                table.Columns.Add(outputNameDelta1_2, System.Type.GetType("System.String"));
                table.Columns.Add(outputNameDelta2_3, System.Type.GetType("System.String"));
                table.Columns.Add(outputNameController3, System.Type.GetType("System.String"));
                table.Columns.Add(outputNameDateTime3, System.Type.GetType("System.DateTime"));
                table.Columns.Add(outputNameSeqNum3, System.Type.GetType("System.Int32"));
            }

            // The && chain runs the checks in this order. The uninitialized check must come first
            // because it removes bad dates and sets maxGapAllowed for the gap check. Each check as
            // written returns true, so all three run.
            if (FindUninitializedDates(table, out uninitializedDateSeen) &&
                    FindLargeTimeGaps(table, out largeTimeGapSeen) &&
                    FindClockSyncProblems(table, out outOfSyncSeen))
            {
                // Reached when the grid was requested but no check wrote a problem row. The grid
                // settings are cleared and only the short "No events found." message is returned.
                if (table != null && table.Rows.Count == 0)
                {
                    args.displayAsGrid = args.displayGridInGroupBy = false;
                    args.displayGridGroupExpanded = false;
                    args.displayGridGroupExpandLevel = -1;
                    args.columnNamesForGrouping = null;
                    args.columnNameForIndexing = args.columnNameForSorting = null;
                    args.results = String.Format("{0} Summary:\r\n  No events found.\r\n", routineName);
                }
                else
                {
                    results.AppendFormat("{0} Summary:\r\n", routineName);
                    results.AppendFormat("  {0} events analyzed.\r\n", numEvents);
                    // Each line reports presence, not the count; for example, an outOfSyncSeen of
                    // 3 prints "Found". The gap limit printed on the last line is the possibly
                    // widened value.
                    results.AppendFormat("  {0} time differences between controllers (greater than {1}).\r\n", outOfSyncSeen > 0 ? "Found" : "Did not find", maxDeltaTimeAllowed);
                    results.AppendFormat("  {0} uninitialized dates (before {1}).\r\n", uninitializedDateSeen > 0 ? "Found" : "Did not find", uninitializedDateTime.ToString("yyyy-MMM-dd"));
                    results.AppendFormat("  {0} event reporting gaps (greater than {1}).\r\n", largeTimeGapSeen > 0 ? "Found" : "Did not find", maxGapAllowed);
                    args.results = results.ToString();
                }
                args.status = "Analysis completed successfully.";
            }
            return true;
        }

        public override string RoutineName { get { return routineName; } }
        /// <summary>
        /// Returns the same category as routineCategory.
        /// </summary>
        public override Analysis.AnalysisCategory RoutineCategory { get { return Analysis.AnalysisCategory.System_Level; } }

        #endregion

        /// <summary>
        /// Walks rows from last to first so that RemoveAt(i) only shifts rows already visited. Each
        /// row dated before uninitializedDateTime is counted, written as an output row when a table
        /// exists, and removed from localDS. While the gap limit is still the 12-hour default, it
        /// also parses each row's Firmware string as an integer and widens the limit once any value
        /// reaches 9000000.
        /// </summary>
        private bool FindUninitializedDates(DataTable table, out int uninitializedDateSeen)
        {
            uninitializedDateSeen = 0;

            int numRows=localDS.Tables[0].Rows.Count;
            for (int i=numRows-1; i>=0; --i)
            {
                DataRow inRow = localDS.Tables[0].Rows[i];
                // The ticks column is read as a double and truncated to long ticks.
                DateTime date = new DateTime((long)(double)inRow["Date/Time Ticks"]);

                // Hours stays 12 only until the first widening; after that, the firmware of the
                // remaining rows is not parsed. Non-numeric firmware strings fail TryParse and
                // leave the limit alone. The firmware check runs before the date check, so
                // uninitialized rows can still trigger the widening.
                if (maxGapAllowed.Hours == 12)
                {
                    // Firmware for assembly 9.0.0.0 and beyond needs a wider event gap (16:30 instead of the default 12:15).
                    int assemFW;
                    string fw = (string)inRow["Firmware"];
                    if (Int32.TryParse(fw, out assemFW))
                    {
                        if (assemFW >= 9000000)
                        {
                            maxGapAllowed = new TimeSpan(16, 30, 0);
                            problemLargeTimeGap = "Sixteen Hour Event Gap";
                        }
                    }

                }

                // Check for an uninitialized date.
                if (date < uninitializedDateTime)
                {
                    ++uninitializedDateSeen;    // It was an uninitialized date.
                    if (table != null)
                    {
                        DataRow outRow = table.NewRow();
                        outRow[outputNameProblem] = problemUninitializedDate;
                        outRow[outputNameDateTime1] = date;
                        outRow[outputNameSeqNum1] = (int)inRow["Seq #"];
                        outRow[outputNameController1_2] = StripMasterDesignation((string)inRow["Controller"]);
                        table.Rows.Add(outRow);
                    }
                    // Keep them out of the rest of the analysis.
                    localDS.Tables[0].Rows.RemoveAt(i);
                }
            }
            return true;
        }

        /// <summary>
        /// Orders row indexes by the Date/Time column, then compares each event with the one just
        /// before it in time, and a difference of maxGapAllowed or more counts as a gap. For
        /// example, with the default 12:15, events at 08:00 and 20:30 differ by 12:30 and are
        /// reported with Delta 2-3 as "0 12:30:00". With fewer than two rows, no gap is found.
        /// </summary>
        private bool FindLargeTimeGaps(DataTable table, out int largeTimeGapSeen)
        {
            largeTimeGapSeen = 0;

            int numRows = localDS.Tables[0].Rows.Count;
            if (numRows == 0)
            {
                return true;
            }

            //sort the indices by date
            List<int> sortedIndices = new List<int>(numRows);
            int j;
            for (j = 0; j < numRows; ++j)
            {
                sortedIndices.Add(j);
            }
            // List.Sort uses CompareByDateAtIndex, which looks up each index in localDS, so the
            // indexes must match the rows left after FindUninitializedDates.
            sortedIndices.Sort(CompareByDateAtIndex);

            DateTime date1 = (DateTime)localDS.Tables[0].Rows[sortedIndices[0]]["Date/Time"];
            DateTime date1Start = date1;

            for (j = 1; j < numRows; ++j)
            {
                DateTime date2 = (DateTime)localDS.Tables[0].Rows[sortedIndices[j]]["Date/Time"];

                TimeSpan delta1_2 = date2 - date1;
                if (delta1_2 >= maxGapAllowed)
                {
                    ++largeTimeGapSeen; // We saw one.
                    // A gap is written only when its later event is at or past date1Start, which
                    // then moves to that event plus maxGapAllowed. The count increments either
                    // way.
                    if (table != null && date2 >= date1Start)
                    {
                        date1Start = date2.AddTicks(maxGapAllowed.Ticks);
                        DataRow outRow = table.NewRow();
                        outRow[outputNameProblem] = problemLargeTimeGap;
                        // Date/Time-2 and Seq #-2 describe the event before the gap, and
                        // Date/Time-3 and Seq #-3 the event after it.
                        outRow[outputNameDateTime2] = date1;
                        outRow[outputNameSeqNum2] = (int)localDS.Tables[0].Rows[sortedIndices[j - 1]]["Seq #"];
                        outRow[outputNameController1_2] = StripMasterDesignation((string)localDS.Tables[0].Rows[sortedIndices[j - 1]]["Controller"]);
                        outRow[outputNameDateTime3] = date2;
                        outRow[outputNameSeqNum3] = (int)localDS.Tables[0].Rows[sortedIndices[j]]["Seq #"];
                        outRow[outputNameController3] = StripMasterDesignation((string)localDS.Tables[0].Rows[sortedIndices[j]]["Controller"]);
                        outRow[outputNameDelta2_3] = string.Format("{0} {1:d2}:{2:d2}:{3:d2}", delta1_2.Days, delta1_2.Hours, delta1_2.Minutes, delta1_2.Seconds);
                        table.Rows.Add(outRow);

                    }
                }
                // date1 always advances to the current event, so each gap is measured between
                // neighbours in sorted order.
                date1 = date2;
            }
            return true;
        }

        /// <summary>
        /// Works through rows in stored order, not sorted by date. Row 1 is the first previous
        /// event and row 2 the first current one, so three rows are the minimum. startCountOpen
        /// tracks boot sequences, and while any is open, controller changes are ignored. When the
        /// controller differs from the previous row's, it searches backward for this controller's
        /// nearest earlier event. It reports when the previous row is more than a minute from the
        /// current event but that earlier event is less than a minute from it.
        /// </summary>
        private bool FindClockSyncProblems(DataTable table, out int outOfSyncDetected)
        {

            outOfSyncDetected = 0;

            int numRows = localDS.Tables[0].Rows.Count;
            if (numRows < 3) // a problem requires 3 events.
            {
                return true;
            }

            int seqNum;
            string eventCode;
            DataRow inRow;
            List<int> sortedIndices = new List<int>();
            int startCountOpen = 0;

            inRow = localDS.Tables[0].Rows[1];       // start with second event in db
            string ctlID1 = StripMasterDesignation((string)inRow["Controller"]);
            int seqNum1 = (int)inRow["Seq #"];
            DateTime date1 = new DateTime((long)(double)inRow["Date/Time Ticks"]);

            for (int ii = 2; ii < numRows; ++ii)      // go through the event
            {
                inRow = localDS.Tables[0].Rows[ii];   // for each event
                seqNum = (int)inRow["Seq #"];
                eventCode = ((string)inRow["Event Code"]).ToUpper();
                string ctlID2 = StripMasterDesignation((string)inRow["Controller"]);
                DateTime date2 = new DateTime((long)(double)inRow["Date/Time Ticks"]);

                // A boot start both closes and opens: with one open it leaves the count at one,
                // and with none open it raises the count to one. The finished, joined and resynch
                // codes only close.
                if (IsEndEvent(eventCode) && startCountOpen > 0)
                {
                    // close one as we have closed one
                    startCountOpen--;
                }
                // Open one if this is a start event.
                if (IsStartEvent(eventCode))
                {
                    // another start event
                    startCountOpen++;
                }
                // If we don't have any start events, the current controller might be
                // different from this controller.
                if (startCountOpen == 0 && (ctlID2 != ctlID1))
                {

                    // Find the previous event from this controller.
                    //   If one exists, see if it is off by more than T time.
                    DataRow outRow1 = null;
                    DateTime date1Cmp = new DateTime();
                    int jj;
                    // The loop stops at the first matching row, because date1Cmp then no longer
                    // equals DateTime.MinValue, the value new DateTime() gives. If no row from
                    // this controller is found, date1Cmp stays MinValue. Since the remaining dates
                    // are all from 2000 on, delta1_2 then spans decades and nothing is reported.
                    for (jj = ii - 2; jj >= 0 && !sortedIndices.Contains(jj) && date1Cmp == DateTime.MinValue; jj--)
                    {
                        outRow1 = localDS.Tables[0].Rows[jj];
                        if (ctlID2 == StripMasterDesignation((string)outRow1["Controller"]))
                        {
                            date1Cmp = new DateTime((long)(double)outRow1["Date/Time Ticks"]);
                        }
                    }

                    TimeSpan delta1;
                    // Both deltas are taken as absolute values, so a clock running early or late
                    // counts the same.
                    if (date2 < date1)
                    {
                        delta1 = date1 - date2;
                    }
                    else
                    {
                        delta1 = date2 - date1;
                    }
                    TimeSpan delta1_2;
                    if (date2 < date1Cmp)
                    {
                        delta1_2 = date1Cmp - date2;
                    }
                    else
                    {
                        delta1_2 = date2 - date1Cmp;
                    }
                    // For example, take a previous row from controller A at 10:00:00, a current
                    // row from B at 10:05:00, and B's earlier event at 10:04:30. These give a
                    // delta1 of 5 minutes and a delta1_2 of 30 seconds, so a clock problem is
                    // counted.
                    if ((delta1 > maxDeltaTimeAllowed) && (delta1_2 < maxDeltaTimeAllowed))
                    {
                        ++outOfSyncDetected;    // We have our first strike!
                        if (table != null)
                        {
                            DataRow outRow = table.NewRow();
                            outRow[outputNameProblem] = problemClockSynch;
                            outRow[outputNameDateTime1] = date1Cmp;
                            // outRow1 is the row the search stopped on. Here that is the matched
                            // row, since a delta1_2 under a minute means a match was found.
                            outRow[outputNameSeqNum1] = (int)outRow1["Seq #"];
                            outRow[outputNameDateTime2] = date2;
                            outRow[outputNameSeqNum2] = seqNum;
                            outRow[outputNameController1_2] = ctlID2;
                            // Deltas are written as days, then hh:mm:ss.mmm, e.g. "0
                            // 00:00:30.000". Delta 1-2 is the same-controller difference and Delta
                            // 2-3 the cross-controller one.
                            outRow[outputNameDelta1_2] = delta1_2.Days + " " + delta1_2.Hours.ToString("d2") + ":" +
                                                    delta1_2.Minutes.ToString("d2") + ":" +
                                                    delta1_2.Seconds.ToString("d2") + "." +
                                                    delta1_2.Milliseconds.ToString("d3");
                            outRow[outputNameDelta2_3] = delta1.Days + " " + delta1.Hours.ToString("d2") + ":" +
                                                    delta1.Minutes.ToString("d2") + ":" +
                                                    delta1.Seconds.ToString("d2") + "." +
                                                    delta1.Milliseconds.ToString("d3");
                            outRow[outputNameController3] = ctlID1;
                            outRow[outputNameDateTime3] = date1;
                            outRow[outputNameSeqNum3] = seqNum1;
                            table.Rows.Add(outRow);
                        }
                    }
                }
                // The current event becomes the previous one for the next row whether or not
                // anything was reported.
                ctlID1 = ctlID2;
                date1 = date2;
                seqNum1 = seqNum;
            }
            return true;
        }

        /// <summary>
        /// Compares the Date/Time values of two rows of localDS by index for List.Sort, and returns
        /// equal if localDS is unset.
        /// </summary>
        private int CompareByDateAtIndex(int x, int y)
        {
            if (localDS == null)
            {
                return 0;
            }
            DateTime xCmp = (DateTime)localDS.Tables[0].Rows[x]["Date/Time"];
            DateTime yCmp = (DateTime)localDS.Tables[0].Rows[y]["Date/Time"];

            if (xCmp < yCmp)
            {
                return -1;
            }
            if (xCmp > yCmp)
            {
                return 1;
            }
            return 0;
        }
        
        /* As we enterprise combine, we will not be able to tell who was master. This solves that problem. */
        private static string StripMasterDesignation(string name)
        {
            int index = name.IndexOf(" M");
            if (index != -1 && index == name.Length - 2)
            {
                return name.Substring(0, name.Length - 2);
            }
            return name;
        }

        /// <summary>
        /// Only the boot start code opens a boot sequence.
        /// </summary>
        private static bool IsStartEvent(string eventCode)
        {
            if (eventCode == eventCodeBootStart)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches exact upper-case strings; the caller upper-cases the code first.
        /// </summary>
        private static bool IsEndEvent(string eventCode)
        {
            if (eventCode == eventCodeBootStart || eventCode == eventCodeFinished || eventCode == eventCodeJoined || eventCode == eventCodeResynch)
            {
                return true;
            }
            return false;
        }
    }
}
