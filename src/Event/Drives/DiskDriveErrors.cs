namespace NavAnalysis.Event.Drives
{
    using System;
    using System.Configuration;
    using System.Data;
    using System.Data.OleDb;
    using System.Text;
    using System.Text.RegularExpressions;
    using static Analysis;

    /// <summary>
    /// This class is used to define tables that map event or check condition codes
    /// to a given test message.  This table is intended to provide a subset of all
    /// event codes, and to be limited to codes that directly pertain to a drive test.
    /// 
    /// For generation of a report which is handed off to a drive vendor or to an OEM
    /// disk drive manager, it can easily make sense to parse out all the non-relevant
    /// messages and to focus on those which occurred during the test and which relate
    /// in a fairly obvious way to the operation of the disk drives.
    /// </summary>
    public class DiskDriveErrors : AnalysisReportBaseClass
    {
        /// <summary>
        /// Name of this routine.
        /// </summary>
        public const string routineName = "Disk Drive Errors";

        /// <summary>
        /// Category of this routine.
        /// </summary>
        public const AnalysisCategory routineCategory = AnalysisCategory.Drives;

        /// <summary>
        /// For the sorting column.
        /// </summary>
        public const string COL_DISKID = "Disk ID";

        /// <summary>
        /// The error table.
        /// </summary>
        private ErrorTable mErrorTable = new ErrorTable();

        /// <summary>
        /// Database columns needed.
        /// </summary>
        private readonly string[] dbColumns =
        {
            DB_COL_DESCRIPTION,
            DB_COL_DATETME,
            DB_COL_SEQ,
            DB_COL_POS,
            DB_COL_SENSE_AND_ASC_AND_ASCQ,
            DB_COL_EXTRA,
        };


        /// <summary>
        /// Name of this routine.
        /// </summary>
        public override string RoutineName
        {
            get
            {
                return routineName;
            }
        }


        /// <summary>
        /// Category of this routine.
        /// </summary>
        public override AnalysisCategory RoutineCategory
        {
            get
            {
                return AnalysisCategory.Drives;
            }
        }


        /// <summary>
        /// Methodology - Mine through the event codes looking for meanginful codes.  Once
        ///     those are identified, look for a specific drive failure code in the extra
        ///     field.  Once those are discovered, modify the description field accordingly.
        /// </summary>
        /// <param name="args">The analysis parameter.</param>
        /// <returns>True of successful, false otherwise.</returns>
        public override bool Analyze(ref AnalysisParameters args)
        {
            args.results = String.Empty;
            args.status = String.Empty;
            args.displayAsGrid = false;

            // Building SQL query to retrieve all the rows in the events table that contain any
            // of our event codes.
            StringBuilder query = new StringBuilder("SELECT ");
            foreach (string col in this.dbColumns)
            {
                if (query.ToString().EndsWith("]"))
                {
                    query.Append(',');
                }
                query.AppendFormat("[{0}]", col);
            }

            // Build from only the ones we are interested in monitoring.
            query.AppendFormat(" FROM {0} WHERE [{1}] IN (", args.eventTable, DB_COL_EVENT_CODE);
            foreach (string code in this.mErrorTable.AlertEventCodes)
            {
                if (!query.ToString().EndsWith("("))
                {
                    query.Append(',');
                }
                query.AppendFormat("\"{0}\"", code);
            }
            foreach (string code in this.mErrorTable.InfoEventCodes)
            {
                if (!query.ToString().EndsWith("("))
                {
                    query.Append(',');
                }
                query.AppendFormat("\"{0}\"", code);
            }
            query.Append(')');

            // Build the query off of the current one.
            OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, query.ToString());
            if (reader == null)
            {
                args.results = String.Format("{0} Summary:\r\n  Error collecting data.\r\n", routineName);
                args.status = args.dbHandle.TxtStatus;
                return false;
            }
            else if (!reader.HasRows)
            {
                args.results = String.Format("{0} Summary:\r\n  No events found.\r\n", routineName);
                args.status = "Analysis completed successfully.";
                return true;
            }

            // Stuff adjustments into the ads structure.
            args.displayAsGrid = true;
            args.displayGridInGroupBy = true;
            args.displayGridGroupExpanded = false;
            args.displayGridGroupExpandLevel = -1;
            // Rows are grouped first by position, then by disk WWID.
            args.columnNamesForGrouping = new string[2] { DB_COL_POS, COL_DISKID, };
            args.columnNameForSorting = "Date/Time, Seq #";
            args.columnNameForIndexing = String.Empty;
            args.columnNameForCounting = DB_COL_SEQ;

            args.ds.DataSetName = String.Format("Analysis: {0}", routineName);
            DataTable dt = args.ds.Tables.Add(routineName);
            dt.Columns.Add(DB_COL_DATETME, System.Type.GetType("System.DateTime"));
            dt.Columns.Add(DB_COL_SEQ, System.Type.GetType("System.Int32"));
            dt.Columns.Add(DB_COL_POS, System.Type.GetType("System.String"));
            dt.Columns.Add(DB_COL_SENSE_AND_ASC_AND_ASCQ, System.Type.GetType("System.String"));
            dt.Columns.Add(DB_COL_DESCRIPTION, System.Type.GetType("System.String"));
            dt.Columns.Add(COL_DISKID, System.Type.GetType("System.String"));

            int relevantCount = 0;
            int noteworthyCount = 0;
            Regex regIgnoreHead = new Regex("^(?<code>[0-9a-fA-F]+)");
            // Takes the 16 hex digits that follow "Physical disk drive:" in the extra text. If
            // there is no match, the disk ID is left empty.
            Regex regFindWWID = new Regex("Physical disk drive:\\s*(?<code>[0-9a-fA-F]{16})");

            // Since the idea is to focus on the core information energy, with
            // the disk drive failure codes, we need to focus on each row and then
            // convert the event codes into something more friendly to support
            // analysts.
            while (reader.Read())
            {
                // These casts throw if a column is DBNull or has a different type.
                string desc = ((string)reader[DB_COL_DESCRIPTION]).Trim();
                DateTime time = (DateTime)reader[DB_COL_DATETME];
                int seqNum = (int)reader[DB_COL_SEQ];
                string pos = ((string)reader[DB_COL_POS]).Trim();
                string ssk = ((string)reader[DB_COL_SENSE_AND_ASC_AND_ASCQ]).Trim();
                string extra = ((string)reader[DB_COL_EXTRA]).Trim();
                string sWWID = String.Empty;

                // Find the WWID.
                Match m = regFindWWID.Match(extra);
                if (m.Success)
                {
                    sWWID = m.Groups["code"].Value;
                }

                // Trim off the head.
                if (pos.IndexOf(' ') >= 0)
                {
                    pos = pos.Substring(0, pos.IndexOf(' '));
                }

                // Our target.
                if (ssk.IndexOf(' ') >= 0)
                {
                    ssk = ssk.Substring(0, ssk.IndexOf(' '));
                }

                bool ProcessEvent = false;

                // Lets look at the SSK codes first.
                if (!String.IsNullOrEmpty(ssk))
                {
                    string cc = this.mErrorTable.GetCheckCondDescription(ssk);
                    if (!String.IsNullOrEmpty(cc))
                    {
                        desc = cc;
                        relevantCount++;
                        ProcessEvent = true;
                    }
                }
                else
                {
                    // If we land here, we know we are hoping for a event code instead of a skasc.
                    Match m2 = regIgnoreHead.Match(desc);
                    if (m2.Success)
                    {
                        string eventCode = m2.Groups["code"].Value;

                        // Informational codes are marked as such, all others are counted as noteworthy.
                        if (this.mErrorTable.InfoEventCodes.Contains(eventCode))
                        {
                            desc = String.Format("{0} <informational>", eventCode);
                        }
                        else
                        {
                            noteworthyCount++;
                        }

                        ProcessEvent = true;
                    }
                }

                // Needs to be processed if not cool.
                if (ProcessEvent)
                {
                    DataRow r = dt.NewRow();
                    r[DB_COL_DATETME] = time;
                    r[DB_COL_SEQ] = seqNum;
                    r[DB_COL_POS] = pos;
                    r[DB_COL_SENSE_AND_ASC_AND_ASCQ] = ssk;
                    r[DB_COL_DESCRIPTION] = desc;
                    r[COL_DISKID] = sWWID;

                    dt.Rows.Add(r);
                }
            }

            // Close out the reader.
            reader.Close();

            // If every returned row was informational or was dropped, the summary says "No events
            // found" even though the grid has rows.
            if (relevantCount == 0 && noteworthyCount == 0)
            {
                args.results = String.Format("{0} Summary:\r\n  No events found.\r\n", routineName);
            }
            else
            {
                // Build the results out.
                args.results = String.Format("{0} Summary:\r\n", routineName);
                args.results += String.Format("  Found {0} events with relevant check conditions.\r\n", relevantCount);
                args.results += String.Format("  Found {0} events with noteworthy event codes.\r\n", noteworthyCount);
            }

            // Account for the SAW_DOC
            string sSawDoc = ConfigurationSettings.AppSettings["SawDoc"];
            args.results += String.Format("  SAW_DOC: " + sSawDoc + "\r\n");

            args.status = "Analysis completed successfully.";
            return true;
        } // end of Analyze()
    }
}
