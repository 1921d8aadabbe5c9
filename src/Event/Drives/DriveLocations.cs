using System;
using System.Data.OleDb;
using System.Data;
using System.Text;
using System.Collections;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using NavReader.ParseFiles;

namespace NavAnalysis.Event.Drives
{
    /// <summary>
    /// Builds two maps from the event table: position to the WWIDs seen there (swaps or changes),
    /// and WWID to the positions it was seen at (moves). Any key with two or more entries is
    /// reported.
    /// </summary>
    public class DriveLocations : AnalysisReportBaseClass
    {
        public const String routineName = "Drive Location Checks";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Drives;
        /// <summary>
        /// WWIDs longer than this are cut to this many characters before they are used as keys, so
        /// long and short forms of one drive count as one.
        /// </summary>
        public const int wwidLength = 16;

        private const String columnNameIdType = "Type";
        private const String columnNameOffender = "Value";
        private const String columnNameMultiple = "#";
        /// <summary>
        /// Caps the number of dynamic "#nn" columns. The summary notes when the cap is hit.
        /// </summary>
        private const int maxColumsCountAllowed = 99;   // empirical maximum based on testing
        private const String idTypePosition = "Position";
        private const String idTypeWWID = "WWID";

        //--------------
        // constructors
        //--------------

        public DriveLocations()
        {
        }

        //-----------------------
        // AnalysisBaseClass
        //-----------------------

        public override bool Analyze(ref AnalysisParameters args)
        {
            // Key is the position string; value is an ArrayList of distinct WWIDs in first-seen
            // order.
            Hashtable diskLocationAndWWID = new Hashtable();
            // Key is the WWID; value is an ArrayList of distinct positions in first-seen order.
            Hashtable diskWWIDLocations = new Hashtable();
            StringBuilder sb = new StringBuilder(4096);
            int uniquePositions = 0;
            int uniqueWWIDs = 0;
            int multiplePositions = 0;
            int multipleWWIDs = 0;
            int maxColumsCountNeeded = 0;

            // get the data
            OleDbDataReader odr = args.dbHandle.DataReader(args.eventTable, "SELECT * FROM " + args.eventTable);

            // A null reader means the query failed, and the database handle's status text explains
            // why.
            if (odr == null)
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            // An empty table still succeeds, with a short summary and no grid.
            if (!odr.HasRows)
            {
                sb.AppendFormat("{0} Summary:\r\n  No events found.\r\n", routineName);
                args.results = sb.ToString();
                args.status = "Analysis completed successfully.";
                args.displayAsGrid = false;
                return true;
            }

            // loop and get/populate information
            EventMap em = new EventMap(args.dbHandle.FileSpec, args.eventTable);
            string position;
            string wwid;
            DateTime dtime;
            int totalEvents = 0;
            while (odr.Read())
            {
                // A row with a missing or null Position, WWID or Date/Time fails the cast and
                // falls to empty values. It is still counted in totalEvents but never reaches the
                // maps.
                try
                {
                    position = (string)odr[idTypePosition];
                    wwid = (string)odr[idTypeWWID];
                    dtime = (DateTime)odr["Date/Time"];
                }
                catch
                {
                    position = string.Empty;
                    wwid = string.Empty;
                    dtime = System.DateTime.MinValue;
                }

                totalEvents++;

                // filter obvious reserved values
                if (position.StartsWith("0-99-"))
                {
                    position = string.Empty;
                    // treat as empty/filtered, because this can be seen during a panel-level disk-utilization installation,
                    // and the position is reported as see below, causing a false alarm
                    // Date/Time	Pan	SN		Type	Message	        Position		WWID			Extra	        Value
                    // 06/01/15	    7		1000-0001	0	Disk Found		0-99-0-0		5000144F7409660D		Location0	Location0
                    // 06/01/15	    7		1000-0001	0	Disk Found		    0-99-0-39		5000144F7409B1ED		Location0	Location0
                    // 06/01/15	    7		1000-0001	0	Disk Found		    0-99-0-34		5000144F7409B323		Location0	Location0
                    // .NET uses 0-99-0-15, 0-99-0-16, and 0-99-0-17 are reserved for the cache LUN.
                }
                // For example, "0-0-1 ?" becomes "0-0-1", so uncertain and certain reports of a
                // slot share one key.
                if (position.EndsWith(" ?"))
                {
                    // then this position is marked as uncertain, strip the marker, eg
                    // 03/04/15	4		CKM00150300144	0	Disk Found	0-0-1 ?	500000E014052CF2	Location0	Location0
                    position = position.Substring(0, position.Length - 2);
                }
                // An all-zero WWID is cleared, and the event is then skipped.
                if (wwid.StartsWith("0000000000000000"))
                {
                    // this WWID is generally a cache lun, and not to be reported
                    wwid = string.Empty;
                }
                // A WWID with this prefix is cleared only when it is longer than a drive WWID; a
                // 16-character one, such as 500000E014052CF2, is an ordinary drive.
                if (wwid.StartsWith("500") && wwid.Length > wwidLength)
                {
                    // this WWIDs prefix is very long and likely a result of a vault volume map
                    wwid = string.Empty;
                }
                // The replacement is made only when the Volume value in Extra is exactly this
                // WWID. A different volume number is left alone so that two devices are not
                // merged.
                if (!String.IsNullOrEmpty(wwid))
                {
                    // look inside to see if there is a Volume number, if so let's replace the WWID with that
                    String extra = odr["Extra"] as String;
                    if (!String.IsNullOrEmpty(extra))
                    {
                        // Captures the hex digits after "Volume:" up to the first ';', for example
                        // "Volume: 1A2B;" gives "1A2B".
                        Regex volumeRegex = new Regex("Volume:\\s*([0-9A-Fa-f]+);");
                        Match volumeMatch = volumeRegex.Match(extra);
                        if (volumeMatch.Success)
                        {
                            if (volumeMatch.Groups[1].Value == wwid) // is it the same as the current WWID?  If not, we don't want to conflate the two
                            {
                                // then we can look up vault device by the volume number and current time
                                String vaultWwid = em.FindDisk(wwid, dtime.Ticks);
                                // When no vault device is found, the volume WWID itself is kept.
                                if (!String.IsNullOrEmpty(vaultWwid))
                                {
                                    wwid = vaultWwid;
                                }
                            }
                        }
                    }
                }

                // add the WWID if necessary
                if (!String.IsNullOrEmpty(position) && !String.IsNullOrEmpty(wwid))
                {
                    // WWIDs starting with '6' are never recorded, in either map.
                    if (wwid[0] != '6')
                    {
                        // does not begin with 6, must follow same rul
                        if (wwid.Length > wwidLength)
                        {
                            wwid = wwid.Substring(0, wwidLength); // report only the first 16 characters
                        }

                        // Both maps are updated from the same event, so each position-to-WWID pair
                        // appears in both directions.
                        if (diskLocationAndWWID.ContainsKey(position))
                        {
                            ArrayList al = (ArrayList)diskLocationAndWWID[position];
                            // ArrayList.Contains keeps the lists distinct, so repeated reports of
                            // the same pairing do not inflate counts.
                            if (!al.Contains(wwid))
                            {
                                al.Add(wwid);
                            }
                        }
                        else
                        {
                            ArrayList al = new ArrayList();
                            al.Add(wwid);
                            diskLocationAndWWID.Add(position, al);
                        }

                        if (diskWWIDLocations.ContainsKey(wwid))
                        {
                            ArrayList al = (ArrayList)diskWWIDLocations[wwid];
                            if (!al.Contains(position))
                            {
                                al.Add(position);
                            }
                        }
                        else
                        {
                            ArrayList al = new ArrayList();
                            al.Add(position);
                            diskWWIDLocations.Add(wwid, al);
                        }
                    }
                }
            }
            odr.Close();

            // now see if there are locations with more than one WWID
            IDictionaryEnumerator triter = diskLocationAndWWID.GetEnumerator();
            // Every map key counts as one unique position. A position with two or more WWIDs
            // counts as a swap or change.
            while(triter.MoveNext())
            {
                ArrayList al = (ArrayList)triter.Value;
                uniquePositions++;
                if (al.Count > 1)
                { // then there are more than one WWID in this location
                    multiplePositions++;
                    // The widest list over both maps sets how many "#nn" columns the grid needs.
                    if (maxColumsCountNeeded < al.Count)
                    {
                        maxColumsCountNeeded = al.Count;
                    }
                }
            }

            // now see if there are WWIDs with more than one location
            triter = diskWWIDLocations.GetEnumerator();
            while(triter.MoveNext())
            {
                ArrayList al = (ArrayList)triter.Value;
                uniqueWWIDs++;
                if (al.Count > 1)
                { // then this WWID is found in more than one location
                    multipleWWIDs++;
                    if (maxColumsCountNeeded < al.Count)
                    {
                        maxColumsCountNeeded = al.Count;
                    }
                }
            }

            // If 'buildSummaryOnly', then don't build the grid for export or display.
            // If there are no WWIDs with more than one location, don't show grid since nothing would
            // be displayed on the grid anyway.
            if (args.buildSummaryOnly || ((multipleWWIDs == 0) && (multiplePositions == 0)))
            {
                args.displayAsGrid = false;
            }
            else
            { // settings for display and export in grid mode
                args.displayAsGrid = true;
                args.displayGridInGroupBy = true;
                args.displayGridGroupExpanded = true;
                args.displayGridGroupExpandLevel = 0;
                // The grid groups by Type first, then by Value. Both names must match the columns
                // added below.
                args.columnNamesForGrouping = new String[2]; // for GroupBy support
                args.columnNamesForGrouping[0] = columnNameIdType;
                args.columnNamesForGrouping[1] = columnNameOffender;
                args.ds.DataSetName = "Analysis: " + routineName;
                // Table name equals routineName. Adding a table of the same name to a DataSet that
                // already holds one throws.
                DataTable dt = args.ds.Tables.Add(routineName);

                // create the result grid columns
                dt.Columns.Add(columnNameIdType, typeof(String));
                dt.Columns.Add(columnNameOffender, typeof(String));
                // Dynamic columns start right after Type and Value, at index 2.
                int firstDynCol = dt.Columns.Count;
                for (int ii = 1; ii <= maxColumsCountNeeded && ii <= maxColumsCountAllowed; ii++)
                {
                    // "d2" zero-pads the number, for example 1 becomes "#01" and 12 becomes "#12".
                    String colName = columnNameMultiple + ii.ToString("d2");
                    dt.Columns.Add(colName, typeof(String));
                }

                // add positions with multiple WWIDs
                triter = diskLocationAndWWID.GetEnumerator();
                while(triter.MoveNext())
                {
                    ArrayList al = (ArrayList) triter.Value;
                    if (al.Count > 1)
                    { // only report if more than one WWID is reported for a given the location
                        DataRow dr = dt.NewRow();
                        dr[columnNameIdType] = idTypePosition;
                        // Value holds the position, and the "#nn" cells hold the WWIDs seen there.
                        dr[columnNameOffender] = triter.Key;
                        int colNumber = firstDynCol;
                        foreach (Object wwidValue in al)
                        {
                            dr[colNumber] = wwidValue;
                            colNumber++;
                            // Compares the absolute column index with the cap, so the number of
                            // cells filled per row is bounded by the cap minus the two fixed
                            // columns.
                            if (colNumber > maxColumsCountAllowed)
                            {
                                // ignore the rest, because we can't handle any more columns here
                                break;
                            }
                        }
                        dt.Rows.Add(dr);
                    }
                }

                // add WWIDs with multiple locations
                triter = diskWWIDLocations.GetEnumerator();
                while(triter.MoveNext())
                {
                    ArrayList al = (ArrayList) triter.Value;
                    if (al.Count > 1)
                    { // only report if more than one location is reported for a given WWID
                        DataRow dr = dt.NewRow();
                        dr[columnNameIdType] = idTypeWWID;
                        // Value holds the WWID, and the "#nn" cells hold the positions it was seen
                        // at.
                        dr[columnNameOffender] = triter.Key;
                        int colNumber = firstDynCol;
                        foreach (Object station in al)
                        {
                            dr[colNumber] = station;
                            colNumber++;
                            if (colNumber > maxColumsCountAllowed)
                            { // ignore the rest, because we can't handle any more columns here
                                break;
                            }
                        }
                        dt.Rows.Add(dr);
                    }
                }
            }

            // set the results
            sb.AppendFormat("{0} Summary:\r\n", routineName);
            // The plural "s" is added only for counts above one.
            sb.AppendFormat("  {0} event{1} analyzed.\r\n", totalEvents, (totalEvents > 1 ? "s" : ""));
            sb.AppendFormat("  {0} unique Drive position{1} found.\r\n", uniquePositions, (uniquePositions > 1 ? "s" : ""));
            sb.AppendFormat("  {0} unique Drive WWID{1} found.\r\n", uniqueWWIDs, (uniqueWWIDs > 1 ? "s" : ""));
            if (multiplePositions > 0)
            {
                sb.AppendFormat("  {0} position{1} found with more than one Drive WWID.\r\n", multiplePositions, (multiplePositions > 1 ? "s" : ""));
            }
            else
            {
                sb.AppendFormat("  No drive changes/swaps detected.\r\n");
            }
            if (multipleWWIDs > 0)
            {
                sb.AppendFormat("  {0} Drive{1} found in multiple positions.\r\n", multipleWWIDs, (multipleWWIDs > 1 ? "s" : ""));
            }
            else
            {
                sb.AppendFormat("  No drive moves detected.\r\n");
            }
            // Only the need is checked here. Rows were already truncated to the columns that
            // exist.
            if (maxColumsCountNeeded > maxColumsCountAllowed)
            {
                sb.AppendFormat("  Column count limited to {0}.  Some data not shown.\r\n", maxColumsCountAllowed);
            }
            args.results = sb.ToString();
            args.status = "Analysis completed successfully.";

            return true;
        }

        /// <summary>
        /// Define the routine, for selection purposes
        /// </summary>
        public override String RoutineName
        { get { return routineName; } }

        public override Analysis.AnalysisCategory RoutineCategory
        { get { return routineCategory; } }
    }
}
