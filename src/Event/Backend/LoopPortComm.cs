/*
 * Counts timeout events from the last 30 days of an event table and reports them per loop port,
 * shelf and bay, and per mirror port and controller. Analyze first finds the newest event date,
 * then reads every row and normalizes its port, AL-PA and position text. Rows on ports starting
 * with MP go into one MirrorMap, and rows on DP-<n>A or DP-<n>B ports go into a LoopMap per port
 * side, keyed by port name. Each map keeps, per shelf, bay or controller key, a table of counts
 * keyed by the five event codes, ordered as in TimeoutTypes. OutputAnalysisResults then turns both
 * maps into a grid table and a text summary, so it only works after Analyze has rebuilt cvLoopMaps
 * and cvMirrorMap.
 */
#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Text;
using System.Text.RegularExpressions;
using static NavAnalysis.Analysis;
using NavDbClassLibrary;

#endregion

namespace NavAnalysis.Event.Backend
{
    /// <summary>
    /// Analysis routine exposed through RoutineName and RoutineCategory; its two map fields are
    /// recreated by every Analyze call, so results from an earlier run are not carried over.
    /// </summary>
    internal class LoopPortComm : AnalysisReportBaseClass
    {
        #region Class Variables

        public const string routineName = "Loop Port Communication";
        public const AnalysisCategory routineCategory = AnalysisCategory.Backend;

        /// <summary>
        /// Sentinels for a position or AL-PA that could not be parsed; ExtractShelfBay and
        /// ExtractAlpa return them, and every counting path checks for them before it builds a key.
        /// </summary>
        private const int INVALID_SHELF = 0;
        private const int INVALID_BAY = 0;
        private const string INVALID_ALPA = "";

        private const string ColumnShelfName = "Shelf Name";
        private const string ColumnShelfRefs = "Shelf References";

        /// <summary>
        /// Event codes as eight-digit lowercase hex strings, compared with the trimmed, lowercased
        /// Event Code column; each equals the matching TimeoutTypes value formatted with "X" and
        /// lowercased.
        /// </summary>
        private const string EventCodeExchMirrorTimeOut = "06034713";
        private const string EventCodeWorkMirrorNoRespond = "06054909";
        private const string EventCodeTargDiscServTimeOut = "06074709";
        private const string EventCodeNonDataTimeOut = "060b4709";
        private const string EventCodeOutFrameTimeOut = "061c4709";
        /// <summary>
        /// Filter for which event codes are counted, filled by the constructor; its Count (five)
        /// also sizes the per-bay arrays in OutputAnalysisResults, so it must stay equal to the
        /// number of TimeoutTypes members.
        /// </summary>
        private readonly StringCollection scEventCodes = new StringCollection();
        /// <summary>
        /// Column order for the SELECT built in Analyze; the row loop reads these columns by name.
        /// </summary>
        private readonly string[] dbColumns = {"Event Code", "Date/Time", "Position", "Port", "AL-PA", "Reason"};

        /// <summary>
        /// Values equal the event codes read as hex. Enum.GetValues returns them sorted by value,
        /// which here is declaration order, so slot 0 of every count array is Data and slot 4 is
        /// Frame.
        /// </summary>
        private enum TimeoutTypes
        {
            Data = 0x06034713,
            Work = 0x06054909,
            [Description("Target Discovery")]
            TargetDiscovery = 0x06074709,
            [Description("Non-data")]
            NonData = 0x060b4709,
            Frame = 0x061c4709,
        }

        /// <summary>
        /// Per-port-side tally of timeouts by shelf and bay, built row by row while Analyze reads
        /// events.
        /// </summary>
        internal class LoopMap
        {
            private String cvPort;
            /// <summary>
            /// Highest valid bay passed to AddShelfBay; used as the bay column range for this loop.
            /// </summary>
            private int cvMaxBay;
            /// <summary>
            /// Shelf keys in first-seen order: "Shelf NN", "Controller 01"/"Controller 02" or
            /// "&lt;Unknown&gt;"; GetShelfData walks it by index.
            /// </summary>
            private StringCollection cvShelfList;
            /// <summary>
            /// AL-PA to "SS-BB" shelf-bay key, learned by MapAlpa from rows whose position parsed
            /// fully.
            /// </summary>
            private Hashtable cvAlpaMap;
            /// <summary>
            /// Sum of the timeout increments counted on this port side.
            /// </summary>
            private int cvLoopRefs;
            /// <summary>
            /// Shelf key to an inner table of event code to count.
            /// </summary>
            private Hashtable cvShelfRefs;
            /// <summary>
            /// "SS-BB" key to an inner table of event code to count.
            /// </summary>
            private Hashtable cvBayRefs;

            /// <summary>
            /// Starts with empty lists and tables through InitLoopMap.
            /// </summary>
            public LoopMap(String sPort, StringCollection eventCollection)
            {
                InitLoopMap(sPort);
            }

            /// <summary>
            /// Analyze calls this for both A and B sides on every loop-port row, before the date
            /// and code filter, so the shelf list and MaxBay cover all events seen, not only
            /// counted ones.
            /// </summary>
            public void AddShelfBay(String sAlpa, int iShelf, int iBay)
            {
                // do we know the shelf location?
                Boolean bRefCounted = false;
                if ((sAlpa == "01") || (sAlpa == "02"))
                {
                    // The AL-PA is passed as a string, so the key comes out as "Controller 01" or
                    // "Controller 02", the same key CountRefs builds.
                    String sBoard = String.Format("Controller {0:D2}", sAlpa);
                    if (cvShelfList.Contains(sBoard) == false)
                        cvShelfList.Add(sBoard);
                    bRefCounted = true;
                }
                else if (iShelf != INVALID_SHELF)
                {
                    String sShelf = String.Format("Shelf {0:D2}", iShelf);
                    if (cvShelfList.Contains(sShelf) == false)
                        cvShelfList.Add(sShelf);
                    bRefCounted = true;
                }
                // no? mark it as unknown so we can tally the references
                if (bRefCounted == false)
                {
                    String sShelf = "<Unknown>";
                    if (cvShelfList.Contains(sShelf) == false)
                        cvShelfList.Add(sShelf);
                }
                // what's the highest bay number found so far?
                if ((iBay != INVALID_BAY) && (iBay > cvMaxBay))
                    cvMaxBay = iBay;
            }//AddShelfBay()

            /// <summary>
            /// Adds iIncr under the best key it can find for the event: controller AL-PA first,
            /// then the parsed shelf (and bay), then the AL-PA map, otherwise "&lt;Unknown&gt;".
            /// Every path sets bRefCounted, so it always returns true and always adds iIncr to
            /// LoopRefs.
            /// </summary>
            public Boolean CountRefs(String sAlpa, int iShelf, int iBay, int iIncr, String eventCode)
            {
                Boolean bRefCounted = false;
                // do we know the shelf location?
                if ((sAlpa == "01") || (sAlpa == "02"))
                {
                    String sBoard = String.Format("Controller {0:D2}", sAlpa);
                    IncrementReferenceCount(cvShelfRefs, sBoard, eventCode, iIncr);
                    bRefCounted = true;
                }
                else
                {
                    if (iShelf != INVALID_SHELF)
                    {
                        String sShelf = String.Format("Shelf {0:D2}", iShelf);
                        IncrementReferenceCount(cvShelfRefs, sShelf, eventCode, iIncr);
                        bRefCounted = true;
                        if (iBay != INVALID_BAY)
                        {
                            String sBay = String.Format("{0:D2}-{1:D2}", iShelf, iBay);
                            IncrementReferenceCount(cvBayRefs, sBay, eventCode, iIncr);
                        }
                    }
                    // Falls back to the AL-PA map only when both shelf and bay are missing. The
                    // map holds only what earlier rows on this port taught MapAlpa, so row order
                    // matters: after a row with AL-PA "e8" at "1-3-12", a later e8 row with no
                    // position counts under "Shelf 03" and bay "03-12".
                    if ((iShelf == INVALID_SHELF) && (iBay == INVALID_BAY) && (sAlpa.Equals(INVALID_ALPA) == false))
                    {
                        String sShelfBay = (String)cvAlpaMap[sAlpa];
                        if (sShelfBay != null)
                        {
                            // Map values are "SS-BB" with two-digit shelves (ExtractShelfBay keeps
                            // 1..98), so the first two characters are the shelf.
                            String sShelf = "Shelf " + sShelfBay.Substring(0, 2);
                            IncrementReferenceCount(cvShelfRefs, sShelf, eventCode, iIncr);
                            IncrementReferenceCount(cvBayRefs, sShelfBay, eventCode, iIncr);
                            bRefCounted = true;
                        }
                    }
                    if (bRefCounted == false)
                    {
                        String sShelf = "<Unknown>";
                        IncrementReferenceCount(cvShelfRefs, sShelf, eventCode, iIncr);
                        bRefCounted = true;
                    }
                }
                // Adds the number of timeouts, not 1, so LoopRefs can exceed the number of events.
                if (bRefCounted == true)
                    cvLoopRefs += iIncr;
                return bRefCounted;
            }//CountRefs()

            /// <summary>
            /// Creates the inner table for a new key with every event code at 0, so later reads can
            /// unbox any code without a null check. eventCode must be one of those codes, since
            /// unboxing a missing entry fails; Analyze only counts codes in scEventCodes.
            /// </summary>
            private void IncrementReferenceCount(Hashtable ht, String key, String eventCode, int count)
            {
                if (ht[key] == null)
                {
                    Hashtable sht = new Hashtable();
                    Array values = Enum.GetValues(typeof(TimeoutTypes));
                    for (int i = 0; i < values.Length; i++)
                    {
                        // "X" on an int-based enum pads to eight hex digits, e.g. NonData gives
                        // "060B4709", lowercased to "060b4709" to match scEventCodes.
                        String ecode = ((TimeoutTypes)values.GetValue(i)).ToString("X").ToLower();
                        if (!sht.ContainsKey(ecode))
                            sht.Add(ecode, 0);
                    }
                    ht[key] = sht;
                }
                Hashtable tmpHt = (Hashtable)ht[key];
                int cnt = (int)tmpHt[eventCode];
                tmpHt[eventCode] = cnt+=count;
            }//IncrementReferenceCount()

            /// <summary>
            /// Copies a bay's counts into bayRefs in TimeoutTypes order. If the bay has no entry
            /// the array is left as passed, so callers pass a fresh zeroed array with at least five
            /// slots.
            /// </summary>
            public void GetBayRefs(int iShelf, int iBay, ref int[] bayRefs)
            {
                String sShelfBay = String.Format("{0:D2}-{1:D2}", iShelf, iBay);
                if (cvBayRefs[sShelfBay] != null)
                {
                    Hashtable ht = (Hashtable)cvBayRefs[sShelfBay];
                    if (ht != null)
                    {
                        Array values = Enum.GetValues(typeof(TimeoutTypes));
                        for (int i = 0; i < values.Length; i++)
                        {
                            object value = values.GetValue(i);
                            String eventCode = ((TimeoutTypes)value).ToString("X").ToLower();
                            bayRefs[i] = (int)ht[eventCode];
                        }
                    }
                }
            }//GetBayRefs()

            /// <summary>
            /// Reports the shelf at an index in the shelf list. An out-of-range index returns false
            /// with an empty name and -1. A shelf with no counted events leaves iShelfRefs
            /// unchanged, so it shows as all zeros.
            /// </summary>
            public Boolean GetShelfData(int index, out String sShelfName, ref int[] iShelfRefs, out int iShelfNum)
            {
                String shelfName = (index < 0 || index >= cvShelfList.Count) ? String.Empty : cvShelfList[index];
                if (String.IsNullOrEmpty(shelfName))
                {
                    sShelfName = String.Empty;
                    iShelfNum = -1;
                    return false;
                }

                // if we do, set the output values and return true
                sShelfName = shelfName;
                Hashtable ht = (cvShelfRefs[shelfName] == null) ? null : (Hashtable)cvShelfRefs[shelfName];
                Array values = Enum.GetValues(typeof(TimeoutTypes));
                for (int i = 0; ((ht != null) && (i < values.Length)); i++)
                {
                    object value = values.GetValue(i);
                    String eventCode = ((TimeoutTypes)value).ToString("X").ToLower();
                    iShelfRefs[i] = (int)ht[eventCode];
                }
                // Only "Shelf NN" names yield a number, e.g. "Shelf 07" gives 7; controllers and
                // "<Unknown>" give -1, which tells the caller to skip bay cells.
                iShelfNum = shelfName.StartsWith("Shelf ") ? Convert.ToInt32(shelfName.Substring(shelfName.IndexOf(' ')+1, 2)) : -1;
                return true;
            }//GetShelfData()

            private void InitLoopMap(String sPort)
            {
                cvPort = sPort;
                cvMaxBay = 0;
                cvShelfList = new StringCollection();
                cvAlpaMap = new Hashtable();
                cvShelfRefs = new Hashtable();
                cvBayRefs = new Hashtable();
            }

            public int LoopRefs
            {
                get { return cvLoopRefs; }
            }

            /// <summary>
            /// Records only fully parsed positions, and a later row with the same AL-PA replaces
            /// the earlier shelf-bay.
            /// </summary>
            public void MapAlpa(String sAlpa, int iShelf, int iBay)
            {
                if ((sAlpa != INVALID_ALPA) && (iShelf != INVALID_SHELF) && (iBay != INVALID_BAY))
                {
                    String sShelfBay = String.Format("{0:D2}-{1:D2}", iShelf, iBay);
                    cvAlpaMap[sAlpa] = sShelfBay;
                }
            }//MapAlpa()

            /// <summary>
            /// Stays 0 when no valid bay was seen, which produces no bay columns for this loop.
            /// </summary>
            public int MaxBay
            {
                get { return cvMaxBay; }
            }

            public String Port
            {
                get { return cvPort; }
            }

            /// <summary>
            /// Includes controller and "&lt;Unknown&gt;" entries; this is the valid index range for
            /// GetShelfData.
            /// </summary>
            public int ShelfCount
            {
                get { return cvShelfList.Count; }
            }
        }//LoopMap

        /// <summary>
        /// Tally of mirror-port timeouts keyed by "port:controller", each with an inner table of
        /// event code to count.
        /// </summary>
        internal class MirrorMap
        {
            private Hashtable cvMirrorRefs;

            public MirrorMap()
            {
                cvMirrorRefs = new Hashtable();
            }

            /// <summary>
            /// Any AL-PA other than "01" or "02" becomes "Controller ??", so all non-controller
            /// traffic on a port shares one key, e.g. "MP-1:Controller ??". Creates the zeroed
            /// inner table on first use as LoopMap does, and always returns true.
            /// </summary>
            public Boolean CountRefs(String sPort, String sAlpa, int iIncr, String eventCode)
            {
                string sController = String.Format("Controller {0}",
                    ((sAlpa == "01") || (sAlpa == "02")) ? sAlpa : "??");
                String sKey = String.Format("{0}:{1}", sPort, sController);
                if (cvMirrorRefs[sKey] == null)
                {
                    Hashtable ht = new Hashtable();
                    Array values = Enum.GetValues(typeof(TimeoutTypes));
                    for (int i = 0; i < values.Length; i++)
                    {
                        String ecode = ((TimeoutTypes)values.GetValue(i)).ToString("X").ToLower();
                        if (!ht.ContainsKey(ecode))
                            ht.Add(ecode, 0);
                    }

                    cvMirrorRefs[sKey] = ht;
                }

                Hashtable hs = (Hashtable)cvMirrorRefs[sKey];
                int cnt = (int)hs[eventCode];
                hs[eventCode] = cnt += iIncr;
                return true;
            }//CountRefs()

            /// <summary>
            /// Returns the number of keys and splits them into parallel port and controller arrays;
            /// with no keys both arrays are null, and the returned 0 keeps the caller's loop from
            /// indexing them.
            /// </summary>
            public int GetPortRefs(out String[] portNames, out String[] controllerNames)
            {
                if (cvMirrorRefs.Count == 0)
                {
                    portNames = null;
                    controllerNames = null;
                }
                else
                {
                    String[] keys = new String[cvMirrorRefs.Count];
                    int[] counts = new int[cvMirrorRefs.Count];
                    int iIndex = 0;
                    IDictionaryEnumerator iter = cvMirrorRefs.GetEnumerator();
                    while (iter.MoveNext())
                    {
                        keys[iIndex] = (String)iter.Key;
                        Hashtable ht = (Hashtable)iter.Value;
                        Array values = Enum.GetValues(typeof(TimeoutTypes));
                        for (int i = 0; ht != null && i < values.Length; i++)
                        {
                            object value = values.GetValue(i);
                            String eventCode = ((TimeoutTypes)value).ToString("X").ToLower();
                            counts[iIndex] = (int)ht[eventCode];
                        }
                        iIndex++;
                    }
                    // Sorts the keys with the default string comparer, so rows come out by port
                    // and then by controller name.
                    Array.Sort(keys, counts);

                    portNames = new String[cvMirrorRefs.Count];
                    controllerNames = new String[cvMirrorRefs.Count];
                    for (int i = 0; i < keys.Length; i++)
                    {
                        // Splits at the first ':', which CountRefs placed between port and
                        // controller.
                        portNames[i] = keys[i].Substring(0, keys[i].IndexOf(':'));
                        controllerNames[i] = keys[i].Substring(keys[i].IndexOf(':') + 1);
                    }
                }
                return cvMirrorRefs.Count;
            }//GetPortRefs()

            /// <summary>
            /// Copies one key's counts into counts in TimeoutTypes order; an unknown key leaves the
            /// array unchanged.
            /// </summary>
            public void GetPortRefs(String port, String controller, ref int[] counts)
            {
                String key = String.Format("{0}:{1}", port, controller);
                if (cvMirrorRefs.ContainsKey(key))
                {
                    Hashtable ht = (Hashtable)cvMirrorRefs[key];
                    Array values = Enum.GetValues(typeof(TimeoutTypes));
                    for (int i = 0; ht != null && i < values.Length; i++)
                    {
                        object value = values.GetValue(i);
                        String eventCode = ((TimeoutTypes)value).ToString("X").ToLower();
                        counts[i] = (int)ht[eventCode];
                    }
                }
            }//GetPortRefs()
        }//MirrorMap

        /// <summary>
        /// Port name ("DP-3A") to LoopMap; both sides of a loop are always present together.
        /// </summary>
        private Hashtable cvLoopMaps;
        private MirrorMap cvMirrorMap;

        #endregion

        #region Class Methods

        /// <summary>
        /// Fills the code filter with the five codes, in the same order as TimeoutTypes.
        /// </summary>
        public LoopPortComm()
        {
            scEventCodes.Add(EventCodeExchMirrorTimeOut);
            scEventCodes.Add(EventCodeWorkMirrorNoRespond);
            scEventCodes.Add(EventCodeTargDiscServTimeOut);
            scEventCodes.Add(EventCodeNonDataTimeOut);
            scEventCodes.Add(EventCodeOutFrameTimeOut);
        }//LoopPortComm()

        /// <summary>
        /// Runs the whole analysis and returns false only when the event query fails. An empty
        /// table returns true with a "No events found" summary and no grid. Otherwise it builds the
        /// maps and calls OutputAnalysisResults.
        /// </summary>
        public override bool Analyze(ref AnalysisParameters args)
        {
            // initialize the results
            args.results = String.Empty;
            args.status = String.Empty;
            args.displayAsGrid = false;

            // only timeout events that occurred within the last month are counted
            DateTime startDate = OffsetFromLatestDate(args.dbHandle, args.eventTable, -30.0);

            // Puts a comma before each bracketed name after the first, giving "SELECT [Event
            // Code],[Date/Time],...,[Reason] FROM <table>".
            StringBuilder sb = new StringBuilder("SELECT ");
            foreach (String colName in dbColumns)
            {
                if (sb.ToString().EndsWith("]"))
                    sb.Append(',');
                sb.AppendFormat("[{0}]", colName);
            }
            sb.AppendFormat(" FROM {0}", args.eventTable);
            OleDbDataReader eventReader = args.dbHandle.DataReader(args.eventTable, sb.ToString());
            // On failure the database handle's status text becomes the analysis status.
            if (eventReader == null)
            {
                args.results = String.Format("{0} Summary:\r\n" + "  Error collecting data.\r\n", routineName);
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            if (eventReader.HasRows == false)
            {
                args.results = String.Format("{0} Summary:\r\n" + "  No events found.\r\n", routineName);
                args.status = "Analysis completed successfully.";
                return true;
            }

            // build a relationship of loop port + shelf to bays, within those bays the references that were found
            cvLoopMaps = new Hashtable();
            cvMirrorMap = new MirrorMap();
            // Ports are already uppercased, so "DP-3A" or "DP-12B" matches; any other port is
            // skipped.
            Regex rgLoopPort = new Regex("^DP-(?<loop>\\d+)(?<letter>(A|B))$");
            int iTotalRefs = 0;

            while (eventReader.Read() == true)
            {
                int iShelf, iBay;
                // The direct casts require string Position, Event Code, Port and AL-PA values and
                // a DateTime Date/Time in every row.
                ExtractShelfBay((String)eventReader["Position"], out iShelf, out iBay);
                String sEventCode = ((String)eventReader["Event Code"]).Trim().ToLower();
                DateTime dtTimeStamp = (DateTime)eventReader["Date/Time"];
                String sPort = ExtractPort((String)eventReader["Port"]);
                String sAlpa = ExtractAlpa((String)eventReader["AL-PA"]);
                Boolean bBelongResult = false;
                // An event is counted only if its code is one of the five timeouts and it falls in
                // the 30-day window; other rows still feed the shelf lists and AL-PA map below.
                if (scEventCodes.Contains(sEventCode) && (dtTimeStamp >= startDate))
                    bBelongResult = true;
                // record any mirror ports separately
                if (sPort.StartsWith("MP"))
                {
                    // Mirror rows never create loop maps, and only counted ones touch the mirror
                    // map.
                    if (bBelongResult == true)
                    {
                        int iTimeouts = GetReferenceCount(eventReader["Reason"] as String);
                        // iTotalRefs counts events, one per row, while the maps add the timeout
                        // count from Reason.
                        if (cvMirrorMap.CountRefs(sPort, sAlpa, iTimeouts, sEventCode))
                            iTotalRefs++;
                    }
                    continue;
                }

                // make sure it's a loop port
                if (rgLoopPort.Match(sPort).Success == false)
                    continue;

                String sPortCurrent = sPort;
                // Derives both sides of the loop, e.g. "DP-3B" gives "DP-3A" and "DP-3B".
                String sPortA = sPort.Substring(0, sPort.Length - 1) + "A";
                String sPortB = sPort.Substring(0, sPort.Length - 1) + "B";

                // make sure we have a loop map for it
                if (cvLoopMaps.ContainsKey(sPortA) == false)
                    cvLoopMaps[sPortA] = new LoopMap(sPortA, scEventCodes);
                ((LoopMap)cvLoopMaps[sPortA]).AddShelfBay(sAlpa, iShelf, iBay);
                // Both sides get the shelf, so A and B list the same shelves and bays. The AL-PA
                // mapping is kept only on the side that reported the event.
                if (cvLoopMaps.ContainsKey(sPortB) == false)
                    cvLoopMaps[sPortB] = new LoopMap(sPortB, scEventCodes);
                ((LoopMap)cvLoopMaps[sPortB]).AddShelfBay(sAlpa, iShelf, iBay);
                ((LoopMap)cvLoopMaps[sPortCurrent]).MapAlpa(sAlpa, iShelf, iBay);
                // Counting after MapAlpa means this row's own mapping is already stored, but
                // CountRefs only uses the map when the row had no position.
                if (bBelongResult == true)
                {
                    int iTimeouts = GetReferenceCount(eventReader["Reason"] as String);
                    if (((LoopMap)cvLoopMaps[sPortCurrent]).CountRefs(sAlpa, iShelf, iBay, iTimeouts, sEventCode))
                        iTotalRefs++;
                }
            }
            eventReader.Close();

            // all the loop ports have been accounted for; package the result into the analysis argument
            OutputAnalysisResults(ref args, iTotalRefs);

            return true;
        }//Analyze()

        /// <summary>
        /// Fills args with a grid table (one row per shelf or controller per port, one column per
        /// bay) and a text summary. It reads cvLoopMaps and cvMirrorMap, so it needs Analyze to
        /// have built them.
        /// </summary>
        private void OutputAnalysisResults(ref AnalysisParameters args, int iProcessedEvents)
        {
            // indicate a grid should be used for this result
            args.displayAsGrid = true;
            // Rows are grouped by the Port cell, which also carries the legend of the count order.
            args.displayGridInGroupBy = true;
            args.displayGridGroupExpanded = true;
            args.displayGridGroupExpandLevel = 0;
            args.columnNamesForGrouping = new String[1];
            args.columnNamesForGrouping[0] = "Port";
            args.columnNameForSorting = ColumnShelfName;
            args.columnNameForIndexing = String.Empty;
            args.columnNameForCounting = String.Empty;
            args.RowHeight = 2;

            // set the data set name
            args.ds.DataSetName = String.Format("Analysis: {0}", routineName);

            // add a table to the data set
            DataTable dt = args.ds.Tables.Add(routineName);
            dt.Columns.Add("Port", typeof(String));
            dt.Columns.Add(ColumnShelfName, typeof(String));
            dt.Columns.Add(ColumnShelfRefs, typeof(String));
            DataRow dr;

            // determine the maximum bay on all loops
            int iMaxBay = 0;
            // Finds the widest loop so the table has enough bay columns for every row.
            IDictionaryEnumerator iter = cvLoopMaps.GetEnumerator();
            while (iter.MoveNext())
            {
                LoopMap loopMap = (LoopMap)iter.Value;
                if (iMaxBay < loopMap.MaxBay)
                    iMaxBay = loopMap.MaxBay;
            }
            // Bay columns start at column index 3, after Port, Shelf Name and Shelf References, so
            // "Bay j" is column 2 + j.
            for (int i = 1; i <= iMaxBay; i++)
                dt.Columns.Add(String.Format("Bay {0}", i), typeof(String));

            // add the rows
            // make references to the port, shelf and bay for each found reference
            List<String> scResults = new List<String>();
            StringBuilder sb = new StringBuilder(128);
            // The legend is the lowercased description of each timeout type joined by '/', in the
            // same order as the counts.
            String timeoutNames = BuildTimeoutNames();

            // -- loop ports first
            iter.Reset();
            // Reuses the enumerator from the max-bay pass.
            while (iter.MoveNext())
            {
                String sPort = (String)iter.Key;
                LoopMap loopMap = (LoopMap)iter.Value;
                for (int i = 0; i < loopMap.ShelfCount; i++)
                {
                    String shelfName;
                    int iShelfNum;
                    // Left at zeros when the shelf has no counts.
                    int[] iBayRefs = new int[Enum.GetValues(typeof(TimeoutTypes)).Length];
                    if (loopMap.GetShelfData(i, out shelfName, ref iBayRefs, out iShelfNum))
                    {
                        dr = dt.NewRow();
                        dr["Port"] = String.Format("{0}\nTotal ({1}) timeouts", loopMap.Port, timeoutNames);
                        dr[ColumnShelfName] = shelfName;
                        sb.Remove(0, sb.Length);
                        int iTotal = 0;
                        foreach (int i2 in iBayRefs)
                        {
                            iTotal += i2;
                            sb.AppendFormat("{0}/", i2);
                        }
                        // Drops the trailing '/'; the arrays always have five slots, so there is
                        // one to drop.
                        sb.Remove(sb.Length - 1, 1);
                        // E.g. counts 2,0,1,0,0 give "3\n(2/0/1/0/0)".
                        dr[ColumnShelfRefs] = String.Format("{0}\n({1})", iTotal, sb.ToString());
                        if (iShelfNum != -1)
                        {
                            // Uses this loop's MaxBay, which is never above iMaxBay, so column 2 +
                            // j always exists.
                            for (int j = 1; j <= loopMap.MaxBay; j++)
                            {
                                iBayRefs = new int[scEventCodes.Count];
                                loopMap.GetBayRefs(iShelfNum, j, ref iBayRefs);
                                iTotal = 0;
                                sb.Remove(0, sb.Length);
                                foreach (int count in iBayRefs)
                                {
                                    iTotal += count;
                                    sb.AppendFormat("{0}/", count);
                                }
                                sb.Remove(sb.Length - 1, 1);
                                // Bay cells with no timeouts stay empty instead of showing zeros.
                                if (iTotal > 0)
                                    dr[2 + j] = String.Format("{0}\n({1})", iTotal, sb.ToString());
                            }
                        }
                        dt.Rows.Add(dr);
                    }
                }
                // Per-port line uses LoopRefs, the sum of timeouts, e.g. "  DP-3A had 4
                // timeouts.".
                scResults.Add(String.Format("  {0} had {1} timeout{2}.\r\n", sPort,
                                            loopMap.LoopRefs, (loopMap.LoopRefs != 1) ? "s" : ""));
            }

            // -- then mirror ports
            Array values = Enum.GetValues(typeof(TimeoutTypes));
            String[] ports, controllers;
            int iMirrorPortTimeouts = 0;
            BuildTimeoutNames();
            // Mirror rows follow, one per port and controller pair, with the controller name in
            // the Shelf Name column and no bay cells.
            int iPortCount = cvMirrorMap.GetPortRefs(out ports, out controllers);
            for (int i = 0; i < iPortCount; i++)
            {
                sb.Remove(0, sb.Length);
                dr = dt.NewRow();
                dr["Port"] = String.Format("{0}\nTotal ({1}) timeouts", ports[i], timeoutNames);
                dr[ColumnShelfName] = controllers[i];
                int iTotal = 0;
                int[] portRef = new int[values.Length];
                cvMirrorMap.GetPortRefs(ports[i], controllers[i], ref portRef);
                foreach (int count in portRef)
                {
                    iTotal += count;
                    sb.AppendFormat("{0}/", count);
                }
                // Running sum across all mirror keys for the single "MP*" summary line.
                iMirrorPortTimeouts += iTotal;
                sb.Remove(sb.Length - 1, 1);
                dr[ColumnShelfRefs] = String.Format("{0}\n({1})", iTotal, sb.ToString());
                dt.Rows.Add(dr);
            }

            // and lastly, build the analysis report
            scResults.Sort();
            args.results += String.Format("{0} Summary:\r\n", routineName);
            // This number counts events, while the per-port lines count timeouts read from Reason,
            // so the two can differ.
            args.results += String.Format("  Analyzed {0} timeout event{1} from the last 30 days.\r\n", iProcessedEvents, (iProcessedEvents != 1) ? "s" : "");
            // Per-port lines were sorted just before, so they appear in port-name order.
            foreach (String sResult in scResults)
                args.results += sResult;
            args.results += String.Format("  MP* had {0} timeout{1}.\r\n", iMirrorPortTimeouts, (iMirrorPortTimeouts != 1) ? "s" : "");
            args.status = "Analysis completed successfully.";
        }//OutputAnalysisResults()

        #endregion

        #region Class Properties

        public override String RoutineName
        {
            get { return routineName; }
        }

        public override AnalysisCategory RoutineCategory
        {
            get { return routineCategory; }
        }

        #endregion

        #region Class Functions

        /// <summary>
        /// Joins each type's GetEnumDesc text, lowercased, with '/', following Enum.GetValues order
        /// to match the count arrays.
        /// </summary>
        private static String BuildTimeoutNames()
        {
            StringBuilder sb = new StringBuilder(128);
            Array values = Enum.GetValues(typeof(TimeoutTypes));
            for (int i = 0; i < values.Length; i++)
            {
                object value = values.GetValue(i);
                sb.AppendFormat("{0}/", AnalysisHelpers.GetEnumDesc((TimeoutTypes)value).ToLower());
            }
            return sb.ToString().Substring(0, sb.Length-1);
        }

        /// <summary>
        /// Normalizes an AL-PA to two lowercase characters: first token only, and a single
        /// character gets a leading zero, e.g. "1 (ctl)" gives "01". Any other length gives
        /// INVALID_ALPA.
        /// </summary>
        private static String ExtractAlpa(String sRawAlpa)
        {
            String sAlpa = sRawAlpa.ToLower().Trim();
            if (sAlpa.IndexOf(' ') != -1)
                sAlpa = sAlpa.Substring(0, sAlpa.IndexOf(' '));
            if (sAlpa.Length == 1)
                sAlpa = "0" + sAlpa;
            if (sAlpa.Length != 2)
                sAlpa = INVALID_ALPA;
            // "00" and "ff" are also treated as no AL-PA.
            if (sAlpa == "00")
                sAlpa = INVALID_ALPA;
            if (sAlpa == "ff")
                sAlpa = INVALID_ALPA;

            return sAlpa;
        }//ExtractAlpa()

        /// <summary>
        /// Uppercases and keeps the first token, e.g. " dp-3a x" gives "DP-3A".
        /// </summary>
        private static String ExtractPort(String sRawPort)
        {
            String sPort = sRawPort.ToUpper().Trim();
            if (sPort.IndexOf(' ') != -1)
                sPort = sPort.Substring(0, sPort.IndexOf(' '));

            return sPort;
        }//ExtractPort()

        /// <summary>
        /// Reads positions that start with "&lt;rack&gt;-&lt;enc&gt;-&lt;bay&gt;", taking the
        /// middle number as the shelf and the last as the bay, e.g. "1-3-12" gives shelf 3, bay 12;
        /// rack is ignored. Text that does not match gives the invalid sentinels.
        /// </summary>
        private static void ExtractShelfBay(String sPositionText, out int iShelf, out int iBay)
        {
            iShelf = INVALID_SHELF;
            iBay = INVALID_BAY;

            // determine if this can even be a shelf/bay position
            Regex rgShelfBay = new Regex("^(?<rack>\\d+)-(?<enc>\\d+)-(?<bay>\\d+)");
            Match mtchShelfBay = rgShelfBay.Match(sPositionText);
            if (mtchShelfBay.Success)
            {
                iShelf = Convert.ToInt32(mtchShelfBay.Groups["enc"].ToString());
                iBay = Convert.ToInt32(mtchShelfBay.Groups["bay"].ToString());
                // Only 1..98 is kept, which keeps shelf and bay keys at two digits.
                if ((iShelf <= 0) || (iShelf >= 99))
                    iShelf = INVALID_SHELF;
                if ((iBay <= 0) || (iBay >= 99))
                    iBay = INVALID_BAY;
            }
        }//ExtractShelfBay()

        /// <summary>
        /// Defaults to 1 timeout per event and uses the number from "Number of timeouts detected:
        /// N" in Reason when present, case-insensitively, e.g. "number of timeouts detected : 4"
        /// gives 4.
        /// </summary>
        private static int GetReferenceCount(string sReason)
        {
            int iRefs = 1;
            if (sReason != null)
            {
                Regex rgxCount = new Regex(@"Number of timeouts detected\s*:\s*(?<cnt>\d+)", RegexOptions.IgnoreCase);
                Match mtchCount = rgxCount.Match(sReason);
                if (mtchCount.Success)
                    iRefs = Convert.ToInt32(mtchCount.Groups["cnt"].ToString());
            }
            return iRefs;
        }//GetReferenceCount()

        /// <summary>
        /// Returns the newest event date plus dDaysOffset, so the window follows the data rather
        /// than the clock.
        /// </summary>
        private static DateTime OffsetFromLatestDate(NavDb navDb, String sTableName, double dDaysOffset)
        {
            DateTime dt = DateTime.MinValue;
            // Takes the newest date below the Access-style #1/1/3000# literal, so dates on or
            // after that are never the anchor.
            String sqlDateQuery = String.Format("SELECT TOP 1 [{0}] FROM {1} WHERE ([{0}] < #1/1/3000#) ORDER BY [{0}] DESC", "Date/Time", sTableName);
            OleDbDataReader dataReader = navDb.DataReader(sTableName, sqlDateQuery);
            if (dataReader != null)
            {
                if ((dataReader.HasRows == true) && (dataReader.Read() == true))
                    dt = (DateTime)dataReader["Date/Time"];
                dataReader.Close();
            }
            // With no rows the date stays DateTime.MinValue, and subtracting days throws; the
            // catch keeps MinValue, so every event then falls inside the window.
            try { dt = dt.AddDays(dDaysOffset); }
            catch { ;}
            return dt;
        }//OffsetFromLatestDate()

        #endregion

    }//LoopPortComm

}//NavAnalysis.Event.Backend
