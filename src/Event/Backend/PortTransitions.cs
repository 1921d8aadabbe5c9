/*
 * Reads controller and port events from an event table with an OLE DB query. It keeps controller
 * boot events and events on ports whose name starts with DP, then splits each port's events into
 * numbered link-state transitions. Analyze builds the query and feeds each row into a
 * PortEventsList, whose own Analyze must run before anything is read back from it. That Analyze
 * copies port-less boot events onto every port the same controller reported, sorts the events,
 * labels transitions and builds summary lines. The labelled events fill a grouped grid table, and
 * the summary lines become the routine's result text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Text;

namespace NavAnalysis.Event.Backend
{
    /// <summary>
    /// Analysis class to identify port link transitions.
    /// </summary>
    public class PortTransitions : AnalysisReportBaseClass
    {
        /// <summary>
        /// Event codes placed in the query's IN list; the codes are lowercase, which matches the
        /// normalisation applied to event codes read from the table. The EC_ constants below repeat
        /// these values, so the two must be kept in step.
        /// </summary>
        readonly string[] eventCodeList = {
            // Controller Boot (&IOS_EC_CNTRLR_BOOT_UP)
            "0303000a",
            // Peer Device Port Unresponsive (&IOS_EC_DEV_PORT_NO_RESP)
            "06014a08",
            // Link Down (&IOS_EC_DEV_DIGITAL_LINK_DOWN)
            "0672002d",
            // Link Up (&IOS_EC_DEV_DIGITAL_LINK_UP)
            "0673002d",
            // Physical Transition? (&IOS_EC_DEV_DIGITAL_PHY_TRANS)
            "0674002d",
            // Device Input Port Degraded (&IOS_EC_DEV_DIGITAL_IN_NOT_OPT)
            "0679002d",
            // Device Output Port Degraded (&IOS_EC_DEV_DIGITAL_OUT_NOT_OPT)
            "067a002d",
            // Input degraded exception (&IOS_EC_DEV_DIGITAL_IN_ERROR)
            "067e002d",
            // Output degraded exception (&IOS_EC_DEV_DIGITAL_OUT_ERROR)
            "067f002d",
            // Port Normal
            "09070005",
            // Port Failure (&IOS_EC_PORT_BYPASSED)
            "09cdc305",
        };
        /// <summary>
        /// Columns named in the SELECT list, in this order; each name must also match a column
        /// lookup in Analyze's read loop.
        /// </summary>
        readonly string[] dbColumns = {
            "Event Code",
            "Port",
            "Controller",
            "Date/Time",
            "Seq #",
            "Description",
            "Position",
            "Reason",
            "Alerts",
        };

        /// <summary>
        /// Shared by the grid column definition, the row fill and the grouping column list, so the
        /// three stay consistent.
        /// </summary>
        private const string ColumnTransition = "Transition";
        /// <summary>
        /// Constant copies of the codes above, needed because switch case labels and the equality
        /// tests in the analysis require compile-time strings.
        /// </summary>
        private const string EC_CntrlrBoot    = "0303000a";
        private const string EC_DevPortNoResp = "06014a08";
        private const string EC_LinkDown      = "0672002d";
        private const string EC_LinkUp        = "0673002d";
        private const string EC_PhyTransition = "0674002d";
        private const string EC_DevInDegraded = "0679002d";
        private const string EC_DevOutDegraded= "067a002d";
        private const string EC_DevInException= "067e002d";
        private const string EC_DevOutException="067f002d";
        private const string EC_PortNormal    = "09070005";
        private const string EC_PortFailed    = "09cdc305";
        #region --- PortEvent Object ---
        /// <summary>
        /// One normalised event row, plus the PortState derived from its event code and the
        /// transition label that IdentifyTransitions fills in later.
        /// </summary>
        internal class PortEvent
        {
            private string      cvEventCode;
            private string      cvPort;
            private string      cvController;
            private DateTime    cvEventTime;
            private int         cvSequenceNum;
            private string      cvDescription;
            private string      cvPosition;
            private string      cvReason;
            private string      cvAlerts;
            private PortState   cvState;
            private string      cvTransition;

            public PortEvent(string sEventCode, string sPort, string sController, 
                             DateTime dtEventTime, int iSequenceNum, string sDescription, 
                             string sPosition, string sReason, string sAlerts)
            {
                cvEventCode = sEventCode;
                cvPort = sPort;
                cvController = sController;
                cvEventTime = dtEventTime;
                cvSequenceNum = iSequenceNum;
                cvDescription = sDescription;
                cvPosition = sPosition;
                cvReason = sReason;
                cvAlerts = sAlerts;
                // Maps the event code to the state this event implies for its port. The four
                // degraded and exception codes leave cvState at its default Unknown, so the
                // transition passes neither treat them as boots nor as transitions; they are only
                // counted.
                switch (sEventCode)
                {
                    case EC_CntrlrBoot: cvState = PortState.Booting; break;
                    case EC_PortNormal: cvState = PortState.Up; break;
                    case EC_PortFailed: cvState = PortState.Down; break;
                    case EC_DevPortNoResp: cvState = PortState.Down; break;
                    case EC_LinkDown: cvState = PortState.Down; break;
                    case EC_LinkUp: cvState = PortState.Up; break;
                    // A physical-transition event counts as Down only if the Reason text contains
                    // this exact, case-sensitive phrase; any other reason counts as Up.
                    case EC_PhyTransition: cvState = sReason.IndexOf("Phy went down") >= 0 ? PortState.Down : PortState.Up; break;
                    case EC_DevInDegraded: break; // device determines the state
                    case EC_DevOutDegraded: break; // device determines the state
                    case EC_DevInException: break; // device determines the state
                    case EC_DevOutException: break; // device determines the state
                    // Codes not listed above become Recovering, which the third pass of
                    // IdentifyTransitions uses as a sign that a Down transition is ending.
                    default: cvState = PortState.Recovering; break;
                }
                // An empty Transition means "not a transition point" until IdentifyTransitions
                // marks the event; the later passes test for emptiness.
                cvTransition = string.Empty;
            }
            public string EventCode         { get { return cvEventCode; } }
            /// <summary>
            /// Port is writable so ReplicateBootEvents can assign a port to a boot event that had
            /// none; Controller is writable so IdentifyTransitions can append the transition count.
            /// </summary>
            public string Port              { get { return cvPort; } set { cvPort = value; } }
            public string Controller        { get { return cvController; } set { cvController = value; } }
            public DateTime EventTime       { get { return cvEventTime; } }
            public int SequenceNum          { get { return cvSequenceNum; } }
            public string Description       { get { return cvDescription; } }
            public string Position          { get { return cvPosition; } }
            public string Reason            { get { return cvReason; } }
            public string Alerts            { get { return cvAlerts; } }
            public PortState State          { get { return cvState; } set { cvState = value; } }
            /// <summary>
            /// Written twice by IdentifyTransitions: first a four-digit index, then the full
            /// display text that GenerateSummary searches.
            /// </summary>
            public string Transition        { get { return cvTransition; } set { cvTransition = value; } }
        }


        /// <summary>
        /// Orders events by port, then controller, then time, then sequence number. Sorting with it
        /// makes each port and controller pair a contiguous run, which IdentifyTransitions needs to
        /// find its groups.
        /// </summary>
        internal class PortEventComparer : IComparer<PortEvent>
        {
            public int Compare(PortEvent peA, PortEvent peB)
            {
                // string.Compare without options is culture-sensitive. Equal values still compare
                // as 0, so grouping holds, but the order of groups follows culture rules.
                int i = string.Compare(peA.Port, peB.Port);
                if (i == 0) { i = string.Compare(peA.Controller, peB.Controller); }
                if (i == 0) { i = DateTime.Compare(peA.EventTime, peB.EventTime); }
                if (i == 0) { i = peA.SequenceNum.CompareTo(peB.SequenceNum); }
                return i;
            }
        }
        #endregion

        #region --- Port Events List ---
        /// <summary>
        /// Up, Down and Booting come from event codes. UpAfterBoot and DownAfterBoot are assigned
        /// only to transitions that directly follow a boot. Unknown is the default and the
        /// placeholder for groups that have no transition.
        /// </summary>
        public enum PortState { Unknown, Up, Down, Failing, Recovering, Booting, UpAfterBoot, DownAfterBoot }

        /// <summary>
        /// Holds the events and derived summary lines for one analysis run. Fill it through
        /// AddPortEvent, call Analyze once, and then read results by index.
        /// </summary>
        internal class PortEventsList
        {
            /// <summary>
            /// Reordered by Sort and extended by ReplicateBootEvents, so indexes are only stable
            /// after Analyze returns.
            /// </summary>
            private List<PortEvent> cvPortEvents;
            /// <summary>
            /// Filled only by GenerateSummary: one line per port that had down transitions,
            /// followed by two device-count lines.
            /// </summary>
            private List<string> cvSummaryLines;

            #region --- Constructors ---
            public PortEventsList()
            {
                cvPortEvents = new List<PortEvent>();
                cvSummaryLines = new List<string>();
            }
            #endregion
            #region --- Public Properties ---
            public int EventCount           { get { return cvPortEvents.Count; } }
            public int SummaryCount         { get { return cvSummaryLines.Count; } }

            /// <summary>
            /// Adds an event to the events list
            /// </summary>
            public void AddPortEvent(string sEventCode, string sPort, string sController,
                                     DateTime dtEventTime, int iSequenceNum, string sDescription,
                                     string sPosition, string sReason, string sAlerts)
            {
                string         svEventCode;
                string         svPort;
                string         svController;
                PortEvent      perEvent;
                // The codes are lowercased to match the EC_ constants. Ports are uppercased and
                // controllers lowercased so that equal values group together regardless of source
                // casing.
                svEventCode = sEventCode.Trim().ToLower();
                svPort = sPort.Trim().ToUpper();
                // Only the text before the first space is kept, e.g. "dp1 (x)" becomes "DP1". An
                // empty or blank port stays empty, which marks a boot event for replication.
                if (svPort.IndexOf(' ') != -1) { svPort = svPort.Substring(0, svPort.IndexOf(' ')); }
                svController = sController.Trim().ToLower();
                if (svController.IndexOf(' ') != -1) { svController = svController.Substring(0, svController.IndexOf(' ')); }
                perEvent = new PortEvent(svEventCode, svPort, svController, dtEventTime, iSequenceNum, sDescription, sPosition, sReason, sAlerts); ;
                cvPortEvents.Add(perEvent);
            }
            /// <summary>
            /// Copies every field of the event at index into the out parameters and returns true.
            /// An out-of-range index gives empty strings, DateTime.MinValue, 0 and Unknown, and
            /// returns false.
            /// </summary>
            public bool RetrievePortEvent(int index, out string sEventCode, out string sPort, out string sController,
                                          out DateTime dtEventTime, out int iSequenceNum, out string sDescription,
                                          out string sPosition, out string sReason, out string sAlerts, out PortState eState, 
                                          out string sTransition)
            {
                bool bRetValue;
                if (index >= 0 && index < cvPortEvents.Count)
                {
                    sEventCode   = cvPortEvents[index].EventCode;
                    sPort        = cvPortEvents[index].Port;
                    sController  = cvPortEvents[index].Controller;
                    dtEventTime  = cvPortEvents[index].EventTime;
                    iSequenceNum = cvPortEvents[index].SequenceNum;
                    sDescription = cvPortEvents[index].Description;
                    sPosition    = cvPortEvents[index].Position;
                    sReason      = cvPortEvents[index].Reason;
                    sAlerts      = cvPortEvents[index].Alerts;
                    eState       = cvPortEvents[index].State;
                    sTransition  = cvPortEvents[index].Transition;
                    bRetValue    = true;
                }
                else
                {
                    sEventCode   = string.Empty;
                    sPort        = string.Empty;
                    sController  = string.Empty;
                    dtEventTime  = DateTime.MinValue;
                    iSequenceNum = 0;
                    sDescription = string.Empty;
                    sPosition    = string.Empty;
                    sReason      = string.Empty;
                    sAlerts      = string.Empty;
                    eState       = PortState.Unknown;
                    sTransition  = string.Empty;
                    bRetValue    = false;
                }
                return bRetValue;
            }
            /// <summary>
            /// Returns an empty string for an out-of-range index rather than throwing.
            /// </summary>
            public string RetrieveSummaryLine(int index)
            {
                string strRetValue;
                if (index >= 0 && index < cvSummaryLines.Count)
                {
                    strRetValue = cvSummaryLines[index];
                }
                else
                {
                    strRetValue = string.Empty;
                }
                return strRetValue;
            }

            /// <summary>
            /// Analyzes the list of events in an attempt to identify port transitions.
            /// </summary>
            public void Analyze()
            {
                // replicate boot events across ports so that we can identify them across all relevant ports
                ReplicateBootEvents();
                // sort the list by port, controller, date/time and seq #
                Sort();
                // identify port transitions
                IdentifyTransitions();
                // generate summary
                GenerateSummary();
            }
            #endregion
            #region --- Private Methods ---
            /// <summary>
            /// Gives each boot event that has no port a port of its own controller, so that the
            /// boot shows up in every affected port's group. The first loop collects the distinct
            /// ports per controller in the order they are first seen.
            /// </summary>
            private void ReplicateBootEvents()
            {
                SortedList<string, List<string>> slPortListByController;

                slPortListByController = new SortedList<string, List<string>>();
                for (int iPE = 0; iPE < cvPortEvents.Count; iPE++)
                {
                    string ctrlr = cvPortEvents[iPE].Controller;
                    string port = cvPortEvents[iPE].Port;
                    // Events with an empty port or controller do not feed the port lists, so a
                    // port-less boot event never lists itself.
                    if (!string.IsNullOrEmpty(port) && !string.IsNullOrEmpty(ctrlr))
                    {
                        if (!slPortListByController.ContainsKey(ctrlr)) { slPortListByController[ctrlr] = new List<string>(); }
                        List<string> lsPortList = slPortListByController[ctrlr];
                        if (!lsPortList.Contains(port))             { lsPortList.Add(port); }
                    }
                }
                // The loop bound is re-read on every pass, so clones appended inside the loop are
                // visited too. They are skipped because their port is no longer empty.
                for (int iPE = 0; iPE < cvPortEvents.Count; iPE++)
                {
                    if (cvPortEvents[iPE].State == PortState.Booting && 
                        string.IsNullOrEmpty(cvPortEvents[iPE].Port) && 
                        slPortListByController.ContainsKey(cvPortEvents[iPE].Controller))
                    {
                        List<string> lsPortList = slPortListByController[cvPortEvents[iPE].Controller];
                        if (lsPortList.Count > 0)
                        {
                            // The original event takes the first port, and each remaining port
                            // gets a fresh copy. With ports DP1, DP2 and DP3, the boot stays on
                            // DP1 and two clones are added.
                            cvPortEvents[iPE].Port = lsPortList[0];
                            for (int iP = 1; iP < lsPortList.Count; iP++)
                            {
                                // The constructor derives Booting again from the copied event
                                // code, so each clone behaves exactly like the original in the
                                // transition passes.
                                PortEvent peClone = new PortEvent(cvPortEvents[iPE].EventCode, lsPortList[iP],
                                                                  cvPortEvents[iPE].Controller, cvPortEvents[iPE].EventTime,
                                                                  cvPortEvents[iPE].SequenceNum, cvPortEvents[iPE].Description, 
                                                                  cvPortEvents[iPE].Position, cvPortEvents[iPE].Reason, 
                                                                  cvPortEvents[iPE].Alerts);
                                cvPortEvents.Add(peClone);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Must run after ReplicateBootEvents so the new clones are placed into their port
            /// groups.
            /// </summary>
            private void Sort()
            {
                PortEventComparer       pec;

                pec = new PortEventComparer();
                cvPortEvents.Sort(pec);
            }

            /// <summary>
            /// Processes one port and controller run at a time. It finds Up and Down points, merges
            /// repeats, gives every event a transition index, and then rewrites Controller and
            /// Transition as display text with counts and the latest time.
            /// </summary>
            private void IdentifyTransitions()
            {
                int                     iStart;
                int                     iEnd;
                int                     iPE;
                List<int>               lsPosition;
                List<PortState>         lsTransitions;
                List<bool>              lbWasBoot;
                int                     iP;
                int                     iTran;
                bool                    bBooted;
                int                     iTransitionMade;

                // sorted events are grouped by port, controller. identify each group (port) separately
                iStart = 0;
                while (iStart < cvPortEvents.Count)
                {
                    // find the end of the group
                    iEnd = iStart;
                    // Group members are compared against the group's first event. Controller is
                    // only rewritten further down, after the group's extent is fixed, so later
                    // groups still compare their raw values.
                    while (iEnd +1 < cvPortEvents.Count &&
                        cvPortEvents[iEnd+ 1].Port       == cvPortEvents[iStart].Port &&
                        cvPortEvents[iEnd + 1].Controller == cvPortEvents[iStart].Controller)
                    {
                        ++iEnd;
                    }
                    // first pass - identify port transitions (resulting port state)
                    bBooted = false;
                    lsPosition = new List<int>();
                    lsTransitions = new List<PortState>();
                    lbWasBoot = new List<bool>();
                    // First pass: lsPosition, lsTransitions and lbWasBoot stay parallel, one entry
                    // per Up or Down event, with a flag for a boot seen since the previous Up or
                    // Down.
                    for (iPE = iStart; iPE <= iEnd; iPE++)
                    {
                        if (cvPortEvents[iPE].State == PortState.Booting)
                        {
                            bBooted = true;
                        }
                        else if (cvPortEvents[iPE].State == PortState.Up || 
                                 cvPortEvents[iPE].State == PortState.Down)
                        {
                            lsPosition.Add(iPE);
                            lsTransitions.Add(cvPortEvents[iPE].State);
                            lbWasBoot.Add(bBooted);
                            // A boot only marks the next Up or Down. Boots with no Up or Down
                            // after them in the group set no flag.
                            bBooted = false;
                        }
                    }
                    // second pass - remove repetitive transitions
                    for (iP = 1; iP < lsTransitions.Count; iP++)
                    {
                        // Second pass: an Up or Down that repeats the previous state without a
                        // boot in between is not a new transition, so the earlier one is dropped.
                        // A repeat that follows a boot is kept as its own transition.
                        if (lsTransitions[iP] == lsTransitions[iP-1] && lbWasBoot[iP] == false)
                        {
                            if (lbWasBoot[iP-1])
                            {
                                // let the later event take the blame
                                lbWasBoot[iP] = true;
                            }
                            // The earlier entry is removed and the later one remains as the
                            // transition point. The removed event keeps an empty Transition, so
                            // the fourth pass attaches it to a neighbouring transition.
                            lsTransitions.RemoveAt(iP - 1);
                            lsPosition.RemoveAt(iP - 1);
                            lbWasBoot.RemoveAt(iP - 1);
                            // Steps back so the entry now at iP is compared with its new
                            // predecessor; a run like Down, Down, Down collapses to its last
                            // event.
                            --iP;
                        }
                    }
                    // third pass - determine range of events that belong to this transition
                    iTran = -1;
                    List<PortState> lsTransState = new List<PortState>();
                    List<DateTime> ldtTransTime = new List<DateTime>();
                    List<int> liTotalCount = new List<int>();
                    List<int> liDegInCount = new List<int>();
                    List<int> liDegOutCount = new List<int>();
                    List<int> liExcInCount = new List<int>();
                    List<int> liExcOutCount = new List<int>();
                    // Marks each surviving transition event with its index "0000", "0001" and so
                    // on, and sets up the per-transition state, latest-time and counter slots.
                    for (iP = 0; iP < lsTransitions.Count; iP++)
                    {
                        iTransitionMade = lsPosition[iP];
                        PortState ps = lsTransitions[iP];
                        // A boot-flagged Up or Down becomes UpAfterBoot or DownAfterBoot, which
                        // only changes the label; the grouping rules treat them as Up and Down.
                        if (lbWasBoot[iP] && ps == PortState.Up) { ps = PortState.UpAfterBoot; }
                        if (lbWasBoot[iP] && ps == PortState.Down) { ps = PortState.DownAfterBoot; }
                        lsTransState.Add(ps);
                        ldtTransTime.Add(DateTime.MinValue);
                        liTotalCount.Add(0);
                        liDegInCount.Add(0);
                        liDegOutCount.Add(0);
                        liExcInCount.Add(0);
                        liExcOutCount.Add(0);
                        cvPortEvents[iTransitionMade].Transition = string.Format("{0:d4}", ++iTran);
                    }
                    // A group with no Up or Down still needs one slot, so every event falls into
                    // transition 0 with state Unknown. lastTranIndex then becomes 0.
                    if (iTran == -1) { 
                        lsTransState.Add(PortState.Unknown); 
                        ldtTransTime.Add(DateTime.MinValue);
                        liTotalCount.Add(0);
                        liDegInCount.Add(0);
                        liDegOutCount.Add(0);
                        liExcInCount.Add(0);
                        liExcOutCount.Add(0);
                        ++iTran; 
                    }
                    // lastTranIndex is the highest transition index; the grouping loop never moves
                    // past it.
                    int lastTranIndex = iTran;
                    iTran = 0;
                    bool bInit = false;
                    // Assigns every event in the group to a transition. Events before the first
                    // marked event join transition 0. After a marked event (bInit true), an
                    // unmarked event that opposes the current state moves early into the next
                    // transition, and bInit false lets the next marked event stay there without
                    // advancing again.
                    for (iPE = iStart; iPE <= iEnd; iPE++)
                    {
                        if (!bInit)
                        {
                            if (!string.IsNullOrEmpty(cvPortEvents[iPE].Transition))
                            {
                                bInit = true;
                            }
                        }
                        else if (string.IsNullOrEmpty(cvPortEvents[iPE].Transition))
                        {
                            // While the current transition is Up, a Down, Failing or Booting event
                            // signals the next transition, so it is grouped with that next
                            // transition as a lead-in.
                            if (lsTransState[iTran] == PortState.Up || lsTransState[iTran] == PortState.UpAfterBoot)
                            {
                                if (iTran < lastTranIndex)
                                {
                                    if (cvPortEvents[iPE].State == PortState.Down ||
                                    cvPortEvents[iPE].State == PortState.Failing ||
                                    cvPortEvents[iPE].State == PortState.Booting)
                                    {
                                        ++iTran;
                                        bInit = false;
                                    }
                                }
                            }
                            else if ((lsTransState[iTran] == PortState.Down || lsTransState[iTran] == PortState.DownAfterBoot) && 
                                     iTran < lastTranIndex &&
                                     (cvPortEvents[iPE].State == PortState.Up ||
                                      cvPortEvents[iPE].State == PortState.Recovering ||
                                      cvPortEvents[iPE].State == PortState.Booting))
                            {
                                // Likewise, after a Down transition, an Up, Recovering or Booting
                                // event opens the next transition. Degraded and exception events
                                // (Unknown) never advance the index.
                                ++iTran;
                                bInit = false;
                            }
                        }
                        else
                        {
                            // A marked event reached while bInit is true starts its own
                            // transition. Example: Boot, Up (0000), Down (0001) puts Boot and Up
                            // in 0 and Down in 1.
                            ++iTran;
                            bInit = true;
                        }
                        // Every event in the group now has a four-digit index that the display
                        // loop below parses back.
                        cvPortEvents[iPE].Transition = string.Format("{0:d4}", iTran);
                        ++liTotalCount[iTran];
                        DateTime dtTime = cvPortEvents[iPE].EventTime;
                        // Each transition records the latest time of any event assigned to it,
                        // starting from DateTime.MinValue.
                        if (dtTime > ldtTransTime[iTran]) { ldtTransTime[iTran] = dtTime; }
                        string evt = cvPortEvents[iPE].EventCode;
                        // These counts feed the Degraded and Exception figures in the transition
                        // text.
                        if (evt == EC_DevInDegraded)  { ++liDegInCount[iTran]; }
                        if (evt == EC_DevOutDegraded) { ++liDegOutCount[iTran]; }
                        if (evt == EC_DevInException) { ++liExcInCount[iTran]; }
                        if (evt == EC_DevOutException) { ++liExcOutCount[iTran]; }
                    }
                    // iTran is reused here as an event index over the group, not as a transition
                    // index.
                    for (iTran = iStart; iTran <= iEnd; iTran++)
                    {
                        int iT = int.Parse(cvPortEvents[iTran].Transition);
                        string stateText = lsTransState[iT].ToString();
                        // Tabs are appended according to the state name so that the "@ time" part
                        // lines up in the grid.
                        switch (lsTransState[iT])
                        {
                            case PortState.Up:                  stateText += "\t\t\t"; break;
                            case PortState.Unknown:
                            case PortState.Down:
                            case PortState.UpAfterBoot:         stateText += "\t\t"; break;
                            case PortState.DownAfterBoot:       stateText += "\t";  break;
                        }
                        // Appends the group's transition count after a tab, e.g. "a\t(3
                        // transitions)". GenerateSummary cuts the controller back at that tab.
                        cvPortEvents[iTran].Controller += string.Format("\t({0} transitions)", lastTranIndex + 1);
                        // Produces text such as "0001: State = Down\t\t@ 2020-Jan-01
                        // 10:00:00.\tEvents(5); Degraded(3/2); Exception(0/0)". Each pair shows
                        // the input count followed by input minus output, so 3 input and 1 output
                        // gives 3/2. Only arguments 3 to 7 of the inner format string are used.
                        cvPortEvents[iTran].Transition = string.Format("{0:d4}: State = {1}@ {2}.\t{3}", iT, stateText,
                                                                       ldtTransTime[iT].ToString("yyyy-MMM-dd HH:mm:ss"),
                                                                       string.Format("Events({3}); Degraded({4}/{5}); Exception({6}/{7})", iT, 0,
                                                                                     ldtTransTime[iT].ToString("yyyy-MMM-dd HH:mm:ss"),
                                                                                     liTotalCount[iT],
                                                                                     liDegInCount[iT], liDegInCount[iT] - liDegOutCount[iT],
                                                                                     liExcInCount[iT], liExcInCount[iT] - liExcOutCount[iT]));
                    }
                    iStart = iEnd + 1;
                }
            }

            /// <summary>
            /// Must run after IdentifyTransitions, because it searches the display text written
            /// there and needs the tab appended to Controller. It builds one line per port that had
            /// down transitions, listing the distinct count per controller, followed by two
            /// device-position counts.
            /// </summary>
            private void GenerateSummary()
            {
                List<string> lsDegradedDevice;
                List<string> lsExceptionDevice;
                SortedList<string, SortedList<string, List<string>>> slPortListByController;

                lsDegradedDevice = new List<string>();
                lsExceptionDevice = new List<string>();
                slPortListByController = new SortedList<string, SortedList<string, List<string>>>();
                for (int i = 0; i < cvPortEvents.Count; i++)
                {
                    // "State = Down" also matches DownAfterBoot. All events in a transition share
                    // the same text, so each down transition is collected once per port and
                    // controller.
                    if (cvPortEvents[i].Transition.IndexOf("State = Down") != -1)
                    {
                        string port = cvPortEvents[i].Port;
                        string ctrlr = cvPortEvents[i].Controller;
                        // Every event was given a tab in its controller text by
                        // IdentifyTransitions, so IndexOf finds one here and the cut leaves the
                        // bare controller name.
                        string ctrlr1 = ctrlr.Substring(0, ctrlr.IndexOf('\t'));
                        string tran = cvPortEvents[i].Transition;
                        if (!slPortListByController.ContainsKey(port)) { slPortListByController[port] = new SortedList<string, List<string>>(); }
                        if (!slPortListByController[port].ContainsKey(ctrlr1)) { slPortListByController[port][ctrlr1] = new List<string>(); }
                        if (!slPortListByController[port][ctrlr1].Contains(tran)) { slPortListByController[port][ctrlr1].Add(tran); }
                    }
                    // Only the input-degraded and input-exception codes count toward the device
                    // totals; duplicates by Position are ignored.
                    if (cvPortEvents[i].EventCode == EC_DevInDegraded)
                    {
                        string pos = cvPortEvents[i].Position;
                        if (!lsDegradedDevice.Contains(pos)) { lsDegradedDevice.Add(pos); }
                    }
                    if (cvPortEvents[i].EventCode == EC_DevInException)
                    {
                        string pos = cvPortEvents[i].Position;
                        if (!lsExceptionDevice.Contains(pos)) { lsExceptionDevice.Add(pos); }
                    }
                }
                // SortedList keys order the lines by port and then by controller.
                foreach (KeyValuePair<string, SortedList<string, List<string>>> p in slPortListByController)
                {
                    string port = p.Key;
                    System.Text.StringBuilder sb = new System.Text.StringBuilder(string.Format("  {0}", port));
                    string sep = " had";
                    foreach (KeyValuePair<string, List<string>> c in p.Value)
                    {
                        string ctrl = c.Key;
                        int transitions = c.Value.Count;
                        // For example: "  DP1 had 2 down transitions on ctrlr(a) & 1 down
                        // transition on ctrlr(b)".
                        sb.AppendFormat("{0} {1} down transition{2} on ctrlr({3})", sep, transitions, transitions == 1 ? string.Empty : "s", ctrl);
                        sep = " &";
                    }
                    sb.Append("\r\n");
                    cvSummaryLines.Add(sb.ToString());
                }
                // These two lines are added on every call, even when no port had a down
                // transition.
                cvSummaryLines.Add(string.Format("  Devices in {0} different position{1} had a degraded link rate.\r\n", lsDegradedDevice.Count, lsDegradedDevice.Count == 1 ? string.Empty : "s"));
                cvSummaryLines.Add(string.Format("  Devices in {0} different position{1} entered an exception state.\r\n", lsExceptionDevice.Count, lsExceptionDevice.Count == 1 ? string.Empty : "s"));
            }
            #endregion
        }
        #endregion

        #region --- IAnalysis Overrides ---
        public const string routineName = "Port Transitions";
        public override string RoutineName { get { return routineName; } }
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Backend;
        public override Analysis.AnalysisCategory RoutineCategory { get { return Analysis.AnalysisCategory.Backend; } }

        /// <summary>
        /// Queries the event table for the listed codes, keeps boot events and DP ports, runs the
        /// analysis and fills args with the grid and summary text. It returns false only when the
        /// data reader could not be obtained; an empty result still returns true.
        /// </summary>
        public override bool Analyze(ref AnalysisParameters args)
        {
            bool bRetValue = false;
            bool bContinue;

            args.results = string.Empty;
            args.status = string.Empty;
            args.displayAsGrid = false;

            // Builds SELECT [Event Code],[Port],... FROM table WHERE [Event Code] IN
            // ("...","..."). The EndsWith checks add a comma before every item except the first,
            // because the builder ends with a space or "(" before the first item.
            StringBuilder sbQuery = new StringBuilder("SELECT ");
            foreach (string s in dbColumns)
            {
                if (sbQuery.ToString().EndsWith("]")) { sbQuery.Append(','); }
                sbQuery.AppendFormat("[{0}]", s);
            }
            sbQuery.AppendFormat(" FROM {0} WHERE [{1}] IN (", args.eventTable, "Event Code");
            foreach (string s in eventCodeList)
            {
                if (sbQuery.ToString().EndsWith("\"")) { sbQuery.Append(','); }
                sbQuery.AppendFormat("\"{0}\"", s);
            }
            sbQuery.Append(')'); 
            // A null reader means the query failed; the database handle's status text is then
            // passed on as args.status.
            OleDbDataReader dataReader = args.dbHandle.DataReader(args.eventTable, sbQuery.ToString());
            if (dataReader == null)
            {
                args.results = string.Format("{0} Summary:\r\n  Error collecting data.\r\n", RoutineName);
                args.status = args.dbHandle.TxtStatus;
                bRetValue = false;
            }
            else if (!dataReader.HasRows)
            {
                args.results = string.Format("{0} Summary:\r\n  No events found.\r\n", RoutineName);
                args.status = "Analysis completed successfully.";
                bRetValue = true;
            }
            else
            {
                // gather data to be analyzed
                PortEventsList eventsList = new PortEventsList();
                // Only Alerts is mapped from DBNull to an empty string; the other columns are cast
                // directly to the types shown.
                while (dataReader.Read())
                {
                    // Lowercased here so the boot-code test below matches the EC_ constant before
                    // AddPortEvent normalises the code again.
                    string eventcode = ((string)dataReader["Event Code"]).Trim().ToLower();
                    string port = (string)dataReader["Port"];
                    string ctrlr = (string)dataReader["Controller"];
                    DateTime eventtime = (DateTime)dataReader["Date/Time"];
                    int seq = (int)dataReader["Seq #"];
                    string descr = (string)dataReader["Description"];
                    string pos = (string)dataReader["Position"];
                    string rsn = (string)dataReader["Reason"];
                    string al = dataReader["Alerts"] == DBNull.Value ? string.Empty : (string)dataReader["Alerts"];
                    // The DP test runs on the raw port text, so leading spaces make it fail, while
                    // AddPortEvent would have trimmed them.
                    if (eventcode == EC_CntrlrBoot || (port.ToUpper().StartsWith("DP")))
                    {   // add event to list for latter analysis
                        eventsList.AddPortEvent(eventcode, port, ctrlr, eventtime, seq, descr, pos, rsn, al);
                    }
                }
                // The reader is closed before the analysis, which works only on the in-memory
                // list.
                dataReader.Close();

                // Analyze runs before the count check; with an empty list it adds only the two
                // zero-count summary lines, and those are not used.
                eventsList.Analyze();

                // check results
                if (eventsList.EventCount == 0)
                {
                    // Reached when the table had rows but none was a boot event or a DP port
                    // event.
                    args.results = string.Format("{0} Summary:\r\n  No events found.\r\n", RoutineName);
                    args.status = "Analysis completed successfully.";
                    bRetValue = true;
                    bContinue = false;
                }
                else { bContinue = true; }
                if (bContinue)
                {
                    // build result table
                    DisplayPortTransitions(args, eventsList);

                    // build summary
                    args.results = string.Format("{0} Summary:\r\n", RoutineName);
                    // The summary lines already carry their own leading spaces and line breaks, so
                    // they are concatenated unchanged.
                    for (int i = 0; i < eventsList.SummaryCount; i++) { args.results += eventsList.RetrieveSummaryLine(i); }

                    // final actions
                    args.status = "Analysis completed successfully.";
                    bRetValue = true;
                }
            }
            return bRetValue;
        }

        /// <summary>
        /// Turns the list into a DataTable in args.ds and sets the grid to group by port,
        /// controller and transition text, so the texts written by IdentifyTransitions appear as
        /// group headers.
        /// </summary>
        private void DisplayPortTransitions(AnalysisParameters args, PortEventsList eventsList)
        {
            args.displayAsGrid = true;
            args.displayGridInGroupBy = true;
            args.displayGridGroupExpanded = true;
            args.displayGridGroupExpandLevel = 0;
            args.columnNamesForGrouping = new string[] { "Port", "Controller", ColumnTransition };
            // Within each group, rows are ordered by time and then by sequence number.
            args.columnNameForSorting = "Date/Time, Seq #";
            args.columnNameForIndexing = string.Empty;
            args.columnNameForCounting = string.Empty;

            args.ds.DataSetName = string.Format("Analysis: {0}", routineName);
            // The table is named after the routine, so adding it to a data set that already holds
            // a table of that name would throw.
            DataTable dt = args.ds.Tables.Add(routineName);
            dt.Columns.Add("Port", typeof(string));
            dt.Columns.Add(ColumnTransition, typeof(string));
            dt.Columns.Add("Controller", typeof(string));
            dt.Columns.Add("Date/Time", typeof(DateTime));
            dt.Columns.Add("Seq #", typeof(int));
            dt.Columns.Add("Description", typeof(string));
            dt.Columns.Add("Position", typeof(string));
            dt.Columns.Add("Reason", typeof(string));
            dt.Columns.Add("Alerts", typeof(string));

            for (int i = 0; i < eventsList.EventCount; i++)
            {
                string evt;
                String port;
                string ctrlr;
                DateTime dt_evt;
                int seq;
                string descr;
                string pos;
                string rsn;
                string al;
                PortState ps;
                string tran;
                // The return value is not checked, because i stays within EventCount.
                eventsList.RetrievePortEvent(i, out evt, out port, out ctrlr, out dt_evt, out seq, out descr, out pos, out rsn, out al, out ps, out tran);
                DataRow row = dt.NewRow();
                row["Port"] = port;
                row[ColumnTransition] = tran;
                row["Controller"] = ctrlr;
                row["Date/Time"] = dt_evt;
                row["Seq #"] = seq;
                row["Description"] = descr;
                row["Position"] = pos;
                row["Reason"] = rsn;
                row["Alerts"] = al;
                dt.Rows.Add(row);
            }
        }
        #endregion
    }
}
