/*
 * Builds the SMC reset report from the enclosure table. Analyze reads every row whose Event is the
 * reset label, in Index order, and turns each into a row of a grid table whose columns follow the
 * ElmoColumns enum. Along the way it pulls the firmware revision and the reset reason out of the
 * Meaning text. DisplayResult then sets grid grouping and sorting on args and calls SummaryReport,
 * which counts resets per shelf and per loop and slot pair and writes the text summary.
 * CreateTableColumn must run before any row is filled, and _dTable is shared by all three steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace NavAnalysis.Enclosure
{
    internal class SmcReset : AnalysisReportBaseClass
    {
        /// <summary>
        /// Declaration order fixes both the DataTable column order and the integer index used for
        /// each cell, so values are written with (int)ElmoColumns.X; reordering members moves data
        /// into other columns. The Description on DateTime supplies the column name with its slash.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue")]
        private enum ElmoColumns
        {
            Shelf = 0,
            Slot,
            Loop,
            [Description("Date/Time")] DateTime,
            Index,
            Meaning,
            FW,
            ResetType
        }

        public const string routineName = "SMC Resets";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Backend;
        /// <summary>
        /// Grid table created in Analyze and read by DisplayResult and SummaryReport; it stays null
        /// when Analyze returns before the row loop.
        /// </summary>
        private DataTable _dTable;
        public override string RoutineName { get { return routineName; } }
        public override Analysis.AnalysisCategory RoutineCategory { get { return Analysis.AnalysisCategory.Backend; } }

        public override bool Analyze(ref AnalysisParameters args)
        {
            StringBuilder sqlCommand = new StringBuilder();
            // Only rows whose Event equals the literal reset label are selected, ordered by Index,
            // so grid rows come out in log order.
            sqlCommand.AppendFormat("Select * from {0} WHERE [Event] IN (\"Reset (0x04)\") ORDER BY [Index] ASC", args.enclosureTable);
            OleDbDataReader smcReader = args.dbHandle.DataReader(args.enclosureTable, sqlCommand.ToString());

            // A null reader means the query failed; the database handle's status text is passed
            // back as the error.
            if (smcReader == null)
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            // With no matching rows a text-only result is returned and no table is added, so
            // DisplayResult and SummaryReport are never reached.
            if (!smcReader.HasRows)
            {
                args.displayAsGrid = false;
                args.status = "Analysis completed successfully.";
                args.results = string.Format("{0} Summary:\r\n  No events found.\r\n", routineName);
                return true;
            }
           
            // result in grid using a datatable
            _dTable = args.ds.Tables.Add(routineName);
            CreateTableColumn();
            string shelf = "Unknown", slot = "Unknown";
            // When there is no Shelf column, VerifyShelfColumn gets shelf and slot by reference
            // once, and whatever it leaves in them (starting as "Unknown") is used for every row.
            bool hasShelfAndSlotDesc = EnclosureBypass.ColumnExists(smcReader, args.enclosureTable, "Shelf");
            if (!hasShelfAndSlotDesc)
                EnclosureBypass.VerifyShelfColumn(smcReader, args.enclosureTable, ref shelf, ref slot);
            while (smcReader.Read())
            {
                DataRow smcStateInfo = _dTable.NewRow();
                // Padding makes one-digit shelves two characters, e.g. "3" becomes "03", so the
                // string-keyed sorting in the summary puts 03 before 10.
                smcStateInfo[(int)ElmoColumns.Shelf] = hasShelfAndSlotDesc ? smcReader["Shelf"].ToString().Trim().PadLeft(2, '0') : shelf;
                smcStateInfo[(int)ElmoColumns.Slot] = hasShelfAndSlotDesc ? smcReader["Slot"] : slot;
                // Loop is optional; a missing column or an empty value both become "Unspecified",
                // which SummaryReport leaves out of the loop-pair lines.
                if (EnclosureBypass.ColumnExists(smcReader, args.enclosureTable, "Loop"))
                {
                    smcStateInfo[(int)ElmoColumns.Loop] = smcReader["Loop"];
                    if (string.IsNullOrEmpty(smcStateInfo[(int)ElmoColumns.Loop].ToString()))
                        smcStateInfo[(int)ElmoColumns.Loop] = "Unspecified";
                }
                else
                    smcStateInfo[(int)ElmoColumns.Loop] = "Unspecified";
                
                smcStateInfo[(int)ElmoColumns.DateTime] = smcReader["Date/Time"];
                smcStateInfo[(int)ElmoColumns.Index] = smcReader["Index"];
                smcStateInfo[(int)ElmoColumns.Meaning] = smcReader["Meaning"];
                string eventDesc = smcReader["Meaning"].ToString().Trim();
                
                // The firmware is the text between the first and the last double quote, e.g. FW
                // Rev = "2.1" gives 2.1; with a single quote mark endPos equals startPos and FW
                // stays unset.
                if (eventDesc.IndexOf("FW Rev = ", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    int startPos = eventDesc.IndexOf("\"");
                    if (startPos != -1)
                    {
                        int endPos = eventDesc.LastIndexOf("\"");
                        if (endPos > startPos)
                            smcStateInfo[(int)ElmoColumns.FW] = eventDesc.Substring(startPos + 1, endPos - (startPos + 1));
                    }
                }

                if (eventDesc.IndexOf("Reason = ", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    // The reset type is taken from the first ';'-separated part, after its first
                    // '=', cut before any '('; e.g. "Reason = Watchdog (x); FW Rev = ..." yields
                    // "Watchdog". This needs the reason in that first part, with an '=' in it.
                    string resetInfo = eventDesc.Split(';')[0];
                    resetInfo = resetInfo.Split('=')[1].Trim();
                    smcStateInfo[(int)ElmoColumns.ResetType] = resetInfo.Split('(')[0].Trim();
                }

                // Unset cells hold DBNull, which 'as string' turns into null, so FW and ResetType
                // show "Unknown" rather than blank.
                if (string.IsNullOrEmpty(smcStateInfo[(int)ElmoColumns.FW] as string))
                    smcStateInfo[(int)ElmoColumns.FW] = "Unknown";
                if (string.IsNullOrEmpty(smcStateInfo[(int)ElmoColumns.ResetType] as string))
                    smcStateInfo[(int)ElmoColumns.ResetType] = "Unknown";
                _dTable.Rows.Add(smcStateInfo);
            }
            // The reader is closed only after all rows are copied; everything after this works
            // from the table alone.
            smcReader.Close();
            
            DisplayResult(args);
            return true;
        }

        private void DisplayResult(AnalysisParameters args)
        {
            // display in grid
            args.displayAsGrid = args.displayGridInGroupBy = args.displayGridGroupExpanded = true;
            args.displayGridGroupExpandLevel = 1;
            // Grid rows are grouped by shelf, then firmware, reset type and slot, and Index is
            // used both to sort and to count.
            args.columnNamesForGrouping = new[] { "Shelf", AnalysisHelpers.GetEnumDesc(ElmoColumns.FW), AnalysisHelpers.GetEnumDesc(ElmoColumns.ResetType), "Slot" };
            args.columnNameForSorting = args.columnNameForCounting = @"Index";
            args.ds.DataSetName = @"Analysis: SMC Resets";
            SummaryReport(args);
        }

        private void CreateTableColumn()
        {
            // Columns are added in enum value order, so each column index matches its ElmoColumns
            // value. The name is the text GetEnumDesc returns, and the switch matches that text to
            // give Index an int type and Date/Time a DateTime type, leaving all others string.
            Array elmoColumnsInfo = Enum.GetValues(typeof(ElmoColumns));
            for (int index = 0; index < elmoColumnsInfo.Length; index++)
            {
                Type type = typeof(string);
                string columnDesc = AnalysisHelpers.GetEnumDesc((ElmoColumns) elmoColumnsInfo.GetValue(index));
                switch (columnDesc)
                {
                    case "Index":
                        type = typeof (int);
                        break;
                    case "Date/Time":
                        type = typeof (DateTime);
                        break;
                }
                _dTable.Columns.Add(columnDesc, type);
            }
        }

        private void SummaryReport(AnalysisParameters args)
        {
            args.status = "Analysis completed successfully.";
            StringBuilder outputText = new StringBuilder();
            outputText.AppendFormat("{0} Summary:\r\n", routineName);
            // An empty table yields only the header and the "No events found." line.
            if (_dTable.Rows.Count == 0)
            {
                outputText.AppendFormat("  No events found.\r\n");
                args.results = outputText.ToString();
                return;
            }
            outputText.AppendFormat("  Total Resets Found: {0}\r\n", _dTable.Rows.Count);

            // getting count of reset event by shelf, and reset events per loop pair.
            SortedList<string, SortedList<string, int>> shelfResetCount = new SortedList<string, SortedList<string, int>>();
            SortedList<string, SortedList<string, SortedList<string, int>>> loopResetCount = new SortedList<string, SortedList<string, SortedList<string, int>>>();

            DataView dView = new DataView(args.ds.Tables[0]) {Sort = "Loop"}; // sorting from dataset here is faster

            // calculate reset count for:
            //    loopResetCount[Loop No][Slot No.][Event Type]
            //    shelfResetCount[Shelf No.][Event Type]
            foreach (DataRowView row in dView)
            {
                string loopNum = row[(int)ElmoColumns.Loop].ToString();
                string shelfNum = row[(int)ElmoColumns.Shelf].ToString();                
                string slotNum = row[(int)ElmoColumns.Slot].ToString();
                string resetType = row[(int)ElmoColumns.ResetType].ToString();

                // Each branch either creates the missing level with a count of 1 or increments an
                // existing count, so every inner list has at least one entry; e.g. two Watchdog
                // resets and one Power reset in loop A, slot 3 give loopResetCount[A][3] =
                // {Power:1, Watchdog:2}.
                if (!loopResetCount.ContainsKey(loopNum))
                {
                    SortedList<string, SortedList<string, int>> slotResetCountByResetType = new SortedList<string, SortedList<string, int>>();
                    SortedList<string, int> resetTypeCount = new SortedList<string, int> {{resetType, 1}};
                    slotResetCountByResetType.Add(slotNum, resetTypeCount);
                    loopResetCount.Add(loopNum, slotResetCountByResetType);
                }
                else if (loopResetCount[loopNum].ContainsKey(slotNum))
                {
                    SortedList<string, int> resetTypeCount = loopResetCount[loopNum][slotNum];
                    int resetCount;
                    if (resetTypeCount.TryGetValue(resetType, out resetCount))
                        resetTypeCount[resetType] = ++resetCount;
                    else
                        resetTypeCount.Add(resetType, 1);
                }
                else
                {
                    SortedList<string, int> resetTypeCount = new SortedList<string, int> { { resetType, 1 } };
                    loopResetCount[loopNum].Add(slotNum, resetTypeCount);
                }

                // list reset event by shelf
                if (shelfResetCount.ContainsKey(shelfNum))
                {
                    SortedList<string, int> resetTypeCount = shelfResetCount[shelfNum];
                    int resetCount;
                    if (resetTypeCount.TryGetValue(resetType, out resetCount))
                        resetTypeCount[resetType] = ++resetCount;
                    else
                        resetTypeCount.Add(resetType, 1);
                }
                else
                {
                    SortedList<string, int> resetTypeCount = new SortedList<string, int> { { resetType, 1 } };
                    shelfResetCount.Add(shelfNum, resetTypeCount);
                }
            }

            // Summary report per reset count
            foreach (string shelf in shelfResetCount.Keys)
            {
                // The row filter narrows the view to one shelf, so dView.Count is that shelf's
                // total, which equals the sum of its per-type counts.
                dView.RowFilter = string.Format("{0} = '{1}'", @"Shelf", shelf);
                outputText.AppendFormat("      Enclosure {0} has {1} resets. (", shelf, dView.Count);
                foreach (string resetType in shelfResetCount[shelf].Keys)
                    outputText.AppendFormat("{0} x {1}; ", shelfResetCount[shelf][resetType], resetType);
                // Each type entry ends with "; ", so the character two from the end is the last
                // semicolon; replacing it closes the list, e.g. "(2 x Power; 1 x Watchdog; "
                // becomes "(2 x Power; 1 x Watchdog) ".
                outputText = outputText.Replace(';', ')', outputText.Length - 2, 1);
                outputText.Append("\r\n");
            }

            outputText.Append("\r\n");
            // Summary report per loop pair
            foreach (string loop in loopResetCount.Keys)
            {
                // Rows without a known loop are counted per shelf above but get no loop-pair line.
                if (String.Compare(loop, "Unspecified") == 0)
                    continue;
                foreach (string slot in loopResetCount[loop].Keys)
                {
                    dView.RowFilter = string.Format("{0} = '{1}' AND {2} = '{3}'", @"Loop", loop, @"Slot", slot);
                    // Loop and slot are printed together with no separator, e.g. loop "A" and slot
                    // "3" print as Loop Pair A3.
                    outputText.AppendFormat("      Loop Pair {0}{1} has {2} resets. (", loop, slot, dView.Count);
                    foreach (string resetType in loopResetCount[loop][slot].Keys)
                        outputText.AppendFormat("{0} x {1}; ", loopResetCount[loop][slot][resetType], resetType);
                    outputText = outputText.Replace(';', ')', outputText.Length - 2, 1);
                    outputText.Append("\r\n");
                }
            }
            args.results = outputText.ToString();
        }
    }
}
