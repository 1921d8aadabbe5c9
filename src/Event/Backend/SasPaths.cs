/*
 * Builds a per-port report of SAS phy failures and degradations from an event table, but only when
 * some Baselevel value names an HSV340 or HSV360 controller. Analyze runs the loaders in a fixed
 * order. The port loader first creates one SasMap per DP port side, and the later loaders look
 * those maps up directly by port name. The loaders add controller and shelf names, the widest bay
 * number, the connection order along each port, and per-phy counts from four event codes. The maps
 * are then turned into a grouped data grid and a one-line-per-port summary. Each SasMap nests
 * counts by controller or shelf name, then connector or bay name, then phy number.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Data.OleDb;
using System.Text.RegularExpressions;

namespace NavAnalysis.Event.Backend
{
    /// <summary>
    /// Report analysis that overrides the name and category properties and Analyze. All of its
    /// state lives in the map list built during one Analyze call, so the instance holds only
    /// constants.
    /// </summary>
    public class SasPaths : AnalysisReportBaseClass
    {
        #region analysis data

        /// <summary>
        /// Used as the summary heading, in the dataset name and as the results table name.
        /// </summary>
        public const string routineName = "SAS Paths";                      // name of this analysis
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Backend;         // category of this panel's analysis

        #endregion

        #region private consts

        // private member data
        private readonly string[] dbColumns = { "Event Code", 
                                                "Port", 
                                                "Controller", 
                                                "Position", 
                                                "Reason" };
        /// <summary>
        /// Joined into the IN list of the event query in LoadSasPathEvents, whose switch handles
        /// exactly these four codes. The enclosure layout code is not included because
        /// LoadCntrlrShelfOrder queries it separately.
        /// </summary>
        private readonly string[] pathEventCodes = { EC_CntrlrPhyTrans,     // "Controller <ID> encountered physical link transition"
                                                     EC_DevDegraded,        // "Device x-y-z is degraded"
                                                     EC_SasConnChange,      // "Connector A1..B2 entered non-OK condition ..." and "Condition on Connector A1..B2 has been..."
                                                     EC_PhyWontStart };     // "Controller <ID> has a non-operational path to port <Port Side> ..."

        /// <summary>
        /// A shelf number of 7 yields "E7". The leading 'E' is what ReverseShelvesOnly uses to tell
        /// shelf entries from controller entries.
        /// </summary>
        private const string SHELF_NAME_FORMAT = "E{0}";
        private const string BAY_NAME_FORMAT = "Bay {0}";
        /// <summary>
        /// Zero is the "no value" sentinel, because ExtractShelfBay maps unparsed or out-of-range
        /// numbers to it. The bay-name and shelf-name builders skip it.
        /// </summary>
        private const int INVALID_SHELF = 0;
        private const int INVALID_BAY = 0;
        /// <summary>
        /// Exclusive upper bounds, so valid shelves are 1 to 99 and valid bays are 1 to 49.
        /// </summary>
        private const int MAX_SHELF = 100;
        private const int MAX_BAY = 50;

        /// <summary>
        /// Its Reason text lists the controllers and enclosures in cabling order, which is parsed
        /// into the path order for each port.
        /// </summary>
        private const string EC_EncLayoutChange = "0678002d";               // "Enclosure device named ... has been added/removed/etc."
        private const string EC_CntrlrPhyTrans = "0674002d";                // "Controller <ID> encountered physical link transition; ..."
        private const string EC_DevDegraded = "0679002d";                   // "Device x-y-z is degraded; <>; Channel <P1/P2>; ..."
        private const string EC_SasConnChange = "067c002d";                 // "Connector A1..B2 entered non-OK condition ..." and "Condition on Connector A1..B2 has been..."
        private const string EC_PhyWontStart = "068b002d";                  // "Controller <ID> has a non-operational path to port <Port Side> ..."
        #endregion

        #region public properties

        // abstract property overrides
        public override string RoutineName { get { return routineName; } }
        public override Analysis.AnalysisCategory RoutineCategory { get { return Analysis.AnalysisCategory.Backend; } }

        #endregion

        #region public methods

        /// <summary>
        /// Every branch sets the same status and returns true. A null map list means the backend is
        /// not SAS, while an empty list means no DP port values were found. The three outcomes
        /// produce different summaries.
        /// </summary>
        public override bool Analyze(ref AnalysisParameters args)
        {
            // Outputs are reset first so nothing from a previous run stays in the results when one
            // of the early branches is taken.
            args.results = string.Empty;
            args.status = string.Empty;
            args.displayAsGrid = false;

            bool bReturn;
            SortedList<string, SasMap> mapList;

            // make sure this EVA is the right type for this analysis
            if (!SasBackend(ref args))
            {
                // Null, rather than an empty list, lets the checks below tell "not a SAS backend"
                // apart from "SAS backend with no port events".
                mapList = null;
            }
            else
            {
                mapList = new SortedList<string, SasMap>();

                // The order matters. The later loaders index mapList by port without checking, so
                // the maps must exist first. LoadShelfBayInfo sets MaxBay, which DisplaySasMaps
                // relies on, and LoadCntrlrShelfOrder replaces each map's path list before events
                // are counted.
                LoadPortInfo(ref args, ref mapList);
                LoadCntrlrInfo(ref args, ref mapList);
                LoadShelfBayInfo(ref args, ref mapList);
                LoadCntrlrShelfOrder(ref args, ref mapList);
                LoadSasPathEvents(ref args, ref mapList);
            }

            if (null == mapList)    // no SAS backend, bail out
            {
                args.results = string.Format("{0} Summary:\r\n  This EVA has no SAS backend (i.e. HSV340/HSV360).\r\n", routineName);
                args.status = "Analysis completed successfully.";
                bReturn = true;
            }
            else if (0 == mapList.Keys.Count)
            {
                // This branch is reached when no Port value matched the DP-digit-A/B pattern, so
                // no maps were created.
                args.results = string.Format("{0} Summary:\r\n  No backend events found.\r\n", routineName);
                args.status = "Analysis completed successfully.";
                bReturn = true;
            }
            else
            {
                // DisplaySasMaps reads mapList.Values[0], so it must only run once the count check
                // above has shown at least one map exists.
                DisplaySasMaps(args, mapList);

                args.results = string.Format("{0} Summary:\r\n", routineName);
                foreach (SasMap mapO in mapList.Values)
                {
                    // TotalRefCnt counts successful AddPhyReference calls for the port. The
                    // summary lists the ports in the SortedList's key order.
                    args.results += string.Format("  {0} had {1} instances where a phy went down or was degraded.\r\n", mapO.Port, mapO.TotalRefCnt);
                }
                args.status = "Analysis completed successfully.";
                bReturn = true;
            }

            return bReturn;
        }

        #endregion

        #region Worker functions

        // private methods

        // Is this a SAS backend?
        private static bool SasBackend(ref AnalysisParameters args)
        {
            // The result is true if any distinct Baselevel value contains either model string. It
            // stays false when the reader is null or returns no rows.
            bool bSas = false;
            string sQuery = string.Format("SELECT DISTINCT [{0}] FROM {1}",
                                          "Baselevel",
                                          args.eventTable);

            OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sQuery);
            if (null != reader)
            {
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        string sBaseLevel = (string)reader["Baselevel"];
                        // The loop keeps reading after a match. That changes nothing, because the
                        // flag is never set back to false.
                        if (((-1) != sBaseLevel.IndexOf("HSV340")) ||
                            ((-1) != sBaseLevel.IndexOf("HSV360")))
                        {
                            bSas = true;
                        }
                    }
                }
                reader.Close();
            }

            return bSas;
        }

        // use this analysis' query to determine the list of physical ports that are involved in this type of analysis
        private void LoadPortInfo(ref AnalysisParameters args, ref SortedList<string, SasMap> mapList)
        {
            // Anchored at the start of the value, so "DP-2B" and longer values that start the same
            // way both give num = "2". Only a single digit is captured.
            Regex regex = new Regex(@"^DP-(?<num>\d)(A|B)");
            string sQuery = string.Format("SELECT DISTINCT [{0}] FROM {1}",
                                          "Port",
                                          args.eventTable);

            OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sQuery);
            if (null != reader)
            {
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        string sPort = (string)reader["Port"];
                        Match match = regex.Match(sPort);
                        if (match.Success)
                        {
                            // Both sides are created even if only one was seen. LoadShelfBayInfo
                            // and LoadCntrlrShelfOrder write to the opposite side by name and
                            // expect its map to exist.
                            string portA = string.Format("DP-{0}A", match.Groups["num"].Value);
                            string portB = string.Format("DP-{0}B", match.Groups["num"].Value);
                            if (!mapList.ContainsKey(portA))
                            {
                                mapList[portA] = new SasMap(portA);
                            }
                            if (!mapList.ContainsKey(portB))
                            {
                                mapList[portB] = new SasMap(portB);
                            }
                        }
                    }
                }
                reader.Close();
            }
            return;
        }

        // parse the controller names from the event and update the maps with them
        private void LoadCntrlrInfo(ref AnalysisParameters args, ref SortedList<string, SasMap> mapList)
        {
            string sQuery = string.Format("SELECT DISTINCT [{0}] FROM {1}",
                                          "Controller",
                                          args.eventTable);
            OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sQuery);
            if (null != reader)
            {
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        // TrimEnd removes any trailing run of spaces and 'M' characters, so "1234
                        // M" becomes "1234". The same trimming is used in LoadSasPathEvents, so
                        // names match between the two.
                        string sCntrlr = ((string)reader["Controller"]).TrimEnd(new char[] { ' ', 'M' });
                        // Each controller name is added to every port map, not just the port the
                        // row came from.
                        foreach (SasMap mapO in mapList.Values)
                        {
                            mapO.AddCntrlrOrShelf(sCntrlr);
                        }
                    }
                }
                reader.Close();
            }

            return;
        }

        // parse the shelf and bay information from the event and update the maps with them
        private void LoadShelfBayInfo(ref AnalysisParameters args, ref SortedList<string, SasMap> mapList)
        {
            // Invalid bays come back as 0, so they never raise this maximum. It stays 0 if no
            // Position value parses.
            int iMaxBay = 0;
            int iShelf;
            int iBay;

            Regex regex = new Regex(@"^DP-(?<num>\d)(A|B)");
            // Rows with an empty Position are filtered in the query. Unparseable positions are
            // dropped later by ExtractShelfBay.
            string sQuery = string.Format("SELECT [{0}], [{1}] FROM {2} WHERE ([{1}] NOT LIKE '')",
                                          "Port",
                                          "Position",
                                          args.eventTable);
            OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sQuery);
            if (null != reader)
            {
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        ExtractShelfBay((string)reader["Position"], out iShelf, out iBay);
                        string sPort = (string)reader["Port"];
                        if (iBay > iMaxBay)
                        {
                            iMaxBay = iBay;
                        }
                        // A shelf seen on either side of a port number is added to both side maps,
                        // because both are filled from the same number.
                        if (INVALID_SHELF != iShelf)
                        {
                            string sShelfName = string.Format(SHELF_NAME_FORMAT, iShelf);
                            Match match = regex.Match(sPort);
                            if (match.Success)
                            {
                                string portA = string.Format("DP-{0}A", match.Groups["num"].Value);
                                string portB = string.Format("DP-{0}B", match.Groups["num"].Value);
                                mapList[portA].AddCntrlrOrShelf(sShelfName);
                                mapList[portB].AddCntrlrOrShelf(sShelfName);
                            }
                        }
                    }
                }
                reader.Close();
            }

            // Update all of the bay counts for each of the platform maps
            foreach (SasMap mapO in mapList.Values)
            {
                // Every map gets the same platform-wide bay count, which lets DisplaySasMaps size
                // the bay columns from the first map alone.
                mapO.MaxBay = iMaxBay;
            }

            return;
        }

        // parse the shelf order information from the event and update the maps with them
        private void LoadCntrlrShelfOrder(ref AnalysisParameters args, ref SortedList<string, SasMap> mapList)
        {
            Regex regex = new Regex(@"^DP-(?<num>\d)(A|B)");
            // Ordering by tick count and then sequence number replays layout events in time order.
            // Combined with the >= test below, a later list of equal or greater length wins.
            string sQuery = string.Format("SELECT [{0}], [{1}] FROM {2} WHERE ([{3}] LIKE '{4}') ORDER BY [{5}] ASC, [{6}] ASC",
                                          "Port",
                                          "Reason",
                                          args.eventTable,
                                          "Event Code",
                                          EC_EncLayoutChange,
                                          "Date/Time Ticks",
                                          "Seq #");
            OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sQuery);
            if (null != reader)
            {
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        string sPort = (string)reader["Port"];
                        string sReason = (string)reader["Reason"];

                        Match match = regex.Match(sPort);
                        if (match.Success)
                        {
                            List<string> cntrlrShelfOrder = ExtractCntrlrShelfOrder(sReason);
                            // Swaps the side letter, for example "DP-1A" becomes "DP-1B", so the
                            // paired side gets an updated order as well.
                            string portReverse = sPort.EndsWith("A") ? sPort.Replace('A', 'B') : sPort.Replace('B', 'A');
                            // A shorter list never replaces a longer one already stored. For
                            // example, a 5-entry order is kept when a later event lists only 3
                            // entries.
                            if (cntrlrShelfOrder.Count >= mapList[sPort].CntrlrShelfOrder.Count)
                            {
                                mapList[sPort].CntrlrShelfOrder = cntrlrShelfOrder;
                                // The opposite side gets a copy in which only the shelf positions
                                // are reversed, and controllers keep their slots.
                                mapList[portReverse].CntrlrShelfOrder = ReverseShelvesOnly(cntrlrShelfOrder);
                            }

                            // Just in case not all shelves or controllers are normally where they should be,
                            // update the maps with the newly found names
                            foreach (string item in cntrlrShelfOrder)
                            {
                                // Names are added to both sides. AddCntrlrOrShelf ignores names
                                // already present, so repeats are harmless.
                                mapList[sPort].AddCntrlrOrShelf(item);
                                mapList[portReverse].AddCntrlrOrShelf(item);
                            }
                        }
                    }
                }
                reader.Close();
            }
            return;
        }

        // Load the select SAS path related events
        private void LoadSasPathEvents(ref AnalysisParameters args, ref SortedList<string, SasMap> mapList)
        {
            // The comma is added only after a closing bracket, so the first column, which follows
            // "SELECT ", gets none. The result is "SELECT [Event
            // Code],[Port],[Controller],[Position],[Reason]".
            StringBuilder sbQuery = new StringBuilder("SELECT ");
            foreach (string column in dbColumns)
            {
                if (sbQuery.ToString().EndsWith("]")) { sbQuery.Append(','); }
                sbQuery.AppendFormat("[{0}]", column);
            }
            sbQuery.AppendFormat(" FROM {0} WHERE [{1}] IN (",
                                 args.eventTable,
                                 "Event Code");
            foreach (string sEventCode in pathEventCodes)
            {
                // Same rule for the quoted codes: the first follows "(" and gets no comma, and
                // each later one follows a closing quote.
                if (sbQuery.ToString().EndsWith("\"")) { sbQuery.Append(','); }
                sbQuery.AppendFormat("\"{0}\"", sEventCode);
            }
            sbQuery.Append(")");

            OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sbQuery.ToString());

            if (null != reader)
            {
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        int phyIndex, iShelf, iBay;
                        string sCntrlr, sEventCode, sPort, sReason;
                        string sPortSide, sConn, sShelfName, sBayName;

                        sCntrlr = ((string)reader["Controller"]).TrimEnd(new char[] { ' ', 'M' });
                        // Trimmed and lowercased so it compares equal to the lowercase constants
                        // used as case labels.
                        sEventCode = ((string)reader["Event Code"]).Trim().ToLower();
                        sPort = (string)reader["Port"];
                        sReason = (string)reader["Reason"];
                        ExtractShelfBay((string)reader["Position"], out iShelf, out iBay);
                        // Invalid numbers become empty names. ContainsShelf never matches an empty
                        // name, because AddCntrlrOrShelf refuses to store one.
                        sShelfName = (INVALID_SHELF == iShelf) ? string.Empty : string.Format(SHELF_NAME_FORMAT, iShelf);
                        sBayName = (INVALID_BAY == iBay) ? string.Empty : string.Format(BAY_NAME_FORMAT, iBay);

                        switch (sEventCode)
                        {
                            // Counted only for DP ports whose Reason reports "Phy went down" with
                            // a phy number. The count goes under the controller's "Conn 1".
                            case EC_CntrlrPhyTrans:
                                if (sPort.StartsWith("DP") && ExtractDownCntrlrPhy(sReason, out phyIndex))
                                {
                                    mapList[sPort].AddPhyReference(sCntrlr, "Conn 1", phyIndex);
                                }
                                break;
                            // Needs both a valid shelf and a valid bay. The count goes under the
                            // shelf and bay name at phy index 0.
                            case EC_DevDegraded:
                                if (sPort.StartsWith("DP") && (INVALID_SHELF != iShelf) && (INVALID_BAY != iBay))
                                {
                                    mapList[sPort].AddPhyReference(sShelfName, sBayName, 0);
                                }
                                break;
                            // The Reason text gives the connector and side but not the port
                            // number. The count therefore goes to every map that already knows
                            // this shelf and has the same side letter, for example both DP-1A and
                            // DP-2A for connector A2.
                            case EC_SasConnChange:
                                if (ExtractNonOkConnAndPhy(sReason, out sPortSide, out sConn, out phyIndex))
                                {
                                    foreach (SasMap mapO in mapList.Values)
                                    {
                                        if (mapO.ContainsShelf(sShelfName) && (sPortSide == mapO.PortSide))
                                        {
                                            mapO.AddPhyReference(sShelfName, sConn, phyIndex);
                                        }
                                    }
                                }
                                break;
                            case EC_PhyWontStart:
                                // sPort is replaced by the port decoded from the Reason text, so
                                // the Port column is not used for this code.
                                if (ExtractPortAndPhy(sReason, out sPort, out phyIndex))
                                {
                                    mapList[sPort].AddPhyReference(sCntrlr, "Conn 1", phyIndex);
                                }
                                break;
                        }
                    }
                }
                reader.Close();
            }
        }

        // Helper function to build the results grid
        private static void DisplaySasMaps(AnalysisParameters args, SortedList<string, SasMap> mapList)
        {
            // Grid settings group rows by Port, expand the groups and sort by Path Order within
            // each group.
            args.displayAsGrid = true;
            args.displayGridInGroupBy = true;
            args.displayGridGroupExpanded = true;
            args.displayGridGroupExpandLevel = 0;
            args.columnNamesForGrouping = new string[] { "Port" };
            args.columnNameForSorting = "Path Order";
            args.columnNameForIndexing = string.Empty;
            args.columnNameForCounting = string.Empty;

            // Create a store for this storage system analysis report
            args.ds.DataSetName = string.Format("Analysis: {0}", routineName);
            DataTable resultsStore = args.ds.Tables.Add(routineName);

            resultsStore.Columns.Add("Port", typeof(string));
            resultsStore.Columns.Add("Path Order", typeof(string));
            resultsStore.Columns.Add("Shelf/Cntrlr", typeof(string));
            resultsStore.Columns.Add("Conn 1", typeof(string));
            resultsStore.Columns.Add("Conn 2", typeof(string));
            // Every map has the same MaxBay (set in LoadShelfBayInfo), so the first map's value
            // sizes the bay columns for all ports.
            int platformMaxBay = mapList.Values[0].MaxBay;
            for (int bay = 1; bay <= platformMaxBay; bay++)
            {
                resultsStore.Columns.Add(string.Format(BAY_NAME_FORMAT, bay), typeof(string));
            }

            // Walk the tree of data this analysis found and build the display database table
            foreach (SasMap mapO in mapList.Values)
            {
                // The group label for the port. Each row for the port repeats it so the grid can
                // group on it.
                string portName = string.Format("{0} (down or degraded phy counts)", mapO.Port);
                int pathOrder = 0;
                string cntrlrOrShelfName = string.Empty;
                string connOrBayName = string.Empty;

                for (int index = 0; index < mapO.CntrlrShelfOrder.Count; index++)
                {   // Walk the controllers and shelves in the order that they are connected along the port
                    DataRow row = resultsStore.NewRow();
                    row["Port"] = portName;
                    // Two-digit padding keeps the text sort in numeric order, for example "02"
                    // before "10".
                    row["Path Order"] = (++pathOrder).ToString("d2");
                    row["Shelf/Cntrlr"] = cntrlrOrShelfName = mapO.CntrlrShelfOrder[index];
                    row["Conn 1"] = mapO.GetPhyErrCnts(cntrlrOrShelfName, "Conn 1");
                    row["Conn 2"] = mapO.GetPhyErrCnts(cntrlrOrShelfName, "Conn 2");
                    for (int bay = 1; bay <= platformMaxBay; bay++)
                    {
                        connOrBayName = string.Format(BAY_NAME_FORMAT, bay);
                        row[connOrBayName] = mapO.GetPhyErrCnts(cntrlrOrShelfName, connOrBayName);
                    }

                    resultsStore.Rows.Add(row);
                }

                // Names that were learned from the controller and shelf queries but never appeared
                // in a layout event still get rows, with "?" as their path order.
                for (int index = 0; index < mapO.CntrlrShelfList.Count; index++)
                {   // Walk any controllers and shelves that were NOT in the 'path order' list (just in case)
                    if (!mapO.CntrlrShelfOrder.Contains(mapO.CntrlrShelfList[index]))
                    {
                        DataRow row = resultsStore.NewRow();
                        row["Port"] = portName;
                        row["Path Order"] = "?";
                        row["Shelf/Cntrlr"] = cntrlrOrShelfName = mapO.CntrlrShelfList[index];
                        row["Conn 1"] = mapO.GetPhyErrCnts(cntrlrOrShelfName, "Conn 1");
                        row["Conn 2"] = mapO.GetPhyErrCnts(cntrlrOrShelfName, "Conn 2");
                        for (int bay = 1; bay <= platformMaxBay; bay++)
                        {
                            connOrBayName = string.Format(BAY_NAME_FORMAT, bay);
                            row[connOrBayName] = mapO.GetPhyErrCnts(cntrlrOrShelfName, connOrBayName);
                        }

                        resultsStore.Rows.Add(row);
                    }
                }
            }

            return;
        }

        // Extract the shelf and bay from the Position column
        private static void ExtractShelfBay(string sPositionText, out int iShelf, out int iBay)
        {
            // The invalid sentinels stay in place when the text does not match.
            iShelf = INVALID_SHELF;
            iBay = INVALID_BAY;

            // Position is read as rack-enclosure-bay, for example "1-7-12" gives shelf 7 and bay
            // 12. The rack number is ignored.
            Regex regex = new Regex(@"^(?<rack>\d+)-(?<enc>\d+)-(?<bay>\d+)");
            Match match = regex.Match(sPositionText);

            if (match.Success)
            {
                iShelf = System.Convert.ToInt32(match.Groups["enc"].ToString());
                iBay = System.Convert.ToInt32(match.Groups["bay"].ToString());

                // Values outside 1..99 for the shelf or 1..49 for the bay fall back to the
                // sentinel, for example bay 50 becomes 0.
                if ((0 >= iShelf) || (MAX_SHELF <= iShelf)) { iShelf = INVALID_SHELF; }
                if ((0 >= iBay) || (MAX_BAY <= iBay)) { iBay = INVALID_BAY; }
            }
        }

        // Extract the controller name from the Controller column
        private static string ExtractController(string sControllerText)
        {
            // Trims the text and removes one trailing " M", so "ABCD M" becomes "ABCD".
            string result = sControllerText.Trim();

            // just remove the 'M' character
            if (result.EndsWith(" M"))
            {
                result = result.Substring(0, result.Length - 2);
            }

            return result;
        }

        #region Reason text extractors

        // Extract the controller and shelf order from the reason text
        private static List<string> ExtractCntrlrShelfOrder(string sReason)
        {
            // The first and last controller names found are tracked so the direction of the list
            // can be normalized below.
            List<string> cntrlrShelfOrder = new List<string>();
            string firstCntrlr = string.Empty;
            string lastCntrlr = string.Empty;

            // Each match is one controller or enclosure entry ending in a 4-hex-digit id, a colon,
            // 6 hex digits and a semicolon. When several hex tokens follow "Controller", the ctrlr
            // group's value is the last token it captured.
            Regex regex = new Regex(@"(Controller\s+((?<ctrlr>[0-9A-Fa-f]+)\s+)+|Enclosure\s+(?<shelf>\d+)\s+)(?<id>[0-9A-Fa-f]{4}):(?<hash>[0-9A-Fa-f]{6});");
            for (Match match = regex.Match(sReason); match.Success; match = match.NextMatch())
            {
                string sShelf = match.Groups["shelf"].ToString();
                string sCntrlr = match.Groups["ctrlr"].ToString();

                if (!string.IsNullOrEmpty(sShelf))
                {
                    // The shelf number is parsed as a decimal, so "Enclosure 03 ..." becomes "E3",
                    // matching the names built from Position.
                    int iShelf = int.Parse(sShelf);
                    cntrlrShelfOrder.Add(string.Format(SHELF_NAME_FORMAT, iShelf));
                }
                if (!string.IsNullOrEmpty(sCntrlr))
                {
                    cntrlrShelfOrder.Add(sCntrlr);
                    if (string.IsNullOrEmpty(firstCntrlr))
                    {
                        firstCntrlr = sCntrlr;
                    }
                    lastCntrlr = sCntrlr;
                }
            }

            // The order in which controllers and shelves appear in the list defines the order in which
            // they are connected, so this is in the 'right' order for display/analysis.  If the order
            // is reversed, just reverse the entire list (same items, different order) and go on.
            if (0 < string.Compare(firstCntrlr, lastCntrlr, StringComparison.InvariantCultureIgnoreCase))
            {
                cntrlrShelfOrder.Reverse();
            }

            return cntrlrShelfOrder;
        }

        // Extract the down phy
        private static bool ExtractDownCntrlrPhy(string sReason, out int iPhy)
        {
            // -1 doubles as the failure flag, so the return value is true only when a phy number
            // was parsed.
            iPhy = -1;

            Regex regex = new Regex(@"Phy\s+went\s+down\s*;\s*Phy\s+Number\s*:\s*(?<phy>\d+)\s*;",
                                    RegexOptions.IgnoreCase);
            Match match = regex.Match(sReason);

            if (match.Success)
            {
                iPhy = int.Parse(match.Groups["phy"].ToString());
            }

            return (iPhy >= 0);
        }

        // Extract the connector, phy and condition of the connector
        private static bool ExtractNonOkConnAndPhy(string sReason, out string sPortSide, out string sConn, out int iPhy)
        {
            // Starting from "OK" means a Reason that does not match gives false. A matched
            // condition returns true only if it is not exactly "OK".
            string sCondition = "OK";
            sPortSide = string.Empty;
            sConn = string.Empty;
            iPhy = -1;

            Regex regex = new Regex(@"Connector\s+(?<cp>A1|A2|B1|B2)\s*;\s*Phy\s+(?<phy>\d+)\s*;\s*Updated\s+Condition\s*:\s*(?<cond>[^\s;]+)\s*;",
                                    RegexOptions.IgnoreCase);
            Match match = regex.Match(sReason);
            if (match.Success)
            {
                string sCP = match.Groups["cp"].ToString();
                // The connector label sets both outputs: "A1" gives side A with "Conn 1", and "B2"
                // gives side B with "Conn 2".
                sPortSide = sCP.StartsWith("A") ? "A" : "B";
                sConn = sCP.EndsWith("1") ? "Conn 1" : "Conn 2";
                iPhy = int.Parse(match.Groups["phy"].ToString());
                sCondition = match.Groups["cond"].ToString();
            }

            return (sCondition != "OK");
        }

        // Extract the failed phy and port
        private static bool ExtractPortAndPhy(string sReason, out string sPort, out int iPhy)
        {
            sPort = string.Empty;
            iPhy = -1;
            // The port number is used as an index: 0 gives DP-1A, 1 gives DP-1B, 2 gives DP-2A and
            // 3 gives DP-2B. Larger numbers leave sPort empty, so the method returns false.
            string[] ports = new string[] { "DP-1A", "DP-1B", "DP-2A", "DP-2B" };

            Regex regex = new Regex(@"Port\s+Number\s*:\s*(?<port>\d+)\s*;\s*Phy\s+Number\s*:\s*(?<phy>\d+)\s*;",
                                    RegexOptions.IgnoreCase);
            Match match = regex.Match(sReason);

            if (match.Success)
            {
                int iPort = int.Parse(match.Groups["port"].ToString());
                iPhy = int.Parse(match.Groups["phy"].ToString());
                if (iPort < ports.Length)
                {
                    sPort = ports[iPort];
                }
            }

            return !(string.IsNullOrEmpty(sPort));
        }

        // Helper to reverse just the shelves in a path list
        private List<string> ReverseShelvesOnly(List<string> csoList)
        {
            // Works on a copy, so the list just stored for the original side is not changed.
            List<string> result = new List<string>(csoList);
            List<string> shelves = new List<string>();

            foreach (string item in result)
            {
                if (item[0] == SHELF_NAME_FORMAT[0]) { shelves.Add(item); }
            }
            // Walks the slots forward while taking shelves from the end. [C1, E1, E2, E3, C2]
            // becomes [C1, E3, E2, E1, C2].
            for (int index = shelves.Count - 1, index2 = 0; index2 < result.Count; index2++)
            {
                if (result[index2][0] == SHELF_NAME_FORMAT[0])
                {
                    result[index2] = shelves[index--];
                }
            }

            return result;
        }

        #endregion

        #endregion


        #region Nested SasMap class

        // Support storage for SAS Path information
        internal class SasMap
        {
            // Constants
            public const string Connector1 = "Conn 1";
            public const string Connector2 = "Conn 2";

            /// <summary>
            /// Per-port state. Controllers and shelves are keyed by name, and their path order is
            /// kept separately.
            /// </summary>
            private string _Port;
            private int _MaxBay;
            private string _PortSide;
            private int _TotalRefCnt;
            private List<string> _CntrlrShelfOrder;
            /// <summary>
            /// Maps a controller or shelf name to its connector or bay names. Each of those maps to
            /// a list indexed by phy number that holds how often that phy was reported.
            /// </summary>
            private SortedList<string, SortedList<string, List<int>>> _CntrlrShelfList;     // controllers and shelves
            /// <summary>
            /// Scratch references reused by the methods below. They hold no state that matters
            /// between calls.
            /// </summary>
            private SortedList<string, List<int>> _ConnBayList;
            private List<int> _PhyErrCntList;

            public SasMap(string sPort)
            {
                _Port = sPort;
                _MaxBay = 0;
                // Any 'B' in the port name selects side B, so "DP-1B" is B and "DP-1A" is A.
                // SasPaths compares this with the side parsed from connector events.
                _PortSide = ((-1) != sPort.IndexOf('B')) ? "B" : "A";
                _TotalRefCnt = 0;
                _CntrlrShelfOrder = new List<string>();
                _CntrlrShelfList = new SortedList<string, SortedList<string, List<int>>>();
                _ConnBayList = null;
                _PhyErrCntList = null;
            }

            public string Port { get { return _Port; } }
            public int MaxBay { get { return _MaxBay; } set { _MaxBay = value; } }
            public string PortSide { get { return _PortSide; } }
            public int TotalRefCnt { get { return _TotalRefCnt; } }
            public List<string> CntrlrShelfOrder { get { return _CntrlrShelfOrder; } set { _CntrlrShelfOrder = value; } }
            /// <summary>
            /// Returns the keys in the SortedList's sorted order, not path order.
            /// </summary>
            public IList<string> CntrlrShelfList { get { return _CntrlrShelfList.Keys; } }

            /// <summary>
            /// Joins the counts for one cell with '/'. A list [0, 2, 1] gives "0/2/1", meaning phy
            /// 1 was reported twice and phy 2 once. Unknown names give an empty string.
            /// </summary>
            public string GetPhyErrCnts(string sCntrlrOrShelf, string sConnOrBay)
            {
                StringBuilder sb = new StringBuilder();

                if (_CntrlrShelfList.ContainsKey(sCntrlrOrShelf))
                {
                    _ConnBayList = _CntrlrShelfList[sCntrlrOrShelf];
                    if (_ConnBayList.ContainsKey(sConnOrBay))
                    {
                        _PhyErrCntList = _ConnBayList[sConnOrBay];
                        foreach (int cnt in _PhyErrCntList)
                        {
                            if (sb.Length > 0) { sb.Append('/'); }
                            sb.Append(cnt);
                        }
                    }
                }

                return sb.ToString();
            }

            /// <summary>
            /// Creates the name and connector or bay entries on demand. The list is padded with
            /// zeros up to the phy index, so phy 3 in an empty list gives [0, 0, 0, 1]. An empty
            /// name is rejected, and then nothing is counted.
            /// </summary>
            public bool AddPhyReference(string sCntrlrShelfName, string sConnBayName, int iPhyIndex)
            {
                bool bResult = false;

                if (AddCntrlrOrShelf(sCntrlrShelfName))
                {
                    _ConnBayList = _CntrlrShelfList[sCntrlrShelfName];
                    if (!_ConnBayList.ContainsKey(sConnBayName))
                    {
                        _ConnBayList[sConnBayName] = new List<int>();
                    }
                    _PhyErrCntList = _ConnBayList[sConnBayName];
                    while (iPhyIndex >= _PhyErrCntList.Count)
                    {
                        _PhyErrCntList.Add(0);
                    }

                    // TotalRefCnt grows by one for each counted reference, whatever the phy index.
                    _PhyErrCntList[iPhyIndex]++;
                    _TotalRefCnt++;
                    bResult = true;
                }

                return bResult;
            }

            /// <summary>
            /// Adding the same name twice is allowed and keeps the existing counts. Only an empty
            /// or null name returns false, and it trips the debug assertion in debug builds.
            /// </summary>
            public bool AddCntrlrOrShelf(string sCntrlrShelfName)
            {
                bool bResult = false;

                System.Diagnostics.Debug.Assert(!string.IsNullOrEmpty(sCntrlrShelfName));
                if (!string.IsNullOrEmpty(sCntrlrShelfName))
                {
                    if (!_CntrlrShelfList.ContainsKey(sCntrlrShelfName))
                    {
                        _CntrlrShelfList[sCntrlrShelfName] = new SortedList<string, List<int>>();
                    }
                    _ConnBayList = _CntrlrShelfList[sCntrlrShelfName];

                    bResult = true;
                }

                return bResult;
            }

            public bool ContainsShelf(string sShelf)
            {
                // A plain key lookup, so it also returns true for controller names stored in the
                // same list.
                return _CntrlrShelfList.ContainsKey(sShelf);
            }
        }

        #endregion
    }
}
