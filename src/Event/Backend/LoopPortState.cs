/*
 * Reads the event table for five event codes, turns the rows into a per-port event list, filters
 * it, and fills a grouped grid plus a text summary. Analyze builds the SELECT text and loads each
 * row into a PortEventsList, skipping "FP" ports. It then sorts the list by port, controller, time
 * and code, drops boot events and MP failure events that closely follow a boot, and drops
 * transition-to-normal events that have no earlier transition-to-failed on the same port and
 * controller. DisplayLoopPortStates then walks the sorted list to write grid rows and fill the
 * four counter fields. Analyze reads those counters for its summary, so the display step must run
 * before the summary is built.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Text;
using NavAdvisories;
using NavDbClassLibrary;
using NavReader;

namespace NavAnalysis.Event.Backend
{
    public class LoopPortState : AnalysisReportBaseClass
    {
        /// <summary>
        /// Returned by RoutineName, and also used as the grid table name and inside the data set
        /// name, so changing it renames both.
        /// </summary>
        public const string routineName = "Loop Port State";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Backend;

        // All the event codes uses in this routine
        private readonly string[] eventCodeList = new string[]
		{
			"0303000a",
			"06080007",
			"06014a08",
			"09070005",
			"09cdc305"
		};

        // The DB columns requested from the Results file
        private readonly string[] dbColumns = new string[]
		{
			"Event Code",
			"Port",
			"Controller",
			"Date/Time",
			"Seq #",
			"Description",
			"Reason"
		};

        /// <summary>
        /// These repeat entries of eventCodeList and are compared against codes that Add trims and
        /// lowercases, so they must stay lowercase to match.
        /// </summary>
        private const string EventCodeBootStart = "0303000a";
        private const string EventCodeLinkErrors = "06080007";
        private const string EventCodeFailRespond = "06014a08";
        private const string EventCodeTransNormal = "09070005";
        private const string EventCodeTransFailed = "09cdc305";

        /// <summary>
        /// Header of the grid column that holds text such as "NORMAL (0.00:05:30)" for transition
        /// events.
        /// </summary>
        private const string ColumnStateDuration = "State (Duration)";

        /// <summary>
        /// 1.5 minutes, used as an inclusive upper bound on how long after a boot event an MP
        /// failure event is dropped.
        /// </summary>
        private const double TimeWindowInSeconds = 90.0;

        /// <summary>
        /// Counters filled only by DisplayLoopPortStates, which resets them to zero on each call,
        /// and read by Analyze for the summary lines.
        /// </summary>
        private int iLinkErrorsCnt;
        private int iFailRespondCnt;
        private int iTransNormalCnt;
        private int iTransFailedCnt;

        public override string RoutineName
        {
            get
            {
                return LoopPortState.routineName;
            }
        }

        public override Analysis.AnalysisCategory RoutineCategory
        {
            get
            {
                return LoopPortState.routineCategory;
            }
        }

        /// <summary>
        /// Returns false only when the reader cannot be opened; an empty result or a fully filtered
        /// list still returns true with a "No events found." summary.
        /// </summary>
        public override bool Analyze(ref AnalysisParameters args)
        {
            // Initialize the status and result fields 
            args.results = string.Empty;
            args.status = string.Empty;
            // Stays false unless DisplayLoopPortStates runs, so the empty and error paths show
            // text only.
            args.displayAsGrid = false;

            // Build the SELECT SQL script, built as "SELECT [Event Code],[Port],[Controller],[Date/Time],[Seq #],[Description],[Reason] FROM <event table> WHERE [Event Code] IN ("...."...."...."...."....")"
            StringBuilder sbSelectScript = new StringBuilder("SELECT ");
            // A comma is added only when the text so far ends with "]", which is false for the
            // first column because "SELECT " ends in a space, so columns come out as "[Event
            // Code],[Port],...".
            foreach (string columnName in dbColumns)
            {
                if (sbSelectScript.ToString().EndsWith("]"))
                {
                    sbSelectScript.Append(',');
                }

                sbSelectScript.AppendFormat("[{0}]", columnName);
            }

            // The table name is inserted as given, without brackets, while the filter column is
            // bracketed like the select list.
            sbSelectScript.AppendFormat(" FROM {0} WHERE [{1}] IN (", args.eventTable, "Event Code");
            // Same separator trick: the first code follows "(", so no comma goes before it, and
            // each later code follows a closing quote, so it gets one.
            foreach (string eventCode in eventCodeList)
            {
                if (sbSelectScript.ToString().EndsWith("\""))
                {
                    sbSelectScript.Append(',');
                }

                sbSelectScript.AppendFormat("\"{0}\"", eventCode);
            }
            sbSelectScript.Append(")");

            // Read the data from database table
            OleDbDataReader dbReader = args.dbHandle.DataReader(args.eventTable, sbSelectScript.ToString());
            // A null reader is treated as a failed query, and the database handle's status text is
            // passed on as the status.
            if (dbReader == null)
            {
                args.results = string.Format("{0} Summary:\r\n  Error collecting data.\r\n", RoutineName);
                args.status = args.dbHandle.TxtStatus;
                return false;
            }
            else if (!dbReader.HasRows)
            {
                // A query that succeeds but returns no rows counts as a successful analysis.
                args.results = string.Format("{0} Summary:\r\n  No events found.\r\n", RoutineName);
                args.status = "Analysis completed successfully."; //we successfully analyzed although no data
                return true;
            }

            // Compile the bootup events, link fail events, and trans fail events
            PortEventsList theList = new PortEventsList();
            // The direct casts require every selected column to be non-null and of the cast type;
            // a DBNull value throws an InvalidCastException here.
            while (dbReader.Read())
            {
                // Get the querried event out of the DB reader
                string eventCode = ((string)dbReader["Event Code"]).Trim().ToLower();
                // Port and controller are passed raw; trimming, case and cutting at the first
                // space are done in PortEventsList.Add, while the "FP" test below only uppercases.
                string port = ((string)dbReader["Port"]);
                string controller = ((string)dbReader["Controller"]);
                DateTime eventTime = (DateTime)dbReader["Date/Time"];
                int seqNum = (int)dbReader["Seq #"];
                string desc = ((string)dbReader["Description"]);
                string reason = ((string)dbReader["Reason"]);

                // Events on ports starting with "FP" are skipped
                if (!port.ToUpper().StartsWith("FP"))
                {
                    theList.Add(eventCode, port, controller, eventTime, seqNum, desc, reason);
                }
            }
            // The reader is closed before filtering, since everything that follows works on the
            // in-memory list.
            dbReader.Close(); // close the open DB reader

            // Filter the fail to respond and transition to failed events on MP ports that are located within 1.5 minutes after a bootup event
            theList.Sort();

            // Only these two codes are candidates for removal near a boot; link-error and
            // transition-to-normal events on MP ports are kept.
            System.Collections.Specialized.StringCollection scList = new System.Collections.Specialized.StringCollection();
            scList.Add(EventCodeFailRespond);
            scList.Add(EventCodeTransFailed);

            // This also removes every boot event from the list, so boot events never appear in the
            // grid.
            theList.FilterMpEvents(scList, EventCodeBootStart, TimeWindowInSeconds);

            // For the events of communication to VDF down and up, get rid of the unpaired communication up event
            theList.FilterUnpairedEvents(EventCodeTransFailed, EventCodeTransNormal);

            // Display the list of port states in a DataGridView
            if (theList.Count > 0)
            {
                // Must run before the summary lines below, because it is what sets the four
                // counters they print.
                DisplayLoopPortStates(args, theList);
                args.results = string.Format("{0} Summary:\r\n", RoutineName);
                // The suffix adds "s" for any count other than one, so 0 gives "0 ... events" and
                // 1 gives "1 ... event".
                args.results += string.Format("  {0} 'excessive link errors' event{1} found.\r\n", iLinkErrorsCnt, iLinkErrorsCnt != 1 ? "s" : "");
                args.results += string.Format("  {0} 'failure to respond' event{1} found.\r\n", iFailRespondCnt, iFailRespondCnt != 1 ? "s" : "");
                args.results += string.Format("  {0} 'transition to normal' event{1} found.\r\n", iTransNormalCnt, iTransNormalCnt != 1 ? "s" : "");
                args.results += string.Format("  {0} 'transition to failed' event{1} found.\r\n", iTransFailedCnt, iTransFailedCnt != 1 ? "s" : "");
                args.status = "Analysis completed successfully.";
            }
            else
            {
                // Reached when filtering removed every row the query returned, for example when
                // only boot events were found.
                args.results = string.Format("{0} Summary:\r\n  No events found.\r\n", RoutineName);
                args.status = "Analysis completed successfully."; //we successfully analyzed although no data
            }

            return true;
        }

        /// <summary>
        /// Builds an eight-column table named after the routine and adds one row for each list
        /// entry in sorted order. DataTableCollection.Add throws if the data set already holds a
        /// table with that name, so this runs once per data set.
        /// </summary>
        private void DisplayLoopPortStates(AnalysisParameters args, PortEventsList eventsList)
        {
            args.displayAsGrid = true;
            args.displayGridInGroupBy = true;
            args.displayGridGroupExpanded = true;
            args.displayGridGroupExpandLevel = 0;
            // The grid groups first by Port, then by Controller, matching the first two keys of
            // PortEventComparer.
            args.columnNamesForGrouping = new string[2];
            args.columnNamesForGrouping[0] = "Port";
            args.columnNamesForGrouping[1] = "Controller";
            args.columnNameForSorting = "Date/Time, Seq #";
            args.columnNameForIndexing = string.Empty;
            // The grid counts rows by Seq #, and Date/Time then Seq # is its display sort.
            args.columnNameForCounting = "Seq #";

            args.ds.DataSetName = string.Format("Analysis: {0}", RoutineName);
            DataTable dtLoopPortState = args.ds.Tables.Add(RoutineName);
            dtLoopPortState.Columns.Add("Port", typeof(string));
            dtLoopPortState.Columns.Add("Controller", typeof(string));
            dtLoopPortState.Columns.Add("Date/Time", typeof(DateTime));
            dtLoopPortState.Columns.Add("Seq #", typeof(Int32));
            dtLoopPortState.Columns.Add(ColumnStateDuration, typeof(string));
            dtLoopPortState.Columns.Add("Description", typeof(string));
            dtLoopPortState.Columns.Add("Reason", typeof(string));
            dtLoopPortState.Columns.Add("Alerts", typeof(string));

            // Reset here so the counts reflect only the rows written by this call.
            iLinkErrorsCnt = 0;
            iFailRespondCnt = 0;
            iTransNormalCnt = 0;
            iTransFailedCnt = 0;

            // Used to spot the start of a new port and controller group; this works because the
            // list is sorted by port and then controller.
            string sPortPrev = string.Empty;
            string sControllerPrev = string.Empty;

            // DateTime.MinValue means that no transition of that kind has been seen yet in the
            // current group.
            DateTime dtTransNormalBegin = DateTime.MinValue;
            DateTime dtTransFailedBegin = DateTime.MinValue;

            // Display all the list entries one by one
            for (int index = 0; index < eventsList.Count; index++)
            {
                string sEventCode;
                string sPort;
                string sController;
                DateTime dtEventTime;
                int iSequenceNum;
                string sDescription;
                string sReason;
                eventsList.Retrieve(index, out sEventCode, out sPort, out sController, out dtEventTime, out iSequenceNum, out sDescription, out sReason);

                DataRow drNew = dtLoopPortState.NewRow();
                drNew["Port"] = sPort;
                drNew["Controller"] = sController;
                drNew["Date/Time"] = dtEventTime;
                drNew["Seq #"] = iSequenceNum;
                drNew["Description"] = sDescription;
                drNew["Reason"] = sReason;
                drNew["Alerts"] = string.Empty;
                drNew[ColumnStateDuration] = string.Empty;

                // Clearing both times at a group change keeps durations from being measured across
                // different ports or controllers.
                if (sPort != sPortPrev || sController != sControllerPrev)
                {
                    dtTransNormalBegin = DateTime.MinValue;
                    dtTransFailedBegin = DateTime.MinValue;
                }

                // Set the alert column for the "Excessive Link Errors" and "Failed to Respond" problematic events
                if (sEventCode == EventCodeLinkErrors)
                {
                    drNew["Alerts"] = "Excessive Link Errors";
                    iLinkErrorsCnt++; //count this issue
                }

                // Link errors are tested by their own if, so they fall into the else below but
                // match neither transition code and only set their alert.
                if (sEventCode == EventCodeFailRespond)
                {
                    drNew["Alerts"] = "Failed To Respond";
                    iFailRespondCnt++; //count this issue
                }
                else
                {
                    // The duration shows how long the port had been NORMAL. It is measured only
                    // when the last normal transition is later than the last failed one; otherwise
                    // the text is "NORMAL ()".
                    if (sEventCode == EventCodeTransFailed)
                    {
                        drNew["Alerts"] = "Transition To Failed";
                        iTransFailedCnt++;

                        if (dtTransNormalBegin > dtTransFailedBegin)
                        {
                            string sElapsed = (dtEventTime - dtTransNormalBegin).ToString();
                            // TimeSpan.ToString gives "[d.]hh:mm:ss[.fffffff]". When there is no
                            // '.' or the first ':' comes before the first '.', the dot is only the
                            // fraction, so "0." is prefixed for zero days: "00:05:30" becomes
                            // "0.00:05:30", and "00:05:30.5000000" becomes "0.00:05:30.5000000",
                            // while "1.02:00:00" is left alone.
                            if (sElapsed.IndexOf('.') == -1 || sElapsed.IndexOf(':') <= sElapsed.IndexOf('.'))
                            {
                                sElapsed = string.Format("0.{0}", sElapsed);
                            }
                            drNew[ColumnStateDuration] = string.Format("NORMAL ({0})", sElapsed);
                        }
                        else
                        {
                            drNew[ColumnStateDuration] = "NORMAL ()";
                        }
                    }
                    else if (sEventCode == EventCodeTransNormal)
                    {
                        // Transition-to-normal rows get no alert, only a count and the FAILED
                        // duration measured from the last failed transition in the group.
                        iTransNormalCnt++;

                        if (dtTransFailedBegin > dtTransNormalBegin)
                        {
                            string sElapsed = (dtEventTime - dtTransFailedBegin).ToString();
                            if (sElapsed.IndexOf('.') == -1 || sElapsed.IndexOf(':') <= sElapsed.IndexOf('.'))
                            {
                                sElapsed = string.Format("0.{0}", sElapsed);
                            }
                            drNew[ColumnStateDuration] = string.Format("FAILED ({0})", sElapsed);
                        }
                        else
                        {
                            drNew[ColumnStateDuration] = "FAILED ()";
                        }
                    }
                }

                // The row is added before the begin times are updated below, so each duration is
                // measured against earlier events and never against the event itself.
                dtLoopPortState.Rows.Add(drNew);

                sPortPrev = sPort;
                sControllerPrev = sController;

                // These timestamps carry over to later rows in the same group until a group change
                // clears them.
                if (sEventCode == EventCodeTransNormal)
                {
                    dtTransNormalBegin = dtEventTime;
                }

                if (sEventCode == EventCodeTransFailed)
                {
                    dtTransFailedBegin = dtEventTime;
                }
            }
        }

        /// <summary>
        /// Holds one normalized event row; every field is fixed at construction except the deletion
        /// mark used by FilterUnpairedEvents.
        /// </summary>
        internal class PortEvent
        {
            private string cvEventCode;
            private string cvPort;
            private string cvController;
            private DateTime cvEventTime;
            private int cvSequenceNum;
            private string cvDescription;
            private string cvReason;
            private bool cvMarkedForDeletion;

            public PortEvent(string sEventCode, string sPort, string sController, DateTime dtEventTime, int iSequenceNum, string sDescription, string sReason)
            {
                cvEventCode = sEventCode;
                cvPort = sPort;
                cvController = sController;
                cvEventTime = dtEventTime;
                cvSequenceNum = iSequenceNum;
                cvDescription = sDescription;
                cvReason = sReason;
            }

            public string EventCode
            {
                get { return cvEventCode; }
            }

            public string Port
            {
                get { return cvPort; }
            }

            public string Controller
            {
                get { return cvController; }
            }

            public DateTime EventTime
            {
                get { return cvEventTime; }
            }

            public int SequenceNum
            {
                get { return cvSequenceNum; }
            }

            public string Description
            {
                get { return cvDescription; }
            }

            public string Reason
            {
                get { return cvReason; }
            }

            public bool MarkedForDeletion
            {
                get { return cvMarkedForDeletion; }
                set { cvMarkedForDeletion = value; }
            }
        }

        /// <summary>
        /// Orders events by port, then controller, then time, then event code text, using
        /// culture-aware string comparison. Seq # is not a key, so events with the same code and
        /// time have no fixed relative order after List.Sort, which is not stable.
        /// </summary>
        internal class PortEventComparer : System.Collections.Generic.IComparer<PortEvent>
        {
            public int Compare(PortEvent peA, PortEvent peB)
            {
                int iComparison = string.Compare(peA.Port, peB.Port);
                if (iComparison == 0)
                {
                    iComparison = string.Compare(peA.Controller, peB.Controller);
                    if (iComparison == 0)
                    {
                        iComparison = DateTime.Compare(peA.EventTime, peB.EventTime);
                        if (iComparison == 0)
                        {
                            iComparison = string.Compare(peA.EventCode, peB.EventCode);
                        }
                    }
                }
                return iComparison;
            }
        }

        /// <summary>
        /// Wraps the event list so filtering and sorting change it in place. Sort must run before
        /// FilterUnpairedEvents and before rows are read out, since both rely on port, controller
        /// and time order.
        /// </summary>
        internal class PortEventsList
        {
            private System.Collections.Generic.List<PortEvent> cvPortEvents;

            // -------------------------
            // --- Public:  Constructor

            public PortEventsList()
            {
                cvPortEvents = new System.Collections.Generic.List<PortEvent>(64);
            }

            // -----------------------
            // --- Public:  Functions

            public void Add(string sEventCode, string sPort, string sController, DateTime dtEventTime, int iSequenceNum, string sDescription, string sReason)
            {
                // Lowercasing the code lets it match the constants, and uppercasing the port lets
                // the "MP" prefix test work; a port of " mp3 a" becomes "MP3".
                string sEventCodeTrim = sEventCode.Trim().ToLower();

                string sPortTrim = sPort.Trim().ToUpper();
                if (sPortTrim.IndexOf(' ') != -1) // special case, accommodate V10.1
                {
                    sPortTrim = sPortTrim.Substring(0, sPortTrim.IndexOf(' '));
                }

                string sControllerTrim = sController.Trim().ToLower();
                if (sControllerTrim.IndexOf(' ') != -1) // special case, accommodate V10.1
                {
                    sControllerTrim = sControllerTrim.Substring(0, sControllerTrim.IndexOf(' '));
                }

                PortEvent thePortEvent = new PortEvent(sEventCodeTrim, sPortTrim, sControllerTrim, dtEventTime, iSequenceNum, sDescription, sReason);
                cvPortEvents.Add(thePortEvent);
            }

            public int Count
            {
                get { return cvPortEvents.Count; }
            }

            /// <summary>
            /// The first pass takes out every boot event on any port and keeps its time, so boot
            /// times are not tied to a port. The second pass removes an MP event with a listed code
            /// when it falls more than 0 and at most dTimeWindowInSeconds after any boot. With a
            /// boot at 12:00:00, an event at 12:01:00 (60 s) is removed, while one at 12:01:31 (91
            /// s) or exactly 12:00:00 (0 s) is kept. Both loops run backwards so RemoveAt does not
            /// shift entries still to be visited.
            /// </summary>
            public void FilterMpEvents(System.Collections.Specialized.StringCollection scEventCodeFilterList,
                                       string sBootEventCode, double dTimeWindowInSeconds)
            {
                System.Collections.Generic.List<DateTime> dtBootStartTimes = new System.Collections.Generic.List<DateTime>(64);
                for (int iIndex = cvPortEvents.Count - 1; iIndex >= 0; iIndex--)
                {
                    if (cvPortEvents[iIndex].EventCode == sBootEventCode)
                    {
                        dtBootStartTimes.Add(cvPortEvents[iIndex].EventTime);
                        cvPortEvents.RemoveAt(iIndex);
                    }
                }

                for (int iIndex = cvPortEvents.Count - 1; iIndex >= 0; iIndex--)
                {
                    if (cvPortEvents[iIndex].Port.StartsWith("MP") && scEventCodeFilterList.Contains(cvPortEvents[iIndex].EventCode))
                    {
                        foreach (DateTime dtBootStartTime in dtBootStartTimes)
                        {
                            TimeSpan tsDeltaT = cvPortEvents[iIndex].EventTime - dtBootStartTime;
                            if (tsDeltaT.TotalSeconds > 0 && tsDeltaT.TotalSeconds <= dTimeWindowInSeconds)
                            {
                                cvPortEvents.RemoveAt(iIndex);
                                // After a removal the index points at a different entry, so
                                // checking other boot times for it must stop.
                                break;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// In one forward pass over the sorted list, a preceding event opens a
            /// "port|controller" key and the next subsequent event with that key closes it. A
            /// subsequent event with no open key is marked for deletion. Because duplicate keys are
            /// not added, the sequence failed, failed, normal, normal keeps the first normal and
            /// deletes the second.
            /// </summary>
            public void FilterUnpairedEvents(string sRequiredPrecedingEvent, string sOptionalSubsequentEvent)
            {
                System.Collections.Specialized.StringCollection scCollection = new System.Collections.Specialized.StringCollection();

                for (int iIndex = 0; iIndex < cvPortEvents.Count; iIndex++)
                {
                    if (cvPortEvents[iIndex].EventCode == sRequiredPrecedingEvent)
                    {
                        string sKey = string.Format("{0}|{1}", cvPortEvents[iIndex].Port, cvPortEvents[iIndex].Controller);
                        if (!scCollection.Contains(sKey))
                        {
                            scCollection.Add(sKey);
                        }
                    }

                    if (cvPortEvents[iIndex].EventCode == sOptionalSubsequentEvent)
                    {
                        string sKey = string.Format("{0}|{1}", cvPortEvents[iIndex].Port, cvPortEvents[iIndex].Controller);
                        if (scCollection.Contains(sKey))
                        {
                            scCollection.Remove(sKey);
                        }
                        else
                        {
                            // Entries are only marked here, so the forward loop's indexes stay
                            // valid; removal happens in the backward pass below.
                            cvPortEvents[iIndex].MarkedForDeletion = true;
                        }
                    }
                }

                for (int iIndex = cvPortEvents.Count - 1; iIndex >= 0; iIndex--)
                {
                    if (cvPortEvents[iIndex].MarkedForDeletion)
                    {
                        cvPortEvents.RemoveAt(iIndex);
                    }
                }
            }

            /// <summary>
            /// Returns false with empty strings, zero and DateTime.MinValue when the index is out
            /// of range; DisplayLoopPortStates ignores the result but only passes indexes below
            /// Count.
            /// </summary>
            public bool Retrieve(int index, out string sEventCode, out string sPort, out string sController, out DateTime dtEventTime, out int iSequenceNum, out string sDescription, out string sReason)
            {
                bool bSuccess;
                if (index >= 0 && index < cvPortEvents.Count)
                {
                    sEventCode = cvPortEvents[index].EventCode;
                    sPort = cvPortEvents[index].Port;
                    sController = cvPortEvents[index].Controller;
                    dtEventTime = cvPortEvents[index].EventTime;
                    iSequenceNum = cvPortEvents[index].SequenceNum;
                    sDescription = cvPortEvents[index].Description;
                    sReason = cvPortEvents[index].Reason;
                    bSuccess = true;
                }
                else
                {
                    sEventCode = string.Empty;
                    sPort = string.Empty;
                    sController = string.Empty;
                    dtEventTime = DateTime.MinValue;
                    iSequenceNum = 0;
                    sDescription = string.Empty;
                    sReason = string.Empty;
                    bSuccess = false;
                }
                return bSuccess;
            }

            /// <summary>
            /// Orders the list with PortEventComparer; FilterUnpairedEvents and the grid's
            /// group-change test both depend on this order.
            /// </summary>
            public void Sort()
            {
                PortEventComparer peComparer = new PortEventComparer();
                cvPortEvents.Sort(peComparer);
            }
        }
    }
}
