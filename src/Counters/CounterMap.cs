using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;

namespace NavAnalysis.Counters
{
    /// <summary>A non-statistical Backend Analysis routine that outputs information about counters.</summary>
    public class CounterMap : AnalysisReportBaseClass
    {
        /// <summary>
        /// Holds one counter table grouped as port -&gt; shelf -&gt; slot/bay -&gt; pair of ints.
        /// Rows are accepted through Add until CompleteLoading renames the shelves, after which Add
        /// returns false.
        /// </summary>
        internal class CtrMap
        {
            bool mLoadCompleted;
            CounterType mCounterType;
            List<string> mCounterColumns;
            SortedList<string, int> mCtrTotalsByType;
            /// <summary>
            /// Only the keys are used, as the set of every slot or bay name seen; these become the
            /// grid columns.
            /// </summary>
            SortedList<string, int> mSlotOrBayNames;
            /// <summary>
            /// Key is "port:shelf", value is the smallest loop position, device id or shelf number
            /// seen for that shelf, used later to order shelves.
            /// </summary>
            SortedList<string, int> mPortShelfPosList;
            /// <summary>
            /// Keys at every level are strings, so ordering is ordinal text order; bays are padded
            /// to two digits so "02" sorts before "10".
            /// </summary>
            SortedList<string, SortedList<string, SortedList<string, List<int>>>> mPortList;
            SortedList<string, SortedList<string, List<int>>> mShelfList;
            SortedList<string, List<int>> mSlotOrBayList;
            List<int> mCtrDataList;

            public CtrMap(List<string> colNames)
            {
                mLoadCompleted = false;
                mCounterType = DetermineCounterType(colNames);
                mSlotOrBayNames = new SortedList<string, int>();
                mPortShelfPosList = new SortedList<string, int>();
                mPortList = new SortedList<string, SortedList<string, SortedList<string, List<int>>>>();
                mShelfList = null;
                mSlotOrBayList = null;
                mCtrDataList = null;
            }

            public CounterType CtrType
            {
                get { return mCounterType; }
            }

            public IList<string> Ports
            {
                get { return mPortList.Keys; }
            }

            public IList<string> SlotsOrBays
            {
                get { return mSlotOrBayNames.Keys; }
            }

            public SortedList<string, int> CtrTotalsByType
            {
                get { return mCtrTotalsByType; }
            }

            public IList<string> GetPortsShelves(string sPort)
            {
                // Also leaves mShelfList pointing at the found shelf list, so it is shared scratch
                // state with Add and GetCounter.
                bool bOk = mPortList.TryGetValue(sPort, out mShelfList);
                return (bOk) ? mShelfList.Keys : null;
            }

            /// <summary>
            /// Returns false, with both counts zero, when any level of the path is missing; a
            /// lookup miss throws and is caught here.
            /// </summary>
            public bool GetCounter(string sPort, string sShelf, string sSlotOrBay, out int iFirstCnt, out int iSecondCnt)
            {
                iFirstCnt = 0;
                iSecondCnt = 0;
                try
                {
                    mShelfList = mPortList[sPort];
                    mSlotOrBayList = mShelfList[sShelf];
                    mCtrDataList = mSlotOrBayList[sSlotOrBay];
                    // Only the first pair stored for the location is read; a later row for the
                    // same port, shelf and slot appends two more ints that are never shown.
                    iFirstCnt = mCtrDataList[0];
                    iSecondCnt = mCtrDataList[1];
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            public bool Add(List<string> colNames, List<object> colValues)
            {
                if (mLoadCompleted) return false;
                //Convert some values to strings for searching, sorting, and grouping.
                string sPort    = (string)colValues[colNames.IndexOf(COL_PORT)];
                int    iShelf   = (int)colValues[colNames.IndexOf(COL_SHELF)];
                string sSlotOrBay = (CtrType == CounterType.Shelf) ?
                                       (string)colValues[colNames.IndexOf(COL_SLOT)] :
                                       ((int)colValues[colNames.IndexOf(COL_BAY)]).ToString("D2");
                // Shelf tables order by the shelf number itself, FC drives by loop position, SAS
                // drives by device id.
                int iPosOrId = (CtrType == CounterType.Shelf) ? iShelf :
                                   (CtrType == CounterType.DriveFC) ? (int)colValues[colNames.IndexOf(COL_LOOPPOS)] : 
                                                                      (int)colValues[colNames.IndexOf(COL_DEVID)];
                // A slot beginning with "-" moves into the shelf key and the slot becomes "00",
                // e.g. slot "-1" gives shelf "-1", slot "00"; ConstructShelfRenamer later shows
                // such shelves as "Ctrlr1".
                if (sSlotOrBay.StartsWith("-"))
                {
                    iShelf = Convert.ToInt32(sSlotOrBay);
                    sSlotOrBay = "00";
                }
                mSlotOrBayNames[sSlotOrBay] = 0;
                int iSavPosOrId;
                string sPortShelf = sPort + ":" + iShelf.ToString();
                // A missing entry counts as int.MaxValue so the first row always sets the
                // position; afterwards only a smaller one replaces it.
                if (!mPortShelfPosList.TryGetValue(sPortShelf, out iSavPosOrId)) iSavPosOrId = int.MaxValue;
                if (iPosOrId < iSavPosOrId) mPortShelfPosList[sPortShelf] = iPosOrId;

                string sLocalShelf = iShelf.ToString();
                if (!mPortList.TryGetValue(sPort, out mShelfList))
                    mShelfList = mPortList[sPort] = new SortedList<string, SortedList<string, List<int>>>();
                if (!mShelfList.TryGetValue(sLocalShelf, out mSlotOrBayList))
                    mSlotOrBayList = mShelfList[sLocalShelf] = new SortedList<string, List<int>>();
                if (!mSlotOrBayList.TryGetValue(sSlotOrBay, out mCtrDataList))
                    mCtrDataList = mSlotOrBayList[sSlotOrBay] = new List<int>();
                int iValFirstCtr = 0;
                int iValSecondCtr = 0;
                int i, iVal;
                if ((CtrType == CounterType.Shelf) || (CtrType == CounterType.DriveSAS))
                {
                    for (i = 0; i < colNames.Count; ++i)
                    {
                        if (mCounterColumns.Contains(colNames[i]))
                        {
                            iVal = (int)colValues[i];
                            // Every counter column was seeded with 0 in DetermineCounterType, so
                            // this indexer never meets a missing key.
                            mCtrTotalsByType[colNames[i]] += iVal;
                            iValFirstCtr += iVal;
                        }
                    }
                    // -1 means no second counter; it is never greater than 0, so the grid shows
                    // only the first value for these types.
                    iValSecondCtr = -1;
                }
                else if (CtrType == CounterType.DriveFC)
                {
                    for (i = 0; i < colNames.Count; ++i)
                    {
                        if (mCounterColumns.Contains(colNames[i]))
                        {
                            iVal = (int)colValues[i];
                            mCtrTotalsByType[colNames[i]] += iVal;
                            // For FC, badword and badcrc add to the first value and every other
                            // counter to the second, shown as "first/second".
                            if ((colNames[i] == COL_BADWORD) || (colNames[i] == COL_BADCRC))
                                iValFirstCtr += iVal;
                            else
                                iValSecondCtr += iVal;
                        }
                    }
                }
                mCtrDataList.Add(iValFirstCtr);
                mCtrDataList.Add(iValSecondCtr);
                return true;
            }

            /// <summary>
            /// Must run after the last Add and before Ports or GetPortsShelves are read, because it
            /// changes the shelf keys to their display names.
            /// </summary>
            public void CompleteLoading()
            {
                ResequenceShelves();
                mLoadCompleted = true;
            }

            /// <summary>
            /// Also builds mCounterColumns and zeroes mCtrTotalsByType; every column not named
            /// below counts as a counter.
            /// </summary>
            private CounterType DetermineCounterType(List<string> colNames)
            {
                bool bHasPort = false;
                bool bHasShelf = false;
                bool bHasSlot = false;
                bool bHasBay = false;
                bool bHasLoopPosition = false;
                bool bHasid = false;
                mCounterColumns = new List<string>();
                mCtrTotalsByType = new SortedList<string, int>();
                foreach (string colName in colNames)
                {
                    switch (colName)
                    {
                        case COL_PORT:      bHasPort = true; break;
                        case COL_SHELF:     bHasShelf = true; break;
                        case COL_SLOT:      bHasSlot = true; break;
                        case COL_BAY:       bHasBay  = true; break;
                        case COL_LOOPPOS:   bHasLoopPosition = true; break;
                        case COL_DEVID:     bHasid = true; break;
                        case COL_ID:        break;  //Primary Key...Skip it!
                        case COL_NOTES:     break;  //Should be last element...Skip it!
                        default:
                            mCounterColumns.Add(colName);
                            mCtrTotalsByType[colName] = 0;
                            break;
                    }
                }
                CounterType ctrType = CounterType.Unknown;
                // Checked in this order, so a table with both looppos and devid is taken as FC;
                // without a match the type stays Unknown and Add totals nothing.
                if ((bHasPort) && (bHasShelf) && (bHasBay) && (bHasLoopPosition) && (mCounterColumns.Count > 0))
                    ctrType = CounterType.DriveFC;
                else if ((bHasPort) && (bHasShelf) && (bHasBay) && (bHasid) && (mCounterColumns.Count > 0))
                    ctrType = CounterType.DriveSAS;
                else if ((bHasPort) && (bHasShelf) && (bHasSlot) && (mCounterColumns.Count > 0))
                    ctrType = CounterType.Shelf;
                return ctrType;
            }

            /// <summary>
            /// Removing and re-adding inside the loops is allowed because the loops run over
            /// mPortList and shelfRenamer, not over mShelfList itself.
            /// </summary>
            private void ResequenceShelves()
            {
                string sPort, sShelf, sNewShelf;
                SortedList<string, string> shelfRenamer;
                //For each port...
                foreach (KeyValuePair<string, SortedList<string, SortedList<string, List<int>>>> portItem in mPortList)
                {
                    sPort = portItem.Key;
                    mShelfList = portItem.Value;
                    //construct a list that contains the existing names, new names, and re-positioning info.
                    shelfRenamer = ConstructShelfRenamer(sPort);
                    //now change those shelf names to associate with the sequencing value.
                    foreach (KeyValuePair<string, string> shelfItem in shelfRenamer)
                    {
                        sShelf    = shelfItem.Key;
                        sNewShelf = shelfItem.Value;
                        mSlotOrBayList = mShelfList[sShelf];
                        mShelfList.Remove(sShelf);            // remove key to get rid of the old shelf name (position)
                        mShelfList[sNewShelf] = mSlotOrBayList; // and add the key with the new "sequenced" shelf name.
                    }
                }
            }

            /// <summary>
            /// Builds old-shelf -&gt; display-name pairs for one port, numbered by ascending saved
            /// position, e.g. positions 5 and 2 give "00: Shelf B" for the shelf at 2 and "01:
            /// Shelf A" for the one at 5.
            /// </summary>
            private SortedList<string, string> ConstructShelfRenamer(string sPort)
            {
                //The dictionary of ports and their shelves is keyed by data captured from the COUNTER table where the ID was.
                //This method makes a reference to the dictionary of port/shelf positions, of which the dictionary's key is 
                //a string containing the port name and shelf position (formatted as a string so it can later be split).
                List<string> lstUnsortedShelfWithPositions = new List<string>();
                string sPortColonShelfName, sShelf;
                int iPos;
                foreach (KeyValuePair<string, int> item in mPortShelfPosList)
                {
                    sPortColonShelfName = item.Key;     //e.g. "2a:4012345678123456"
                    iPos = item.Value;
                    sShelf = sPortColonShelfName.Substring(sPortColonShelfName.IndexOf(":") + 1);
                    // mPortShelfPosList holds every port, so only keys with this port's prefix are
                    // kept.
                    if (sPortColonShelfName.StartsWith(sPort + ":"))
                    {
                        // Zero-padding to eight digits makes the text sort match numeric order for
                        // non-negative positions up to 99,999,999.
                        lstUnsortedShelfWithPositions.Add(iPos.ToString("D8") + ":" + sShelf);
                    }
                }
                //now sort that list by the shelf positions...
                lstUnsortedShelfWithPositions.Sort();
                SortedList<string, string> shelfRenamer = new SortedList<string, string>();  //~Key: "4012345678123456", Value: "03: Shelf 4012345678123456"
                string sPosition, sPosAndShelf;
                for (int i = 0; i < lstUnsortedShelfWithPositions.Count; ++i)
                {
                    //The list contains strings with position preceding shelf identifier, e.g.: "12345678:4012345678901234" is for shelf
                    //addressed 4012345678901234, which is in 12,345,678th sequential position of all shelves for this port.
                    sPosAndShelf = lstUnsortedShelfWithPositions[i];
                    sShelf = sPosAndShelf.Substring(sPosAndShelf.IndexOf(":") + 1);
                    // A negative position gives "??" instead of a sequence number; the index i
                    // still advances for it.
                    sPosition = (sPosAndShelf.StartsWith("-")) ? "??: " : string.Format("{0:d2}: ", i);
                    sPosition += (sShelf.StartsWith("-")) ? string.Format("Ctrlr{0}", sShelf.Substring(1)) : string.Format("Shelf {0}", sShelf);
                    shelfRenamer[sShelf] = sPosition;
                }
                return shelfRenamer;
            }
        }

        public enum CounterType
        {
            Unknown,
            DriveFC,
            DriveSAS,
            Shelf
        }

        private const string COL_PORT   = "Port";
        private const string COL_SHELF  = "Shelf";
        private const string COL_SLOT   = "Slot";
        private const string COL_BAY    = "Bay";
        private const string COL_ID     = "ID";     //This is the primary key in the counter table.
        private const string COL_NOTES  = "Notes";
        private const string COL_LOOPPOS= "looppos";
        private const string COL_DEVID  = "devid";
        private const string COL_BADWORD= "badword";
        private const string COL_BADCRC = "badcrc";

        /// <summary>The name of this routine.</summary>
        public const string routineName = "Counter Map";

        /// <summary>The category into which this routine belongs.</summary>
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Backend;

        /// <summary>The name (this) routine.</summary>
        public override string RoutineName { get { return CounterMap.routineName; } }

        /// <summary>The category into which this analysis routine belongs.</summary>
        public override Analysis.AnalysisCategory RoutineCategory
        {
            get { return Analysis.AnalysisCategory.Backend; }
        }

        /// <summary>The Analyze method is called from the main Analyzer and performs this routine's intended activity.</summary>
        /// <param name="args">Parameters provided by the Analyzer to this routine, and private space in which to construct results.</param>
        /// <returns>True if the [success/error/cancel] status work; false otherwise.</returns>
        public override bool Analyze(ref AnalysisParameters args)
        {
            //Initialize arg results:
            args.results = string.Empty;
            args.status = string.Empty;
            args.displayAsGrid = false;

            //Query the counter table for all records.
            string sSelectAll = string.Format("SELECT * FROM [{0}]", args.counterTable);
            // Returns null on a query failure, and the handle's TxtStatus then carries the reason
            // shown to the user.
            OleDbDataReader dbReader = args.dbHandle.DataReader(args.counterTable, sSelectAll);
            if (dbReader == null)
            {
                args.results = string.Format("{0} Summary:\r\n  Error collecting data.\r\n", routineName);
                args.status = args.dbHandle.TxtStatus;
                return false;
            }
            else if (!dbReader.HasRows)
            {
                args.results = string.Format("{0} Summary:\r\n  No records found.\r\n", routineName);
                args.status = "Analysis completed successfully.";
                return true;
            }
            List<string> colNames = GetColumnNames(dbReader);
            if (colNames == null)
            {
                args.results = string.Format("{0} Summary:\r\n  Unrecognized counter data.\r\n", routineName);
                args.status = "Unrecognized counter data.  Analysis aborted.";
                return false;
            }

            //Dump each record from the query into a map, where it is categorized by port, shelf, and slot(drive)/bay(IOM).
            //  Another way this could have been done was to use a DataTable instead of CtrMap.  However, that means
            //  instead of just automatically figuring out what to do based on the counter type, I'd have to provide
            //  specific code for each circumstance: Shelf, SAS, FC.  In my opinion, the map class (CtrMap) was the best
            //  approach to holding the data and isolating this routine's code from knowing or caring what type of counter
            //  data it's dealing with.
            CtrMap ctrMap = new CtrMap(colNames);
            // Each row's values are collected in colNames order because Add finds fields by their
            // index in that list.
            while (dbReader.Read())
            {
                List<object> colValues = new List<object>();
                foreach (string colName in colNames) { colValues.Add(dbReader[colName]); }
                ctrMap.Add(colNames, colValues);
            }
            if (dbReader != null) dbReader.Close();

            //Prepare the DataTable for DataGrid display.
            OutputAnalysisResults(args, ctrMap);
            return true;
        }

        private List<string> GetColumnNames(OleDbDataReader dbReader)
        {
            List<string> colNames = new List<string>();
            DataTable schemaTable = dbReader.GetSchemaTable();
            foreach (DataRow colListing in schemaTable.Rows)
            {
                colNames.Add(colListing["ColumnName"].ToString());
            }
            return (colNames.Count > 0) ? colNames : null;
        }

        private void OutputAnalysisResults(AnalysisParameters args, CtrMap map)
        {
            //This results in grouping by port.
            args.displayAsGrid = true;
            args.displayGridInGroupBy = true;
            args.displayGridGroupExpanded = true;
            args.displayGridGroupExpandLevel = 1;
            args.columnNamesForGrouping = new string[1] { COL_PORT };
            args.columnNameForSorting = null;    //No sorting needed because it's already sorted.
            args.columnNameForIndexing = null;
            args.columnNameForCounting = null;

            args.ds.DataSetName = string.Format("Analysis: {0}", routineName);
            DataTable dt = args.ds.Tables.Add(routineName);
            // Must run before the shelf rows are built so the rows carry the sequenced shelf
            // names.
            map.CompleteLoading();
            dt.Columns.Add(COL_PORT, typeof(string));
            dt.Columns.Add(COL_SHELF, typeof(string));
            foreach (string slotOrBay in map.SlotsOrBays)
            {
                dt.Columns.Add(slotOrBay, typeof(string));
            }
            DataRow dr;
            string sTitle;
            int iFirst, iSecond;
            sTitle = (map.CtrType == CounterType.DriveFC) ? " [badword_or_badcrc/others]" : " [counter totals]";
            foreach (string port in map.Ports)
            {
                foreach (string shelf in map.GetPortsShelves(port))
                {
                    dr = dt.NewRow();
                    dr[COL_PORT] = port + sTitle;
                    dr[COL_SHELF] = shelf;
                    foreach (string slot in map.SlotsOrBays)
                    {
                        if (map.GetCounter(port, shelf, slot, out iFirst, out iSecond))
                        {
                            // Zero counts leave the cell empty so only locations with errors stand
                            // out.
                            if ((iFirst > 0) || (iSecond > 0))
                                dr[slot] = (map.CtrType == CounterType.DriveFC) ?
                                               iFirst.ToString() + "/" + iSecond.ToString() :
                                               iFirst.ToString();
                        }
                    }
                    dt.Rows.Add(dr);
                }
            }

            args.results += string.Format("{0} Summary:\r\n", routineName);
            int iTotal = 0;
            // The total is only used to pick between the "none found" line and the per-counter
            // lines; only positive totals are listed.
            foreach (int iVal in map.CtrTotalsByType.Values) { iTotal += iVal; }
            if (iTotal == 0) { args.results += "  No non-zero counters were found.\r\n"; }
            else
            {
                foreach (KeyValuePair<string, int> item in map.CtrTotalsByType)
                {
                    string sCol = item.Key;
                    int val = item.Value;
                    if (val > 0) { args.results += string.Format("  Total for {0} = {1}.\r\n", sCol.ToUpper(), val); }
                }
            }
            args.status = "Analysis completed successfully.";
        }
    }
}
