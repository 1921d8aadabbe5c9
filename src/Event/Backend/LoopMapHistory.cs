/*
 * Builds a report of loop map changes from an event table. Analyze reads the first event row to
 * decide firmware support and hardware family, then turns loop map events into per-port shelf
 * order strings. Newer firmware takes them straight from enclosure and controller ids in the
 * reason text. Older firmware translates paged AL-PA lists through a ShelfAlpaTable built from
 * position and AL-PA rows. ShelfOrderTable keeps only changes per port, DisplayResult lays them
 * out in a grid per controller and port and flags enclosure differences, missing enclosures and
 * inconsistent orders between domains, and SummaryReport prints the counters that these steps
 * share through instance fields reset by Analyze.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

using NavDbClassLibrary;


namespace NavAnalysis.Event.Backend
{
    public class LoopMapHistory : AnalysisReportBaseClass
    {
        public const string routineName = "Loop Map History";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Backend;
        public override string RoutineName
        {
            get { return routineName; }
        }

        public override Analysis.AnalysisCategory RoutineCategory
        {
            get { return Analysis.AnalysisCategory.Backend; }
        }

        /// <summary>
        /// AL-PA values, as two hex digits, that the older-firmware path treats as enclosures; a
        /// token matches only when its whole text equals an entry, ignoring case, and any AL-PA
        /// other than these and the values 1 and 2 is left out of the shelf order string.
        /// </summary>
        private readonly List<string> _reservedElmoAlpa = new List<string>(new[] { "08", "0F", "10", "17", "18", "1B", "1D", "1E", "1F" });
        /// <summary>
        /// Used as a set: keys are the first four characters of each controller id seen and values
        /// are always null; its key order, which Hashtable does not define, sets the order of the
        /// controller column groups in the grid.
        /// </summary>
        private Hashtable _controllers;
        /// <summary>
        /// The older-firmware path counts every matching row, including intermediate pages, while
        /// the SAS path counts each row it does not skip.
        /// </summary>
        private int _totalLoopMapChanges;
        private bool _isSupported;
        /// <summary>
        /// Counts alert groups from all checks; each failed cross-domain comparison adds to both
        /// this and _totalInconsistency.
        /// </summary>
        private int _totalAlerts;
        private int _totalInconsistency;
        /// <summary>
        /// Keyed by controller/port column name; holds every shelf order string seen for that
        /// column in display order, so CheckDomain can compare a new string with the latest one of
        /// another column.
        /// </summary>
        private SortedList<string, List<string>> _controllerDomain;
        /// <summary>
        /// Set from the Baselevel text of the first event row; CheckDomain compares domains only
        /// when one of these is true, and IsSAS also makes it reverse the order before comparing.
        /// </summary>
        private bool IsSAS { get; set; }
        private bool IsFC { get; set; }

        /// <summary>
        /// Always returns true; unsupported hardware or an empty result is reported through the
        /// summary text rather than the return value.
        /// </summary>
        public override bool Analyze(ref AnalysisParameters args)
        {
            // Resets all shared state so a repeated call starts from zero.
            _controllers = new Hashtable();
            _controllerDomain = new SortedList<string, List<string>>();
            _totalInconsistency = _totalAlerts = _totalLoopMapChanges = 0;
            _isSupported = true;
            int firmware = 0;

            ShelfOrderTable shelfOrderTable = new ShelfOrderTable();
            // Only the first row is read, so firmware and baselevel are taken as the same for the
            // whole table.
            string firmwareSql = string.Format("SELECT TOP 1 * FROM {0}", args.eventTable);
            System.Data.OleDb.OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, firmwareSql);
            if (reader != null && (reader.HasRows && reader.Read()))
            {
                string verStr = reader["Firmware"].ToString();
                if (verStr != string.Empty)
                {
                    // A value that fails to parse leaves firmware at 0, which is below the
                    // threshold and marks the data unsupported; an empty string skips the test,
                    // keeps the data supported and later selects the older-firmware path.
                    Int32.TryParse(verStr, out firmware);
                    if (firmware < 9000000)
                    {
                        _isSupported = false;
                    }
                }
                string baselevel = (string)reader["Baselevel"];
                // Substring tests ignore case; a baselevel matching neither group leaves both
                // flags false, which turns off the domain order comparison.
                IsSAS = baselevel.IndexOf("hsv340", StringComparison.CurrentCultureIgnoreCase) != -1 || baselevel.IndexOf("hsv360", StringComparison.CurrentCultureIgnoreCase) != -1;
                IsFC = baselevel.IndexOf("hsv300", StringComparison.CurrentCultureIgnoreCase) != -1 || baselevel.IndexOf("hsv400", StringComparison.CurrentCultureIgnoreCase) != -1 || baselevel.IndexOf("hsv450", StringComparison.CurrentCultureIgnoreCase) != -1;
            }
            if (reader != null)
            {
                reader.Close();
            }

            if (_isSupported)
            {
                // Firmware 10000000 and above
                if (firmware >= 10000000)
                {
                    // Newer firmware names enclosures and controllers directly in the event text,
                    // so no AL-PA translation table is needed.
                    shelfOrderTable = CreateShelfOrderTableSAS(args.dbHandle, args.eventTable);
                }
                else
                {
                    // The AL-PA table must be built first, since the loop map parser needs it to
                    // turn enclosure AL-PAs into shelf numbers.
                    ShelfAlpaTable shelfAlpaTable = CreateShelfAlpaTable(args.dbHandle, args.eventTable);
                    shelfOrderTable = CreateShelfOrderTable(args.dbHandle, args.eventTable, shelfAlpaTable);
                }
            }

            // When unsupported, the empty table created above is passed on, so DisplayResult shows
            // no grid and SummaryReport reports the hardware as unsupported.
            DisplayResult(args, shelfOrderTable.Entries, shelfOrderTable.ShelfOrder);
            SummaryReport(args);
            return true;
        }

        /// <summary>
        /// Joins the tokens with commas and no spaces, e.g. C1, E3, E2 gives "C1,E3,E2"; an empty
        /// list gives an empty string.
        /// </summary>
        private static string CreateShelfOrderString(IList<string> shelfOrderString)
        {
            StringBuilder sbAlpaOrder = new StringBuilder(64);
            for (int i = 0; i < shelfOrderString.Count; i++)
            {
                sbAlpaOrder.AppendFormat("{0}{1}", i == 0 ? "" : ",", shelfOrderString[i]);
            }
            return sbAlpaOrder.ToString();
        }

        /// <summary>
        /// Columns are Date/Time, Seq #, one controller/port column per pair, and Alerts last; rows
        /// follow the order of the entries, and each row fills only the column of its own
        /// controller and port.
        /// </summary>
        private void DisplayResult(AnalysisParameters args, ICollection<object[]> entries, SortedList<string, List<object[]>> portList)
        {
            args.displayAsGrid = true;
            args.ds.DataSetName = "Analysis: Loop Map History";

            // Unsupported data or no kept entries leave no table at all.
            if (!_isSupported || entries.Count == 0)
            {
                args.displayAsGrid = false;
                return;
            }

            DataTable dt = args.ds.Tables.Add(routineName);
            dt.Columns.Add("Date/Time", typeof(DateTime));
            dt.Columns.Add("Seq #", typeof(int));

            // Every controller is paired with every port found, even if that pair never reported,
            // so some columns can stay empty throughout.
            foreach (string controller in _controllers.Keys)
            {
                foreach (KeyValuePair<string, List<object[]>> kvp in portList)
                {
                    dt.Columns.Add(string.Format("{0}/{1}", controller, kvp.Key), typeof(string));
                }
            }
            dt.Columns.Add("Alerts", typeof(string));

            // Values from the previous entry, used to spot two controllers reporting the same port
            // within one second; dtLastAlert limits counting to one alert per burst.
            DateTime dtLastAlert = new DateTime();
            DateTime dtPrev = new DateTime();
            string prevShelves = string.Empty;
            string prevController = string.Empty;
            string prevPort = string.Empty;
            foreach (object[] entry in entries)
            {
                object[] values = new object[dt.Columns.Count];
                DateTime dt1 = (DateTime)entry[(int)LoopMapEntryEnum.Date];
                TimeSpan ts;
                // Check for enclosure differences in domains.
                ts = dt1 - dtPrev;
                ts = ts.Duration();
                // The gap is absolute, so the order of the two entries does not matter; for the
                // first entry dtPrev is the default DateTime, far too early to match.
                if (ts.TotalSeconds >= 0 && ts.TotalSeconds <= 1)       // If time are close together, then once we check the domains differences we can stop.
                {
                    // Flagged only when a different controller reports the same port and the two
                    // enclosure sets differ, order ignored; inside this branch the previous entry
                    // exists and was already added as a row, so both that row and the current one
                    // get the alert text.
                    if (prevController != (string)entry[(int)LoopMapEntryEnum.Controller] && (string)entry[(int)LoopMapEntryEnum.Port] == prevPort && !CheckShelfObjects((string)entry[(int)LoopMapEntryEnum.Discovered], prevShelves))
                    {
                        values[values.Length - 1] = "Enclosure differences";
                        DataRow row = dt.Rows[dt.Rows.Count - 1];
                        object[] t = row.ItemArray;
                        t[t.Length - 1] = "Enclosure differences";
                        row.ItemArray = t;
                        ts = dtLastAlert - dt1;
                        // One count per burst: alerts at 10:00:00.0, 10:00:00.5 and 10:00:03 count
                        // as 2, because the second lies within one second of the last counted one.
                        if (ts.Duration().TotalSeconds > 1)
                        {
                            _totalAlerts++;
                            dtLastAlert = dt1;
                        }
                    }
                }
                // Save the current timestamp.
                dtPrev = dt1;
                prevShelves = (string)entry[(int)LoopMapEntryEnum.Discovered];
                prevController = (string)entry[(int)LoopMapEntryEnum.Controller];
                prevPort = (string)entry[(int)LoopMapEntryEnum.Port];

                // Date/Time and Seq # always sit at indexes 0 and 1; other columns are matched by
                // substring, and the loop stops at the first column whose name contains this
                // entry's controller/port.
                for (int i = 0; i < values.Length; i++)
                {
                    if (dt.Columns[i].ColumnName == "Date/Time")
                    {
                        values[0] = entry[(int)LoopMapEntryEnum.Date];
                    }
                    else if (dt.Columns[i].ColumnName == "Seq #")
                    {
                        values[1] = entry[(int)LoopMapEntryEnum.SeqNum];
                    }
                    else
                    {
                        string colName = string.Format("{0}/{1}", entry[(int)LoopMapEntryEnum.Controller], entry[(int)LoopMapEntryEnum.Port]);
                        if (dt.Columns[i].ColumnName.Contains(colName))
                        {
                            string shelfOrderString = (string)entry[(int)LoopMapEntryEnum.Discovered];
                            values[i] = shelfOrderString;

                            // Runs before the no-enclosure check, so the alert text it sets may be
                            // replaced below.
                            CheckDomain(colName, shelfOrderString, values);
                            break;
                        }
                    }
                }

                // Check for no enclosures
                if (entry[(int)LoopMapEntryEnum.Discovered].ToString().IndexOf("E") == -1)
                {
                    // An order string with no E token lists no enclosure; this replaces any alert
                    // text already set for the row and counts one alert per such row, with no
                    // one-second grouping.
                    values[values.Length - 1] = "No I/O module or shelves reported";
                    _totalAlerts++;
                }
                // Add values
                dt.Rows.Add(values);
            }
        }

        /// <summary>
        /// Records the shelf order for this controller/port column and, on SAS or FC hardware,
        /// compares it with the latest order of each other column whose port part contains the same
        /// character, appending an inconsistency note to the row's Alerts slot.
        /// </summary>
        private void CheckDomain(string currentDomain, string shelfOrder, IList<object> values)
        {
            // Save this domain
            if (_controllerDomain.ContainsKey(currentDomain))
            {
                _controllerDomain[currentDomain].Add(shelfOrder);
            }
            else
            {
                List<string> l = new List<string> { shelfOrder };
                _controllerDomain.Add(currentDomain, l);
            }

            // Check this domain against others
            string domainIdHex = currentDomain.Split('/')[1];
            // Takes the character at index 3 of the port, so the port must be at least four
            // characters long or Substring throws; for "DP-1A" this is '1', which "DP-1B" shares.
            domainIdHex = domainIdHex.Substring(3, 1);
            // Set if any other recorded key, controller part included, contains the character; the
            // loop after this one checks only the port part.
            bool bDomainIdFound = false;

            // find if the current domain has another domain id
            foreach (string domain in _controllerDomain.Keys)
            {
                if (currentDomain == domain)
                    continue;

                if (domain.Contains(domainIdHex))
                {
                    bDomainIdFound = true;
                    break;
                }
            }

            if (!bDomainIdFound)
                return;


            bool bAlertsFound = false;
            string strConsistencyAlert = "Inconsistent shelf ordering with ";

            foreach (string domain in _controllerDomain.Keys)
            {
                // Without SAS or FC hardware nothing is compared, though the shelf order was still
                // recorded above.
                if (!IsSAS && !IsFC)
                    break;

                string domainId = domain.Split('/')[1];
                if (currentDomain == domain || !domainId.Contains(domainIdHex))
                    continue;

                // Only the most recent order of the other column is compared.
                List<string> alpaOrders = _controllerDomain[domain];
                string lastAlpaOrder = alpaOrders[alpaOrders.Count - 1];
                string controller = domain.Split('/')[0];
                bool isReversed = false;

                // On SAS hardware the current order is reversed when it shares the other column's
                // controller or contains its port: ABCD/DP-1A against ABCD/DP-1B or EFGH/DP-1A is
                // reversed, against EFGH/DP-1B it is not.
                if (IsSAS && (currentDomain.Contains(controller) || currentDomain.Contains(domainId)))
                    isReversed = true;
                 
                if (!CheckShelfOrder(shelfOrder, lastAlpaOrder, isReversed))
                {
                    bAlertsFound = true;
                    strConsistencyAlert += domain + ", ";

                    _totalInconsistency++;
                    _totalAlerts++;
                }
            }

            if (bAlertsFound)
            {
                // Drops the trailing ", " left by the appends, leaving e.g. "Inconsistent shelf
                // ordering with ABCD/DP-1B, EFGH/DP-1A".
                strConsistencyAlert = strConsistencyAlert.TrimEnd(new[] { ',', ' ' });

                // An Enclosure differences note already in the slot is kept and this note is added
                // after it.
                if (values[values.Count - 1] == null)
                {
                    values[values.Count - 1] = strConsistencyAlert;
                }
                else  // Make sure this is at the end.
                {
                    values[values.Count - 1] = values[values.Count - 1] + ". " + strConsistencyAlert;
                }
            }
        }

        /// <summary>
        /// Writes the summary to args.results and always reports success; counters are printed only
        /// when at least one loop map event was read.
        /// </summary>
        private void SummaryReport(AnalysisParameters args)
        {
            StringBuilder sbSummary = new StringBuilder();
            sbSummary.AppendFormat("{0} Summary:\r\n", routineName);

            if (!_isSupported)
            {
                sbSummary.AppendFormat("  Hardware not supported for this analysis.\r\n");
            }
            else
            {
                if (_totalLoopMapChanges > 0)
                {
                    sbSummary.AppendFormat("  {0} Loop map has changed event(s) found.\r\n", _totalLoopMapChanges);
                    sbSummary.AppendFormat("  {0} alert group(s) of interest found.\r\n", _totalAlerts);
                    sbSummary.AppendFormat("  {0} inconsistent shelf ordering found between domains A/B.\r\n", _totalInconsistency);
                }
                else
                {
                    sbSummary.AppendFormat("  No events found.\r\n");
                }
            }
            args.status = "Analysis completed successfully.";
            args.results = sbSummary.ToString();
        }

        /// <summary>
        /// Collects, in time order, which AL-PA each shelf had on each port; the query's LIKE only
        /// pre-filters on Position and AL-PA, and the regexes below decide which rows count.
        /// </summary>
        private static ShelfAlpaTable CreateShelfAlpaTable(NavDb dbHandle, string sEventTable)
        {
            ShelfAlpaTable rv = new ShelfAlpaTable();
            string sSql = string.Format("SELECT * FROM {3} WHERE ([{1}] LIKE '%-00%') AND ([{2}] NOT LIKE '') ORDER BY [{0}] ASC",
                "Date/Time Ticks", "Position", "AL-PA", sEventTable);
            System.Data.OleDb.OleDbDataReader reader = dbHandle.DataReader(sEventTable, sSql);
            if (reader != null)
            {
                if (reader.HasRows)
                {
                    // Position must be digits, a dash, exactly two decimal shelf digits and -00
                    // after lowercasing, turning ? into spaces and trimming; AL-PA must be exactly
                    // two hex digits. E.g. "1-03-00" with "2c" gives shelf 3 and AL-PA 44.
                    Regex rxHyphen = new Regex(@"^\d+-(?<shelf>\d{2})-00$");
                    Regex rxAlpa = new Regex(@"^(?<alpa>[0-9a-fA-F]{2})$");
                    while (reader.Read())
                    {
                        // The ticks column is read as a double and then cast to long, so it must
                        // hold a numeric value.
                        DateTime dt = new DateTime((long)(double)reader["Date/Time Ticks"]);
                        string sPort = ((string)reader["Port"]).Trim().ToUpper();
                        string sPosition = ((string)reader["Position"]).ToLower();
                        sPosition = sPosition.Replace('?', ' ').Trim();
                        string sAlpa = ((string)reader["AL-PA"]).Trim().ToLower();

                        Match hyphenMatch = rxHyphen.Match(sPosition);
                        Match alpaMatch = rxAlpa.Match(sAlpa);
                        if (hyphenMatch.Success && alpaMatch.Success)
                        {
                            int iShelf = Convert.ToInt32(hyphenMatch.Groups["shelf"].ToString(), 10);
                            int iAlpa = Convert.ToInt32(alpaMatch.Groups["alpa"].ToString(), 16);
                            // Zero shelf or AL-PA values are dropped; with two-digit inputs the
                            // upper bounds cannot be reached.
                            if (iShelf > 0 && iShelf < 256 && iAlpa > 0 && iAlpa < 256)
                            {
                                // fix to obsolete OPM processing
                                if (String.IsNullOrEmpty(sPort))
                                {
                                    string strPort = reader["Reason"].ToString();
                                    // With no port, the Reason text picks one: containing "loop a"
                                    // in any case gives DP-1A, anything else DP-1B.
                                    sPort = strPort.IndexOf("loop a", StringComparison.CurrentCultureIgnoreCase) != -1 ? "DP-1A" : "DP-1B";
                                }
                                rv.AddEntry(dt, sPort, iShelf, iAlpa);
                            }
                        }
                    }
                }
                reader.Close();
            }
            return rv;
        }

        /// <summary>
        /// Reads loop map events with the given event code, ordered by date and sequence number;
        /// each Reason is split on ';' and every part naming a controller or enclosure adds one
        /// token, in the order written.
        /// </summary>
        private ShelfOrderTable CreateShelfOrderTableSAS(NavDb dbHandle, string sEventTable)
        {
            ShelfOrderTable rv = new ShelfOrderTable();
            string sSql = string.Format("SELECT * FROM {2} WHERE ([{3}] LIKE '{4}')" +
                                        "ORDER BY [{0}] ASC, [{1}] ASC",
                "Date/Time", "Seq #", sEventTable, "Event Code", "0678002d");
            System.Data.OleDb.OleDbDataReader reader = dbHandle.DataReader(sEventTable, sSql);
            if (reader == null)
            {
                return rv;
            }

            SortedList<string, string> sortedList = new SortedList<string, string>();
            Array fields = Enum.GetValues(typeof(LoopMapEntryEnum));
            while (reader.Read())
            {
                DateTime dt = new DateTime((long)(double)reader["Date/Time Ticks"]);
                string port = ((string)reader["Port"]).Trim().ToUpper();
                string reason = ((string)reader["Reason"]).Trim().ToLower();
                int seq = (int)reader["Seq #"];
                string extra = ((string)reader["Extra"]).Trim();
                // Events saying no enclosure changed are skipped and not counted.
                if (extra.IndexOf("No enclosure changes detected", StringComparison.CurrentCultureIgnoreCase) != -1)
                    continue;

                // Look for controller id
                string controller = reader["Controller"].ToString().Trim().ToUpper();
                if (!string.IsNullOrEmpty(controller))
                {
                    // Cut to the first four characters, so a shorter non-empty id makes Substring
                    // throw; an empty id stays empty and adds no column group.
                    controller = controller.Substring(0, 4);
                    if (!_controllers.ContainsKey(controller))
                    {
                        _controllers.Add(controller, null);
                    }
                }

                // Make list with null entries for all display fields
                object[] entry = new object[fields.Length];
                // Entry slots follow LoopMapEntryEnum; Discovered is filled once the Reason is
                // parsed.
                entry[(int)LoopMapEntryEnum.Port] = port;
                entry[(int)LoopMapEntryEnum.Controller] = controller;
                entry[(int)LoopMapEntryEnum.Date] = dt;
                entry[(int)LoopMapEntryEnum.SeqNum] = seq;
                if (!sortedList.ContainsKey(port))
                {
                    sortedList[port] = string.Empty;
                }

                string[] elemnts = reason.Split(new[] { ';' });
                if (elemnts.Length > 0)
                {
                    List<string> lstElmosAndControllers = new List<string>();
                    // Both patterns need whitespace after the hex id, so an id at the very end of
                    // a part does not match.
                    Regex ctrRx = new Regex(@"controller\s*(?<id>[0-9a-fA-F]+)\s", RegexOptions.IgnoreCase);
                    Regex elmoRx = new Regex(@"enclosure\s*(?<id>[0-9a-fA-F]+)\s", RegexOptions.IgnoreCase);

                    foreach (string elem in elemnts)
                    {
                        // An empty part ends parsing of the whole Reason, so anything after a
                        // doubled ';' is ignored.
                        if (elem.Length == 0)
                            break;

                        Match match;
                        match = ctrRx.Match(elem);
                        if (match.Success)
                        {
                            string sCtrID = match.Groups["id"].Value;
                            // A one-character id is treated as a leading word: the pattern is
                            // rerun with it fixed and the next hex token becomes the id, e.g.
                            // "controller a 1f " yields 1F.
                            if (sCtrID.Length == 1)
                            {
                                string ctrPattern = string.Format(@"controller {0}\s*(?<id>[0-9a-fA-F]+)\s", sCtrID);
                                match = Regex.Match(elem, ctrPattern, RegexOptions.IgnoreCase);
                                if (match.Success)
                                {
                                    sCtrID = match.Groups["id"].Value;
                                }
                            }

                            // Controller tokens carry no prefix, unlike enclosure tokens, which
                            // get an E.
                            lstElmosAndControllers.Add(string.Format("{0}", sCtrID.ToUpper()));
                        }
                        else
                        {
                            match = elmoRx.Match(elem);
                            if (match.Success)
                            {
                                string enclosureID = match.Groups["id"].Value;
                                lstElmosAndControllers.Add(string.Format("E{0}", enclosureID.ToUpper()));
                            }
                        }
                    }

                    entry[(int)LoopMapEntryEnum.Discovered] = CreateShelfOrderString(lstElmosAndControllers);
                    // AddEntry keeps the entry only if its string differs from the last one kept
                    // for this port, but the event is counted either way.
                    rv.AddEntry(port, entry);
                    _totalLoopMapChanges++;
                }
            }

            reader.Close();
            return rv;
        }

        /// <summary>
        /// Joins pages of AL-PA lists per port; when the last page arrives, each AL-PA becomes a
        /// controller token, an enclosure token with its shelf number, or is dropped.
        /// </summary>
        private ShelfOrderTable CreateShelfOrderTable(NavDb dbHandle, string sEventTable, ShelfAlpaTable shelfAlpaTable)
        {
            ShelfOrderTable rv = new ShelfOrderTable();
            string sSql = string.Format("SELECT * FROM {2} WHERE ([{3}] LIKE '{4}')" +
                                        "ORDER BY [{0}] ASC, [{1}] ASC",
                "Date/Time", "Seq #", sEventTable, "Event Code", "06410017");
            System.Data.OleDb.OleDbDataReader reader = dbHandle.DataReader(sEventTable, sSql);
            if (reader == null)
            {
                return rv;
            }
            SortedList<string, string> sortedList = new SortedList<string, string>();
            // Matches "Loop map page: N of M; Entries in this page: K;" followed by hex tokens
            // each ended by '>' or ';'.
            Regex rxPages = new Regex(@"Loop map page: (?<page>\d+)\s*of\s*(?<pagecnt>\d+)\s*;\s*Entries in this page:\s*(?<alpacnt>\d+)\s*;\s*(?<alpalist>([0-9a-fA-F]+[>;])+)", RegexOptions.IgnoreCase);
            Regex rxAlpa = new Regex(@"(?<alpa>[0-9a-fA-F]+)");

            Array fields = Enum.GetValues(typeof(LoopMapEntryEnum));
            while (reader.HasRows && reader.Read())
            {
                DateTime dt = new DateTime((long)(double)reader["Date/Time Ticks"]);
                string port = ((string)reader["Port"]).Trim().ToUpper();
                string reason = ((string)reader["Reason"]).Trim().ToLower();
                int seq = (int)reader["Seq #"];

                // Look for controller id
                string controller = reader["Controller"].ToString().Trim().ToUpper();
                if (!string.IsNullOrEmpty(controller))
                {
                    controller = controller.Substring(0, 4);
                    if (!_controllers.ContainsKey(controller))
                    {
                        _controllers.Add(controller, null);
                    }
                }

                // Make list with null entries for all display fields
                object[] entry = new object[fields.Length];
                entry[(int)LoopMapEntryEnum.Port] = port;
                entry[(int)LoopMapEntryEnum.Controller] = controller;
                entry[(int)LoopMapEntryEnum.Date] = dt;
                entry[(int)LoopMapEntryEnum.SeqNum] = seq;
                if (!sortedList.ContainsKey(port))
                {
                    sortedList[port] = string.Empty;
                }

                Match pageMatch = rxPages.Match(reason);
                if (pageMatch.Success)
                {
                    int page = Convert.ToInt32(pageMatch.Groups["page"].ToString());
                    int totalPages = Convert.ToInt32(pageMatch.Groups["pagecnt"].ToString());
                    string pageData = pageMatch.Groups["alpalist"].ToString();
                    // Page 1 starts a new buffer for the port and later pages append to it, so
                    // pages must arrive in order; rows for other ports use their own buffers.
                    sortedList[port] = page == 1 ? pageData : sortedList[port] + pageData;
                    // Only the row carrying the last page yields an entry, using that row's date,
                    // sequence number and controller.
                    if (page == totalPages)
                    {
                        List<string> lstAlpa = new List<string>();
                        // Shelves already handed out within this loop map, so FindAlpasShelf does
                        // not give one shelf number to two enclosures of the same map.
                        Hashtable hashtable = new Hashtable();
                        for (Match alpaMatch = rxAlpa.Match(sortedList[port]); alpaMatch.Success; alpaMatch = alpaMatch.NextMatch())
                        {
                            string strAlpa = alpaMatch.Groups["alpa"].ToString();
                            int iAlpa = Convert.ToInt32(strAlpa, 16);

                            // Check if this is a controller AL-PA
                            if (iAlpa == 0x01 || iAlpa == 0x02)
                            {
                                lstAlpa.Add(string.Format("C{0}", iAlpa));
                                continue;
                            }

                            // check for special Elm shelf alpa 
                            string entItem = _reservedElmoAlpa.Find((string str) => string.Compare(strAlpa, str, ignoreCase: true) == 0);
                            if (!string.IsNullOrEmpty(entItem))
                            {
                                int iShelfOrder;
                                bool bFound = shelfAlpaTable.FindAlpasShelf(dt, port, iAlpa, hashtable, out iShelfOrder);
                                // An unresolved enclosure becomes E? with its AL-PA as two
                                // uppercase hex digits, e.g. AL-PA 27 gives E?(1B); the ? later
                                // makes CheckShelfOrder accept the whole string.
                                lstAlpa.Add(bFound ? string.Format("E{0}", iShelfOrder) : string.Format("E?({0:X2})", iAlpa));
                            }
                        }

                        // Make string from elements
                        entry[(int)LoopMapEntryEnum.Discovered] = CreateShelfOrderString(lstAlpa);
                        rv.AddEntry(port, entry);

                        // Cleared so a later map on this port starts empty even if its first row
                        // is not page 1.
                        sortedList[port] = string.Empty;
                    }
                }
                // Counted for every row read, whether or not it matched or completed a map.
                _totalLoopMapChanges++;
            }

            reader.Close();
            return rv;
        }

        /// <summary>
        /// Tests whether two order strings name the same enclosures regardless of order: each token
        /// of the longer list (the second when equal in length) that neither starts with C nor is
        /// exactly four characters long must appear whole in the other. "C1,E1,E2" and "C2,E2,E1"
        /// match; "E1,E2,E3" and "E1,E2" do not, since E3 is missing.
        /// </summary>
        private static bool CheckShelfObjects(string view1, string view2)
        {
            string str1 = view1.Trim(new[] { '[', ']' });
            string[] str1array = str1.Split(new[] { ',' });

            string str2 = view2.Trim(new[] { '[', ']' });
            string[] str2array = str2.Split(new[] { ',' });

            string[] views = str1array.Length > str2array.Length ? str1array : str2array;
            string[] baseview = str1array.Length > str2array.Length ? str2array : str1array;

            bool bFound = true;
            foreach (string v in views)
            {
                string s = v.Trim();
                if (!s.StartsWith("C") && s.Length != 4)     // check for controller E-F or E-E
                {
                    // Whole-token search, so "E1" is not found inside "E12".
                    if (!Array.Exists(baseview, b => b.Trim() == s))
                    {
                        bFound = false;
                        break;
                    }
                }
            }

            return bFound;
        }

        /// <summary>
        /// Returns false only when both filtered lists have at least two tokens and their orders
        /// disagree; tokens starting with C or exactly four characters long are dropped from both,
        /// and str1 is read backwards when reversed.
        /// </summary>
        private bool CheckShelfOrder(string str1, string str2, bool reversed)
        {
            // Any unresolved enclosure makes the comparison pass.
            if (str1.Contains("?") || str2.Contains("?"))
            {
                return true;
            }

            StringBuilder sbStr1 = new StringBuilder();
            string[] str1Array = str1.Split(new[] { ',' });
            string[] str2Array = str2.Split(new[] { ',' });

            // The loop runs from the last index down to 0 when reversed; forward it covers every
            // element.
            for (int i = reversed ? str1Array.Length - 1 : 0; reversed ? (i >= 0) : (i < str1Array.Length); i += (reversed ? -1 : 1))
            {
                string s = str1Array[i].Trim();
                if (!s.StartsWith("C") && s.Length != 4)     // check for controller E-F or E-E
                {
                    sbStr1.AppendFormat("{0},", s);
                }
            }
            str1 = sbStr1.ToString().TrimEnd(new[] { ' ', ',' });
            // Emptied so the same builder can collect str2's tokens.
            sbStr1.Remove(0, sbStr1.Length);
            str1Array = str1.Split(new[] { ',' });

            foreach (string s2 in str2Array)
            {
                string s = s2.Trim();
                if (!s.StartsWith("C") && s.Length != 4)     // check for controller E-F or E-E
                {
                    sbStr1.AppendFormat("{0},", s);
                }
            }
            str2 = sbStr1.ToString().TrimEnd(new[] { ' ', ',' });
            str2Array = str2.Split(new[] { ',' });

            // pass if strings has less than 2 valid entries
            if (str1Array.Length == 1 || str2Array.Length == 1)
            {
                // One token or none after filtering leaves no order to compare; an empty string
                // still splits into one element.
                return true;
            }
            if (str1Array.Length == str2Array.Length)
            {
                // Equal lengths need the exact same sequence, so "E1,E2" against "E2,E1" fails.
                return string.Compare(str1, str2) == 0;
            }

            // Find sequence match
            int prevIdx = -1;
            // Each str1 token found in str2 must sit at an index not below the previous found one:
            // "E1,E2,E3" against "E3,E1" gives 1 then 0 and fails, while reversed, "E3,E2,E1"
            // gives 0 then 1 and passes.
            foreach (string str in str1Array)
            {
                // Whole-token lookup in the split list, so E1 does not match inside E12.
                int curIdx = Array.IndexOf(str2Array, str);
                if (curIdx != -1)
                {
                    if (prevIdx != -1 && prevIdx > curIdx)
                    {
                        return false;
                    }
                    prevIdx = curIdx;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// Per port and AL-PA, a time-keyed history of shelf numbers, where 0 means the AL-PA lost its
    /// shelf to another AL-PA at that time; entries are added in time order, then the first lookup
    /// compresses the table and no more entries are accepted.
    /// </summary>
    public class ShelfAlpaTable
    {
        private const int ShelfNone = -1;
        private const int ShelfInvalid = 0;
        private bool bCompressed;
        /// <summary>
        /// Port, then AL-PA, then time, giving the shelf number.
        /// </summary>
        readonly SortedList<string, SortedList<int, SortedList<DateTime, int>>> _portList;

        public ShelfAlpaTable()
        {
            _portList = new SortedList<string, SortedList<int, SortedList<DateTime, int>>>();
        }

        /// <summary>
        /// Records that iAlpa held iShelf at dtTime and gives 0 at dtTime to each other AL-PA whose
        /// latest shelf is the same; e.g. AL-PA 44 on shelf 3 at t1, then AL-PA 45 on shelf 3 at
        /// t2, leaves 44 with (t1,3),(t2,0). Returns false without change once compressed.
        /// </summary>
        public bool AddEntry(DateTime dtTime, string sPort, int iShelf, int iAlpa)
        {
            if (bCompressed)
            {
                return false;
            }

            SortedList<int, SortedList<DateTime, int>> alpaSL;
            if (!_portList.TryGetValue(sPort, out alpaSL))
            {
                alpaSL = new SortedList<int, SortedList<DateTime, int>>();
                _portList[sPort] = alpaSL;
            }

            // Insert tag point
            SortedList<DateTime, int> timeSL;
            if (!alpaSL.TryGetValue(iAlpa, out timeSL))
            {
                timeSL = new SortedList<DateTime, int>();
                alpaSL[iAlpa] = timeSL;
            }

            // A second entry for the same AL-PA and time overwrites the first.
            timeSL[dtTime] = iShelf;

            // insert empty alpa
            IList<int> alpaKeys = alpaSL.Keys;
            IList<SortedList<DateTime, int>> alpaValues = alpaSL.Values;
            int alpaCount = alpaSL.Count;
            for (int i = 0; i < alpaCount; i++)
            {
                if (alpaKeys[i] != iAlpa)
                {
                    int iOtherAlpa = alpaKeys[i];
                    // Values are sorted by time, so the last element is the most recent shelf for
                    // that AL-PA.
                    int iOtherAlpaLatestShelf = alpaValues[i].Values[alpaValues[i].Values.Count - 1];
                    if (iOtherAlpaLatestShelf == iShelf)
                    {
                        SortedList<DateTime, int> slAlpaTime = alpaSL[iOtherAlpa];
                        slAlpaTime[dtTime] = ShelfInvalid;
                    }
                }
            }

            return true;
        }

        // Remove identical entries for shelf numbers
        private void Compress()
        {
            // In each AL-PA history, keeps only the first of each run of equal shelf values, e.g.
            // (t1,3),(t2,3),(t3,0),(t4,3) becomes (t1,3),(t3,0),(t4,3); times are collected first
            // because a SortedList cannot change while being enumerated.
            bCompressed = true;
            foreach (KeyValuePair<string, SortedList<int, SortedList<DateTime, int>>> kvp in _portList)
            {
                SortedList<int, SortedList<DateTime, int>> alpaList = kvp.Value;
                foreach (KeyValuePair<int, SortedList<DateTime, int>> pair in alpaList)
                {
                    List<DateTime> slTimeRemove = new List<DateTime>();
                    int iPrevShelf = ShelfNone;
                    SortedList<DateTime, int> timeList = pair.Value;
                    foreach (KeyValuePair<DateTime, int> keyValuePair in timeList)
                    {
                        int iThisShelf = keyValuePair.Value;
                        if (iThisShelf == iPrevShelf)
                        {
                            slTimeRemove.Add(keyValuePair.Key);
                        }
                        else
                        {
                            iPrevShelf = iThisShelf;
                        }
                    }
                    foreach (DateTime dt in slTimeRemove)
                    {
                        timeList.Remove(dt);
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Picks a shelf number for the AL-PA at dtTime that is not yet in shelfListNum: entries at
        /// or before dtTime set the candidate, and each later entry tries the candidate (or its own
        /// value when the candidate is 0), recording and returning it when unused, else taking its
        /// own value as the new candidate.
        /// </summary>
        public bool FindAlpasShelf(DateTime dtTime, string sPort, int iAlpa, Hashtable shelfListNum, out int iShelf)
        {
            // Make sure we are compressed
            if (!bCompressed)
            {
                Compress();
            }

            // An unknown port or AL-PA returns false with shelf 0.
            iShelf = ShelfInvalid;
            SortedList<int, SortedList<DateTime, int>> alpaList;
            if (!_portList.TryGetValue(sPort, out alpaList))
            {
                return false;
            }
            SortedList<DateTime, int> timeList;
            if (!alpaList.TryGetValue(iAlpa, out timeList))
            {
                return false;
            }

            // First find the square key or the next higher (in time).
            // If invalid (0) shelf try the next key
            foreach (KeyValuePair<DateTime, int> pair in timeList)
            {
                // E.g. history (t1,3),(t3,0),(t4,5) at dtTime t2: t1 gives 3; at t3, 3 is returned
                // if unused, else the candidate becomes 0; at t4 the 0 is replaced by 5, which is
                // returned if unused.
                if (DateTime.Compare(pair.Key, dtTime) > 0)
                {
                    if (iShelf == ShelfInvalid)
                    {
                        iShelf = pair.Value;
                    }
                    if (!shelfListNum.Contains(iShelf))
                    {
                        shelfListNum.Add(iShelf, null);
                        return true;
                    }
                    else
                    {
                        iShelf = pair.Value != ShelfInvalid ? pair.Value : ShelfInvalid;
                    }
                }
                else
                {
                    iShelf = pair.Value == ShelfInvalid ? ShelfInvalid : pair.Value;
                }
            }
            // When no later entry settles it, the last candidate counts as found if unused, but
            // unlike inside the loop it is not added to shelfListNum.
            if (iShelf != ShelfInvalid)
            {
                return !shelfListNum.Contains(iShelf);
            }
            return false;
        }
    }

    /// <summary>
    /// Keeps loop map entries per port and in one flat list in the order added, dropping an entry
    /// whose shelf order string equals the last one kept for the same port.
    /// </summary>
    public class ShelfOrderTable
    {
        /// <summary>
        /// Keys are ports in sorted order; DisplayResult uses them to name the port columns.
        /// </summary>
        public SortedList<string, List<object[]>> ShelfOrder { get; private set; }
        public List<object[]> Entries { get; private set; }

        public ShelfOrderTable()
        {
            ShelfOrder = new SortedList<string, List<object[]>>();
            Entries = new List<object[]>();
        }

        /// <summary>
        /// Always returns true and always keeps the first entry of a port; the test is exact string
        /// equality of Discovered, so a reordered map counts as a change.
        /// </summary>
        public bool AddEntry(string port, object[] entry)
        {
            List<object[]> list;
            var rv = ShelfOrder.TryGetValue(port, out list);
            if (rv == false)
            {
                list = new List<object[]> { entry };
                ShelfOrder[port] = list;
                Entries.Add(entry);
            }
            else
            {
                object[] prevArray = list[list.Count - 1];

                string s1 = (string)entry[(int)LoopMapEntryEnum.Discovered];
                string s2 = (string)prevArray[(int)LoopMapEntryEnum.Discovered];

                if (s1 != s2)
                {
                    list.Add(entry);
                    Entries.Add(entry);
                }
            }
            return true;
        }

        /// <summary>
        /// Writes each port and its kept entries to a text file, replacing any existing one; any
        /// exception, including one during deletion, makes it return false.
        /// </summary>
        public bool DumpToFile(string sFileSpec)
        {
            bool rv;
            try
            {
                if (File.Exists(sFileSpec))
                {
                    File.Delete(sFileSpec);
                }
                using (StreamWriter sw = File.CreateText(sFileSpec))
                {
                    sw.AutoFlush = true;
                    foreach (KeyValuePair<string, List<object[]>> kvp in ShelfOrder)
                    {
                        sw.WriteLine("Port: {0}", kvp.Key);
                        List<object[]> list = kvp.Value;
                        foreach (object[] entry in list)
                        {
                            sw.WriteLine("    Date: {0}  Controller {1} Shelf Order {2}",
                                ((DateTime)entry[(int)LoopMapEntryEnum.Date]).ToString("yyyy-MMM-dd HH:mm:ss.fff"),
                                entry[(int)LoopMapEntryEnum.Controller],
                                entry[(int)LoopMapEntryEnum.Discovered]);
                        }
                    }
                    sw.Close();
                }
                rv = true;
            }
            catch
            {
                rv = false;
            }
            return rv;
        }
    }
}
