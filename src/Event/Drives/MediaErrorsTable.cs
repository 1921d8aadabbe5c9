namespace NavAnalysis.Event.Drives
{
    using System.Collections.Generic;

    /// <summary>
    /// A class that takes a drive, a LBA and Sk/Asc/Ascq, and allows the construction of a table.
    ///  Each row contains a unique drive and LBA combination and the count of each
    ///  Sk/Asc/Ascq code logged for that combination.
    ///  
    ///  The internal data structure is just a 2D matrix of aggregated data
    /// </summary>
    internal class MediaErrorsTable
    {
        #region "Class fields"
        /// <summary>
        /// Keys are split at the first '|', so a drive name holding '|' would be split at the wrong
        /// place.
        /// </summary>
        private const char KEY_DELIMITER = '|';
        /// <summary>
        /// This rises by one on every Add, including repeats of the same drive, LBA and code.
        /// </summary>
        private int cvMediaErrorsCnt;
        /// <summary>
        /// Maps each drive to its number of errors across all LBAs and codes.
        /// </summary>
        private SortedList<string, int> cvUniqueDrivesList;
        /// <summary>
        /// Codes are kept in the order first seen until DisplayMediaErrors sorts them.
        /// </summary>
        private List<string> cvUniqueCodesList;
        /// <summary>
        /// Keyed by "drive|lba"; each value maps a code to how many times it occurred.
        /// </summary>
        private SortedList<string, SortedList<string, int>> cvErrTable;
        #endregion

        #region "Class constructors"
        /// <summary>
        /// Class constructor
        /// </summary>
        public MediaErrorsTable()
        {
            // The table starts empty; MediaErrorsCount of 0 is how callers tell that nothing was
            // found.
            cvMediaErrorsCnt = 0;
            cvUniqueDrivesList = new SortedList<string, int>();
            cvUniqueCodesList = new List<string>();
            cvErrTable = new SortedList<string, SortedList<string, int>>();
        }
        #endregion

        #region "Class properties"
        /// <summary>
        /// Gets the total Media Errors count
        /// </summary>
        /// <value>int</value>
        public int MediaErrorsCount
        {
            // Equals the sum of all cells in the table.
            get { return cvMediaErrorsCnt; }
        }

        /// <summary>
        /// Get a dictionary of unique drives and total for each drive
        /// </summary>
        /// <value>SortedList</value>
        public SortedList<string, int> UniqueDrivesList
        {
            // The live list is returned, not a copy.
            get { return cvUniqueDrivesList; }
        }

        /// <summary>
        /// Get a list of unique codes
        /// </summary>
        /// <value>List</value>
        public List<string> UniqueCodesList
        {
            // The live list is returned; sorting it outside changes it here too.
            get { return cvUniqueCodesList; }
        }

        /// <summary>
        /// Get the unique drive and LBA count
        /// </summary>
        /// <value>int</value>
        public int UniqueDriveLbaCount
        {
            // This is one row per distinct drive and LBA pair.
            get { return cvErrTable.Keys.Count; }
        }
        #endregion

        #region "Class methods"
        /// <summary>
        /// Add a new SK/ACS/ASCQ line to the table
        /// </summary>
        /// <param name="sDrive">Drive</param>
        /// <param name="sLba">LBA</param>
        /// <param name="sCode">Sk/Asc/Ascq code</param>
        public void Add(string sDrive, string sLba, string sCode)
        {
            // Internal index key
            string index = $"{sDrive}{KEY_DELIMITER}{sLba}";

            // Run a total
            cvMediaErrorsCnt++;

            // Count up the unique drive
            int drvCnt = 0;
            // TryGetValue leaves drvCnt at 0 for a new drive, so the first error stores 1.
            cvUniqueDrivesList.TryGetValue(sDrive, out drvCnt);
            // Every Add raises this by one, so the value is the number of errors for the drive.
            cvUniqueDrivesList[sDrive] = drvCnt + 1;
            // List.Contains is linear, which is acceptable for the few distinct codes.
            if (!cvUniqueCodesList.Contains(sCode))
                cvUniqueCodesList.Add(sCode);

            // Create the table row for this drive-LBA if needed
            SortedList<string, int> codeList;
            // The row is created on first sight of a drive and LBA pair, so later Adds only count
            // up.
            if (!cvErrTable.TryGetValue(index, out codeList))
                cvErrTable[index] = codeList = new SortedList<string, int>();

            // Add to the column
            int codeCnt = 0;
            // A missing code leaves 0, so its first occurrence stores 1.
            codeList.TryGetValue(sCode, out codeCnt);
            // Repeated codes at one LBA add up here rather than making new rows.
            codeList[sCode] = codeCnt + 1;
        }

        /// <summary>
        /// Get the drive and LBA at the specified index
        /// </summary>
        /// <param name="iIndex">Row index</param>
        /// <param name="sDrive">Drive</param>
        /// <param name="sLba">LBA</param>
        /// <returns>True if the index is valid</returns>
        public bool GetDriveLba(int iIndex, out string sDrive, out string sLba)
        {
            // Initalize the outs
            sDrive = string.Empty;
            // On an invalid index both outs stay empty and false is returned.
            sLba = string.Empty;

            // Need a list of key values
            IList<string> keys = cvErrTable.Keys;

            // Get the dictionary for the index, where index is a drive-lba combination
            bool isValid = ((iIndex >= 0) && (iIndex < keys.Count));
            // The sorted order of keys makes row indexes stable as long as nothing is added
            // between calls.
            if (isValid)
            {
                // Keys for a SortedList can be read by index without copying.
                string inKey = keys[iIndex];
                int index = inKey.IndexOf(KEY_DELIMITER);
                // For the key "2-5 (abc)|0000a1b2", this gives drive "2-5 (abc)" and LBA
                // "0000a1b2".
                sDrive = inKey.Substring(0, index);
                sLba = inKey.Substring(index + 1);
            }

            // Return the index's success
            return isValid;
        }

        /// <summary>
        /// Get the code list for the drive and LBA
        /// </summary>
        /// <param name="sDrive">Drive</param>
        /// <param name="sLba">LBA</param>
        /// <returns>The code counts, or null if the drive and LBA are not in the table</returns>
        public SortedList<string, int> GetCodeList(string sDrive, string sLba)
        {
            // Get the dictionary for the drive-LBA index
            string inKey = $"{sDrive}{KEY_DELIMITER}{sLba}";
            // The key is rebuilt exactly as in Add, so a drive and LBA from GetDriveLba always
            // match.
            SortedList<string, int> dictLBA;
            if (cvErrTable.TryGetValue(inKey, out dictLBA))
                return dictLBA;
            // Null is returned only for a pair that was never added.
            return null;
        }
        #endregion
    }
}
