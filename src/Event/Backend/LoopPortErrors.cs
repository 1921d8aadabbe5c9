/*
 * Counts back-end loop events per controller port, shelf and bay from an event log table and shows
 * them as a grouped grid with a text summary. Analyze reads rows whose port has the form DP-,
 * digits, then A or B, and keeps one LoopMap for each controller and port letter. It adds each
 * row's shelf and bay to both the A and B map of that port number, but counts missing-data events
 * and matching sense codes only in the map of the row's own port. It then calls CollectTransErrs,
 * which runs a second query for the two transceiver error codes and fills a TransErrTable keyed by
 * controller, loop letter and shelf. OutputAnalysisResults must run last, because it reads both
 * instance fields that Analyze sets; it writes one grid row per shelf-list entry with a column per
 * bay, plus a summary line for each port with activity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.OleDb;
using System.Text;
using System.Text.RegularExpressions;
using NavDbClassLibrary;

namespace NavAnalysis.Event.Backend
{
    /// <summary>
    /// Analysis routine name: Loop Port Errors
    /// This routine collects and displays a summary count of physical loop events for a controller loop associated
    /// with a shelf relative to the back-end circuit.
    /// </summary>
    public class LoopPortErrors : AnalysisReportBaseClass
    {
        #region Constants

        public const String routineName = "Loop Port Errors";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Backend;

        /// <summary>
        /// Sentinels for a shelf or bay that could not be read from the Position text.
        /// ExtractShelfBay yields them, and the shelf list and all counters skip any row that
        /// carries them.
        /// </summary>
        private const int INVALID_SHELF = -1;
        private const int INVALID_BAY = -1;
        /// <summary>
        /// An empty string marks an ALPA that ExtractAlpa rejected; AddShelfBay then adds no
        /// controller entry for it.
        /// </summary>
        private const String INVALID_PORT = ""; // nothing like 'n/a' for this field
        private const String INVALID_ALPA = ""; // nothing like 'n/a' for this field

        /// <summary>
        /// Event codes selected by CollectTransErrs when it counts transceiver errors.
        /// </summary>
        private const String EventCodeEncTransError1 = "0d8d9011";
        private const String EventCodeEncTransError2 = "0d8d9006";
        /// <summary>
        /// Compared with the trimmed, lowercased event code of each row, so it must stay lowercase.
        /// </summary>
        private const String EventCodeExchMissingData = "061d4709";
        /// <summary>
        /// Prefixes matched with StartsWith against the trimmed, lowercased Sk/Asc/Ascq value. A
        /// row matching either prefix adds one to that bay's sense-code count.
        /// </summary>
        private const String SkAscAscq_0b47 = "b/47/";
        private const String SkAscAscq_0b4b = "b/4b/";

        // the column names do not change and should never be changed unless
        // necessary. Care must be made that the column names are synched up
        // with the macro template sheet. In addition, if the name change is
        // significant, might wish to also update some of the associated
        // analysis names for consistency.
        private const String ColumnShelfName = "Shelf Name";
        /// <summary>
        /// Header of the int column that holds the TransErrTable count for each shelf row.
        /// </summary>
        private const String ColumnTransErrCnt = "Transceiver Errors";

        #endregion

        #region Subclasses

        /// <summary>
        /// Counts transceiver error events per controller, loop letter and shelf. CollectTransErrs
        /// fills it and OutputAnalysisResults reads it back.
        /// </summary>
        internal class TransErrTable
        {
            /// <summary>
            /// Maps a key such as "ctl:A:03" (controller, loop letter, two-digit shelf) to a boxed
            /// int count.
            /// </summary>
            private readonly Hashtable cvTransErrs;

            public TransErrTable()
            {
                cvTransErrs = new Hashtable();
            }

            /// <summary>
            /// Takes the loop letter from the port name first, then from the reason text, and falls
            /// back to A. Rows with an invalid shelf are not counted at all. The port test accepts
            /// an a or b anywhere in the name, so a name containing both letters counts as A, and
            /// the reason text is read only when the port has neither letter.
            /// </summary>
            public void IncrTransErrCnt(String sController, String sPort, String sReason, int iShelf)
            {
                if (iShelf != LoopPortErrors.INVALID_SHELF)
                {
                    char cLoopLetter;

                    // 1. use first method to extract loop letter - from port name
                    if (sPort.IndexOf("a", StringComparison.CurrentCultureIgnoreCase) != -1)
                        cLoopLetter = 'A';
                    else if (sPort.IndexOf("b", StringComparison.CurrentCultureIgnoreCase) != -1)
                        cLoopLetter = 'B';

                    // 2. use second method to extract loop letter - from reason text
                    else if (sReason.IndexOf("loop a ", StringComparison.CurrentCultureIgnoreCase) != -1)
                        cLoopLetter = 'A';
                    else if (sReason.IndexOf("loop b ", StringComparison.CurrentCultureIgnoreCase) != -1)
                        cLoopLetter = 'B';

                    // 3. default to loop a
                    else
                        cLoopLetter = 'A';

                    IncrCount(sController, cLoopLetter, iShelf);
                }
            }

            public int GetTransErrCnt(String sController, Char cLoopLetter, int iShelf)
            {
                // Builds the same key as IncrCount, so a lookup hits only on an exact controller,
                // letter and shelf match. A shelf of -1 formats as "-01", is never stored, and so
                // returns 0.
                String sKey = String.Format("{0}:{1}:{2:D2}", sController, cLoopLetter, iShelf);

                if (cvTransErrs.ContainsKey(sKey))
                    return (int)cvTransErrs[sKey];
                else
                    return 0;
            }

            private void IncrCount(String sController, Char cLoopLetter, int iShelf)
            {
                String sKey = String.Format("{0}:{1}:{2:D2}", sController, cLoopLetter, iShelf);

                // Seeds a missing key with zero so the increment below always finds an int to
                // unbox.
                if (!cvTransErrs.ContainsKey(sKey))
                    cvTransErrs[sKey] = 0;

                cvTransErrs[sKey] = 1 + (int)cvTransErrs[sKey];
            }

        } // class TransErrTable

        /// <summary>
        /// Holds one controller port's view of the back-end circuit: the shelf and controller
        /// entries seen on it, the highest bay number, and two event counters per shelf and bay.
        /// </summary>
        internal class LoopMap
        {
            /// <summary>
            /// Slot positions in each per-bay int[2]: index 0 counts sense-code matches and index 1
            /// counts missing-data events.
            /// </summary>
            private const int INDEX_0B470B4B_CNT = 0;
            private const int INDEX_MISSING_DATA_CNT = 1;

            private String cvPort;
            private int cvMaxBay;

            /// <summary>
            /// Display names such as "Shelf 03" or "Controller 01", kept in first-seen order with
            /// no duplicates. GetShelfData reads them by index.
            /// </summary>
            private StringCollection cvShelfList;
            /// <summary>
            /// Keyed by shelf and bay as "SS-BB"; for example, shelf 3 bay 7 gives "03-07". Each
            /// value is an int[2] of counters.
            /// </summary>
            private Hashtable cvBayStats;

            /// <summary>
            /// Expects the "controller:port" key from MakeLoopMapKey and keeps only the text after
            /// the first colon as the port. With no colon, the port is empty.
            /// </summary>
            public LoopMap(String sControllerAndPort)
            {
                int idx = sControllerAndPort.IndexOf(':');

                String sTempPort = (idx == -1)
                    ? String.Empty
                    : sControllerAndPort.Substring(idx + 1);

                InitLoopMap(sTempPort);
            }

            private void InitLoopMap(String sPort)
            {
                cvPort = sPort;
                cvMaxBay = 0;
                cvShelfList = new StringCollection();
                cvBayStats = new Hashtable();
            }

            /// <summary>
            /// Analyze calls this for both the A and B map of a port number with the same values,
            /// so paired loops end up with the same shelf list and max bay.
            /// </summary>
            public void AddShelfBay(String sAlpa, int iShelf, int iBay)
            {
                // 1. Add controller (if port is a controller port)
                if (sAlpa == "01" || sAlpa == "02")
                {
                    // The ALPA is already exactly two characters here, so this yields "Controller
                    // 01" or "Controller 02".
                    String sTempController = String.Format("Controller {0:D2}", sAlpa);

                    if (!cvShelfList.Contains(sTempController))
                        cvShelfList.Add(sTempController);
                }

                // 2. Add shelf
                if (iShelf != LoopPortErrors.INVALID_SHELF && iBay != LoopPortErrors.INVALID_BAY)
                {
                    // A shelf is listed only when both shelf and bay are valid, while the max bay
                    // below needs only a valid bay.
                    String sTempShelf = String.Format("Shelf {0:D2}", iShelf);

                    if (!cvShelfList.Contains(sTempShelf))
                        cvShelfList.Add(sTempShelf);
                }

                // 3. Set max bay
                if (iBay != LoopPortErrors.INVALID_BAY && iBay > cvMaxBay)
                    cvMaxBay = iBay;
            }

            /// <summary>
            /// Returns false with an empty name and INVALID_SHELF when the index is outside
            /// 0..ShelfCount-1. For a "Shelf NN" entry it parses the two digits after the space, so
            /// "Shelf 03" gives 3. A controller entry keeps INVALID_SHELF, so its bay and
            /// transceiver lookups come back 0.
            /// </summary>
            public bool GetShelfData(int index, out String sShelfName, out int iShelfNum)
            {
                bool bRC;

                bool bIdxTooLow = (index < 0);
                bool bIdxTooHigh = (index >= cvShelfList.Count);
                bool bIdxInvalid = (bIdxTooLow || bIdxTooHigh);

                String sTempShelf = !bIdxInvalid
                    ? cvShelfList[index]
                    : String.Empty;

                bool bTempShelfEmpty = String.IsNullOrEmpty(sTempShelf);

                // Quit if index was invalid
                if (bTempShelfEmpty)
                {
                    sShelfName = String.Empty;
                    iShelfNum = LoopPortErrors.INVALID_SHELF;

                    bRC = false;
                }
                else
                {
                    sShelfName = sTempShelf;

                    bool bIsShelf = sTempShelf.StartsWith("Shelf ");
                    // Shelf numbers are below 99 and were formatted with D2, so exactly two digits
                    // follow the space.
                    iShelfNum = bIsShelf
                        ? Convert.ToInt32(sTempShelf.Substring(1 + sTempShelf.IndexOf(' '), 2))
                        : LoopPortErrors.INVALID_SHELF;

                    bRC = true;
                }

                return bRC;
            }

            /// <summary>
            /// Returns false and counts nothing when shelf or bay is invalid; otherwise it creates
            /// the bay's counter pair on first use.
            /// </summary>
            public bool Incr0B470B4BCount(int iShelf, int iBay)
            {
                bool bRC = false;

                if (iShelf != LoopPortErrors.INVALID_SHELF && iBay != LoopPortErrors.INVALID_BAY)
                {
                    String sTempKey = String.Format("{0:D2}-{1:D2}", iShelf, iBay);

                    if (cvBayStats[sTempKey] == null)
                        cvBayStats[sTempKey] = new int[] { 0, 0 };

                    int[] iTempStats = (int[])cvBayStats[sTempKey];
                    iTempStats[INDEX_0B470B4B_CNT]++;

                    bRC = true;
                }

                return bRC;
            }

            /// <summary>
            /// Returns 0 for a shelf and bay that were never counted, including the INVALID_SHELF
            /// lookups made for controller rows.
            /// </summary>
            public int GetBay0B470B4BCnt(int iShelf, int iBay)
            {
                String sTempKey = String.Format("{0:D2}-{1:D2}", iShelf, iBay);

                if (cvBayStats[sTempKey] == null)
                    return 0;

                int[] iTempStats = (int[])cvBayStats[sTempKey];
                return iTempStats[INDEX_0B470B4B_CNT];
            }

            /// <summary>
            /// Follows the same rules as Incr0B470B4BCount but increments the missing-data slot.
            /// </summary>
            public bool IncrMissingDataCount(int iShelf, int iBay)
            {
                bool bRC = false;

                if (iShelf != LoopPortErrors.INVALID_SHELF && iBay != LoopPortErrors.INVALID_BAY)
                {
                    String sTempKey = String.Format("{0:D2}-{1:D2}", iShelf, iBay);

                    if (cvBayStats[sTempKey] == null)
                        cvBayStats[sTempKey] = new int[] { 0, 0 };

                    int[] iTempStats = (int[])cvBayStats[sTempKey];
                    iTempStats[INDEX_MISSING_DATA_CNT]++;

                    bRC = true;
                }

                return bRC;
            }

            /// <summary>
            /// Reads the missing-data slot, or returns 0 when the shelf and bay were never counted.
            /// </summary>
            public int GetBayMissingDataCnt(int iShelf, int iBay)
            {
                String sTempKey = String.Format("{0:D2}-{1:D2}", iShelf, iBay);

                if (cvBayStats[sTempKey] == null)
                    return 0;

                int[] iTempStats = (int[])cvBayStats[sTempKey];
                return iTempStats[INDEX_MISSING_DATA_CNT];
            }

            // -------------------------------------------------------------------------
            // accessor properties follow ...
            // -------------------------------------------------------------------------
            public int MaxBay
            {
                get { return cvMaxBay; }
            }

            public String Port
            {
                get { return cvPort; }
            }

            public int ShelfCount
            {
                get { return cvShelfList.Count; }
            }
        } // class LoopMap

        #endregion

        #region Command Handlers

        public override string RoutineName
        {
            get { return routineName; }
        }

        public override Analysis.AnalysisCategory RoutineCategory
        {
            get { return Analysis.AnalysisCategory.Backend; }
        }

        /// <summary>
        /// defines the works of reading NAA EventAnalysis log table and processing the events found
        /// </summary>
        /// <returns></returns>
        public override bool Analyze(ref AnalysisParameters args)
        {
            OleDbDataReader drQuery;
            Regex reLine;
            Match matchLine;
            StringBuilder sbQuery;

            // Clears the outputs first, so each early return below leaves only its own message.
            args.results = string.Empty;
            args.status = string.Empty;
            args.displayAsGrid = false;

            // build the WHERE condition (centric to this analysis)
            sbQuery = new StringBuilder("SELECT ");
            // Each column after the first is preceded by a comma, which is detected by the builder
            // ending in "]". The result reads SELECT [Event Code],[Controller],... and so on.
            foreach (String col in dbColumns)
            {
                if (sbQuery.ToString().EndsWith("]"))
                    sbQuery.Append(',');

                sbQuery.AppendFormat("[{0}]", col);
            }
            // Only rows whose Port starts with DP- are read; the regex below narrows them further.
            sbQuery.AppendFormat(" FROM {0} WHERE ([{1}] LIKE 'DP-%')", args.eventTable, "Port");

            // run the query to read the event log data
            drQuery = args.dbHandle.DataReader(args.eventTable, sbQuery.ToString());

            // A null reader means the query failed. The database handle's status text is passed
            // back and Analyze returns false.
            if (drQuery == null)
            {
                args.results = String.Format(
                    "{0} Summary:\r\n" +
                    "  Error collecting data.\r\n",
                    routineName);

                args.status = args.dbHandle.TxtStatus;

                return false;
            }

            // An empty result still counts as a successful run, with no grid.
            if (!drQuery.HasRows)
            {
                args.results = String.Format(
                    "{0} Summary:\r\n" +
                    "  No events found.\r\n",
                    routineName);

                args.status = "Analysis completed successfully.";

                return true;
            }

            // do the analysis in three steps ...
            cvLoopMaps = new Hashtable();
            // Accepts only a port made of DP-, digits and a final A or B, such as "DP-1A". Any
            // other DP- row is skipped entirely.
            reLine = new Regex(@"^DP-(?<loop>\d+)(?<letter>(A|B))$");

            while (drQuery.Read())
            {
                int iShelfNum;
                int iBayNum;

                // Shelf and bay may come back as INVALID_SHELF or INVALID_BAY, which AddShelfBay
                // and the counters then ignore.
                ExtractShelfBay((String)drQuery["Position"], out iShelfNum, out iBayNum);

                // Event code and sense fields are trimmed and lowercased so they compare equal to
                // the lowercase constants.
                String sEventCode = ((String)drQuery["Event Code"]).Trim().ToLower();
                String sControllerName = ExtractController((String)drQuery["Controller"]);
                String sPortName = ExtractPort((String)drQuery["Port"]);

                String sSkAscAscq = ((String)drQuery["Sk/Asc/Ascq"]).Trim().ToLower();
                // Normalised to two lowercase characters, or INVALID_ALPA.
                String sAlpa = ExtractAlpa((String)drQuery["AL-PA"]);

                // ExtractPort has already uppercased the port, so the uppercase letters in the
                // regex match input written in either case.
                matchLine = reLine.Match(sPortName);

                if (matchLine.Success)
                {
                    String sPort = sPortName;
                    // Replaces the last character to get both loop names of one port number; for
                    // example, DP-1B gives DP-1A and DP-1B.
                    String sPortA = sPort.Substring(0, sPort.Length - 1) + 'A';
                    String sPortB = sPort.Substring(0, sPort.Length - 1) + 'B';

                    // 1. Do mapping of back-end circuit:
                    //    - Associate each Controller+Port with Shelf+Bays found in issue.

                    String sLoopMapKeyA = MakeLoopMapKey(sControllerName, sPortA);

                    // Each map is created the first time its key appears. Both keys exist before
                    // the stats step, so the lookup by the row's own key there always finds a map.
                    if (!cvLoopMaps.ContainsKey(sLoopMapKeyA))
                        cvLoopMaps[sLoopMapKeyA] = new LoopMap(sLoopMapKeyA);

                    ((LoopMap)cvLoopMaps[sLoopMapKeyA]).AddShelfBay(sAlpa, iShelfNum, iBayNum);

                    String sLoopMapKeyB = MakeLoopMapKey(sControllerName, sPortB);

                    if (!cvLoopMaps.ContainsKey(sLoopMapKeyB))
                        cvLoopMaps[sLoopMapKeyB] = new LoopMap(sLoopMapKeyB);

                    ((LoopMap)cvLoopMaps[sLoopMapKeyB]).AddShelfBay(sAlpa, iShelfNum, iBayNum);

                    // 2. Collect stats
                    String sLoopMapKey = MakeLoopMapKey(sControllerName, sPort);

                    // 2.1. event code: 061d4709 - general event code

                    if (sEventCode == LoopPortErrors.EventCodeExchMissingData)
                        ((LoopMap)cvLoopMaps[sLoopMapKey]).IncrMissingDataCount(iShelfNum, iBayNum);

                    // 2.2. sense code: 0b47 or 0b4b

                    if (sSkAscAscq.StartsWith(LoopPortErrors.SkAscAscq_0b47) || sSkAscAscq.StartsWith(LoopPortErrors.SkAscAscq_0b4b))
                        ((LoopMap)cvLoopMaps[sLoopMapKey]).Incr0B470B4BCount(iShelfNum, iBayNum);
                }
            }

            // The reader is closed before CollectTransErrs opens its own query.
            drQuery.Close();

            // Stored in an instance field because OutputAnalysisResults reads it together with
            // cvLoopMaps.
            cvTransErrTable = CollectTransErrs(args.dbHandle, args.eventTable);

            OutputAnalysisResults(args);

            return true;
        }


        /// <summary>
        /// reads the transceiver error events from the log table and counts them per controller, loop and shelf
        /// </summary>
        /// <returns></returns>
        private static TransErrTable CollectTransErrs(NavDbClassLibrary.NavDb navDb, String sTableName)
        {
            // Returns an empty table, never null, when the query fails or finds nothing, so every
            // later lookup then yields 0.
            TransErrTable transErrTable = new TransErrTable();

            // Selects only the four columns read below, for rows whose Event Code is one of the
            // two transceiver error codes.
            String sTempQuery = String.Format(
                "SELECT [{0}], [{1}], [{2}], [{3}] FROM {4} WHERE [{5}] IN ('{6}', '{7}')",
                "Controller",
                "Port",
                "Position",
                "Reason",
                sTableName,
                "Event Code",
                LoopPortErrors.EventCodeEncTransError1,
                LoopPortErrors.EventCodeEncTransError2);

            OleDbDataReader drQuery;
            drQuery = navDb.DataReader(sTableName, sTempQuery);

            if (drQuery != null)
            {
                if (drQuery.HasRows)
                {
                    while (drQuery.Read())
                    {
                        int iShelfNum;
                        int iBayNum;

                        ExtractShelfBay((String)drQuery["Position"], out iShelfNum, out iBayNum);

                        String sControllerName = ExtractController((String)drQuery["Controller"]);
                        String sPortName = ExtractPort((String)drQuery["Port"]);
                        String sReasonText = (String)drQuery["Reason"];

                        // count shelf errors per controller and loop
                        transErrTable.IncrTransErrCnt(sControllerName, sPortName, sReasonText, iShelfNum);
                    } // while (drQuery.Read())
                }

                // Closed whether or not any rows were found.
                drQuery.Close();
            }

            return transErrTable;
        } // CollectTransErrs


        /// <summary>
        /// Lowercases, trims and keeps the first word, pads a single character with a leading zero,
        /// then rejects anything not two characters long, plus the values "00" and "ff". For
        /// example, " 1 xyz" gives "01" and "1ab" gives INVALID_ALPA.
        /// </summary>
        private static String ExtractAlpa(String sRawAlpa)
        {
            String sAlpa = sRawAlpa.ToLower().Trim();

            if (sAlpa.IndexOf(' ') != -1)
                sAlpa = sAlpa.Substring(0, sAlpa.IndexOf(' '));

            if (sAlpa.Length == 1)
                sAlpa = String.Format("0{0}", sAlpa);

            if (sAlpa.Length != 2)
                sAlpa = LoopPortErrors.INVALID_ALPA;

            if (sAlpa == "00")
                sAlpa = LoopPortErrors.INVALID_ALPA;

            if (sAlpa == "ff")
                sAlpa = LoopPortErrors.INVALID_ALPA;

            return sAlpa;
        }

        /// <summary>
        /// Returns the lowercased first word. The same output feeds both the loop map keys and the
        /// transceiver keys, which is what lets the two match up.
        /// </summary>
        private static String ExtractController(String sRawController)
        {
            String sController = sRawController.ToLower().Trim();

            if (sController.IndexOf(' ') != -1)
                sController = sController.Substring(0, sController.IndexOf(' '));

            return sController;
        }

        /// <summary>
        /// Returns the uppercased first word, so "dp-1a (x)" gives "DP-1A".
        /// </summary>
        private static String ExtractPort(String sRawPort)
        {
            String sPort = sRawPort.ToUpper().Trim();

            if (sPort.IndexOf(' ') != -1)
                sPort = sPort.Substring(0, sPort.IndexOf(' '));

            return sPort;
        }

        /// <summary>
        /// Reads rack-shelf-bay at the start of the position text and ignores the rack; for
        /// example, "2-05-11" gives shelf 5 and bay 11. Both outputs start invalid and stay so when
        /// the text does not match. A number of 99 or more is also set invalid, which keeps shelf
        /// and bay to two digits.
        /// </summary>
        private static void ExtractShelfBay(String sPositionText, out int iShelf, out int iBay)
        {
            iShelf = LoopPortErrors.INVALID_SHELF;
            iBay = LoopPortErrors.INVALID_BAY;

            Regex reLine = new Regex(@"^(?<rack>\d+)-(?<enc>\d+)-(?<bay>\d+)");
            Match matchLine = reLine.Match(sPositionText);

            if (matchLine.Success)
            {
                iShelf = Convert.ToInt32(matchLine.Groups["enc"].ToString());
                iBay = Convert.ToInt32(matchLine.Groups["bay"].ToString());

                // eh - check for invalid values of shelf and bay numbers!!!
                if (iShelf < 0 || iShelf >= 99)
                    iShelf = LoopPortErrors.INVALID_SHELF;

                if (iBay < 0 || iBay >= 99)
                    iBay = LoopPortErrors.INVALID_BAY;
            }
        }

        /// <summary>
        /// Produces keys shaped "controller:port", which the LoopMap constructor and
        /// OutputAnalysisResults split again at the first colon.
        /// </summary>
        private static String MakeLoopMapKey(String sController, String sPort)
        {
            return String.Format("{0}:{1}", sController, sPort);
        }

        /// <summary>
        /// Turns the collected maps into one grid table, grouped by controller and port and sorted
        /// by shelf name, then appends the sorted text summary to args.results.
        /// </summary>
        private void OutputAnalysisResults(AnalysisParameters args)
        {
            args.displayAsGrid = true;

            args.displayGridInGroupBy = true;
            args.displayGridGroupExpanded = true;
            args.displayGridGroupExpandLevel = 1;
            args.columnNamesForGrouping = new[] { "Controller", "Port" };
            args.columnNameForSorting = ColumnShelfName;
            // the siteReport.columnNameForIndexing should have already been set from the NewEvents
            // portion of the analysis - we want to override that selection
            args.columnNameForIndexing = String.Empty;
            // we display the Count column, which still represents a count of the number of row
            // appearing in display grid; ensure Count appears as last column
            args.columnNameForCounting = String.Empty;

            args.ds.DataSetName = string.Format("Analysis: {0}", routineName);
            DataTable dtTempGrid = args.ds.Tables.Add(routineName);

            // The four fixed columns come first, so bay n lands at column index 4 + n in the loop
            // below.
            dtTempGrid.Columns.Add("Controller", typeof(String));
            dtTempGrid.Columns.Add("Port", typeof(String));
            dtTempGrid.Columns.Add(ColumnShelfName, typeof(String));
            dtTempGrid.Columns.Add(ColumnTransErrCnt, typeof(int));

            DataRow row;

            //
            // figure out max bay
            //
            int iMaxBay = 0;

            // The first pass finds the highest bay across all maps so every row shares one set of
            // Bay columns. For example, maps with max bays 5 and 9 produce columns Bay 0 through
            // Bay 9.
            IDictionaryEnumerator enumLoopMaps = cvLoopMaps.GetEnumerator();

            while (enumLoopMaps.MoveNext())
            {
                LoopMap loopMap = (LoopMap)enumLoopMaps.Value;

                if (iMaxBay < loopMap.MaxBay)
                    iMaxBay = loopMap.MaxBay;
            }

            for (int bay = 0; bay <= iMaxBay; bay++)
                dtTempGrid.Columns.Add(String.Format("Bay {0}", bay), typeof(String));

            //
            // add tabular data to table
            //
            List<String> tempResults = new List<String>();

            // Rewinds the same enumerator for the second pass over the maps.
            enumLoopMaps.Reset();

            while (enumLoopMaps.MoveNext())
            {
                String sMapKey = (String)enumLoopMaps.Key;

                // Splits the map key back into controller and port at the first colon.
                int iColon = sMapKey.IndexOf(':');

                String sController = (iColon == -1)
                    ? sMapKey
                    : sMapKey.Substring(0, iColon);

                String sPort = (iColon == -1)
                    ? String.Empty
                    : sMapKey.Substring(iColon + 1);

                LoopMap loopMap = (LoopMap)enumLoopMaps.Value;

                // loop activity count
                int iLoopActivityCnt = 0;

                // get current letter
                char cLetter = sPort[sPort.Length - 1];

                // shelves
                for (int i = 0; i < loopMap.ShelfCount; i++)
                {
                    int iShelfNum;
                    String sShelfName;

                    // Every shelf-list entry becomes one row, controller entries included.
                    // Controller entries carry INVALID_SHELF, so all their counts read 0.
                    if (loopMap.GetShelfData(i, out sShelfName, out iShelfNum))
                    {
                        row = dtTempGrid.NewRow();

                        row["Controller"] = sController;
                        // The legend describes the cell format used in the bay columns:
                        // missing-data count, a slash, then sense-code count.
                        row["Port"] = String.Format("{0}  (missing data count/0b47 or 0b4b count)", loopMap.Port);
                        row[ColumnShelfName] = sShelfName;

                        // Looks up by the last letter of this map's port, so the A and B maps of
                        // one port number each show their own loop's transceiver count.
                        int iTransErrCnt = cvTransErrTable.GetTransErrCnt(sController, cLetter, iShelfNum);
                        row[ColumnTransErrCnt] = iTransErrCnt;
                        // The activity total adds transceiver counts and both bay counters. It
                        // only decides whether this port gets a summary line.
                        iLoopActivityCnt += iTransErrCnt;

                        // bays
                        for (int bay = 0; bay <= loopMap.MaxBay; bay++)
                        {
                            // Iterates up to this map's own MaxBay rather than the global one, so
                            // higher bay columns stay empty in this row.
                            int i0B470B4BCnt = loopMap.GetBay0B470B4BCnt(iShelfNum, bay);
                            int iMissingDataCnt = loopMap.GetBayMissingDataCnt(iShelfNum, bay);

                            // update loop activity count
                            iLoopActivityCnt += (i0B470B4BCnt + iMissingDataCnt);
                            // set the value in the row buffer

                            if (i0B470B4BCnt != 0 || iMissingDataCnt != 0)
                            {
                                String sSign;

                                // Prefixes the cell with the sign of missing-data count minus
                                // sense-code count. For example, 3 and 1 give "+  3/1", 1 and 3
                                // give "-  1/3", and equal counts get three spaces. A bay with
                                // both counts at zero stays blank.
                                switch (Math.Sign(iMissingDataCnt - i0B470B4BCnt))
                                {
                                    case -1:
                                        sSign = String.Format("-  {0}/{1}", iMissingDataCnt, i0B470B4BCnt);
                                        break;
                                    case 0:
                                        sSign = String.Format("   {0}/{1}", iMissingDataCnt, i0B470B4BCnt);
                                        break;
                                    case 1:
                                        sSign = String.Format("+  {0}/{1}", iMissingDataCnt, i0B470B4BCnt);
                                        break;
                                    default:
                                        sSign = String.Format("   {0}/{1}", iMissingDataCnt, i0B470B4BCnt);
                                        break;
                                }

                                // Bay columns start right after the four fixed columns.
                                row[4 + bay] = sSign;
                            }
                        }

                        dtTempGrid.Rows.Add(row);
                    }
                }

                // only display summary if there is some loop activity
                if (iLoopActivityCnt > 0)
                    tempResults.Add(String.Format("  Controller({0})+Port({1}) had {2} event{3} of interest.\r\n", sController, sPort, iLoopActivityCnt, iLoopActivityCnt != 1 ? "s" : ""));
            }

            // sort the results array of strings
            tempResults.Sort();

            // build the results text
            args.results += string.Format("{0} Summary:\r\n", routineName);

            // The text summary lists only ports with activity, while the grid still holds every
            // row.
            if (tempResults.Count == 0)
                args.results += "  No events found.\r\n";
            else
                foreach (String entry in tempResults)
                    args.results += entry;

            args.status = "Analysis completed successfully.";
        }

        #endregion

        #region Instance Variables

        /// <summary>
        /// Rebuilt on each Analyze call and keyed by "controller:port". It holds a LoopMap for both
        /// letters of every matching DP port seen.
        /// </summary>
        private Hashtable cvLoopMaps;
        private TransErrTable cvTransErrTable;

        /// <summary>
        /// The columns read by the main query; Analyze indexes the reader by these names.
        /// </summary>
        private readonly String[] dbColumns = new String[] {
            "Event Code",
            "Controller",
            "Port",
            "Position",
            "Sk/Asc/Ascq",
            "AL-PA"
        };

        #endregion
    } // class LoopPortErrors
} // namespace NavAnalysis.Event.Backend
