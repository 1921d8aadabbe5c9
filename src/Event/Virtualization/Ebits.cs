/*
 * Reads every event with one event code from the event table and turns each into a grid row of
 * disk group, vdisk, LBA, reason, time and sequence number. While reading, it tallies for each
 * logical disk and LBA pair how many events set a bit and how many cleared it. Analyze drives the
 * run and fills the shared _lbaInfoList. DisplayResult then builds the grid table, and
 * SummaryReport compares the set and clear counts to write the text summary. When the query
 * returns no rows, ReturnNoEvents writes a short text result instead of a grid.
 */
namespace NavAnalysis.Event.Virtualization
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.OleDb;
    using System.Text;

    using NavDbClassLibrary;

    /// <summary>
    /// Holds _lbaInfoList between Analyze and SummaryReport, so SummaryReport is only meaningful
    /// after Analyze has read the events.
    /// </summary>
    class Ebits : AnalysisReportBaseClass
    {
        /// <summary>
        /// Each member's numeric value is its index in every row array and its position among the
        /// output table's columns, so the order here fixes both.
        /// </summary>
        private enum EbitsColumns
        {
            [System.ComponentModel.Description("Disk Group")]
            DiskGroup = 0,
            [System.ComponentModel.Description("Vdisk")]
            UUID,
            LBA,
            Reason,
            [System.ComponentModel.Description("Date/Time")]
            DateTime,
            [System.ComponentModel.Description("Seq #")]
            SeqNo,
        }
        public const NavAnalysis.Analysis.AnalysisCategory routineCategory = NavAnalysis.Analysis.AnalysisCategory.Virtualization;
        public const string routineName = "Ebits";

        public override string RoutineName { get { return routineName; } }
        public override NavAnalysis.Analysis.AnalysisCategory RoutineCategory { get { return NavAnalysis.Analysis.AnalysisCategory.Virtualization; } }
        /// <summary>
        /// Counts for one logical disk and LBA pair; SummaryReport compares SetNum with ClearNum.
        /// </summary>
        struct LBAInfo
        {
            public string Lba;
            public string LogicalDisk;
            public int SetNum;
            public int ClearNum;
        }
        /// <summary>
        /// Keyed by UUID1 followed directly by UUID2, and enumerated in sorted key order by
        /// SummaryReport.
        /// </summary>
        private SortedList<string, LBAInfo> _lbaInfoList;

        /// <summary>
        /// Returns false only when the query yields no reader, with the database status copied into
        /// args.status; the empty case and the normal case both return true.
        /// </summary>
        public override bool Analyze(ref NavAnalysis.AnalysisParameters args)
        {
            // Recreated on every call so counts from an earlier run never reach this run's
            // summary.
            _lbaInfoList = new SortedList<string, LBAInfo>();
            Hashtable vdiskDG = new Hashtable();
            // vdiskDG is read below as a map from a UUID1 value to a ScvdLdTable entry that
            // supplies the disk group.
            VDiskReport.BuildLdScvdTable(ref args, ref vdiskDG);

            string command = string.Format(@"Select * from {0} WHERE [{1}] in (""070e0015"")", args.eventTable, "Event Code");

            OleDbDataReader ebitsEventList = args.dbHandle.DataReader(args.eventTable, command);

            if (ebitsEventList == null)
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            // A reader with no rows still counts as a successful run, with a text-only result.
            if (!ebitsEventList.HasRows)
            {
                ReturnNoEvents(ref args);
                return true;
            }

            Array enumColumns = Enum.GetValues(typeof(EbitsColumns));

            // Used only as a set of the column names the query returned; a repeated name is added
            // once, since Hashtable.Add throws on a duplicate key.
            Hashtable columnNames = new Hashtable(ebitsEventList.FieldCount);
            int i;

            for (i = 0; i < ebitsEventList.FieldCount; i++)
            {
                if (!columnNames.ContainsKey(ebitsEventList.GetName(i)))
                {
                    columnNames.Add(ebitsEventList.GetName(i), null);
                }
            }

            ArrayList eventsList = new ArrayList();
            while (ebitsEventList.Read())
            {
                object[] newRow = new object[enumColumns.Length];
                for (i = 0; i < enumColumns.Length; i++)
                {
                    string desc = AnalysisHelpers.GetEnumDesc((Enum)enumColumns.GetValue(i));
                    // Each enum member is looked up by its description text, e.g. DateTime by
                    // "Date/Time"; members with no matching result column leave null in the row.
                    if (columnNames.ContainsKey(desc))
                    {
                        // String values are trimmed; any other type, including DBNull, is stored
                        // unchanged.
                        if (ebitsEventList[desc].GetType() == typeof(string))
                        {
                            newRow[i] = ebitsEventList[desc].ToString().Trim();
                        }
                        else
                        {
                            newRow[i] = ebitsEventList[desc];
                        }
                    }
                }

                // UUID1 serves both as the row's vdisk value and as the first half of the summary
                // key.
                string uuidValue = ebitsEventList["UUID1"].ToString();
                // These overwrite the values copied above; the UUID column is set here and the
                // LBA is taken from UUID2.
                newRow[(int)EbitsColumns.UUID] = AnalysisHelpers.IsLogicalDisk(uuidValue) ? uuidValue : "Unknown";

                // The map is keyed by logical disk, so the lookup checks the key.
                string ldValue = vdiskDG.ContainsKey(uuidValue) ? ((ScvdLdTable)vdiskDG[uuidValue]).DiskGroupEntry : VDiskReport.UnknownSourceDg;
                newRow[(int)EbitsColumns.DiskGroup] = ldValue;

                string lbaValue = (string)ebitsEventList["UUID2"];
                newRow[(int)EbitsColumns.LBA] = lbaValue;

                eventsList.Add(newRow);

                string reasonValue = (string)ebitsEventList["Reason"];

                // Example: UUID1 "LD1" and UUID2 "400" give the key "LD1400", so each LBA on a
                // disk gets its own counts.
                string key = uuidValue + lbaValue;

                if (_lbaInfoList.ContainsKey(key))
                {
                    LBAInfo lbaInfo = _lbaInfoList[key];

                    // A reason containing "clear" in any letter case counts as a clear event;
                    // every other reason counts as a set.
                    if (reasonValue.IndexOf("clear", StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        lbaInfo.ClearNum++;
                    }
                    else
                    {
                        lbaInfo.SetNum++;
                    }

                    // LBAInfo is a struct, so the incremented copy must be stored back or the new
                    // count would be lost.
                    _lbaInfoList[key] = lbaInfo;
                }
                else
                {
                    LBAInfo lbaInfo = new LBAInfo() { LogicalDisk = uuidValue, Lba = lbaValue };

                    if (reasonValue.IndexOf("clear", StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        lbaInfo.ClearNum = 1;
                    }
                    else
                    {
                        lbaInfo.SetNum = 1;
                    }

                    _lbaInfoList.Add(key, lbaInfo);
                }
            }

            // The grid table is built before the summary text; both write their results into args.
            if (eventsList.Count > 0)
            {
                DisplayResult(args, eventsList);
                SummaryReport(args);
            }
            else
                ReturnNoEvents(ref args);

            ebitsEventList.Close();

            return true;
        }

        /// <summary>
        /// Writes args.results from the counts gathered in Analyze. Each mismatch kind is reported
        /// at most once: only the first key in sorted order with more sets than clears, and only
        /// the first with more clears than sets, names its logical disk. Example: set 2, clear 1
        /// gives the not-cleared line, while set 1, clear 1 adds nothing.
        /// </summary>
        void SummaryReport(AnalysisParameters args)
        {
            StringBuilder sbResult = new StringBuilder();
            sbResult.AppendFormat("{0} Summary:\r\n", routineName);

            bool setBitsOutstanding = false;
            bool clearedBitsNotMatched = false;
            foreach (string strLun in _lbaInfoList.Keys)
            {
                LBAInfo lbaInfo = _lbaInfoList[strLun];
                if (lbaInfo.SetNum != lbaInfo.ClearNum)
                {
                    if (lbaInfo.SetNum > lbaInfo.ClearNum)
                    {
                        if (!setBitsOutstanding)
                        {
                            sbResult.AppendFormat("  Logical disk [{0}] have bad blocks that were not cleared.\r\n", lbaInfo.LogicalDisk);
                            setBitsOutstanding = true;
                        }
                    }
                    else
                    {
                        if (!clearedBitsNotMatched)
                        {
                            sbResult.AppendFormat("  Logical disks [{0}] have blocks that were cleared but not set.\r\n", lbaInfo.LogicalDisk);
                            clearedBitsNotMatched = true;
                        }
                    }
                }
            }

            // The all-cleared line appears only when every key has equal set and clear counts.
            if (!setBitsOutstanding && !clearedBitsNotMatched)
                sbResult.AppendLine("  All bad blocks were cleared.\r\n");

            args.results = sbResult.ToString();
        }

        /// <summary>
        /// Configures a grouped grid and adds a table named after the routine to args.ds, with one
        /// column per enum member and one row per event array.
        /// </summary>
        static void DisplayResult(AnalysisParameters args, ArrayList eventsList)
        {
            args.displayAsGrid = true;
            args.displayGridInGroupBy = true;
            args.displayGridGroupExpanded = true;
            args.displayGridGroupExpandLevel = 1;

            args.columnNameForSorting = "Date/Time, Seq #";

            // Rows are grouped by disk group, then vdisk, then LBA, and counted by sequence number
            // within each group.
            args.columnNamesForGrouping = new string[3];
            args.columnNamesForGrouping[0] = AnalysisHelpers.GetEnumDesc(EbitsColumns.DiskGroup);
            args.columnNamesForGrouping[1] = AnalysisHelpers.GetEnumDesc(EbitsColumns.UUID);
            args.columnNamesForGrouping[2] = AnalysisHelpers.GetEnumDesc(EbitsColumns.LBA);
            args.columnNameForCounting = AnalysisHelpers.GetEnumDesc(EbitsColumns.SeqNo);

            DataTable dTable = args.ds.Tables.Add(routineName);
            args.ds.DataSetName = "Analysis: Ebits";

            Array enumColumns = Enum.GetValues(typeof(EbitsColumns));
            for (int i = 0; i < enumColumns.Length; i++)
            {
                Type colType;

                // Date/Time and Seq # are typed as DateTime and Int32; every other column holds
                // strings, matching the trimmed text copied in Analyze.
                if (i == (int)EbitsColumns.DateTime)
                    colType = typeof(DateTime);
                else if (i == (int)EbitsColumns.SeqNo)
                    colType = typeof(Int32);
                else
                    colType = typeof(string);

                dTable.Columns.Add(AnalysisHelpers.GetEnumDesc((EbitsColumns)i), colType);
            }

            // Each array's element order matches the column order, because both come from the enum
            // values.
            foreach (object[] row in eventsList)
            {
                dTable.Rows.Add(row);
            }
        }

        /// <summary>
        /// Turns the grid off and reports success with a "No events found." summary; used both for
        /// a reader with no rows and for an empty events list.
        /// </summary>
        static void ReturnNoEvents(ref AnalysisParameters args)
        {
            args.displayAsGrid = false;

            StringBuilder sbResult = new StringBuilder(100);
            sbResult.AppendFormat("{0} Summary:\r\n", routineName);
            sbResult.Append("  No events found.\r\n");

            args.status = "Analysis completed successfully.";
            args.results = sbResult.ToString();
        }
    }
}
