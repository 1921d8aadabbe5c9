namespace NavAnalysis.Enclosure
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.OleDb;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// LIP Sequence analysis.
    /// </summary>
    internal class LipSequenceAnalysis : AnalysisReportBaseClass
    {
        #region Constants

        /// <summary>
        /// Name of the routine.
        /// </summary>
        public const string routineName = "LIP Sequence";

        /// <summary>
        /// Category of the routine.
        /// </summary>
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Backend;

        /// <summary>
        /// Start LIP SEQUENCE event string.
        /// </summary>
        public static string LipStart = "CTS LIP Start (0x92)";

        /// <summary>
        /// End LIP SEQUENCE event string.
        /// </summary>
        public static string LipDone = "CTS LIP Done (0x12)";

        #endregion

        #region Members

        /// <summary>
        /// Sorted list by loop/port. The value for each loop/port key is a shelf/slot pair.
        /// </summary>
        private SortedList<string, SortedList<int, SortedList<int, LipSequenceList>>> _loopPortLips;

        /// <summary>
        /// Max of grouping counts.
        /// </summary>
        private static int _maxGroupCount;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the name of this Analysis routine.
        /// </summary>
        public override string RoutineName
        {
            get
            {
                return routineName;
            }
        }

        /// <summary>
        /// Gets the general category for this Analysis routine.
        /// Indicates weather this routine is front-end or back-end analysis routine.
        /// <see cref="Analysis.AnalysisCategory"/>.
        /// </summary>
        public override Analysis.AnalysisCategory RoutineCategory
        {
            get
            {
                return Analysis.AnalysisCategory.Backend;
            }
        }

        #endregion

        /// <summary>
        /// Analyzes the data provided in the Dataset provided.
        /// </summary>
        /// <param name="args">
        /// Parameters for a specific analysis tool and access to all extended log file data.
        /// See <see cref="AnalysisParameters"/> for a list of available parameters.
        /// </param>
        /// <returns>
        /// True for successful analysis. False otherwise.
        /// If false a populated Status string should indicate why the analysis failed.
        /// </returns>
        public override bool Analyze(ref AnalysisParameters args)
        {
            // Check that the database file contains slot and shelf information.
            using (OleDbDataReader reader = args.dbHandle.DataReader(args.enclosureTable, string.Format("SELECT TOP 1 Loop, Shelf, Slot from {0}", args.enclosureTable)))
            {
                // A null reader means the probe query failed, which is taken to mean the Loop,
                // Shelf or Slot column is absent.
                if (reader == null)
                {
                    args.status = "Cannot perform analysis on the shelf table without loop, slot and shelf information.";
                    args.results = string.Format("{0} Summary:\n{1}", routineName, args.status);
                    return false;
                }

                // Need to close data reader.
                reader.Close();
            }

            // SQL string.
            StringBuilder sb = new StringBuilder();
            // Rows arrive per shelf and slot in index order, so a start event is always read
            // before the done and intermediate events that follow it for that shelf and slot.
            sb.AppendFormat("Select * from {0} ORDER BY [Shelf], [Slot], [Index]", args.enclosureTable);

            // Run query and return data reader.
            using (OleDbDataReader reader = args.dbHandle.DataReader(args.enclosureTable, sb.ToString()))
            {
                // Check query status.
                if (reader == null)
                {
                    args.status = args.dbHandle.TxtStatus;
                    args.results = string.Format("{0} Summary:\n{1}", routineName, args.status);
                    return false;
                }

                bool hasTicks = false;
                int i;
                // Databases without a "Date/Time Ticks" column fall back to the Date/Time value's
                // own ticks for all timing below.
                for (i = 0; i < reader.FieldCount; i++)
                {
                    if (reader.GetName(i) == "Date/Time Ticks")
                    {
                        hasTicks = true;
                        break;
                    }
                }

                this._loopPortLips = new SortedList<string, SortedList<int, SortedList<int, LipSequenceList>>>();
                // Holds the open sequences that have a start but no done event yet; entries are
                // removed once a done event closes them.
                ArrayList currentLipList = new ArrayList();
                LipSequenceList lipList = null;
                bool isLipEventOccuring = false;

                while (reader.Read())
                {
                    string eventString = reader["Event"].ToString().Trim();
                    if (eventString.IndexOf(LipSequenceAnalysis.LipStart, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        lipList = new LipSequenceList();
                        LipSequence lipEvent = new LipSequence(reader, hasTicks);
                        lipList.Add(lipEvent);

                        // Check the current LipList count.
                        if (currentLipList.Count > 1)
                        {
                            // Get the last added LIP sequence events.
                            LipSequenceList sequenceList = (LipSequenceList)currentLipList[currentLipList.Count - 1];

                            // Check if the shelf number is still the same.
                            if (sequenceList[0].Shelf != lipEvent.Shelf)
                            {
                                currentLipList.Clear();
                            }
                        }

                        currentLipList.Add(lipList);
                        // While this flag is set, every non-start, non-done row is tested as an
                        // intermediate event of the most recent start.
                        isLipEventOccuring = true;
                    }
                    else if (eventString.IndexOf(LipSequenceAnalysis.LipDone, StringComparison.CurrentCultureIgnoreCase) != -1)
                    {
                        LipSequence lipEvent = new LipSequence(reader, hasTicks);

                        // We need to get the parameter from the end event. The parameter from the end event tells us how long the LIP sequence ran.
                        long elapsedTime = GetElapsedTime((string)reader["Parameter Data"]);

                        // Get the current event's start timestamp.
                        TimeSpan ts = new TimeSpan();
                        // The ticks column is read as a double and truncated to long, matching how
                        // LipSequence reads it, so both timestamps use the same scale.
                        DateTime endTimestamp = hasTicks ? new DateTime((long)(double)reader["Date/Time Ticks"]) : (DateTime)reader["Date/Time"];

                        SortedList sortList = new SortedList();
                        bool isFound = false;
                        for (i = 0; i < currentLipList.Count; ++i)
                        {
                            lipList = (LipSequenceList)currentLipList[i];
                            if (lipList.Count > 0)
                            {
                                LipSequence temp = lipList[0];
                                DateTime startTimestamp = hasTicks ? new DateTime(temp.Ticks) : temp.StartDateTime;
                                ts = endTimestamp - startTimestamp;

                                // Match when the measured duration is zero or within 10 ms of the reported elapsed time.
                                var tsInMilliSeconds = (long)ts.Duration().TotalMilliseconds;
                                // A zero measured duration matches unconditionally, covering a
                                // start and done logged with the same timestamp.
                                if (tsInMilliSeconds == 0 || (Math.Abs(elapsedTime - tsInMilliSeconds) <= 10))
                                {
                                    if (temp.IsLipSequenceGroup(lipEvent))
                                    {
                                        lipList.Add(lipEvent);
                                        isFound = true;
                                        break;
                                    }
                                }

                                // Sort this by elapsed time so we know that the first item in the sortList is closest.
                                if (!sortList.ContainsKey(Math.Abs(tsInMilliSeconds - elapsedTime)))
                                {
                                    sortList.Add(Math.Abs(tsInMilliSeconds - elapsedTime), i);
                                }
                                else
                                {
                                    // The difference is already used as a key, so take the next free key above it.
                                    int count = 1;
                                    while (true)
                                    {
                                        if (!sortList.ContainsKey(Math.Abs(tsInMilliSeconds - elapsedTime) + count))
                                        {
                                            sortList.Add(Math.Abs(tsInMilliSeconds - elapsedTime) + count, i);
                                            break;
                                        }

                                        count++;
                                    }
                                }
                            }
                        }

                        if (isFound)
                        {
                            // After the break, i still points at the matched sequence, so this
                            // removes exactly that open entry.
                            currentLipList.RemoveAt(i);
                        }
                        else
                        {
                            // This may be a single LIP sequence event no GroupBy the shelves.
                            if (currentLipList.Count == 1)
                            {
                                // With only one open sequence, lipList and ts still hold that
                                // sequence and its measured duration from the loop above.
                                if (lipList != null && lipList[0].IsLipSequenceGroup(lipEvent))
                                {
                                    // A single open sequence is accepted within 5 minutes even
                                    // when the reported elapsed time did not match within 10 ms.
                                    if (Math.Abs(ts.TotalMinutes) < 5)
                                    {
                                        lipList.Add(lipEvent);
                                        isFound = true;
                                    }

                                    // The single open sequence is dropped when it has the same
                                    // loop, slot and shelf as the done event, whether or not it
                                    // was within 5 minutes.
                                    currentLipList.Clear();
                                }
                            }
                            else
                            {
                                // Found the lower limit difference between end timestamp and list timestamps.
                                for (i = 0; i < sortList.Count; ++i)
                                {
                                    int index = (int)sortList.GetByIndex(i);
                                    lipList = (LipSequenceList)currentLipList[index];
                                    if (lipList[0].IsLipSequenceGroup(lipEvent))
                                    {
                                        if ((long)sortList.GetKey(i) <= 180000) // 3 minutes
                                        {
                                            lipList.Add(lipEvent);
                                            currentLipList.RemoveAt(index);
                                            isFound = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        if (isFound)
                        {
                            // Only sequences closed by a matching done event are stored; unmatched
                            // starts are never reported.
                            this.AddLipSequence(lipList);
                        }

                        // Clearing the flag stops later rows from being attached until the next
                        // start event.
                        isLipEventOccuring = false;
                    }
                    else if (isLipEventOccuring)
                    {
                        LipSequence lipEvent = new LipSequence(reader, hasTicks);
                        // Intermediate events are attached only when they have the same loop, slot
                        // and shelf as the first event of the latest start.
                        if (lipList[0].IsLipSequenceGroup(lipEvent))
                        {
                            lipList.Add(lipEvent);
                        }
                    }
                }

                // Need to close data reader.
                reader.Close();

                // Modify datagrid structure.
                this.AnalyzeData(ref args);
            }

            return true;
        }

        /// <summary>
        /// Modifies the datagrid structure.
        /// </summary>
        /// <param name="args">
        /// Parameters for a specific analysis tool.
        /// </param>
        private void AnalyzeData(ref AnalysisParameters args)
        {
            ArrayList lipEvents = new ArrayList();
            SortedList lipGroupCountList = new SortedList();
            SortedList<string, SortedList<int, int>> shelfLipEventTotalList = new SortedList<string, SortedList<int, int>>();
            // Each loop/port gets its own group numbering and a display label listing its shelves,
            // e.g. "1A (Shelf 1/2)".
            foreach (string loopPort in this._loopPortLips.Keys)
            {
                // Start without any shelf counts for this loop/port.
                shelfLipEventTotalList.Add(loopPort, null);

                // Get the total shelf/slot per loop.
                StringBuilder loopPortBuilder = new StringBuilder(loopPort + " (Shelf ");
                foreach (int shelf in this._loopPortLips[loopPort].Keys)
                {
                    // Add all the shelves involved in this LIP sequence and the total count.
                    if (LipSequence.IsShelfNumeric)
                    {
                        loopPortBuilder.AppendFormat("{0}/", shelf);
                    }
                    else
                    {
                        // Non-numeric shelves are shown as two-digit hex, matching how LipSequence
                        // stores string shelves.
                        loopPortBuilder.AppendFormat("{0}/", shelf.ToString("X2"));
                    }

                    foreach (LipSequenceList events in this._loopPortLips[loopPort][shelf].Values)
                    {
                        SortedList<int, int> shelfSlotCountPair = shelfLipEventTotalList[loopPort];
                        if (shelfSlotCountPair == null)
                        {
                            shelfSlotCountPair = new SortedList<int, int> { { shelf, events.Count } };
                            shelfLipEventTotalList[loopPort] = shelfSlotCountPair;
                        }
                        else
                        {
                            if (!shelfSlotCountPair.ContainsKey(shelf))
                            {
                                shelfSlotCountPair.Add(shelf, 0);
                            }

                            shelfSlotCountPair[shelf] += events.Count;
                        }
                    }
                }

                // Remove the last shelf separator.
                loopPortBuilder.Remove(loopPortBuilder.Length - 1, 1);
                loopPortBuilder.Append(")");

                // The count is set to zero here and overwritten by DisplayResult once the groups
                // are numbered.
                lipGroupCountList.Add(loopPortBuilder.ToString(), 0);
                this.GroupLipByDateTime(loopPort, lipEvents, loopPortBuilder.ToString());
            }

            {
                // Set the global LIP group count.
                int lipGroupCount = 0;

                // Display the resulting data.
                if (lipEvents.Count > 0)
                {
                    DisplayResult(args, lipEvents, ref lipGroupCount, lipGroupCountList);
                }
                else
                {
                    args.displayAsGrid = false;
                }

                // Summary Report.
                SummaryReport(args, lipGroupCount, lipGroupCountList, shelfLipEventTotalList);
            }
        }

        /// <summary>
        /// Adds LIP sequence.
        /// </summary>
        /// <param name="lipSeqEvents">
        /// The LIP events list.
        /// </param>
        private void AddLipSequence(IList<LipSequence> lipSeqEvents)
        {
            SortedList<int, SortedList<int, LipSequenceList>> shelfList = new SortedList<int, SortedList<int, LipSequenceList>>();
            SortedList<int, LipSequenceList> lipList = new SortedList<int, LipSequenceList>();

            // Use the first event's loop/port number, shelf number and index as key.
            string loopPortName = lipSeqEvents[0].LoopPortName;
            // Shelf, then the first event's Index, form the nested keys, so a second sequence
            // starting at the same index on the same shelf is dropped by the catch below.
            int shelf = lipSeqEvents[0].Shelf;
            int index = lipSeqEvents[0].Index;

            // Create LipSequenceList for later use.
            LipSequenceList seqList = new LipSequenceList();
            seqList.AddRange(lipSeqEvents);
            lipList.Add(index, seqList);

            // Check to find the loop/port number key.
            if (!this._loopPortLips.ContainsKey(loopPortName))
            {
                shelfList.Add(shelf, lipList);
                this._loopPortLips.Add(loopPortName, shelfList);
                return;
            }

            shelfList = this._loopPortLips[loopPortName];
            if (!shelfList.ContainsKey(shelf))
            {
                shelfList.Add(shelf, lipList);
                return;
            }

            try
            {
                // Key already exists. Add the event to the list.
                shelfList[shelf].Add(index, seqList);
            }
            catch
            {
                // Do nothing...
                // System.ArgumentException: An item with the same key has already been added. 
            }
        }

        /// <summary>
        /// Groups the LIP events by same datetime.
        /// </summary>
        /// <param name="loopPort">
        /// Loop/port number as the key.
        /// </param>
        /// <param name="lipEvents">Array of modified LIP events.</param>
        /// <param name="loopPortName">The loop Port Name.</param>
        private void GroupLipByDateTime(string loopPort, IList lipEvents, string loopPortName)
        {
            var groupCount = 0;
            SortedList<int, SortedList<int, LipSequenceList>> lipGroupList = this._loopPortLips[loopPort];
            // Each pass takes the earliest remaining sequence of every shelf, groups those
            // starting within 5 seconds of the earliest one, and removes them, until every shelf
            // is empty.
            while (true)
            {
                // Key is DateTime in ticks, value is Shelf number.
                var sortList = new SortedList<long, int>();
                foreach (int shelf in lipGroupList.Keys)
                {
                    SortedList<int, LipSequenceList> group = lipGroupList[shelf];
                    if (group.Count >= 1)
                    {
                        LipSequenceList seqList = group.Values[0];
                        var key = seqList[0].Ticks;
                        // Two shelves with an identical start tick would collide as keys, so the
                        // later one is moved up one tick to keep both.
                        while (sortList.ContainsKey(key))
                        {
                            key++;
                        }

                        sortList.Add(key, seqList[0].Shelf);
                    }
                }

                if (sortList.Count < 1)
                {
                    break;
                }

                // Group Name.
                string groupName = string.Empty;
                IList<int> shelfList = CheckDateTime(sortList);
                groupCount++;

                foreach (int shelf in shelfList)
                {
                    // Get LIP sequence events by shelf number.
                    SortedList<int, LipSequenceList> lipSecondGroupList = lipGroupList[shelf];

                    // Get the first LIP sequence event.
                    LipSequenceList lipSeqEvents = lipSecondGroupList.Values[0];

                    // Use the first sequence's name for the whole group.
                    if (string.IsNullOrEmpty(groupName))
                    {
                        // Every sequence in the group takes the first sequence's name, so
                        // DisplayResult sees one name change per time group and numbers it once.
                        groupName = lipSeqEvents[0].Name;
                    }

                    // Add items in List.
                    ArrayList items = new ArrayList();
                    foreach (LipSequence lipSequence in lipSeqEvents)
                    {
                        // Update LoopPortName.
                        lipSequence.LoopPortName = loopPortName;

                        // Update LipSequence name.
                        lipSequence.Name = groupName;

                        // Get items
                        items.Add(lipSequence.GetItems());
                    }

                    lipEvents.Add(items);
                    // Removing the consumed sequence makes the next pass look at that shelf's next
                    // sequence, which guarantees the loop ends.
                    lipSecondGroupList.RemoveAt(0);
                }
            }

            // This holds the largest number of groups on any loop/port, later turned into a digit
            // count for zero padding.
            _maxGroupCount = Math.Max(_maxGroupCount, groupCount);
        }

        /// <summary>
        /// Checks the date time.
        /// </summary>
        /// <param name="lipList">LIP sequence events list.</param>
        /// <returns>LIP shelf events within similar datetime.</returns>
        private static IList<int> CheckDateTime(SortedList<long, int> lipList)
        {
            // The keys are tick counts; FromBinary reads them as a DateTime, and only their
            // difference is used.
            DateTime dtFirst = DateTime.FromBinary(lipList.Keys[0]);
            DateTime dtLast = DateTime.FromBinary(lipList.Keys[lipList.Count - 1]);
            var ts = dtFirst - dtLast;
            var totalSeconds = (int)ts.Duration().TotalSeconds;

            // If the difference between the first and last LIP sequence events is
            // less than an allowable date/time difference, then return the list.
            if (totalSeconds < 5)
            {
                return lipList.Values;
            }

            var shelfList = new List<int>();
            foreach (long key in lipList.Keys)
            {
                dtLast = DateTime.FromBinary(key);
                ts = dtFirst - dtLast;
                if (ts.Duration().TotalSeconds >= 5)
                {
                    // Limit to 5 seconds.
                    break;
                }

                shelfList.Add(lipList[key]);
            }

            return shelfList;
        }

        /// <summary>
        /// Displays the result.
        /// </summary>
        /// <param name="args">
        /// Parameters for a specific analysis tool.
        /// </param>
        /// <param name="lipEvents">
        /// LIP sequence events.
        /// </param>
        /// <param name="lipGroupCount">
        /// LIP group count.
        /// </param>
        /// <param name="lipGroupCountList">
        /// LIP count list.
        /// </param>
        private static void DisplayResult(
            AnalysisParameters args, ArrayList lipEvents, ref int lipGroupCount, IDictionary lipGroupCountList)
        {
            // We always want the grid to be visible and expanded.
            args.displayGridInGroupBy = args.displayAsGrid = args.displayGridGroupExpanded = true;
            args.displayAsGrid = true;
            args.displayGridGroupExpandLevel = 0;
            args.columnNamesForGrouping = new string[3];
            args.columnNamesForGrouping[0] = LipSequence.ColumnName[0];
            args.columnNamesForGrouping[1] = LipSequence.ColumnName[1];
            args.columnNamesForGrouping[2] = LipSequence.ColumnName[2];
            args.columnNameForCounting = LipSequence.ColumnName[5];

            // Name the dataset based on the type of enclosure for consistency.
            args.ds.DataSetName = "Analysis: LIP Sequence";
            // Replaces the maximum group count with its digit count; e.g. 12 groups gives 2, so
            // group numbers print as "01" to "12".
            _maxGroupCount = _maxGroupCount.ToString().Length;

            // Create datatable and columns.
            DataTable dt = args.ds.Tables.Add(routineName);

            // Create columns and set its type.
            foreach (string columnName in LipSequence.ColumnName)
            {
                if (columnName == "Index")
                {
                    dt.Columns.Add(columnName, typeof(int));
                }
                else if (columnName == "Shelf")
                {
                    // Check if shelf number is already in hex and is in numeric type.
                    dt.Columns.Add(columnName, LipSequence.IsShelfNumeric ? typeof(int) : typeof(string));
                }
                else if (columnName == "Date/Time")
                {
                    dt.Columns.Add(columnName, typeof(DateTime));
                }
                else
                {
                    dt.Columns.Add(columnName, typeof(string));
                }
            }

            // Add LIP sequences.
            int localGroupCount = 0;
            string lipSeqName = string.Empty;
            string id = string.Empty;
            string groupTimeLabel = string.Empty;
            foreach (ArrayList events in lipEvents)
            {
                foreach (object[] items in events)
                {
                    // Item 0 is the loop/port label; a new label closes the previous loop/port's
                    // group count into the total and restarts numbering.
                    if (id != (string)items[0])
                    {
                        lipGroupCount += localGroupCount;
                        id = (string)items[0];
                        localGroupCount = 0;
                        lipSeqName = string.Empty;
                    }

                    // Item 1 still holds the shared group name set in GroupLipByDateTime, so a
                    // change in it marks a new group.
                    if (lipSeqName != (string)items[1])
                    {
                        lipSeqName = (string)items[1];
                        // The group's label uses the Date/Time of the first row of that group.
                        groupTimeLabel = ((DateTime)items[4]).ToString("@ yyyy-MMM-dd HH:mm:ss");
                        ++localGroupCount;
                        lipGroupCountList[id] = localGroupCount;
                    }

                    // Replaces the internal tick-based name with the visible group label, e.g.
                    // "Group 03 @ 2014-Jan-05 10:22:13".
                    items[1] = string.Format("Group {0} {1}", localGroupCount.ToString().PadLeft(_maxGroupCount, '0'), groupTimeLabel);
                    dt.Rows.Add(items);
                }
            }

            // Add remaining Lip sequence count.
            lipGroupCount += localGroupCount;
        }

        /// <summary>
        /// Creates LIP summary report.
        /// </summary>
        /// <param name="args">
        /// Parameters for a specific analysis tool.
        /// </param>
        /// <param name="lipGroupCount">
        /// LIP group count.
        /// </param>
        /// <param name="lipGroupCountList">
        /// LIP count list.
        /// </param>
        /// <param name="shelfLipEventTotalList">
        /// List of shelf and it's slot's corresponding LIP sequence counts.
        /// </param>
        private static void SummaryReport(
            AnalysisParameters args,
            int lipGroupCount,
            IDictionary lipGroupCountList,
            IDictionary shelfLipEventTotalList)
        {
            // Create Summary report.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0} Summary:\n", routineName);
            sb.AppendFormat("  {0} Total LIP Sequence groups found.\n", lipGroupCount);
            // The per-loop lines only print when at least one loop/port has a stored sequence.
            if (lipGroupCountList.Count > 0)
            {
                foreach (string loopPort in lipGroupCountList.Keys)
                {
                    sb.AppendFormat("     {0} LIP Sequence groups found for {1}.\n", lipGroupCountList[loopPort], loopPort);
                }

                sb.AppendFormat("\n  Total LIP related events per shelf per loop port:\n");
                foreach (string loopPort in shelfLipEventTotalList.Keys)
                {
                    sb.AppendFormat("     Loop Port {0}: ", loopPort);
                    foreach (int shelfNumber in ((IDictionary)shelfLipEventTotalList[loopPort]).Keys)
                    {
                        sb.AppendFormat("Shelf {1} has {0}; ", ((IDictionary)shelfLipEventTotalList[loopPort])[shelfNumber], shelfNumber);
                    }

                    sb.AppendFormat("\n");
                }
            }

            args.results = sb.ToString();
        }

        /// <summary>
        /// Gets the elapsed time between the LIP start and end events.
        /// </summary>
        /// <param name="param">
        /// Parameter received from the LIP end event.
        /// </param>
        /// <returns>
        /// Amount of time the LIP took to complete as reported from gyro.
        /// </returns>
        private static long GetElapsedTime(string param)
        {
            int elapsedTime = 0;

            // The second to fifth comma separated parameters hold the elapsed time as hex digits.
            string[] parameters = param.Split(',');
            if (parameters.Length > 4)
            {
                // Concatenate the elapsed time string.
                string elapsedTimeString = string.Format("{0}{1}{2}{3}", parameters[1].Trim(), parameters[2].Trim(), parameters[3].Trim(), parameters[4].Trim());
                elapsedTime = int.Parse(elapsedTimeString, NumberStyles.AllowHexSpecifier);
            }

            // Return as specified.
            return elapsedTime;
        }
    }
}
