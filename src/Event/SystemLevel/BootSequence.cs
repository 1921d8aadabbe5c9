namespace NavAnalysis.Event.SystemLevel
{
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using System.Data;
    using System.Data.OleDb;
    using System.Text;
    using static Analysis;

    /// <summary>
    /// The boot sequence analysis routine.  Identifies the start and
    /// stop of SSC boot sequences.
    /// </summary>
    public class BootSequence : AnalysisReportBaseClass
    {
        /// <summary>
        /// Name of this routine.
        /// </summary>
        public const string routineName = "Boot Sequence";

        /// <summary>
        /// Category of this routine.
        /// </summary>
        public const AnalysisCategory routineCategory = AnalysisCategory.System_Level;

        /// <summary>
        /// All the events that pertain to this analysis routine.
        /// </summary>
        private readonly string[] eventsAll =
        {
            backEndPortLinkUp,
            ioModuleStatus,
            deviceFailedConfigUnusable,
            scsiLoginTimeout,
            mirrorTranStatUpdated,
            syncPhaseExited,
            frontEndServiceInfo,
            dgNormalStateTrans,
            sysSyncPhaseEntered,
            controllerInitStat,
            preservingResyncProcessInit,
            enclosureMapHasChanged,
            deviceMapHasChanged,
            fcLinkUpInBandPortReady,

            eventCodeTimeChange,              // 0102000D
            eventCodeBootStart,
            eventCodeFinished,
            eventCodeJoined,
            eventCodeIsMaster,
            eventCodeBroughtIn,
            eventCodeRohsStatus,
            eventCodeDiscoverDevsStart,
            eventCodeDiscoverDevsEnd,
            eventCodeTermEvent01,
            eventCodeTermEvent02,
            eventCodeLogVFailed01,            // 04050003
            eventCodeTermInfo,
            eventCodeLogValidated,
            eventCodeLogVFailed02,
            eventCodeLoopSwitch,
            eventCodeDiscoverEncl,
            eventCodeDGLevelingStarted,
            eventCodeDGLevelingFinished,
            eventCodeFCPNormal,               // 09070005
            eventCodeBattStateChanged,        // 09050005

            eventCodeBlower1Present,          // 09110005
            eventCodeBlower1Slow,             // 09122405
            eventCodeBatt1Removed,            // 09172805
            eventCodeBatt1InUse,              // 09180005
            eventCodeBatt1Failed,             // 091D2205
            eventCodeBatt1Present,            // 091E0005
            eventCodeBatt2Removed,            // 091F2905
            eventCodeBatt2Present,            // 09200005
            eventCodeBatt2Functioning,        // 09210005
            eventCodeBatt2Failed,             // 09222305
            eventCodeBlower2Present,          // 09240005
            eventCodeBlower2Slow,             // 09252505

            eventCodeCtrlJoined,              // 0943000e
            eventCodeTimeSet,                 // 0966000F
            eventCodeFCPFailed,               // 09CDC305
            eventCodeBatBootStat,             // 0E000019
            eventCodeFanBootStat,             // 0E140019
            eventCodeTempBootStat,            // 0E1E0019
            eventCodePSBootStat,              // 0E220019
            eventCodeCtrlNormal,              // 0e2e0019
            eventCodeManModInitStatus,        // 0e370019
            eventCodeNetworkSwitchInitStat,   // 0e480019

            eventCodeResynch,                 // 0B000010
            eventCodeCtrlSelfDiagFailure,     // 83002014
            eventCodeCtrlGBICSerialIdFail,    // 83013014
            eventCodeCtrlGBICNotInstalled,    // 83073a14
            eventCodeCtrlSRAMTestFail,        // 83083b14
            eventCodeCtrlSRAMParityError,     // 83093b14
            eventCodeHwRevsReport             // 850b0022
        };

        /// <summary>
        /// Boot sequence event.
        /// </summary>
        private readonly string[] eventsStart = { eventCodeBootStart };

        /// <summary>
        /// Resynch Event.
        /// </summary>
        private readonly string[] eventsReStart =
        {
            eventCodeBootStart,
            eventCodeResynch,
        };

        /// <summary>
        /// All the events that signify successfull completion.
        /// </summary>
        private readonly string[] eventsEnd =
        {
            eventCodeFinished,
            eventCodeJoined,
            eventCodeCtrlJoined,
            eventCodeBroughtIn,
            eventCodeCtrlNormal,              // 0e2e0019
        };


        private readonly string[] eventsTermination =
        {
            eventCodeTermEvent01,
            eventCodeTermEvent02,
        };

        private readonly string[] eventsBattGood =
        {
            eventCodeBatt1Present,      // 091E0005
            eventCodeBatt1InUse,        // 09180005
            eventCodeBatt2Present,      // 09200005
            eventCodeBatt2Functioning,  // 09210005
        };

        private readonly string[] eventsBattError =
        {
            eventCodeBatt1Failed,      // 091D2205
            eventCodeBatt1Removed,     // 09172805
            eventCodeBatt2Failed,      // 09222305
            eventCodeBatt2Removed,     // 091F2905
        };

        private readonly string[] eventsBlowerGood =
        {
            eventCodeBlower1Present,   // 09110005
            eventCodeBlower2Present,   // 09240005
        };

        private readonly string[] eventsBlowerError =
        {
            eventCodeBlower1Slow,      // 09122405
            eventCodeBlower2Slow,      // 09252505
        };

        private readonly string[] outputColumns =
        {
            DB_COL_EVENT_CODE,
            DB_COL_DATETME,
            DB_COL_SEQ,
            DB_COL_CONTROLLER,
            DB_COL_FIRMWARE,
            DB_COL_BASELEVEL,
            DB_COL_DESCRIPTION,
            DB_COL_WWID,
            DB_COL_PORT,
            DB_COL_POS,
            DB_COL_ALPA,
            DB_COL_SENSE_AND_ASC_AND_ASCQ,
            DB_COL_REASON,
            DB_COL_EXTRA,
            DB_COL_UUID1,
            DB_COL_UUID2,
            DB_COL_UUID3,
        };

        /// <summary>
        /// Here for the sake of being as generic as possible.
        /// </summary>
        private const string columnNameBootResults = "Results";

        private const string hashRowTag = "RowNum";

        private const int secondsBeforeStart = 10;

        private const int secondsAfterEnd = 90;

        private const string resultUndetermined = "Undetermined";

        private const string resultSuccessfulFinish = "Finished successfully";

        private const string resultFailedFinish = "Finished with errors";

        private const string resultDidNotFinish = "Did not complete";

        /// <summary>
        /// Back end port link up event.
        /// </summary>
        private const string backEndPortLinkUp = "0673002d";

        private const string ioModuleStatus = "0e4d0019";

        private const string deviceFailedConfigUnusable = "0680002d";

        private const string scsiLoginTimeout = "066f0009";

        private const string mirrorTranStatUpdated = "0f060024";

        private const string syncPhaseExited = "032e002b";

        private const string frontEndServiceInfo = "420e0024";

        private const string dgNormalStateTrans = "091b0005";

        private const string sysSyncPhaseEntered = "032d002b";

        private const string controllerInitStat = "0e2b0019";

        private const string preservingResyncProcessInit = "0b0b0024";

        private const string deviceMapHasChanged = "0677002e";

        private const string enclosureMapHasChanged = "0678002d";

        /// <summary>
        /// FC Link up and in band port ready event.
        /// </summary>
        private const string fcLinkUpInBandPortReady = "42020008";

        /// <summary>
        /// Time change event.
        /// </summary>
        private const string eventCodeTimeChange = "0102000D";

        private const string eventCodeBootStart = "0303000A";

        private const string eventCodeFinished = "0304000A";

        private const string eventCodeJoined = "0305000A";

        private const string eventCodeIsMaster = "0307000A";

        private const string eventCodeBroughtIn = "0308000A";

        private const string eventCodeRohsStatus = "030f001e";

        private const string eventCodeDiscoverDevsStart = "0319000a";

        private const string eventCodeDiscoverDevsEnd = "031a000a";

        private const string eventCodeTermEvent01 = "04000300";

        private const string eventCodeTermEvent02 = "0400031C";

        private const string eventCodeLogVFailed01 = "04050003";

        private const string eventCodeTermInfo = "040F0003";

        private const string eventCodeLogValidated = "04180003";

        private const string eventCodeLogVFailed02 = "04190003";

        private const string eventCodeLoopSwitch = "060C0013";

        private const string eventCodeDiscoverEncl = "06540006";

        private const string eventCodeDGLevelingStarted = "07020015";

        private const string eventCodeDGLevelingFinished = "07030015";

        private const string eventCodeFCPNormal = "09070005";

        private const string eventCodeBattStateChanged = "09050005";

        private const string eventCodeBlower1Present = "09110005";

        private const string eventCodeBlower1Slow = "09122405";

        private const string eventCodeBatt1Removed = "09172805";

        private const string eventCodeBatt1InUse = "09180005";

        private const string eventCodeBatt1Failed = "091D2205";

        private const string eventCodeBatt1Present = "091E0005";

        private const string eventCodeBatt2Removed = "091F2905";

        private const string eventCodeBatt2Present = "09200005";

        private const string eventCodeBatt2Functioning = "09210005";

        private const string eventCodeBatt2Failed = "09222305";

        private const string eventCodeBlower2Present = "09240005";

        private const string eventCodeBlower2Slow = "09252505";

        private const string eventCodeCtrlJoined = "0943000e";

        private const string eventCodeTimeSet = "0966000F";

        private const string eventCodeFCPFailed = "09CDC305";

        private const string eventCodeBatBootStat = "0E000019";

        private const string eventCodeFanBootStat = "0E140019";

        private const string eventCodeTempBootStat = "0E1E0019";

        private const string eventCodePSBootStat = "0E220019";

        private const string eventCodeCtrlNormal = "0e2e0019";

        private const string eventCodeManModInitStatus = "0e370019";

        private const string eventCodeNetworkSwitchInitStat = "0e480019";

        private const string eventCodeResynch = "0B000010";

        private const string eventCodeCtrlSelfDiagFailure = "83002014";

        private const string eventCodeCtrlGBICSerialIdFail = "83013014";

        private const string eventCodeCtrlGBICNotInstalled = "83073a14";

        private const string eventCodeCtrlSRAMTestFail = "83083b14";

        private const string eventCodeCtrlSRAMParityError = "83093b14";

        private const string eventCodeHwRevsReport = "850b0022";

        private StringCollection controllerIdList = new StringCollection();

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
                return AnalysisCategory.System_Level;
            }
        }


        /// <summary>
        /// Determines if the specified string is in a list of strings.
        /// </summary>
        /// <param name="code">The error code to look for.</param>
        /// <param name="events">The list of strings to search.</param>
        /// <returns>True if the specified string is found, false otherwise.</returns>
        private static bool IsEventCodeInList(string code, System.Collections.Generic.IEnumerable<string> events)
        {
            foreach (string e in events)
            {
                if (String.Compare(e, code, true) == 0)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Gets the controller ID for the specified row.  We'll keep a list of them to see who all is in the causeway.
        /// </summary>
        /// <param name="r">The row to work on.</param>
        /// <returns>The modified controller ID</returns>
        private string GetControllerID(DataRow r)
        {
            // The controller column is read as a string, so a DBNull value in it throws here.
            string controller = (string)r[DB_COL_CONTROLLER];

            // Remove the 'M' from the controller ID, if we are showing the master.
            // we have to do this so we have a concensus of the controller ID.
            if (controller.EndsWith(" M"))
            {
                // Drops the trailing " M" tag so that a master and a non-master row from the same
                // controller give the same ID and can be matched.
                controller = controller.Substring(0, controller.Length - 2);
            }

            // Every controller name seen is recorded, because the WWID check below only accepts an
            // ID that is already in this list.
            if (!this.controllerIdList.Contains(controller))
            {
                this.controllerIdList.Add(controller);
            }

            string wwid = (string)r[DB_COL_WWID];
            // When the WWID has exactly 16 characters, its last four characters are used as the
            // ID, but only if a controller with that name has already been seen. For example,
            // "500508B200A1B2C3" gives "B2C3". This maps rows that carry a WWID onto the same
            // controller name.
            if (wwid.Length == 16)
            {
                string id = wwid.Substring(12, 4);
                if (this.controllerIdList.Contains(id))
                {
                    return id;
                }
            }

            return controller;
        }


        /// <summary>
        /// Sets up the output dataset considering the columns in the original dataset
        /// that we are going to be copying.  Preserves the original columns in the order
        /// that they appear.  Then adds a column for the boot sequence information.
        /// </summary>
        /// <param name="args">The analysis parameter.</param>
        /// <param name="columns">The columns we are going to be copying.</param>
        private DataTable InitializeOutputDataSet(AnalysisParameters args, DataColumnCollection columns)
        {
            args.ds.DataSetName = "Analysis: " + routineName;

            // Make a table in this dataset.
            DataTable dt = args.ds.Tables.Add(routineName);

            // The results column is added first, ahead of the copied columns, and it is the column
            // the grid groups by.
            dt.Columns.Add(BootSequence.columnNameBootResults, Type.GetType("System.String"));

            foreach (string col in this.outputColumns)
            {
                // The copied columns take their types from the search table, so every name in
                // outputColumns has to exist there; a name that does not exist gives a null column
                // and this line throws.
                dt.Columns.Add(col, columns[col].DataType);
            }

            return dt;
        }


        /// <summary>
        /// Add entries from a boot sequence Hashtable into a display DataTable.
        /// </summary>
        /// <param name="rowNum">The starting row number for this row.</param>
        /// <param name="r">The row of data to work with.</param>
        private static Hashtable BuildHashFromRow(int rowNum, DataRow r)
        {
            Hashtable h = new Hashtable();
            for (int i = 0; i < r.Table.Columns.Count; i++)
            {
                string caption = r.Table.Columns[i].Caption;
                // Keys are column captions, which BuildRowFromHash matches against the output
                // columns. A caption that appears twice would make Add throw.
                h.Add(caption, r[i]);
            }
            // Stores the row's position in the search table so the end scan can resume from the
            // start row. Rows added as reasons or other events use -1 instead.
            h.Add(hashRowTag, rowNum);
            return h;
        }


        /// <summary>
        /// Build a row from a hashtable so it can be inserted into a display datatable.
        /// </summary>
        /// <param name="table">The table the row will be used with.</param>
        /// <param name="H">The hash table to base the row off of.</param>
        /// <param name="SequenceNum">The sequence number.</param>
        /// <param name="ctrlr">The controller name.</param>
        /// <param name="NumEvents">the number of events in the group.</param>
        /// <param name="Result">The result of the boot sequence.</param>
        /// <param name="S">A timespan of the elapsed time.</param>
        /// <param name="timeStamp">The date/time of the boot sequence.</param>
        /// <param name="Resync">Was a resynch operation detected.</param>
        /// <param name="Term">Was a termination event detected.</param>
        /// <returns>A new row made from the data.</returns>
        private static DataRow BuildRowFromHash(DataTable table, Hashtable H, int SequenceNum, string ctrlr, int NumEvents, string Result, TimeSpan S, string timeStamp, bool Resync, bool Term)
        {
            DataRow r = table.NewRow();
            foreach (DataColumn c in table.Columns)
            {
                if (c.Caption == BootSequence.columnNameBootResults)
                {
                    // Group label made from a 1-based three-digit sequence number, the controller,
                    // the result, the elapsed time, the start time and the event count. For
                    // example: "001: [B2C3] Finished successfully, 00:01:30 @ 2010-Jan-05
                    // 10:00:00, 12 events, Resynch".
                    r[c.Caption] = String.Format("{0:d3}: [{1}] {2}, {3}{4}, {5} events{6}{7}",
                        SequenceNum + 1, ctrlr, Result, S, timeStamp, NumEvents,
                        Resync ? ", Resynch" : "", Term ? ", Term" : "");
                }
                else if (H.ContainsKey(c.Caption))
                {
                    // Output columns with no matching key in the hash are left as DBNull.
                    r[c.Caption] = H[c.Caption];
                }
            }

            return r;
        }

        /// <summary>
        /// Build up the test summary section, based on how the boot sequence occured.
        /// </summary>
        /// <param name="args">Analysis parameters.</param>
        /// <returns>True if the analysis completed successfully.</returns>
        public override bool Analyze(ref AnalysisParameters args)
        {
            int row, i;                 // loop counters
            DataSet srchDS = new DataSet(); // Data set with the original search data.

            // Array of boot sequences found.
            ArrayList BootSeqs = new ArrayList();

            // Counters for the summary.
            int rowCount = 0;
            int rowsSucceeded = 0;
            int rowsFailed = 0;
            int rowsDidNotFinish = 0;
            int rowsUndetermined = 0;

            this.controllerIdList = new StringCollection();

            // Building SQL query to retrieve all the rows in the events table that contain any
            // of our event codes.
            StringBuilder query = new StringBuilder(4096);
            // The event codes are inlined as double-quoted literals, and the table name and column
            // names are inserted without escaping.
            query.AppendFormat("SELECT * FROM {0} WHERE [{1}] IN (", args.eventTable, DB_COL_EVENT_CODE);
            foreach (string code in eventsAll)
            {
                query.AppendFormat("\"{0}\",", code);
            }
            // Removes the trailing comma after the last code. eventsAll is never empty, so there
            // is always a comma to remove.
            query.Remove(query.Length - 1, 1);
            // The later passes depend on rows sorted by time and then sequence number: each scan
            // stops at the first row past a time limit.
            query.AppendFormat(") ORDER BY [{0}] ASC, [{1}] ASC", DB_COL_DATETME, DB_COL_SEQ);

            // Execute query.
            if (!args.dbHandle.DatasetFill(srchDS, args.eventTable, query.ToString()))
            {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            StringBuilder builder = new StringBuilder(4096);
            if (srchDS.Tables[0].Rows.Count == 0)
            {
                builder.AppendFormat("{0} Summary:\r\n  No events found.\r\n", routineName);
                args.results = builder.ToString();
                args.status = "Analysis completed successfully.";
                args.displayAsGrid = false;
                return true;
            }

            // Find all rows that indicate a start of a boot sequence.
            row = 0;
            while (row < srchDS.Tables[0].Rows.Count)
            {
                DataRow r = srchDS.Tables[0].Rows[row];
                string eventCode = (string)r[DB_COL_EVENT_CODE];

                // Pass 1 turns each boot-start row into one sequence record, in time order. A
                // sequence stays "Undetermined" and open-ended (endDT at MaxValue) until pass 2
                // finds it an end or a restart.
                if (IsEventCodeInList(eventCode, this.eventsStart))
                {
                    BootSequenceRecord BS = new BootSequenceRecord();

                    BS.controller = GetControllerID(r);
                    BS.start = BuildHashFromRow(row, r);
                    BS.startDT = (DateTime)r[DB_COL_DATETME];
                    BS.end = null;
                    BS.endDT = DateTime.MaxValue;
                    BS.otherEvents = new ArrayList();
                    BS.reasons = new ArrayList();
                    BS.results = resultUndetermined;
                    BS.ResynchEventSeen = false;
                    BS.TerminationEventSeen = false;
                    BS.BlowerStatus = new bool[2];
                    BS.BlowerStatus[0] = false;
                    BS.BlowerStatus[1] = false;

                    i = 0;
                    string fw = (string)r[DB_COL_FIRMWARE];
                    if (String.IsNullOrEmpty(fw) == false)
                    {
                        // DCP1 FW starts with 5000, DCP2 FW starts with 0.
                        // 0704 FW is the culprit, returning '0704' for firmware level.
                        i = int.Parse(fw) >= 5000 ? 4 : 2;
                    }
                    BS.BatteryStatus = new bool[i];

                    BootSeqs.Add(BS);
                }

                row++;
            }

            // Look through our list of boot sequences for a termination or completion event.
            i = 0;
            while (i < BootSeqs.Count)
            {
                BootSequenceRecord BS = (BootSequenceRecord)BootSeqs[i];

                // Pass 2 starts at the sequence's own start row, which means its first match is
                // that same boot-start event. That row is skipped only because its time is not
                // after startDT.
                row = (int)BS.start[hashRowTag];
                while (row < srchDS.Tables[0].Rows.Count)
                {
                    DataRow r = srchDS.Tables[0].Rows[row];
                    string eventCode = (string)r[DB_COL_EVENT_CODE];

                    // Look for an end event.
                    bool IsEnd = IsEventCodeInList(eventCode, this.eventsEnd);
                    bool IsReStart = IsEventCodeInList(eventCode, this.eventsReStart);
                    if (IsEnd || IsReStart)
                    {
                        string controller = GetControllerID(r);

                        // Make sure the controllers match.
                        if (controller == BS.controller)
                        {
                            DateTime dt = (DateTime)r[DB_COL_DATETME];

                            // Check for no good grouping event.
                            if (dt >= BS.endDT)
                            {
                                break;
                            }

                            // Check for valid grouping event.
                            if (dt > BS.startDT)
                            {
                                // If we are at an end event, and no other end has been found for this sequence...
                                if (IsEnd && BS.end == null)
                                {
                                    BS.end = BuildHashFromRow(row, r);
                                    BS.endDT = ((DateTime)r[DB_COL_DATETME]).AddSeconds(secondsAfterEnd);
                                    BS.results = resultSuccessfulFinish;
                                }
                                else
                                {
                                    // A restart, or a second end, inside the window closes the
                                    // window at that event. If the sequence had no end yet, the
                                    // result becomes "Did not complete". A sequence that already
                                    // succeeded keeps its result, but its window is cut short.
                                    BS.endDT = (DateTime)r[DB_COL_DATETME];
                                    if (BS.results != resultUndetermined)
                                    {
                                        break;
                                    }
                                    BS.results = resultDidNotFinish;
                                    break;
                                }
                            }
                        }
                    }
                    row++;
                }

                // Update the array we are iterating through.
                BootSeqs.Insert(i, BS);
                BootSeqs.RemoveAt(i + 1);
                i++;
            }

            /* Look through the other events, within their respecitve sequences,
             * for any potential clues as to what happened to areas that were not
             * in the sequence.
             * 
             * 0b000010 seems to be 'the usual suspect'.
             */
            i = 0;
            while (i < BootSeqs.Count)
            {
                bool ModifyBootSequence = false;
                BootSequenceRecord BS = (BootSequenceRecord)BootSeqs[i];
                // Pass 3 collects events in the range from 10 seconds before the start up to
                // endDT. Inside the 10-second prelude, only resynch events are kept, as reasons.
                DateTime SearchStart = BS.startDT.AddSeconds(-secondsBeforeStart);

                row = 0;
                // This pass rescans from the first row for every sequence, and it stops at the
                // first row later than this sequence's endDT.
                while (row < srchDS.Tables[0].Rows.Count)
                {
                    DataRow r = srchDS.Tables[0].Rows[row];
                    string eventCode = (string)r[DB_COL_EVENT_CODE];

                    // Get this particular rows controller ID for matching.
                    string controller = GetControllerID(r);

                    // Calc the time the CSB encountered the event.
                    DateTime EncounteredEventDateTime = (DateTime)r[DB_COL_DATETME];

                    // Past the end of the sequence.
                    if (EncounteredEventDateTime > BS.endDT)
                    {
                        break;
                    }

                    // Is this event on this controller and in the 'prelude' to the sequence...
                    if (controller == BS.controller && EncounteredEventDateTime >= SearchStart)
                    {
                        // Before the start of the sequence...
                        if (EncounteredEventDateTime < BS.startDT)
                        {
                            // Resync event?
                            if (String.Compare(eventCode, eventCodeResynch, true) == 0)
                            {
                                BS.reasons.Add(BuildHashFromRow(-1, r));
                                BS.ResynchEventSeen = true;
                                ModifyBootSequence = true;
                                rowCount++;
                            }
                        }
                        else
                        {
                            // Don't add the start/stop sequence events.
                            if (!IsEventCodeInList(eventCode, this.eventsStart) && !IsEventCodeInList(eventCode, this.eventsEnd))
                            {
                                if (IsEventCodeInList(eventCode, this.eventsTermination))
                                {
                                    BS.reasons.Add(BuildHashFromRow(-1, r));
                                    BS.TerminationEventSeen = true;
                                    ModifyBootSequence = true;
                                }
                                else
                                {
                                    BS.otherEvents.Add(BuildHashFromRow(-1, r));

                                    // Capturing the Blower/Battery events.
                                    if (IsEventCodeInList(eventCode, this.eventsBlowerGood))
                                    {
                                        BS.BlowerStatus[0] = true;
                                    }
                                    else if (IsEventCodeInList(eventCode, this.eventsBlowerError))
                                    {
                                        BS.BlowerStatus[0] = false;
                                    }

                                    // Battery event code processing.
                                    if (BS.BatteryStatus.Length > 0 && IsEventCodeInList(eventCode, this.eventsBattGood))
                                    {
                                        // BatteryStatus[0] requires the array to have at least one
                                        // slot. When the firmware is empty, the array has length
                                        // 0, and the length check skips the update.
                                        BS.BatteryStatus[0] = true;
                                    }
                                    else if (BS.BatteryStatus.Length > 0 && IsEventCodeInList(eventCode, this.eventsBattError))
                                    {
                                        BS.BatteryStatus[0] = false;
                                    }
                                }
                                // The summary count includes termination rows and other-event
                                // rows. It does not include start or end rows.
                                rowCount++;
                            } // End of if (eventCodes...)
                        } // end of else ...(time range check)
                    } // end of if (controller == BS.controller.....)
                    row++;
                }  // end of while (row...)

                // Modify the element in the enumeration.
                if (ModifyBootSequence)
                {
                    BootSeqs.Insert(i, BS);
                    BootSeqs.RemoveAt(i + 1);
                }

                i++;
            } // end of while (i ...)

            // Stuff the results into the analysis structure...
            if (args.buildSummaryOnly)
            {
                args.displayAsGrid = false;
            }
            else
            {
                DataTable dt;
                args.displayAsGrid = true;
                args.displayGridInGroupBy = true;
                args.displayGridGroupExpanded = false;
                args.displayGridGroupExpandLevel = -1;
                args.columnNamesForGrouping = new string[1];
                args.columnNamesForGrouping[0] = columnNameBootResults;
                // The sort names "Date/Time" and "Seq #" have to be the captions behind
                // DB_COL_DATETME and DB_COL_SEQ.
                args.columnNameForSorting = "Date/Time, Seq #";

                dt = this.InitializeOutputDataSet(args, srchDS.Tables[0].Columns);
                dt.DefaultView.Sort = "Date/Time";

                row = 0;
                foreach (BootSequenceRecord BS in BootSeqs)
                {
                    // Element to display start time.
                    String startTimeText = String.Format(" @ {0}", ((DateTime)BS.start[DB_COL_DATETME]).ToString("yyyy-MMM-dd HH:mm:ss"));

                    // Elapsed time runs from the start to the first end if one exists, otherwise
                    // to the restart that closed the window. A sequence that is still open shows
                    // zero and no start timestamp.
                    TimeSpan S;
                    if (BS.end != null)
                    {
                        S = (DateTime)BS.end[DB_COL_DATETME] - (DateTime)BS.start[DB_COL_DATETME];
                    }
                    else if (BS.endDT != DateTime.MaxValue)
                    {
                        S = BS.endDT - (DateTime)BS.start[DB_COL_DATETME];
                    }
                    else
                    {
                        S = TimeSpan.Zero;
                        startTimeText = String.Empty;
                    }

                    int NumEvents = BS.otherEvents.Count + BS.reasons.Count;
                    if (BS.start != null)
                    {
                        NumEvents++;
                    }
                    if (BS.end != null)
                    {
                        NumEvents++;
                    }
                    if (BS.results == resultDidNotFinish)
                    {
                        rowsDidNotFinish++;
                    }
                    else if (BS.results == resultSuccessfulFinish)
                    {
                        rowsSucceeded++;
                    }
                    else if (BS.results == resultFailedFinish)
                    {
                        rowsFailed++;
                    }
                    else
                    {
                        // undetermined
                        rowsUndetermined++;
                    }

                    // Get the short name of a controller to use.
                    string ctrlrName = String.Empty;
                    foreach (Hashtable h in BS.otherEvents)
                    {
                        if (h.ContainsKey(DB_COL_CONTROLLER))
                        {
                            ctrlrName = h[DB_COL_CONTROLLER].ToString();
                            if (ctrlrName.Length > 4)
                            {
                                ctrlrName = ctrlrName.Substring(0, 4);
                            }
                            break;
                        }
                    }

                    if (BS.start != null)
                    {
                        // All rows of a sequence share one results label, so the grid groups them
                        // together.
                        dt.Rows.Add(BootSequence.BuildRowFromHash(dt, BS.start, row, ctrlrName, NumEvents, BS.results, S, startTimeText, BS.ResynchEventSeen, BS.TerminationEventSeen));
                    }
                    foreach (Hashtable H in BS.otherEvents)
                    {
                        dt.Rows.Add(BootSequence.BuildRowFromHash(dt, H, row, ctrlrName, NumEvents, BS.results, S, startTimeText, BS.ResynchEventSeen, BS.TerminationEventSeen));
                    }
                    foreach (Hashtable H in BS.reasons)
                    {
                        dt.Rows.Add(BootSequence.BuildRowFromHash(dt, H, row, ctrlrName, NumEvents, BS.results, S, startTimeText, BS.ResynchEventSeen, BS.TerminationEventSeen));
                    }
                    if (BS.end != null)
                    {
                        dt.Rows.Add(BootSequence.BuildRowFromHash(dt, BS.end, row, ctrlrName, NumEvents, BS.results, S, startTimeText, BS.ResynchEventSeen, BS.TerminationEventSeen));
                    }

                    row++;
                }
            }

            // Stuff in a nice little summary.
            builder.AppendFormat("{0} Summary:\r\n", routineName);
            builder.AppendFormat("   {0} individual data sequences identified, comprised of {1} individual events.\r\n", BootSeqs.Count, rowCount);
            builder.AppendFormat("   {0} completed successfully.\r\n", rowsSucceeded);
            builder.AppendFormat("   {0} completed with failure{1}\r\n", rowsFailed, rowsFailed == 1 ? "." : "s.");
            builder.AppendFormat("   {0} did not complete\r\n", rowsDidNotFinish);
            builder.AppendFormat("   {0} {1} undetermined.\r\n", rowsUndetermined, rowsUndetermined == 1 ? "was" : "were");

            args.results = builder.ToString();
            args.status = "Analysis completed successfully.";

            return true;
        }
    }
}
