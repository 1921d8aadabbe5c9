namespace NavAnalysis.Event.Drives
{
    using System;
    using System.Collections.Generic;
    using System.Data.OleDb;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// This tabulates media errors per drive and LBA, with one column for each distinct Sk/Asc/Ascq
    /// code.
    /// </summary>
    public class MediaErrors : AnalysisReportBaseClass
    {
        #region "Constants"
        /// <summary>
        /// This name is both the summary prefix and the name of the result table.
        /// </summary>
        public const string routineName = "Media Errors";
        /// <summary>
        /// This must match what RoutineCategory returns.
        /// </summary>
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Drives;
        #endregion

        #region "Local columns names"
        /// <summary>
        /// COL_DRIVE and COL_LBA are the first two columns and are typed as strings; every later
        /// column holds int counts.
        /// </summary>
        private const string COL_DRIVE = "Drive";
        private const string COL_LBA = "LBA";
        /// <summary>
        /// This name must not clash with any code text; codes have the form "x/y/z", so it cannot.
        /// </summary>
        private const string COL_TOTAL = "Total";
        #endregion

        #region "Local fields"
        /// <summary>
        /// Only these four columns are read; rows with an empty sense code are filtered out in the
        /// query.
        /// </summary>
        private readonly string[] dbColumns = { "WWID", "Position", "Sk/Asc/Ascq", "Reason" };
        /// <summary>
        /// The sense key must be one of these for a row to count; 0x03 is the SCSI MEDIUM ERROR
        /// key.
        /// </summary>
        private readonly int[] meSenseKeys = { 0x01, 0x03, 0x04, 0x0e };
        #endregion

        #region "Class properties"
        /// <summary>
        /// Routine Name
        /// </summary>
        /// <value>string</value>
        public override string RoutineName
        {
            get { return routineName; }
        }

        /// <summary>
        /// Analysis Category 
        /// <see cref="NavAnalysis.Analysis.AnalysisCategory"/>
        /// </summary>
        /// <value>AnalysisCategory</value>
        public override Analysis.AnalysisCategory RoutineCategory
        {
            get { return Analysis.AnalysisCategory.Drives; }
        }
        #endregion

        #region "Routine"
        /// <summary>
        /// Analysis Routine
        /// </summary>
        /// <param name="args">The analysis parameters</param>
        /// <returns>true/false, indicating whether the analysis completed successfully</returns>
        public override bool Analyze(ref AnalysisParameters args)
        {
            // Local copies are kept in step with args on every return path.
            var results = string.Empty;
            string status;

            // Initialize command display properties
            args.results = results;
            // Clearing results and status first means an early return never shows stale output.
            args.status = status = string.Empty;
            args.displayAsGrid = false;

            // Formulate the SELECT statement to execute
            StringBuilder sqlQuery = new StringBuilder("SELECT ");
            // The commas are added the same way as in the disk group routine, giving
            // "[WWID],[Position],...".
            foreach (string columnName in dbColumns)
            {
                // Calling ToString on each pass rebuilds the string, which is fine for four
                // columns.
                if (sqlQuery.ToString().EndsWith("]"))
                    sqlQuery.Append(',');

                // The brackets are needed because "Sk/Asc/Ascq" contains slashes.
                sqlQuery.AppendFormat("[{0}]", columnName);
            }

            // Specify the event table from main screen
            sqlQuery.AppendFormat(" FROM {0} WHERE [{1}] NOT LIKE ''", args.eventTable, "Sk/Asc/Ascq");

            // Get a reader for the table
            OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sqlQuery.ToString());
            // A null reader is the data layer's failure signal.
            if (reader == null)
            {
                // Most likely cause is memory allocation
                results = $"{routineName} Summary:\r\n  Error collecting data.\r\n";
                args.results = results;
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            // The reader will not return any values unless there is any valid data to read
            if (!reader.HasRows)
            {
                // Having no rows with a sense code counts as success.
                results = $"{routineName} Summary:\r\n  No events found.\r\n";
                args.results = results;
                args.status = AnalysisReportBaseClass.analysisSuccess;
                return true;
            }

            // Make a list of SK that we know represent a Media Error
            List<int> meSenseKeyList = new List<int>();
            // The list copy is only used for Contains lookups.
            foreach (int meSenseKey in meSenseKeys)
                meSenseKeyList.Add(meSenseKey);

            // Create an instance of a table of Media Errors
            MediaErrorsTable meTable = new MediaErrorsTable();

            // Store a location for each row with a "Media Error" event
            while (reader.Read())
            {
                // Read the values we need to check for a "Media Error"
                string drive = ((string)reader["WWID"]).Trim();
                // A null database value in any of these four columns would make the string cast
                // throw.
                string bay = ((string)reader["Position"]).Trim();
                string sense = ((string)reader["Sk/Asc/Ascq"]).Trim();
                string reason = ((string)reader["Reason"]).Trim();

                // Regex to find the bay number, SK number and LBA
                Regex reBay = new Regex(@"^(?<rack>\d+)-(?<enc>\d+)-(?<bay>\d+)", RegexOptions.IgnoreCase);
                // Named groups are used so the sense key and the full code can both be read from
                // one match.
                Regex reSK = new Regex(@"^(?<cod>(?<sk>[0-9a-fA-F]+)/[0-9a-fA-F]+/[0-9a-fA-F]+)", RegexOptions.IgnoreCase);
                // Exactly 8 hex digits are taken, so a longer LBA is cut to its first 8 digits.
                Regex reLBA = new Regex(@"LBA\s*:\s*0x\s*(?<lba>[0-9a-fA-F]{8})", RegexOptions.IgnoreCase);

                // Get the relevant fields from the table
                Match smBay = reBay.Match(bay);
                // A row counts only when all three patterns match; other rows are skipped without
                // notice.
                Match smSK = reSK.Match(sense);
                Match smLBA = reLBA.Match(reason);

                // This could be optimized but it doesn't provide enough of a benefit 
                // to justify making this less readable and more error prone
                if (smBay.Success && smSK.Success && smLBA.Success)
                {
                    // Convert the SK from its hex text
                    var sk = System.Convert.ToInt32(smSK.Groups["sk"].Value, 16);
                    // The key is read as hex, so "3/11/0" gives 3 and counts as a media error.
                    if (meSenseKeyList.Contains(sk))
                    {
                        // Do not count front-end (FE) cards
                        if (System.Convert.ToInt32(smBay.Groups["bay"].Value) != 0)
                        {
                            // Setup unique names for each drive
                            string uniqueDrive = $"{smBay.Groups["enc"].Value}-{smBay.Groups["bay"].Value} ({drive})";

                            // Add the drive, LBA and code
                            string lba = smLBA.Groups["lba"].Value;
                            // The code keeps the case it was logged with, so "3/11/0" and
                            // "3/11/00" become separate columns.
                            string code = smSK.Groups["cod"].Value;
                            // The drive key is the enclosure and bay plus the WWID; the rack is
                            // left out, so two racks with the same enclosure and bay stay apart
                            // only through the WWID.
                            meTable.Add(uniqueDrive, lba, code);
                        }
                    }
                }
            }

            // Close the database reader
            reader.Close();

            // Check if we've logged no errors
            if (meTable.MediaErrorsCount == 0)
            {
                // Rows can exist and still give no errors when none of them pass the filters
                // above.
                results = $"{routineName} Summary:\r\n  No events found.\r\n";
                args.results = results;
                args.status = AnalysisReportBaseClass.analysisSuccess;
                return true;
            }

            // Display the table of drives with media errors
            DisplayMediaErrors(args, meTable);

            // Search for the totals of media errors to output a summary
            int uniqueDrives = 0;
            int totalErrors = 0;
            // Only a strictly higher count replaces the current maximum, so on a tie the drive
            // that sorts first is kept.
            int maxDriveErrors = 0;
            string maxErrorsDrive = string.Empty;
            foreach (KeyValuePair<string, int> drv in meTable.UniqueDrivesList)
            {
                // UniqueDrivesList has one entry per drive key, so this counts distinct drives.
                uniqueDrives++;
                totalErrors += drv.Value;
                if (drv.Value > maxDriveErrors)
                {
                    maxDriveErrors = drv.Value;
                    maxErrorsDrive = drv.Key;
                }
            }

            // Return output to the calling routine
            results = $"{routineName} Summary:\r\n";
            results += $"  {uniqueDrives} drive(s) had a total of {totalErrors} media error(s).\r\n";
            // This always holds here, because at least one error was added.
            if (maxDriveErrors > 0)
                results += $"  The maximum was {maxDriveErrors} errors on {maxErrorsDrive}.\r\n";
            args.results = results;
            args.status = AnalysisReportBaseClass.analysisSuccess;
            return true;
        }

        /// <summary>
        /// Method handles displaying all the media errors found in the database.
        /// </summary>
        /// <param name="args">AnalysisParameters object reference</param>
        /// <param name="meTable">MediaErrorsTable object reference</param>
        private void DisplayMediaErrors(AnalysisParameters args, MediaErrorsTable meTable)
        {
            // Add column headers programatically
            List<string> meColumns = new List<string>();
            // The fixed columns come first; the code columns added after them depend on col < 2
            // for their type.
            meColumns.Add(COL_DRIVE);
            meColumns.Add(COL_LBA);
            meColumns.Add(COL_TOTAL);
            // This sorts the table's own list in place, which also reorders it for any later
            // reader.
            List<string> meCodes = meTable.UniqueCodesList;
            meCodes.Sort();
            foreach (string code in meCodes)
                meColumns.Add(code);

            // Inform the caller, analysis module has output in table format
            args.displayAsGrid = true;

            // This indicates whether the UI should default to grouping rows
            args.displayGridInGroupBy = true;

            // This indicates whether the UI should default to expanding rows by Group
            args.displayGridGroupExpanded = false;

            // This indicates the number of levels to expand by default when grouping rows
            args.displayGridGroupExpandLevel = -1;

            // Initialize the name of the grouping key (Name of the grouping column to create). This is the name presented to the user in the GroupBy dropdown
            // This can also support grouping by multiple keys at once
            args.columnNamesForGrouping = new string[1];
            // The grouping key is the "Drive" column, which also carries the per-drive count text.
            args.columnNamesForGrouping[0] = COL_DRIVE;

            // Initialize column name to be sorted by default
            // This can also support sorting by multiple columns at once
            args.columnNameForSorting = string.Empty;

            // Initialize column name to be indexed by default
            args.columnNameForIndexing = string.Empty;

            // Initialize column name to be used for counting the number of rows from the datatable after applying filter
            args.columnNameForCounting = string.Empty;

            // Add a new table to AnalysisResult.ds. This is used to display table data on the UI in Analyze Data Mode
            args.ds.DataSetName = $"Analysis: {routineName}";

            // Declare datatable
            System.Data.DataTable table = args.ds.Tables.Add(routineName);

            // Add columns
            int col;
            // Only the first two columns, Drive and LBA, are strings; Total and the code columns
            // are counts.
            for (col = 0; col < meColumns.Count; col++)
                table.Columns.Add(meColumns[col], (col < 2) ? typeof(string) : typeof(Int32));

            // Add rows one at a time
            for (int row = 0; row < meTable.UniqueDriveLbaCount; row++)
            {
                // Get the drive LBA key for this row
                if (!meTable.GetDriveLba(row, out string drive, out string lba))
                    continue;

                // Get the dictionary at this row
                SortedList<string, int> codesList = meTable.GetCodeList(drive, lba);

                // Fill sqlTable datatable with the new values
                System.Data.DataRow dRow = table.NewRow();

                // Add the drive-lba combo in the first column and its unique total
                dRow[COL_DRIVE] = $"{drive}\t[cnt={meTable.UniqueDrivesList[drive]}]";
                // Grouping uses this text, including the count suffix, so it stays the same within
                // each drive.
                dRow[COL_LBA] = lba;

                // Add in the dictionary
                int total = 0;
                // Code columns with no entry for this row are left as DBNull, not 0.
                foreach (var code in codesList)
                {
                    // Every code was added to UniqueCodesList, so a matching column always exists.
                    dRow[code.Key] = code.Value;
                    total += code.Value;
                }
                // The total is for this drive and LBA only; the per-drive total appears in the
                // Drive text.
                dRow[COL_TOTAL] = total;
                // Rows come out in key order, drive then LBA, because the error table is a
                // SortedList.
                table.Rows.Add(dRow);
            }
        }
        #endregion
    }
}
