/*
 * Counts single-point-of-failure events and their FIXED counterparts from the event table, and
 * builds a grouped grid plus a text summary. Analyze runs one SELECT limited to eight event codes
 * and reads the rows through args.dbHandle. If there are rows, it first calls
 * OutputAnalysisResults to set up the grid options and the result table, then labels and counts
 * each row while copying it into that table. The table is held in a field, so
 * OutputAnalysisResults must run before the read loop. A null reader gives an error summary with
 * the handle's status text; an empty result gives a "No events found" summary and no grid.
 */
using System;
using System.Data;
using System.Data.OleDb;

using NavAnalysis;

namespace NavAnalysis.Event.Backend
{
    public class SPOFErrors : AnalysisReportBaseClass
    {
        public const string routineName = "Single Port On Fiber Errors";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Backend;

        /// <summary>
        /// These codes are used both in the SQL IN list and in the switch cases. The switch
        /// compares them ordinally, so a stored code that differs only in letter case would match
        /// no case.
        /// </summary>
        private const string SCID_FCS_IOMODULE_SPOF_FIXED = "06690013";
        private const string SCID_FCS_IOMODULE_SPOF = "06684c13";
        private const string SCID_FCS_PORT_SPOF_FIXED = "06330013";
        private const string SCID_FCS_PORT_SPOF = "06324e13";
        private const string SCID_FCS_SHELF_SPOF_FIXED = "06310013";
        private const string SCID_FCS_SHELF_SPOF = "06304e13";
        private const string SCID_FCS_DRIVE_SPOF_FIXED = "061f0013";
        private const string SCID_FCS_DRIVE_SPOF = "061e4c13";

        /// <summary>
        /// Assigned by OutputAnalysisResults to a table inside args.ds and null until then. Every
        /// NewRow call in Analyze's loop depends on that call having happened first.
        /// </summary>
        private System.Data.DataTable dataTable = null;
        private System.Data.DataRow dataRow = null;
        public override string RoutineName { get { return routineName; } }
        public override NavAnalysis.Analysis.AnalysisCategory RoutineCategory { get { return routineCategory; } }
        /// <summary>
        /// Holds the label of the last matched code. It is a field rather than a local, so its
        /// value carries over between loop iterations and is written to each row's SCID column.
        /// </summary>
        private string sSCID = String.Empty;

        private readonly string[] dbColumns = { Analysis.columnNameEventCode, 
                                              Analysis.columnNameDateTime, 
                                              Analysis.columnNameSequenceNum,
                                              Analysis.columnNamePosition,
                                              Analysis.columnNameController, 
                                              Analysis.columnNameDescription, 
                                              Analysis.columnNamePort,
                                              Analysis.columnNameReason};

        public string navEventCode = string.Empty;
        public DateTime navDateTime = DateTime.MinValue;
        public string navDescription = string.Empty;
        public string navController = string.Empty;
        public string navSequenceNum = string.Empty;
        public string navReason = string.Empty;
        public string navPort = string.Empty;
        public string navPostition = string.Empty;

        /// <summary>
        /// Results, status and the grid flag are reset first, so a failed or empty run requests no
        /// grid. Returns false only when no reader could be obtained; the empty and populated cases
        /// both return true.
        /// </summary>
        public override bool Analyze(ref NavAnalysis.AnalysisParameters args)
        {
            args.results = string.Empty;
            args.status = string.Empty;
            args.displayAsGrid = false;

            bool ret;
            string eventTable = args.eventTable;

            // Selects the eight report columns from the table named in args.eventTable, keeping
            // only rows whose event code is one of the eight constants. The table name goes in
            // square brackets and each code in single quotes.
            string queryText =
                string.Format(@"SELECT [{0}], [{1}], [{2}], [{3}], [{4}], [{5}], [{6}], [{7}] " +
                @"FROM [{8}] WHERE [{9}] IN ('{10}', '{11}', '{12}', '{13}', '{14}', '{15}', '{16}', '{17}')",
                        Analysis.columnNameEventCode,
                        Analysis.columnNameDateTime,
                        Analysis.columnNameDescription,
                        Analysis.columnNameSequenceNum,
                        Analysis.columnNameController,
                        Analysis.columnNamePosition,
                        Analysis.columnNamePort,
                        Analysis.columnNameReason,
                        eventTable,
                        Analysis.columnNameEventCode,
                        SCID_FCS_IOMODULE_SPOF_FIXED,
                        SCID_FCS_IOMODULE_SPOF,
                        SCID_FCS_PORT_SPOF_FIXED,
                        SCID_FCS_PORT_SPOF,
                        SCID_FCS_SHELF_SPOF_FIXED,
                        SCID_FCS_SHELF_SPOF,
                        SCID_FCS_DRIVE_SPOF_FIXED,
                        SCID_FCS_DRIVE_SPOF);


            // A null reader means the query failed; the handle's TxtStatus then carries the reason
            // into args.status.
            OleDbDataReader dataReader = args.dbHandle.DataReader(args.eventTable, queryText);
            if (dataReader == null)
            {
                args.results = string.Format("{0} Summary:\r\n  Error collecting data.\r\n", RoutineName);
                args.status = args.dbHandle.TxtStatus;
                ret = false;
            }
            else if (!dataReader.HasRows)
            {
                // No stored event matched any of the eight codes. No table is created, and
                // displayAsGrid keeps the false value set at the top.
                args.results = string.Format("{0} Summary:\r\n  No events found.\r\n", RoutineName);
                args.status = "Analysis completed successfully.";
                ret = true;
            }
            else
            {
                // One counter per event code, local to this call, so each run starts again from
                // zero.
                int Drive_SPOF_Count = 0;
                int Drive_SPOF_Fixed_Count = 0;
                int IO_ModSPOF_Count = 0;
                int IO_ModSPOF_Fixed_Count = 0;
                int Shelf_SPOF_Count = 0;
                int Shelf_SPOF_Fixed_Count = 0;
                int Port_SPOF_Count = 0;
                int Port_SPOF_Fixed_Count = 0;

                // Must come before the loop: it adds the result table to args.ds and assigns
                // dataTable, which NewRow below needs.
                OutputAnalysisResults(args);

                while (dataReader.Read())
                {
                    // Each cast expects a non-null value of exactly that type. A DBNull in any
                    // selected column makes the cast throw InvalidCastException, which ends
                    // Analyze.
                    string sEventCode = (string)dataReader[Analysis.columnNameEventCode];
                    DateTime dDateTime = (DateTime)dataReader[Analysis.columnNameDateTime];
                    int iSeqNum = (int)dataReader[Analysis.columnNameSequenceNum];
                    string sController = (string)dataReader[Analysis.columnNameController];
                    string sDescription = (string)dataReader[Analysis.columnNameDescription];
                    string sPort = (string)dataReader[Analysis.columnNamePort];
                    string sPosition = (string)dataReader[Analysis.columnNamePosition];
                    string sReason = (string)dataReader[Analysis.columnNameReason];

                    // The leading digit of each label orders the labels, when compared as text, as
                    // drive, I/O module, shelf, port, with each FIXED label right after its fault
                    // label. For example, "0 DRIVE_SPOF" sorts before "1 DRIVE_SPOF_FIXED".
                    switch (sEventCode)
                    {
                        case SCID_FCS_IOMODULE_SPOF_FIXED:
                            sSCID = @"3 IOMODULE_SPOF_FIXED (06690013)";
                            IO_ModSPOF_Fixed_Count++;
                            break;
                        case SCID_FCS_IOMODULE_SPOF:
                            sSCID = @"2 IOMODULE_SPOF (06684c13)";
                            IO_ModSPOF_Count++;
                            break;
                        case SCID_FCS_PORT_SPOF_FIXED:
                            sSCID = @"7 PORT_SPOF_FIXED (06330013)";
                            Port_SPOF_Fixed_Count++;
                            break;
                        case SCID_FCS_PORT_SPOF:
                            sSCID = @"6 PORT_SPOF (06324e13)";
                            Port_SPOF_Count++;
                            break;
                        case SCID_FCS_SHELF_SPOF_FIXED:
                            sSCID = @"5 SHELF_SPOF_FIXED (06310013)";
                            Shelf_SPOF_Fixed_Count++;
                            break;
                        case SCID_FCS_SHELF_SPOF:
                            sSCID = @"4 SHELF_SPOF (06304e13)";
                            Shelf_SPOF_Count++;
                            break;
                        case SCID_FCS_DRIVE_SPOF_FIXED:
                            sSCID = @"1 DRIVE_SPOF_FIXED (061f0013)";
                            Drive_SPOF_Fixed_Count++;
                            break;
                        case SCID_FCS_DRIVE_SPOF:
                            sSCID = @"0 DRIVE_SPOF (061e4c13)";
                            Drive_SPOF_Count++;
                            break;
                        default:
                            break;
                    }

                    // Besides the copied database values, each row gets the derived label in its
                    // SCID column, which the grid uses as its first grouping level.
                    dataRow = dataTable.NewRow();
                    dataRow[Analysis.columnNameEventCode] = sEventCode;
                    dataRow["SCID"] = sSCID;
                    dataRow[Analysis.columnNameDateTime] = dDateTime;
                    // iSeqNum is an int here, but OutputAnalysisResults declares this column as
                    // String.
                    dataRow[Analysis.columnNameSequenceNum] = iSeqNum;
                    dataRow[Analysis.columnNameController] = sController;
                    dataRow[Analysis.columnNameDescription] = sDescription;
                    dataRow[Analysis.columnNamePort] = sPort;
                    dataRow[Analysis.columnNamePosition] = sPosition;
                    dataRow[Analysis.columnNameReason] = sReason;
                    dataTable.Rows.Add(dataRow);

                }
                dataReader.Close();

                // Only nonzero counters add a line, in the same order as the label digits. The
                // suffix is "s" unless the count is exactly one, so a count of 1 reads "1 DRIVE
                // SPOF event found." and 3 reads "3 DRIVE SPOF events found."
                args.results = String.Format("{0} Summary:\r\n", routineName);
                if (Drive_SPOF_Count != 0)
	            {
                    args.results +=
                        String.Format("  {0} DRIVE SPOF event{1} found.\r\n",
                                        Drive_SPOF_Count, (Drive_SPOF_Count != 1 ? "s" : ""));
                }
                if (Drive_SPOF_Fixed_Count != 0)
                {
                    args.results +=
                        String.Format("  {0} DRIVE SPOF FIXED event{1} found.\r\n",
                                        Drive_SPOF_Fixed_Count, (Drive_SPOF_Fixed_Count != 1 ? "s" : ""));
                }
                if (IO_ModSPOF_Count != 0)
                {
                    args.results +=
                        String.Format("  {0} I/O MODULE SPOF event{1} found.\r\n",
                                        IO_ModSPOF_Count, (IO_ModSPOF_Count != 1 ? "s" : ""));
                }
                if (IO_ModSPOF_Fixed_Count != 0)
                {
                    args.results +=
                        String.Format("  {0} I/O MODULE SPOF FIXED event{1} found.\r\n",
                                        IO_ModSPOF_Fixed_Count, (IO_ModSPOF_Fixed_Count != 1 ? "s" : ""));
                }
                if (Shelf_SPOF_Count != 0)
                {
                    args.results +=
                        String.Format("  {0} SHELF SPOF event{1} found.\r\n",
                                        Shelf_SPOF_Count, (Shelf_SPOF_Count != 1 ? "s" : ""));
                }
                if (Shelf_SPOF_Fixed_Count != 0)
                {
                    args.results +=
                        String.Format("  {0} SHELF SPOF FIXED event{1} found.\r\n",
                                        Shelf_SPOF_Fixed_Count, (Shelf_SPOF_Fixed_Count != 1 ? "s" : ""));
                }
                if (Port_SPOF_Count != 0)
                {
                    args.results +=
                        String.Format("  {0} PORT SPOF event{1} found.\r\n",
                                        Port_SPOF_Count, (Port_SPOF_Count != 1 ? "s" : ""));
                }
                if (Port_SPOF_Fixed_Count != 0)
                {
                    args.results +=
                        String.Format("  {0} PORT SPOF FIXED event{1} found.\r\n",
                                        Port_SPOF_Fixed_Count, (Port_SPOF_Fixed_Count != 1 ? "s" : ""));

                }
                args.status = "Analysis completed successfully.";
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Sets the display options on args and creates the empty result table that Analyze fills
        /// row by row.
        /// </summary>
        private void OutputAnalysisResults(AnalysisParameters args)
        {
            // The grid opens collapsed, with group expand level 0.
            args.displayAsGrid = true;
            args.displayGridInGroupBy = true;
            args.displayGridGroupExpanded = false;
            // Groups first by the derived SCID label, then by the raw event code within each
            // label.
            args.columnNamesForGrouping = new String[] {
                "SCID", Analysis.columnNameEventCode
            };
            args.displayGridGroupExpandLevel = 0;

            // Sorting is given as one comma-separated string, date/time first and sequence number
            // second, to order events that share a timestamp.
            args.columnNameForSorting = String.Format("{0}, {1}", Analysis.columnNameDateTime, Analysis.columnNameSequenceNum);
            args.columnNameForIndexing = String.Empty;
            // No index column is used, and counting is done on the port column.
            args.columnNameForCounting = Analysis.columnNamePort;

            args.ds.DataSetName = string.Format("Analysis: {0}", RoutineName);
            // DataTableCollection.Add throws DuplicateNameException when args.ds already holds a
            // table with this name, so this method can run only once per data set.
            dataTable = args.ds.Tables.Add(RoutineName);
            dataTable.Columns.Add(Analysis.columnNameEventCode, Type.GetType("System.String"));
            dataTable.Columns.Add(Analysis.columnNameDateTime, Type.GetType("System.DateTime"));
            // Added without a type, so SCID becomes a string column. It sits between date/time and
            // sequence number in column order.
            dataTable.Columns.Add("SCID");
            dataTable.Columns.Add(Analysis.columnNameSequenceNum, Type.GetType("System.String"));
            dataTable.Columns.Add(Analysis.columnNamePosition, Type.GetType("System.String"));
            dataTable.Columns.Add(Analysis.columnNameController, Type.GetType("System.String"));
            dataTable.Columns.Add(Analysis.columnNamePort, Type.GetType("System.String"));
            dataTable.Columns.Add(Analysis.columnNameDescription, Type.GetType("System.String"));
            dataTable.Columns.Add(Analysis.columnNameReason, Type.GetType("System.String"));
        }
    }
}
