/*
 * Finds backend port bypass events in an enclosure log table and reports them as a grouped grid
 * and a text summary. Analyze reads rows ordered by date/time and index, and keeps those whose
 * Entity and Event fields match the bypass codes. It copies each kept row into an object array
 * indexed by ElmoColumns. CollectBypassPorts parses each event's Meaning text into a
 * port-to-reason table for that event, and also fills _summaryBreakDown by slot, port and reason.
 * DisplayResult and SummaryReport read those two collections, so they must run after the read
 * loop. Both fields are recreated at the start of every Analyze call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Text;

namespace NavAnalysis.Enclosure
{
    class EnclosureBypass : AnalysisReportBaseClass
    {
        /// <summary>
        /// Each value is the position of that field in the per-event object array, so the order of
        /// the members fixes the array layout. The Description gives the database column name where
        /// it differs from the member name. Whatever is read for PortReasonHashTable is overwritten
        /// with the Hashtable built by CollectBypassPorts.
        /// </summary>
        enum ElmoColumns
        {
            Shelf = 0,

            Slot,

            Index,

            [Description("Date/Time")]
            DateTime,

            Meaning,

            PortReasonHashTable,
        }
        public const string routineName = "Bypass Events";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Backend;
        public override string RoutineName
        {
            get { return routineName; }
        }
        public override Analysis.AnalysisCategory RoutineCategory
        {
            get { return Analysis.AnalysisCategory.Backend; }
        }

        ArrayList _portBypassEvents; // elements are the object[6] in the enum ElmoColumns
        // 1st level is the slot string; 2nd level is the port string; then a list of bypass reasons
        SortedList<string, SortedList<string, List<string>>> _summaryBreakDown;

        public override bool Analyze(ref AnalysisParameters args)
        {
            // Both collections are rebuilt on each call, so results from an earlier table don't
            // carry into this report.
            _portBypassEvents = new ArrayList();
            _summaryBreakDown = new SortedList<string, SortedList<string, List<string>>>();

            StringBuilder sqlQuery = new StringBuilder();
            // Sorting by Date/Time and then Index gives the rows in time order, which is the order
            // events are stored and shown. Index breaks ties between events logged at the same
            // time.
            sqlQuery.AppendFormat("Select * from {0} ORDER BY [{1}] ASC, [Index] ASC",
                args.enclosureTable, "Date/Time");
            OleDbDataReader reader = args.dbHandle.DataReader(args.enclosureTable, sqlQuery.ToString());
            // A null reader means the query failed: the database handle's status text is passed
            // back, and false tells the caller the analysis did not run.
            if (reader == null)
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }
            // Enum values come back in ascending order, so position ctr in this array is also the
            // ElmoColumns value stored at items[ctr].
            Array columns = Enum.GetValues(typeof(ElmoColumns));
   	        // We don't really know the Shelf and Slot value, hardcoded as "Unknown".
            string shelf = "Unknown";
            string slot = "Unknown";
            // When the table has its own Shelf column, each row's value is used. Otherwise shelf
            // and slot are parsed once from the table name, and they stay "Unknown" if the name
            // doesn't fit.
            bool shelfColumnVerified = ColumnExists(reader, args.enclosureTable, "Shelf");
            if (!shelfColumnVerified)
                VerifyShelfColumn(reader, args.enclosureTable, ref shelf, ref slot);
            while (reader.Read())
            {
                // Backend port bypass event codes
                if (reader["Entity"].ToString().IndexOf("0x17", StringComparison.CurrentCultureIgnoreCase) != -1 &&
                    reader["Event"].ToString().IndexOf("0x16", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    // Rows reach here only when Entity contains "0x17" and Event contains "0x16"
                    // anywhere in the text, ignoring case. A field missing from the table leaves
                    // its array element null.
                    object[] items = new object[columns.Length];
                    for (int ctr = 0; ctr < items.Length; ctr++)
                    {
                        string columnName = AnalysisHelpers.GetEnumDesc((ElmoColumns)columns.GetValue(ctr));
                        if (ColumnExists(reader, args.enclosureTable, columnName))
                        {
                            // A Shelf value from the table is trimmed and left-padded to two
                            // digits, e.g. "3" becomes "03".
                            if (columnName == "Shelf")
                                items[ctr] = shelfColumnVerified ? reader[columnName].ToString().Trim().PadLeft(2, '0') : shelf;
                            else
                                items[ctr] = reader[columnName].ToString().Trim();
                        }
                    }
                    // Collect the ports were bypassed and why
                    Hashtable portReasonHashTable = CollectBypassPorts(items);
                    // Shelf and Slot may be null (physical drive case)
                    if (items[(uint)ElmoColumns.Shelf] == null)
                        items[(uint)ElmoColumns.Shelf] = shelf;
                    // These fallbacks run after CollectBypassPorts, so an event with no Slot value
                    // is filed in the summary under "Unknown Slot", even though its grid row shows
                    // the parsed or default slot.
                    if (items[(uint)ElmoColumns.Slot] == null)
                        items[(uint)ElmoColumns.Slot] = slot;
                    // This overwrites whatever was read for the last enum position, so each stored
                    // array carries its own port-to-reason table for DisplayResult.
                    items[(uint)ElmoColumns.PortReasonHashTable] = portReasonHashTable;
                    _portBypassEvents.Add(items);
                }
            }
            reader.Close();
            // With no events no grid is shown, but the text summary is still written.
            if (_portBypassEvents.Count > 0)
                DisplayResult(args);
            else
                args.displayAsGrid = false;
            SummaryReport(args, _portBypassEvents.Count);
            return true;
        }

        /// <summary>
        /// Parses Meaning as ';'-separated key=value pairs that alternate between a port label and
        /// that port's state. For example, "Port=5; Port State=bypassed (explicit); Port=6; Port
        /// State=not bypassed" gives { "Bay 05" -&gt; "bypassed" }. Every key must contain "port":
        /// parsing stops at the first item that isn't a single key=value pair or whose key lacks
        /// it. Returns the first reason per port in this event, and appends every bypassed reason
        /// to _summaryBreakDown.
        /// </summary>
        private Hashtable CollectBypassPorts(object[] values)
        {
            string currentPort = string.Empty;
            // True when the next pair is a port label, false when it is that port's state; it
            // flips after each accepted pair.
            bool portLabel = true;
            Hashtable portTable = new Hashtable();

            string[] meaning = values[(uint)ElmoColumns.Meaning].ToString().Trim().Split(';');
            foreach (string item in meaning)
            {
                string[] portValue = item.Split('=');
                // A trailing ';' leaves an empty last item, which has no '=' and so ends the loop
                // here; anything after a rejected item is ignored.
                if (portValue.Length != 2 || portValue[0].IndexOf("port", StringComparison.CurrentCultureIgnoreCase) == -1)
                    break;
                 if (portLabel)
                 {
                     // Labels 1 to 12 become "Bay nn", e.g. "7" gives "Bay 07". Any other label is
                     // cut at its first '(' and trimmed, e.g. "P0 (x)" gives "P0".
                     currentPort = portValue[1].Trim();
                     int bayNumber;
                     // Storage/server connections are reported with index numbers, convert to "Bay nn".
                     if (int.TryParse(currentPort, out bayNumber) && bayNumber > 0 && bayNumber < 13)
                         currentPort = string.Format("Bay {0:d2}", bayNumber);
                     else
                     {
                         // Tower server is a different animal; a quick fix.
                         int bracketStart = currentPort.IndexOf('(');
                         if (bracketStart != -1)
                             currentPort = currentPort.Substring(0, bracketStart).Trim();
                     }
                     portLabel = false;
                 }
                 else
                 {
                     // A state containing "not bypass" is skipped, but portLabel still flips, so
                     // the next pair is read as a label.
                     string bypassValue = portValue[1].Trim();
                     // Skip non bypass port
                     if (bypassValue.IndexOf("not bypass", StringComparison.CurrentCultureIgnoreCase) == -1)
                     {
                         // Remove "(explicit)" or "(implicit)" suffix
                         int bracketStart = bypassValue.IndexOf('(');
                         // A decimal integer reason without parentheses is shown as
                         // two-digit hex, e.g. "22" gives "16". Other text is kept as
                         // it is.
                         int reasonCode;
                         // Text with '(' is never tried as a number, so "22 (x)" stays "22" rather
                         // than becoming hex.
                         bypassValue = bracketStart != -1 ? bypassValue.Substring(0, bracketStart).Trim() : int.TryParse(bypassValue, out reasonCode) ? string.Format("{0:X2}", reasonCode) : bypassValue;
                         // Only the first bypassed reason for a port in one event goes into
                         // portTable; later ones for the same port still reach the summary below.
                         if (!portTable.Contains(currentPort))
                             portTable.Add(currentPort, bypassValue);
                         // The summary is keyed by slot alone, so events from different shelves
                         // with the same slot share one entry. A null Slot becomes "Unknown Slot".
                         string shelfSlot = (string)values[(uint)ElmoColumns.Slot] ?? "Unknown Slot";
                         // Nested lists are created on first use of a slot or port. Every bypassed
                         // pair appends one reason, so the list lengths are the bypass counts used
                         // by both reports.
                         SortedList<string, List<string>> slotPortReason = new SortedList<string, List<string>>();
                         if (_summaryBreakDown.ContainsKey(shelfSlot))
                         {
                             slotPortReason = _summaryBreakDown[shelfSlot];
                             List<string> reasons;
                             if (!slotPortReason.TryGetValue(currentPort, out reasons))
                             {
                                 reasons = new List<string> { bypassValue };
                                 slotPortReason.Add(currentPort, reasons);
                             }
                             else // there can be duplicated port bypass events differ only in time; e.g. Count: 322 in Start_SATAPhySettings~2014-06-02.tsv
                                 reasons.Add(bypassValue);
                         }
                         else
                         {
                             List<string> reasons = new List<string> { bypassValue };
                             slotPortReason.Add(currentPort, reasons);
                             _summaryBreakDown.Add(shelfSlot, slotPortReason);
                         }
                     }
                     portLabel = true;
                 }
            }
            return portTable;
        }

        /// <summary>
        /// Sets up a grid grouped by Shelf and then Slot, with one row per event and one column per
        /// port seen in any event. It must run after Analyze has filled _portBypassEvents and
        /// _summaryBreakDown, since the port columns and their header counts come from them.
        /// </summary>
        private void DisplayResult(AnalysisParameters args)
        {
            args.displayGridInGroupBy = args.displayAsGrid = args.displayGridGroupExpanded = true;
            args.displayGridGroupExpandLevel = 0;
            args.columnNamesForGrouping = new string[2];
            args.columnNamesForGrouping[0] = AnalysisHelpers.GetEnumDesc(ElmoColumns.Shelf);
            args.columnNamesForGrouping[1] = AnalysisHelpers.GetEnumDesc(ElmoColumns.Slot);
            args.columnNameForSorting = args.columnNameForCounting = AnalysisHelpers.GetEnumDesc(ElmoColumns.Index);
            args.RowHeight = 2;

            args.ds.DataSetName = string.Format("Analysis: {0}", routineName);
            DataTable eventDataTable = args.ds.Tables.Add(routineName);
            eventDataTable.Columns.Add(AnalysisHelpers.GetEnumDesc(ElmoColumns.Shelf), typeof(string));
            eventDataTable.Columns.Add(AnalysisHelpers.GetEnumDesc(ElmoColumns.Slot), typeof(string));
            // Shelf/Slot is added without a type, which DataTable treats as a string column.
            eventDataTable.Columns.Add("Shelf/Slot");
            eventDataTable.Columns.Add(AnalysisHelpers.GetEnumDesc(ElmoColumns.DateTime), typeof(DateTime));
            eventDataTable.Columns.Add(AnalysisHelpers.GetEnumDesc(ElmoColumns.Index), typeof(int));

            IList<string> slotList = _summaryBreakDown.Keys;
            // Totals per port across all slots. The SortedList keys also fix the left-to-right
            // order of the port columns, which the row cells below must follow.
            SortedList<string, int> portList = new SortedList<string, int>();
            // Iterate through each slot and port to find out the total count of bypass events in the data set.
            foreach (string slot in slotList)
            {
                SortedList<string, List<string>> portReason;
                if (_summaryBreakDown.TryGetValue(slot, out portReason))
                {
                    // For each port collect its bypass count 
                    foreach(KeyValuePair<string, List<string>> element in portReason)
                    {
                        // if this port is already in there, add its bypass count to the current value
                        if (portList.ContainsKey(element.Key))
                        {
                            int prevCount = portList[element.Key];
                            portList[element.Key] = prevCount + element.Value.Count;
                        }
                        else
                            portList[element.Key] = element.Value.Count;
                    }
                }
            }
            foreach (string port in portList.Keys)
            {
                // The header shows the port and its total on two lines, e.g. "Bay 03\n(4)". Totals
                // come from the summary lists, which count every bypassed pair, while each row
                // holds at most one reason per port, so a total can exceed the number of filled
                // cells in its column.
                string columnTitle = string.Format("{0}\n({1})", port, portList[port]);
                eventDataTable.Columns.Add(columnTitle, typeof(string));
            }
            // Shelf/Slot	Date/Time	Index  + eventTable columns
            foreach (object[] item in _portBypassEvents)
            {
                // Row values must follow the column order added above: Shelf, Slot, combined
                // Shelf/Slot, Date/Time, Index, then one cell per port in portList key order. The
                // DataTable converts the Date/Time and Index strings to their column types.
                List<object> row = new List<object> { item[(uint)ElmoColumns.Shelf], item[(uint)ElmoColumns.Slot], 
                    string.Format("{0}/{1}", item[(uint)ElmoColumns.Shelf], item[(uint)ElmoColumns.Slot]),
                    item[(uint)ElmoColumns.DateTime], item[(uint)ElmoColumns.Index]} ;
                Hashtable portReasonHashTable = (Hashtable) item[(uint)ElmoColumns.PortReasonHashTable];
                foreach(string key in portList.Keys)
                {
                    // This port has a relevant port bypass event
                    if (portReasonHashTable.ContainsKey(key))
                    {
                        string reasonText = (string) portReasonHashTable[key];
                        // let the grid cell break in two lines, then more readable in grid where cell width is narrow 
                        reasonText = reasonText.Replace(' ', '\n');
                        row.Add(reasonText);
                    }
                    else // default empty string
                        row.Add(string.Empty);
                }
                eventDataTable.Rows.Add(row.ToArray());
            }
        }

        /// <summary>
        /// Builds the text summary: the event total, then for each slot in sorted order its bypass
        /// total and, per port, a count with a breakdown by reason, e.g. "Bay 02 was bypassed 3
        /// times: (2 x 16; 1 x bypassed).". Counts come from _summaryBreakDown, so they count
        /// bypassed pairs, not events. Reason order inside the parentheses follows Hashtable
        /// enumeration, which is not defined.
        /// </summary>
        private void SummaryReport(AnalysisParameters args, int eventCount)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0} Summary:\r\n", routineName);
            if (eventCount == 0)
                sb.AppendFormat("  No events found.\r\n");
            else
            {
                sb.AppendFormat("  {0} Enclosure bypass events found.\r\n", eventCount);
                // Now iterate through the slot/port/reason list
                int slotBypassCount = 0;
                StringBuilder backendPort;
                foreach (string slot in _summaryBreakDown.Keys)
                {
                    backendPort = new StringBuilder();
                    // Reset per slot. backendPort gathers that slot's port lines, so the slot line
                    // with its total can be written before them.
                    slotBypassCount = 0;
                    SortedList<string, List<string>> portReason = _summaryBreakDown[slot];
                    foreach (string port in portReason.Keys)
                    {
                        Hashtable hashReason = new Hashtable();
                        List<string> reasons = portReason[port];
                        slotBypassCount += reasons.Count;
                        backendPort.AppendFormat("          {0} was bypassed {1} times: (", port, reasons.Count);
                        // First loop each reason string and get its count into the inner hash table
                        foreach (string reason in reasons)
                        {
                            if (hashReason.ContainsKey(reason))
                            {
                                int currentCount = (int)hashReason[reason];
                                hashReason[reason] = ++currentCount;
                            }
                            else
                                hashReason.Add(reason, 1);
                        }
                        // Now add the reason and its count string into summary report
                        foreach (string reasonKey in hashReason.Keys)
                        {
                            backendPort.AppendFormat("{0} x {1}; ", hashReason[reasonKey], reasonKey);
                        }
                        // Drops the last "; " separator; every port has at least one reason, so
                        // each line ends with one at this point.
                        if (backendPort.ToString().EndsWith("; "))
                            backendPort.Remove(backendPort.Length - 2, 2);
                        backendPort.Append(").\r\n");
                    }
                    sb.AppendFormat("      Slot [{0}] was bypassed {1} times:\r\n", slot, slotBypassCount);
                    sb.Append(backendPort.ToString());
                }
            }
            args.results = sb.ToString();
        }

        /// <summary>
        /// Parses shelf and slot from a table name whose first '_'-separated part is five
        /// characters starting with "SD", e.g. "SD01A_Device" gives shelf "01" and slot "A". Any
        /// other name leaves both values unchanged.
        /// </summary>
        public static void VerifyShelfColumn(OleDbDataReader reader, string tableName, ref string shelf, ref string slot)
        {
            // SD01A_Device, SD1A_PCIBypass
            string[] parse = tableName.Split('_');
            if (parse.Length > 1 && parse[0].StartsWith("SD") && parse[0].Length == 5)
            {
                shelf = parse[0].Substring(2, 2);
                slot = parse[0].Substring(4);
            }
        }

        /// <summary>
        /// Scans the reader's field names with an exact, case-sensitive comparison. Analyze calls
        /// this once per column per kept row, so the cost grows with rows times columns.
        /// </summary>
        public static bool ColumnExists(OleDbDataReader reader, string tableName, string columnName)
        {
            bool found = false;
            for (int ctr = 0; ctr < reader.FieldCount; ctr++)
            {
                if (reader.GetName(ctr) == columnName)
                {
                    found = true;
                    break;
                }
            }
            return found;
        }
    }
}
