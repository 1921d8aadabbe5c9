/*
 * Counts drive events that carry one fixed event code, grouped by drive WWID, Sk/Asc/Ascq code and
 * position. Analyze reads the matching rows in date order and files each row into nested
 * Hashtables keyed by WWID, then code, then position. Each leaf keeps the first row's details and
 * the IDs of all rows in its group. Unless only a summary is wanted, InitializeOutputDataSet adds
 * a typed table to args.ds and sets the grid options, and Analyze writes one grid row per leaf
 * with its ID count as occurrences. A text summary of event, WWID, position and code counts goes
 * to args.results on every successful run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;   // DataSets, DataTables, DataRows

namespace NavAnalysis.Event.Drives
{
    public class SkAscAscqReport : AnalysisReportBaseClass
    {
        #region Fields

        // ---- Analysis common parameters -------------------------
        public const string routineName = "Sk/Asc/Ascq Analysis";
        /// <summary>
        /// This is the same value RoutineCategory returns, but that property names the enum member
        /// directly, so a change here must be repeated there.
        /// </summary>
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Drives;

        /// <summary>
        /// This is compared as a string, by exact equality, against the Event Code column in the
        /// query.
        /// </summary>
        private const string eventCodeCheckCondition = "06020009";

        /// <summary>
        /// These are the output columns in grid order. Each name is also used as a cell indexer in
        /// Analyze, and InitializeOutputDataSet tests names to choose column types, so a rename
        /// must be made in all three places.
        /// </summary>
        private readonly string[] OutputColumns
            = new string[] {"Date/Time",
                            "Seq #",
                            "WWID",
                            "Port",
                            "Position",
                            "Sk/Asc/Ascq",
                            resultNameDescription,
                            resultNameOccurances };

        private const string resultNameDescription = "Sk/Asc/Ascq Description";
        private const string resultNameOccurances = "Occurrences";

        #endregion

        #region Public Methods

        public override string RoutineName
        {
            get { return routineName; }
        }

        public override Analysis.AnalysisCategory RoutineCategory
        {
            get { return Analysis.AnalysisCategory.Drives; }
        }

        /// <summary>
        /// Returns false only when the query fails to fill, and then copies the database handle's
        /// status text. Every other path returns true, including the case with no matching events.
        /// </summary>
        public override bool Analyze(ref AnalysisParameters args)
        {
           // Local variable declaration
            DataSet ds = new DataSet();
            DataTable outputTable = null;
            Hashtable drives = new Hashtable();

            // For reporting purpose
            ArrayList ascascqList = new ArrayList();
            ArrayList positionList = new ArrayList();

            // string buffer declaration
            StringBuilder queryStr = new StringBuilder(2048);
            StringBuilder reportStr = new StringBuilder(4096);

            // ---- Query Sk/Asc/Ascq events ---------
            queryStr.AppendFormat("SELECT * FROM {0} WHERE [{2}] = \"{3}\" ORDER BY [{1}] ASC",
                                  args.eventTable,
                                  "Date/Time",
                                  "Event Code",
                                  eventCodeCheckCondition);
            // The query sorts by Date/Time ascending, which is what makes the first row filed into
            // each group its earliest event.
            if (!args.dbHandle.DatasetFill(ds, args.eventTable, queryStr.ToString()))
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

           // No output table is created here, so only the short summary is returned.
           if (ds.Tables[0].Rows.Count == 0)
            {
                reportStr.AppendFormat("{0} Summary:\r\n  No events found.\r\n",
                                       routineName);
                args.results = reportStr.ToString();
                args.status = "Analysis completed successfully.";
                args.displayAsGrid = false; // Turn off grid display flag.
                return true;

            }
            // Only InitializeOutputDataSet turns the grid on, so a summary-only run never shows
            // one.
            args.displayAsGrid = false; // Initially turn off grid display flag.

            // Iterate SAC event data...
            foreach (DataRow row in ds.Tables[0].Rows)
            {
                // Retrieve information from each returned row.
                string ascascq;
                string wwidStr;
                string positionStr;
                // Any failing cast, such as a DBNull in one of these columns, jumps to the catch
                // and drops the rest of that row. Work already done stays: a row that fails on
                // Date/Time for a new group has still added its position and code to the summary
                // lists and created its group tables. Skipped rows still count toward the events
                // analyzed.
                try
                {
                    ascascq = (string)row["Sk/Asc/Ascq"];
                    wwidStr = (string)row["WWID"];
                    positionStr = (string)row["Position"];
                    // A trailing " ?" is cut off, so "12 ?" and "12" fall into the same position
                    // group.
                    if (positionStr.EndsWith(" ?"))
                    {
                        positionStr = positionStr.Substring(0, positionStr.Length - 2);
                    }
                    // These two lists feed only the unique position and code totals in the
                    // summary. They span all drives.
                    if (!positionList.Contains(positionStr))
                    {
                        positionList.Add(positionStr);
                    }
                    if (!ascascqList.Contains(ascascq))
                    {
                        ascascqList.Add(ascascq);
                    }

                    // First, ensure all the hierarchical storage structure exists.
                    Hashtable ascascqHashtbl;
                    // The storage is drives[WWID][code][position] to SkAscAscqEventStruct, and
                    // each level is created on first use.
                    if (drives.ContainsKey(wwidStr))
                    {
                        ascascqHashtbl = (Hashtable)drives[wwidStr];
                    }
                    else
                    {
                        ascascqHashtbl = new Hashtable();
                        drives.Add(wwidStr, ascascqHashtbl);
                    }

                    Hashtable positionHashtbl;
                    if (ascascqHashtbl.ContainsKey(ascascq))
                    {
                        positionHashtbl = (Hashtable)ascascqHashtbl[ascascq];
                    }
                    else
                    {
                        positionHashtbl = new Hashtable();
                        ascascqHashtbl.Add(ascascq, positionHashtbl);
                    }

                    // Only the first row of a group fills the struct. Later rows only add their
                    // ID, so the grid shows the earliest event's date, sequence number and port.
                    SkAscAscqEventStruct occurancesStruct;
                    if (positionHashtbl.ContainsKey(positionStr))
                    {
                        occurancesStruct = (SkAscAscqEventStruct)positionHashtbl[positionStr];
                    }
                    else
                    {
                        occurancesStruct = new SkAscAscqEventStruct();
                        occurancesStruct.eventDT = (DateTime)row["Date/Time"];
                        occurancesStruct.seqnum = (int)row["Seq #"];
                        occurancesStruct.port = (string)row["Port"];
                        occurancesStruct.description = SkAscAscqCodes.SkAscAscqDescription(ascascq);
                        occurancesStruct.IDs = new ArrayList();
                        positionHashtbl.Add(positionStr, occurancesStruct);
                    }

                    // Add occurance.
                    occurancesStruct.IDs.Add((int)row["ID"]);
                }
                catch
                {
                    continue;
                }
            }

            // ---------- Prepare output data structure -------------
            if (args.buildSummaryOnly == false)
            {
                // Initialize output data structure
                outputTable = InitializeOutputDataSet(args, OutputColumns);
                // BeginLoadData suspends notifications, index upkeep and constraints while rows
                // are added; EndLoadData restores them.
                outputTable.BeginLoadData();
            }

            // Hashtable enumeration order is unspecified, so rows are added in no time order. The
            // grid sort set in InitializeOutputDataSet is Date/Time, then Seq #.
            IDictionaryEnumerator driveHashEnum = drives.GetEnumerator();
            while (driveHashEnum.MoveNext())
            {
                string wwidStr
                               = (string)driveHashEnum.Key;
                Hashtable ascascqHashtbl
                               = (Hashtable)driveHashEnum.Value;

                IDictionaryEnumerator ascascqHashEnum
                                = ascascqHashtbl.GetEnumerator();
                while (ascascqHashEnum.MoveNext())
                {
                    string ascascqStr = (string)ascascqHashEnum.Key;
                    Hashtable positionHashtbl
                                = (Hashtable)ascascqHashEnum.Value;
                    // A null table means summary-only mode; the loops still walk the groups but
                    // add nothing.
                    if (outputTable == null)
                    {
                        continue;
                    }

                    IDictionaryEnumerator positionHashEnum
                                = positionHashtbl.GetEnumerator();
                    while (positionHashEnum.MoveNext())
                    {
                        string positionStr = (string)positionHashEnum.Key;
                        SkAscAscqEventStruct occurancesStruct
                                = (SkAscAscqEventStruct)positionHashEnum.Value;

                        // Add entry to the output dataset
                        DataRow outputRow = outputTable.NewRow();
                        outputRow["Date/Time"] = occurancesStruct.eventDT;  // Date & Time
                        outputRow["Seq #"] = occurancesStruct.seqnum;  // Sequence Number
                        outputRow["Sk/Asc/Ascq"] = ascascqStr;  // SkAscAscq
                        outputRow["Port"] = occurancesStruct.port;  // Port
                        outputRow["Position"] = positionStr;  // Position
                        outputRow["WWID"] = wwidStr;  // Drive WWID
                        // Occurrences is the number of IDs in the group. For example, three events
                        // for one WWID, code and position give a single row showing 3.
                        outputRow[resultNameOccurances] = occurancesStruct.IDs.Count;  // Occurrences
                        outputRow[resultNameDescription] = occurancesStruct.description;  // SAC description
                        outputTable.Rows.Add(outputRow);
                    }
                }
                if (outputTable != null)
                {
                    outputTable.EndLoadData();
                }
            }

            // Summary Report
            reportStr.AppendFormat("{0} Summary:\r\n", routineName);
            // An "s" is added only for counts above one, so a single event reads "1 event
            // analyzed."
            reportStr.AppendFormat("  {0} event{1} analyzed.\r\n",
                                     ds.Tables[0].Rows.Count, ds.Tables[0].Rows.Count > 1 ? "s" : "");
            reportStr.AppendFormat("  {0} unique WWID{1} found.\r\n",
                                     drives.Count, drives.Count > 1 ? "s" : "");

            reportStr.AppendFormat("  {0} unique position{1} found.\r\n",
                                     positionList.Count, positionList.Count > 1 ? "s" : "");
            reportStr.AppendFormat("  {0} unique code{1} found.\r\n",
                                     ascascqList.Count, ascascqList.Count > 1 ? "s" : "");

            args.results = reportStr.ToString();
            args.status = "Analysis completed successfully.";

            return true;
        }

       #endregion

        #region Private Methods

       /// <summary>
       /// Initialize output dataset datatable for reporting purpose
       /// </summary>
       /// <param name="args">general analysis parameter</param>
       /// <param name="columns">report data columns</param>
       /// <returns>datatable to be used for adding data for reporting purpose</returns>
       private static DataTable InitializeOutputDataSet(AnalysisParameters args,
                                                        IEnumerable<string> columns)
       {
           // Besides creating the table, this sets the grid options on args: grouped by Position
           // then WWID, expanded at level 0, and sorted by Date/Time then Seq #.
           args.displayAsGrid = true;
           args.displayGridInGroupBy = true;
           args.displayGridGroupExpanded = true;
           args.displayGridGroupExpandLevel = 0;
           args.columnNamesForGrouping
                       = new string[] { "Position",
                                        "WWID" };
           args.columnNameForSorting
                           = String.Format("{0}, {1}",
                                           "Date/Time",
                                           "Seq #");
           args.ds.DataSetName = String.Format("Analysis: {0}", SkAscAscqReport.routineName);
           // Tables.Add throws if args.ds already holds a table with this name, so this runs at
           // most once per dataset.
           DataTable outputDataTable = args.ds.Tables.Add(SkAscAscqReport.routineName);
           foreach (string fieldName in columns)
           {
               // The column types match the values written in Analyze: Date/Time is DateTime, Seq
               // # and Occurrences are int, and the rest are strings.
               if (fieldName == "Date/Time")
               {
                   outputDataTable.Columns.Add(fieldName, typeof(System.DateTime));
               }
               else if (fieldName == "Seq #"
                        || fieldName == resultNameOccurances)
               {
                   outputDataTable.Columns.Add(fieldName, typeof(int));
               }
               else
               {
                   outputDataTable.Columns.Add(fieldName, typeof(string));
               }
           }
           // return the output dataTable
           return outputDataTable;
       }
       #endregion

   }
}
