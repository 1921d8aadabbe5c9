using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.ComponentModel;

namespace NavAnalysis.Event.Backend {
    /// <summary>
    /// display in Event Tab Page
    /// </summary>
    public class LoopDisruptor : AnalysisReportBaseClass {
        // data for display - content
        private System.Collections.ArrayList _mainEventList;

        // internal data members
        private bool _postRecovery;
        private DateTime _postRecoveryDateTime;
        private DisruptorType _postRecoveryType;
        private Disruptor _lid;
        private Disruptor _ddd;
        private Disruptor _ded;
        private List<DisruptorGroup> _lidGroup;
        private List<DisruptorGroup> _dddGroup;
        private List<DisruptorGroup> _dedGroup;

        // internal enum & structure
        private enum DisruptorColumns {
            Disruptor = 0,
            Action,             //1
            Reason,             //2
            [Description("Event Code")]
            EventCode,
            [Description("Seq #")]
            SeqNum,
            [Description("Date/Time")]
            DateTime,
            Extra,
            Position,
            Controller,
            Port,
        };

        private enum DisruptorEvents {
            [Description("063a0008")]
            LoopRecoveryStarted = 0x63a0008,        //104464392
            LoopRecoveryExit = 0x63b0008,           //104529928
            DriveUnBypass = 0x63c0008,              //104595464
            LoopRecoveryShelf = 0x6440008,          //105119752
            LoopRecoveryStartingPoint = 0x6450008,  //105185288

            FailedPortRetry = 0x6230013,        //102957075
            FailedPortRetrySuccess= 0x6240013,
            LoopRecoverySlotByPassed = 0x6394008,
            DriveBypass = 0x62b4004,
            EmuUnBypassFailure = 0x6480008,     //105381896
            EnableDisableLoopRecovery = 0x64b0008,

            [Description("06490008")]
            EnclosureRecoveryStarted = 0x6490008,
            EnclosureErrorRecoveryFinished = 0x64a0008,
            
            RedundancyRestored = 0x06330013,    //104005651

            VolumeMissing = 0x906BF05,          //151437061
            DeviceDisappeared = 0x93E420E,      //155075086
            DiskGroupInoperative = 0x9C95105,   //164188421
            VolumeChange = 0x09020005,          //151126021
            ManagementOperationStarted = 0x7040015,       //117702677
            ManagementOperationFinished = 0x7050015,       //117768213
            DiskGroupNormal = 0x91B0005,        //152764421
            DeviceDiscovered = 0x936000E,       //154533902

            DeviceNowKnown = 0x060D0013,        //101515283
            DeviceCommError = 0x60F4013,       //101662739

            DeviceImproperlyInstalled = 0xD024111, //218251537

            LevelingStarted = 0x7020015,    //117571605
            LevelingFinished = 0x7030015,   //117637141

            DriveEnclosureStatusChange = 0xDF00011, //233832465
        };

        public struct DisruptorGroup {
            public bool display;
            public ArrayList disruptorEvents;
            public DateTime dt;
            public DisruptorGroup(ArrayList arr, DateTime dtIn) {
                disruptorEvents = arr;
                dt = dtIn;
                display = false;
            }
        }

        // these do not need shelf mapping
        public struct VerifyLidDddStruct {
            public bool port1A_M;
            public bool port1A_S;
            public bool port1B_M;
            public bool port1B_S;

            public bool port2A_M;
            public bool port2A_S;
            public bool port2B_M;
            public bool port2B_S;

            public bool port3A_M;
            public bool port3A_S;
            public bool port3B_M;
            public bool port3B_S;

            public bool Disruptor_In_Port1 {
                get {
                    return port1A_M && port1A_S && port1B_M && port1B_S;
                }
            }
            public bool Disruptor_In_Port2 {
                get {
                    return port2A_M && port2A_S && port2B_M && port2B_S;
                }
            }
            public bool Disruptor_In_Port3 {
                get {
                    return port3A_M && port3A_S && port3B_M && port3B_S;
                }
            }
        }

        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.Backend;
        public const string routineName = "Loop Disruptor (LID/DDD/DED)";
        private const string FAILURE_CAUSE = "failure cause: ";

        public enum DisruptorStatusCode {
            [Description("Unknown")]
            Unknown = -1,
            [Description("Success")]
            Success = 0,
            [Description("Exhausted retry count for FNB")]
            ExhaustedRetryCount,
            [Description("Could not find valid FNB in shelf")]
            NoValidFNB,
            [Description("Could not find dub.gate open in shelf")]
            NoDubGateOpen,
            [Description("Fibre Channel Error prevented EMU command")]
            FCErrEMUCommand,
            [Description("Fail because CBIC codeload")]
            CBICCodeLoadFail,
            [Description("CBIC comm failure on IIC")]
            CBICFailIIC,
            [Description("Unable to enter Maintenance Mode")]
            CannotEnterMaintenanceMode,
            [Description("Partial success in OB task")]
            PartialSuccessOBTask,
            [Description("OB task was prematurely aborted")]
            OBTaskPrematurelyAborted,
            [Description("Bypass all shelves didn't eliminate failure condition")]
            ByPassShelves,
            [Description("Task timed out waiting on a semaphore")]
            SemaphoreTimeOut,
            [Description("Exceeded maximum failure threshold")]
            MaximumThresholdExceeded,
            [Description("User has disabled loop recoveries")]
            LoopRecoveryDisabled,
        }; // Recovery Status

        public enum DisruptorType {
            LID = 0,
            DDD,
            DED,
            Unknown,
        };

        public override string RoutineName {
            get {
                return routineName;
            }
        }

        public override Analysis.AnalysisCategory RoutineCategory {
            get {
                return Analysis.AnalysisCategory.Backend;
            }
        }

        /// <summary>
        /// Runs the whole analysis and always returns true. A query or parse problem shows up only
        /// through args.status or through an empty summary.
        /// </summary>
        public override bool Analyze(ref AnalysisParameters args) {
            // Post-recovery tracking must start cleared. It is switched on only by an exit event
            // reporting status code 0.
            this._postRecovery = false;
            this._postRecoveryDateTime = DateTime.Now;

            _mainEventList = new System.Collections.ArrayList();

            this._lid = new Disruptor();
            this._ddd = new Disruptor();
            this._ded = new Disruptor();

            // Group lists are rebuilt on every run. ProcessEvents fills them before the display
            // loops below read them.
            this._lidGroup = new List<DisruptorGroup>();
            this._dddGroup = new List<DisruptorGroup>();
            this._dedGroup = new List<DisruptorGroup>();

            // main - query data from EventLog table
            if (this.ProcessEvents(args)) {
                // part 1 - recoveries
                foreach (var disruptor in _lidGroup) {
                    // Only groups marked display are shown and counted. A group gets that mark
                    // when GetDisruptorRecoveryProcess ties a recovery event to it, so a detection
                    // group with no matching recovery is dropped from the grid and from the group
                    // count.
                    if (disruptor.display) {
                        this._mainEventList.AddRange(disruptor.disruptorEvents);
                        this._lid.DisruptorGroup++;
                    }
                }
                foreach (var disruptor in _dddGroup) {
                    if (disruptor.display) {
                        this._mainEventList.AddRange(disruptor.disruptorEvents);
                        this._ddd.DisruptorGroup++;
                    }
                }
                foreach (var disruptor in _dedGroup) {
                    if (disruptor.display) {
                        this._mainEventList.AddRange(disruptor.disruptorEvents);
                        this._ded.DisruptorGroup++;
                    }
                }

                // formatting
                this.DisplayResult(args);
            }

            // note: need preceding line while exporting to CSV file
            this.SummaryReport(args);

            // completed normally
            return true;
        }

        #region functions

        /// <summary>
        /// main processing - displaying & grouping
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private bool ProcessEvents(AnalysisParameters args) {
            StringBuilder sb = new StringBuilder();

            //////////////////////////////////////////////////////////////////////////
            // check LID/DDD/DED
            if (this.CheckDisruptor(args) == false) {
                // no disruptors found in Event Log
                return false;
            }

            // one pass query - need more processing afterwards
            sb.Remove(0, sb.Length);
            sb.AppendFormat("SELECT * from {0} WHERE [{1}] in (", args.eventTable,
                "Event Code");

            // Builds the IN list from every enum value formatted with "X". That is uppercase hex
            // with no leading zero, e.g. 0x63a0008 becomes "63A0008".
            Array arr = Enum.GetValues(typeof(DisruptorEvents));
            for (int i = 0; i < arr.Length; i++) {
                string hexStr = ((DisruptorEvents)arr.GetValue(i)).ToString("X");
                sb.AppendFormat("\"{0}\",", hexStr);
            }
            // Drops the trailing comma. The enum is never empty, so at least one value and comma
            // were appended.
            sb.Remove(sb.Length - 1, 1); // remove last comma [,]
            // Date/Time then Seq # ordering is required. The recovery state machine in
            // ProcessDisruptorEvents assumes each start event is read before its follow-up and
            // exit events.
            sb.AppendFormat(") ORDER BY [{0}] ASC,[{1}] ASC",
                "Date/Time",
                "Seq #"
                );

            OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sb.ToString());
            if (reader == null) {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }
            if (reader.HasRows == false) {
                return false;
            }

            arr = Enum.GetValues(typeof(DisruptorColumns));
            while (reader.Read()) {
                object[] objs = new object[arr.Length];
                // Starts at index 2 because Disruptor (0) and Action (1) are not table columns;
                // ProcessDisruptorEvents fills them in. Indices 2 and up are read by their
                // Description name, or by the enum name when there is none.
                for (int i = 2; i < objs.Length; i++) {
                    DisruptorColumns col = (DisruptorColumns)arr.GetValue(i);
                    objs[i] = reader[AnalysisHelpers.GetEnumDesc(col)].ToString().Trim();
                } // end for

                // The stored event code is parsed as base-16 text, so the cast lands on the
                // matching DisruptorEvents value.
                DisruptorEvents ecs = (DisruptorEvents)Convert.ToInt32(
                    reader["Event Code"].ToString(), 16);
                if (ProcessDisruptorEvents(ecs, objs, reader)) {
                    _mainEventList.Add(objs);
                }
            } // end while

            reader.Close();

            return true;
        }

        /// <summary>
        /// Classifies one event row and fills Disruptor (group name), Action and sometimes Reason in row.
        /// Returns false to drop the row. The method carries state across rows:
        /// _lid/_ddd/_ded.IsRecovery stays set from a start event until the matching exit, and
        /// _postRecovery stays set after a successful exit. Calling it out of time order breaks the
        /// pairing.
        /// </summary>
        private bool ProcessDisruptorEvents(DisruptorEvents e, object[] row, IDataRecord reader) {
            bool flag = true;
            string recoveryTag, recoveryStatus;
            switch (e) {
                case DisruptorEvents.LoopRecoveryStarted:
                    //=> in: e.g. reason 
                    //		reason: EMU 1920 Loop Recovery Started: Collision detected; drive y0-18-0[2000000184E3947D]: device did not respond to EMU 3 command; shelf 8.2 ; failure cause: 0x0 = Loop Status port 1B;  reason code: 3; bypass disposition: KeepBypassVariable;  recovery status: 0x0;  status text: ;  replacementWWID:;
                    //	reason: EMU 1950 Failed Port Retry: dubgate connector port 1A drive WWID 2000000184E3947D  port LIP count: 0; port login count: 0; link status: 2; tx ready: 0; rx ready: 0; cmd: 3; drive WWID: 2000000184E3947D; drive LED: 0; 
                    //    reason: EMU 1955 Failed Port Retry Success: dubgate connector port 1A drive WWID 2000000184E3947D  port LIP count: 0; port login count: 0; link status: 1; tx ready: 1; rx ready: 1; cmd: 3;  drive WWID:;  drive LED: 0;
                    //
                    row[(int)DisruptorColumns.Action] = "Recovery";
                    // reason is Text type => string(length 2555)
                    string reason = reader["Reason"].ToString();
                    // Rows whose reason text has no "reason code: " are not treated as a recovery
                    // start and are dropped.
                    int ndx1 = reason.ToLower().IndexOf("reason code: ");
                    if (ndx1 == -1) {
                        // no majoy update
                        flag = false;
                        break;
                    }
                    // remove "reason code: "
                    reason = reason.Substring(ndx1 + "reason code: ".Length);
                    // Only the first character after the label is checked. Code 3 marks an LID
                    // recovery and code 5 marks a DDD recovery; any other code drops the row. A
                    // two-digit code such as 30 would also match '3'.
                    if (reason[0] == '3') {
                        // == 3
                        DisruptorType dtype = DisruptorType.LID;
                        // find recovery process whose start time is within 0 ~ 30 min range
                        recoveryStatus = this.GetDisruptorRecoveryProcess((System.DateTime)reader["Date/Time"], dtype, 0, 30);
                        if (string.IsNullOrEmpty(recoveryStatus)) {
                            flag = false;
                        } else {
                            // dtype is fixed to LID in this branch. Only the LID arm below can
                            // run, and it opens an LID recovery that the next exit event will
                            // close.
                            if (dtype == DisruptorType.LID) {
                                row[(int)DisruptorColumns.Disruptor] = BuildDisruptorName(recoveryStatus, "LID");
                                this._lid.IsRecovery = true;
                            }

                            if (dtype == DisruptorType.DDD) {
                                row[(int)DisruptorColumns.Disruptor] = BuildDisruptorName(recoveryStatus, "DDD");
                                this._ddd.IsRecovery = true;
                            }
                            // A new recovery start ends any post-recovery window from an earlier
                            // success, so later device events are no longer tied to the old group.
                            this._postRecovery = false;
                        }

                    } else if (reason[0] == '5') {
                        // == 5
                        DisruptorType dType = DisruptorType.DDD;
                        // find recover process whose start time is within 0 ~ 30 min range
                        recoveryStatus = this.GetDisruptorRecoveryProcess((System.DateTime)reader["Date/Time"], dType, 0, 30);
                        if (string.IsNullOrEmpty(recoveryStatus)) {
                            flag = false;
                        } else {
                            if (dType == DisruptorType.LID) {
                                row[(int)DisruptorColumns.Disruptor] = BuildDisruptorName(recoveryStatus, "LID");
                                this._lid.IsRecovery = true;
                            }

                            if (dType == DisruptorType.DDD) {
                                row[(int)DisruptorColumns.Disruptor] = BuildDisruptorName(recoveryStatus, "DDD");
                                this._ddd.IsRecovery = true;
                            }
                            this._postRecovery = false;
                        }
                    } else {
                        flag = false;
                        break;
                    }
                    break;

                case DisruptorEvents.EnclosureRecoveryStarted:
                    // Description will be in String format
                    //reason: EMU 1920 Loop Recovery Started: enclosure storage colleision detected; shelf 6.2 ; failure cause: unknown
                    // input data
                    recoveryStatus = this.GetDisruptorRecoveryProcess((System.DateTime)reader["Date/Time"], DisruptorType.DED, 0, 15);
                    if (string.IsNullOrEmpty(recoveryStatus)) {
                        flag = false;
                    } else {
                        this._postRecovery = false;
                        this._ded.IsRecovery = true;
                        row[(int)DisruptorColumns.Disruptor] = BuildDisruptorName(recoveryStatus, "DED");
                        row[(int)DisruptorColumns.Action] = "Recovery";
                        // When the reason text does not mention "recovery", the second ';' field
                        // of Description is shown instead. Description must therefore contain at
                        // least one ';'.
                        if (reader["Reason"].ToString().ToLower().IndexOf("recovery") == -1) {
                            string[] ss = reader["Description"].ToString().Split(';');
                            row[(int)DisruptorColumns.Reason] = ss[1];
                        }
                    }
                    break;

                case DisruptorEvents.LoopRecoveryExit:
                    //<LID>
                    //Reason: EMU 2560 Recovery Completed: Successful Drive Force Removal Recovery; drive y0-19-0[20000003859DC381]
                    //Description: Loop Recovery Exit;  Recovery Action: Successful Drive Force Removal Recovery;  Slot(s): unknown;  recovery area: unknown;  failure cause: ;  recovery status: 0x2 = Bypass did not eliminate error condition  ;  status text: ;  replacement WWID: 3cba4372d2dde72a
                    //    <DDD>
                    //Reason: EMU 2241 Recovery Completed: Successful Drive Force Removal Recovery; drive y0-30-0[2000000395B4BA10]
                    //Description: LID Recovery Exit;  Recovery Action: Successful Drive Force Removal Recovery;  Slot(s): unknown;  recovery area: unknown;  failure cause: ;  recovery status: 0x2 = Bypass did not eliminate error condition  ;  status text: ;  replacement WWID: 3cba1b6953774d6e
                    if (_lid.IsRecovery || _ddd.IsRecovery) {
                        DisruptorType dType = _lid.IsRecovery ? DisruptorType.LID : DisruptorType.DDD;
                        // find recovery process whose start time is within 0 ~ 30 min range
                        recoveryStatus = this.GetDisruptorRecoveryProcess((System.DateTime)reader["Date/Time"], dType, 0, 30);
                        if (string.IsNullOrEmpty(recoveryStatus)) {
                            flag = false;
                        } else {
                            row[(int)DisruptorColumns.Action] = "Recovery";
                            int statusCode = -1;
                            // Parses the reason text already stored in Reason into an outcome
                            // label and a numeric code. The code stays -1 when no "recovery
                            // status: " field is found.
                            recoveryTag = RecoveryStatusDescription(row[(int)DisruptorColumns.Reason], ref statusCode);
                            if (_lid.IsRecovery) {
                                row[(int)DisruptorColumns.Disruptor] = BuildDisruptorName(recoveryStatus, "LID");
                                // Tallies outcomes per label for the summary. E.g. two exits both
                                // reporting "Success. (Recovery Status: 0)" leave that key at 2.
                                if (!_lid.DisruptorTable.Contains(recoveryTag)) {
                                    _lid.DisruptorTable.Add(recoveryTag, 1);
                                } else {
                                    int tmpCnt = (int)_lid.DisruptorTable[recoveryTag];
                                    _lid.DisruptorTable[recoveryTag] = ++tmpCnt;
                                }
                                // Closing the recovery here means follow-up events arriving after
                                // the exit are no longer tagged to it.
                                _lid.IsRecovery = false;
                            } else if (_ddd.IsRecovery) {
                                row[(int)DisruptorColumns.Disruptor] = BuildDisruptorName(recoveryStatus, "DDD");
                                if (!_ddd.DisruptorTable.Contains(recoveryTag)) {
                                    _ddd.DisruptorTable.Add(recoveryTag, 1);
                                } else {
                                    int tmpCnt = (int)_ddd.DisruptorTable[recoveryTag];
                                    _ddd.DisruptorTable[recoveryTag] = ++tmpCnt;
                                }
                                _ddd.IsRecovery = false;
                            }
                            // Only status 0 opens the post-recovery window. Later device and
                            // volume events are then attributed to this recovery, measured from
                            // this exit time.
                            if (statusCode == 0) {
                                _postRecovery = true;
                                _postRecoveryType = dType;
                                _postRecoveryDateTime = (System.DateTime)reader["Date/Time"];
                            }
                        }
                    } else {
                        flag = false;
                    }
                    break;

                // Mirrors the LID/DDD exit handling for enclosures, using its own IsRecovery flag
                // and outcome table.
                case DisruptorEvents.EnclosureErrorRecoveryFinished:
                    //<DED>
                    //reason: EMU 6260 Recovery Completed: enclosure storage collision recovery; failure cause: enclosure storage collision due to unknown cable to module 1B port connectivity; Enclosure: 10:5; migration stopped
                    //
                    if (_ded.IsRecovery) {
                        // find recovery process whose start time is within 0 ~ 30 min range
                        recoveryStatus = this.GetDisruptorRecoveryProcess((System.DateTime)reader["Date/Time"], DisruptorType.DED, 0, 30);
                        if (string.IsNullOrEmpty(recoveryStatus)) {
                            flag = false;
                        } else {
                            row[(int)DisruptorColumns.Action] = "Recovery";
                            int statusCode = -1;
                            recoveryTag = RecoveryStatusDescription(row[(int)DisruptorColumns.Reason], ref statusCode);
                            _ded.IsRecovery = false;
                            row[(int)DisruptorColumns.Disruptor] = BuildDisruptorName(recoveryStatus, "DED");
                            if (!_ded.DisruptorTable.Contains(recoveryTag)) {
                                _ded.DisruptorTable.Add(recoveryTag, 1);
                            } else {
                                int tmpCnt = (int)_ded.DisruptorTable[recoveryTag];
                                _ded.DisruptorTable[recoveryTag] = ++tmpCnt;
                            }

                            if (statusCode == 0) {
                                _postRecovery = true;
                                _postRecoveryType = DisruptorType.DED;
                                _postRecoveryDateTime = (System.DateTime)reader["Date/Time"];

                            }
                        }
                    } else {
                        flag = false;
                    }
                    break;

                case DisruptorEvents.FailedPortRetry:
                case DisruptorEvents.FailedPortRetrySuccess:
                case DisruptorEvents.DriveBypass:
                case DisruptorEvents.LoopRecoverySlotByPassed:
                case DisruptorEvents.DriveUnBypass:
                case DisruptorEvents.LoopRecoveryShelf:
                case DisruptorEvents.LoopRecoveryStartingPoint:
                case DisruptorEvents.EmuUnBypassFailure:
                case DisruptorEvents.EnableDisableLoopRecovery:
                    // Follow-up events (retries, bypasses, shelf and start-point notices) are kept
                    // only while some recovery is open. Reason takes the second ';' field of
                    // Description, so that field must exist.
                    if (_lid.IsRecovery || _ddd.IsRecovery || _ded.IsRecovery) {
                        row[(int)DisruptorColumns.Action] = "Recovery";
                        string ss = reader["Description"].ToString().Trim();
                        string[] stringList = ss.Split(';');

                        row[(int)DisruptorColumns.Reason] = stringList[1];
                        DisruptorType dType;
                        // A slot bypass during an enclosure recovery belongs to DED. Every other
                        // follow-up goes to LID when LID is open, otherwise to DDD, even if only
                        // DED is open.
                        if (e == DisruptorEvents.LoopRecoverySlotByPassed &&
                            _ded.IsRecovery) {
                            dType = DisruptorType.DED;
                        } else {
                            dType = _lid.IsRecovery ? DisruptorType.LID : DisruptorType.DDD;
                        }
                        // find recovery process whose start time is within 0 ~ 30 min range
                        recoveryStatus = this.GetDisruptorRecoveryProcess((System.DateTime)reader["Date/Time"], dType, 0, 30);
                        if (string.IsNullOrEmpty(recoveryStatus)) {
                            flag = false;
                        } else {
                            if (_lid.IsRecovery) {
                                row[(int)DisruptorColumns.Disruptor] = BuildDisruptorName(recoveryStatus, "LID");
                            } else if (_ddd.IsRecovery) {
                                row[(int)DisruptorColumns.Disruptor] = BuildDisruptorName(recoveryStatus, "DDD");
                            }
                            // DED is checked last and overrides an LID/DDD name when more than one
                            // recovery is flagged.
                            if (_ded.IsRecovery) {
                                row[(int)DisruptorColumns.Disruptor] = BuildDisruptorName(recoveryStatus, "DED");
                            }
                        }
                    } else {
                        flag = false;
                    }
                    break;

                case DisruptorEvents.DeviceNowKnown:
                case DisruptorEvents.DeviceCommError:
                case DisruptorEvents.RedundancyRestored:
                case DisruptorEvents.LevelingStarted:
                case DisruptorEvents.LevelingFinished:
                case DisruptorEvents.ManagementOperationStarted:
                case DisruptorEvents.ManagementOperationFinished:
                case DisruptorEvents.VolumeChange:
                case DisruptorEvents.VolumeMissing:
                case DisruptorEvents.DiskGroupNormal:
                case DisruptorEvents.DeviceDiscovered:
                case DisruptorEvents.DeviceDisappeared:
                case DisruptorEvents.DiskGroupInoperative:
                case DisruptorEvents.DeviceImproperlyInstalled:
                case DisruptorEvents.DriveEnclosureStatusChange:
                    // Side-effect events count only after a successful exit. The lookup uses a
                    // wide 0 to 90 minute window against the group time, and a miss closes the
                    // post-recovery window for good.
                    if (_postRecovery) {
                        // find recover process whose start time is within 0 ~ 90 min range
                        recoveryStatus = this.GetDisruptorRecoveryProcess((System.DateTime)reader["Date/Time"], this._postRecoveryType, 0, 90);
                        if (string.IsNullOrEmpty(recoveryStatus)) {
                            flag = false;
                            _postRecovery = false;
                        } else {
                            row[(int)DisruptorColumns.Action] = "Recovery";
                            // get disruptor group name form String column
                            // [WWID] = "WWID of Disk Group"
                            String diskGoup = reader["WWID"].ToString().Trim();
                            // Only values that AnalysisHelpers.IsDiskGroup accepts are appended to
                            // the shown text; other WWIDs are left out.
                            if (!AnalysisHelpers.IsDiskGroup(diskGoup)) {
                                diskGoup = String.Empty;
                            } else {
                                // Trim() make it concise
                                diskGoup = " Disk Group: " + diskGoup;
                            }
                            // Description
                            string des = " " + reader["Description"].ToString().Trim();

                            string[] stringList = des.Split(';');
                            row[(int)DisruptorColumns.Reason] = stringList[1] + diskGoup;

                            DateTime dtPostEvent = (System.DateTime)reader["Date/Time"];
                            TimeSpan diff = dtPostEvent-_postRecoveryDateTime;
                            // Keeps an event only if it came 0 to 10 hours after the successful
                            // exit. Events before the exit, or 10 hours or more after it, are
                            // dropped while the window stays open.
                            if (diff.TotalHours >= 0 && diff.TotalHours < 10) {
                                if (_postRecoveryType == DisruptorType.LID) {
                                    row[(int)DisruptorColumns.Disruptor] = BuildDisruptorName(recoveryStatus, "LID");
                                } else if (_postRecoveryType == DisruptorType.DDD) {
                                    row[(int)DisruptorColumns.Disruptor] = BuildDisruptorName(recoveryStatus, "DDD");
                                } else if (_postRecoveryType == DisruptorType.DED) {
                                    row[(int)DisruptorColumns.Disruptor] = BuildDisruptorName(recoveryStatus, "DED");
                                } else {
                                    flag = false;
                                }

                            } else {
                                flag = false;
                            }
                        }
                    } else {
                        flag = false;
                    }
                    break;

                default:
                    flag = false;
                    break;
            }

            return flag;
        }
        /// <summary>
        /// display the result using DataGridView
        /// </summary>
        /// <param name="args">passed parameter</param>
        private void DisplayResult(AnalysisParameters args) {
            // specific datagridview display setting
            args.displayAsGrid = true;
            // grouped on Disruptor & Action
            args.displayGridInGroupBy = true;
            // default expand TreeView
            args.displayGridGroupExpanded = true;
            // default expand level: all
            args.displayGridGroupExpandLevel = 0;
            // orderby Date/Time ASC, Seq # ASC
            args.columnNameForSorting = "Date/Time, Seq #";
            // count on Seq #
            args.columnNameForCounting = "Seq #";
            // group by 2nd level: Action
            args.columnNamesForGrouping = new string[2];
            args.columnNamesForGrouping[0] = DisruptorColumns.Disruptor.ToString();
            args.columnNamesForGrouping[1] = DisruptorColumns.Action.ToString();

            args.ds.DataSetName = "Analysis: Loop Disruptor (LID/DDD/DED)";
            // The table name equals routineName. Running twice against the same DataSet would add
            // a second table of that name.
            DataTable dt = args.ds.Tables.Add(routineName);

            //** consturct columns
            Array arr = Enum.GetValues(typeof(DisruptorColumns));
            // Column order must follow DisruptorColumns, because each object[] row is added by
            // position.
            for (int i = 0; i < arr.Length; i++) {
                //arr.GetValue(2) => Reason + Recovery Process
                DisruptorColumns col = (DisruptorColumns)arr.GetValue(i);
                string colName = AnalysisHelpers.GetEnumDesc(col);
                Type type;
                // Date/Time and Seq # get typed columns so the grid sorts them by time and number
                // rather than as text.
                if (colName == "Date/Time") {
                    type = typeof(System.DateTime);
                } else if (colName == "Seq #") {
                    type = typeof(int);
                } else {
                    type = typeof(string);
                }
                // Only the header changes. The value stays at index 2.
                if (colName == "Reason") {
                    // replace with real name
                    colName = "Failure cause/Recovery process";
                }
                dt.Columns.Add(colName, type);
            }

            for (IEnumerator dataSorceEnum = _mainEventList.GetEnumerator(); dataSorceEnum.MoveNext(); ) {
                object[] row = (object[])dataSorceEnum.Current;
                dt.Rows.Add(row);
            }
        }

        /// <summary>
        /// Builds the text summary from the counters set during detection and recovery matching.
        /// Each block prints only for a type flagged IsDisruptor.
        /// </summary>
        private void SummaryReport(AnalysisParameters args) {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("{0} Analysis Summary:\r\n", this.RoutineName);

            // LID
            if (_lid.IsDisruptor) {
                sb.AppendFormat("  {0} Loop Initialization Disruptor (LID) group{1} found.\r\n",
                    _lid.DisruptorGroup, _lid.DisruptorGroup > 1 ? "s" : "");
                sb.AppendFormat("  {0} LID recovery attempt{1}. Result:\r\n",
                    _lid.RecoveryAttempts, _lid.RecoveryAttempts > 1 ? "s" : "");

                int cnter = 0;
                foreach (DictionaryEntry item in _lid.DisruptorTable) {
                    sb.AppendFormat("    {0} - {1}.\r\n", item.Value, item.Key);
                    cnter += (int)item.Value;
                }
                // Attempts with no tallied exit outcome are reported as unknown. E.g. 3 attempts
                // with 2 tallied exits prints "1 - Unknown result".
                int statusNotified = _lid.RecoveryAttempts - cnter;
                if (statusNotified != 0) {
                    sb.AppendFormat("    {0} - {1}.\r\n", statusNotified, "Unknown result");
                }
            }
            // DDD
            if (_ddd.IsDisruptor) {
                sb.AppendFormat("  {0} Device Discovery Disruptor (DDD) group{1} found.\r\n",
                    _ddd.DisruptorGroup,
                    _ddd.DisruptorGroup > 1 ? "s" : "");
                sb.AppendFormat("  {0} DDD recovery attempt{1}. Result:\r\n",
                    _ddd.RecoveryAttempts,
                    _ddd.RecoveryAttempts > 1 ? "s" : "");
                int cnter = 0;
                foreach (DictionaryEntry item in _ddd.DisruptorTable) {
                    sb.AppendFormat("    {0} - {1}.\r\n", item.Value, item.Key);
                    cnter += (int)item.Value;
                }
                int statusNotified = _ddd.RecoveryAttempts - cnter;
                if (statusNotified != 0) {
                    sb.AppendFormat("    {0} - {1}.\r\n", statusNotified, "Unknown result");
                }
            }
            // DED
            if (_ded.IsDisruptor) {
                sb.AppendFormat("  {0} Drive Enclosure Disruptor (DED) group{1} found.\r\n",
                    _ded.DisruptorGroup,
                    _ded.DisruptorGroup > 1 ? "s" : "");
                sb.AppendFormat("  {0} DED recovery attempt{1}. Result:\r\n",
                    _ded.RecoveryAttempts,
                    _ded.RecoveryAttempts > 1 ? "s" : "");
                int cnter = 0;
                foreach (DictionaryEntry item in _ded.DisruptorTable) {
                    sb.AppendFormat("    {0} - {1}.\r\n", item.Value, item.Key);
                    cnter += (int)item.Value;
                }
                int statusNotified = _ded.RecoveryAttempts - cnter;
                if (statusNotified != 0) {
                    sb.AppendFormat("    {0} - {1}.\r\n", statusNotified, "Unknown result");
                }
            }
            // NO DISRUPTOR
            if (_lid.IsDisruptor == false &&
                _ddd.IsDisruptor == false &&
                _ded.IsDisruptor == false) {
                sb.Append("  No events found.\r\n");
            }
            // Keeps any earlier status, such as a database error text, instead of replacing it
            // with the success message.
            args.status = (String.IsNullOrEmpty(args.status)) ? "Analysis completed successfully." : args.status;
            args.results = sb.ToString();
        }

        /// <summary>
        /// Step 1 counts recovery attempts; with no start events nothing further runs. Step 2 reads
        /// detection events and sorts them into LID, DDD and DED candidates. Step 3 groups the
        /// candidates, but only for types with at least one attempt. Returns true if any type was
        /// flagged.
        /// </summary>
        private bool CheckDisruptor(AnalysisParameters args) {
            // Step 1: count recovery attempts
            if (IsDisruptorRecovery(args) == false) {
                return false;
            }
            // Step 2: analyze EventLog detection events
            StringBuilder sb = new StringBuilder();
            // orderby [Date/Time] ASC, [Seq #] ASC
            sb.AppendFormat("SELECT * from {0} WHERE [{1}] in (\"06014a08\", \"063d9b09\")",
                args.eventTable, "Event Code");
            sb.AppendFormat(" ORDER BY [{0}] ASC,[{1}] ASC",
                "Date/Time",
                "Seq #"
                );

            OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sb.ToString());
            if (reader == null) {
                args.status = args.dbHandle.TxtStatus;
                return false;
            }
            if (reader.HasRows == false) {
                return false;
            }

            // downstream variables
            string failureCause = string.Empty;
            object[] objs;
            ArrayList lid = new ArrayList();                    // LID
            ArrayList ddd = new ArrayList();                    // DDD
            ArrayList ded = new ArrayList();                    // DED

            Array arr = Enum.GetValues(typeof(DisruptorColumns));
            string eventCode = string.Empty;
            while (reader.Read()) {
                objs = new object[arr.Length];

                // column Port: if(mp, ignore)
                if (reader["Port"].ToString().Trim().ToLower().IndexOf("mp") != -1) {
                    // do not process mid-plane event logs
                    continue;
                }

                // Fills indices 2 and up as in ProcessEvents. It also remembers the event code and
                // rewrites Reason into a shorter form.
                for (int i = 2; i < objs.Length; i++) {
                    DisruptorColumns col = (DisruptorColumns)arr.GetValue(i);
                    objs[i] = reader[AnalysisHelpers.GetEnumDesc(col)].ToString().Trim();
                    string ss = AnalysisHelpers.GetEnumDesc(col);
                    if (ss == "Reason") {
                        // An empty Reason is replaced by everything after the first ';' of
                        // Description. With no ';' the empty value stays.
                        if (string.IsNullOrEmpty(objs[i].ToString().Trim())) {
                            // the Description column has this part e.g.
                            // Description =  reason: ... recovery started var 1=unknown; var 2=DC Enclosure; was owning dubgate 0; status encoding: unknown(0x450); recovery process: 2156; var 1 = ; var 2 = ; state1 = ; state2 = ; state3 = ; state4 =  external recovery: 2140; disk: 2346;
                            // use description instead of Reason if it is empty
                            string DescriptionString = reader["Description"].ToString().Trim();
                            if (DescriptionString.IndexOf(';') != -1) {
                                objs[i] = DescriptionString.Substring(DescriptionString.IndexOf(';') + 1).Trim();
                            }
                        } else {
                            string[] reasonSp = reader["Reason"].ToString().Split(';');
                            if (reasonSp.Length > 0) {
                                // Keeps the text after the first ':' of the first ';' field. With
                                // no ':' the index is -1, so the whole field is kept.
                                int index1st = (reasonSp[0]).IndexOf(':');
                                // 先保存结果, 如果是已知的可再处理, 否则抛弃掉
                                objs[i] = reasonSp[0].Substring(index1st + 1).Trim();
                            }
                        }

                    }

                    if (ss == "Event Code") {
                        eventCode = reader["Event Code"].ToString().Trim();
                    }

                }
                //for2
                objs[(int)DisruptorColumns.Action] = "Detection";

                // Every row with this code is a DED candidate, with no further filtering.
                if (eventCode == "063d9b09") {
                    objs[(int)DisruptorColumns.Disruptor] = "DED";
                    ded.Add(objs);
                }

                if (eventCode == "06014a08") {

                    string rr = reader["Reason"].ToString();
                    // The failure cause text decides LID versus DDD. "with signal" marks LID and
                    // "excessive link inits" marks DDD; the other causes listed leave the row
                    // unused.
                    int ndx = rr.ToLower().IndexOf(FAILURE_CAUSE);
                    if (ndx != -1) {
                        failureCause = rr.Substring(ndx);
                        failureCause = failureCause.Substring(FAILURE_CAUSE.Length).ToLower();
                        if (failureCause.IndexOf("with signal") != -1) {
                            // LID
                            objs[(int)DisruptorColumns.Disruptor] = "LID";
                            lid.Add(objs);
                        } else if (failureCause.IndexOf("loss of signal") != -1) {
                            // DDD
                            ;
                        } else if (failureCause.IndexOf("excessive link inits") != -1) {
                            // DDD
                            objs[(int)DisruptorColumns.Disruptor] = "DDD";
                            ddd.Add(objs);
                        } else if (failureCause.IndexOf("excessive link errors on loop") != -1) {
                            // DDD
                            ;
                        } else {
                            // DDD
                            ;
                        }
                    }
                }
            } // while
            reader.Close();

            // LID/DDD - form: event list; index; result data set
            if (this._lid.RecoveryAttempts > 0) {
                this.IsDisruptor(lid, DisruptorType.LID);
                _lid.IsDisruptor = true;
            }

            if (this._ddd.RecoveryAttempts > 0) {
                this.IsDisruptor(ddd, DisruptorType.DDD);
                _ddd.IsDisruptor = true;
            }

            if (this._ded.RecoveryAttempts > 0) {
                // The one-argument overload is the DED grouping.
                this.IsDisruptor(ded);
                _ded.IsDisruptor = true;
            }

            return (_lid.IsDisruptor || _ddd.IsDisruptor || _ded.IsDisruptor);
        }

        // Step1:
        private bool IsDisruptorRecovery(AnalysisParameters args) {
            StringBuilder sb = new StringBuilder();

            // Event Code=063a0008 : Loop Recovery started, Event Code=06490008 : DED Recovery started
            sb.AppendFormat("SELECT * from {0} WHERE [{1}] in (\"{2}\", \"{3}\")",
                args.eventTable,
                "Event Code",
                AnalysisHelpers.GetEnumDesc(DisruptorEvents.LoopRecoveryStarted),
                AnalysisHelpers.GetEnumDesc(DisruptorEvents.EnclosureRecoveryStarted)
                );

            sb.AppendFormat(" ORDER BY [{0}] ASC,[{1}] ASC",
                "Date/Time",
                "Seq #"
                );

            OleDbDataReader reader = args.dbHandle.DataReader(args.eventTable, sb.ToString());

            if (reader == null) {
                return false;
            }
            if (reader.HasRows == false) {
                return false;
            }

            // downstream variables
            while (reader.Read()) {
                DisruptorEvents disruptorEvent = (DisruptorEvents)Convert.ToInt32(reader["Event Code"].ToString(), 16);

                if (disruptorEvent == DisruptorEvents.LoopRecoveryStarted) {
                    // A direct string cast: a null Reason value in the table would throw here.
                    string reason = ((string)reader["Reason"]).ToLower();
                    if (reason.IndexOf("lid recovery") != -1) {
                        this._lid.RecoveryAttempts++;
                    } else if (reason.IndexOf( "ddd recovery") != -1) {
                        this._ddd.RecoveryAttempts++;
                    }
                } else if (disruptorEvent == DisruptorEvents.EnclosureRecoveryStarted) {
                    this._ded.RecoveryAttempts++;
                }
            } // while
            reader.Close();

            return true;
        }

        /// <summary>
        /// Groups DED candidates. Only rows whose Controller contains 'M' take part. A gap over 12
        /// hours since the previous such row closes the current group. The group time is the last
        /// row's time, and every member is renamed to it.
        /// </summary>
        private bool IsDisruptor(ArrayList events) {
            // only events reported by the M controller are grouped
            bool flag = false;
            ArrayList tmpList = new ArrayList();

            if (events.Count == 0) {
                return false;
            }
            // remember previous DateTime
            string tmp1 = ((object[])events[0])[(int)DisruptorColumns.DateTime].ToString();
            DateTime dtTmp = Convert.ToDateTime(tmp1);
            foreach (object[] objs in events) {
                bool newOne = false;
                // calculate diff with previous DateTime
                tmp1 = objs[(int)DisruptorColumns.DateTime].ToString();
                DateTime dt = Convert.ToDateTime(tmp1);
                TimeSpan diff = dt - dtTmp;
                if (diff.TotalHours > 12) {
                    newOne = true;
                }
                tmp1 = objs[(int)DisruptorColumns.Controller].ToString().Trim();
                if (tmp1.IndexOf('M') != -1) {
                    if (!newOne) {
                        tmpList.Add(objs);
                    } else {
                        // The group closed by a gap is saved whatever its size, but the final
                        // group below is saved only with two or more rows.
                        flag = this._ded.IsDisruptor = true;
                        foreach (object[] objsRow in tmpList) {
                            objsRow[(int)DisruptorColumns.Disruptor] = BuildDisruptorName(dtTmp, "DED");
                        }
                        var arrList = new ArrayList();
                        arrList.AddRange(tmpList);
                        this._dedGroup.Add(new DisruptorGroup(arrList, dtTmp));
                        tmpList.Clear();
                        tmpList.Add(objs);
                    }
                    // remember current time as previous
                    tmp1 = objs[(int)DisruptorColumns.DateTime].ToString();
                    dtTmp = Convert.ToDateTime(tmp1);
                }
            } // for1

            // A trailing single row is not enough to form a group.
            if (tmpList.Count > 1) {
                flag = this._ded.IsDisruptor = true;
                foreach (object[] objsRow in tmpList) {
                    objsRow[(int)DisruptorColumns.Disruptor] = BuildDisruptorName(dtTmp, "DED");
                }
                var arrList = new ArrayList();
                arrList.AddRange(tmpList);
                this._dedGroup.Add(new DisruptorGroup(arrList, dtTmp));
                tmpList.Clear();
            }

            return flag;
        }

        /// <summary>
        /// search for LID/DDD groups: both controllers on both ports of one port pair within 5 minutes
        /// </summary>
        /// <param name="events"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private bool IsDisruptor(ArrayList events, DisruptorType type) {
            VerifyLidDddStruct verify = new VerifyLidDddStruct();
            ArrayList port1Events = new ArrayList();
            ArrayList port2Events = new ArrayList();
            ArrayList port3Events = new ArrayList();
            bool flag = false;

            if (events.Count == 0) {
                return false;
            }
            // remember previous DateTime
            string tmp1 = ((object[])events[0])[(int)DisruptorColumns.DateTime].ToString();
            DateTime dtTmp = Convert.ToDateTime(tmp1);
            foreach (object[] objs in events) {
                tmp1 = objs[(int)DisruptorColumns.DateTime].ToString();
                DateTime dt = Convert.ToDateTime(tmp1);
                TimeSpan diff = dt - dtTmp;
                if (diff.TotalMinutes > 5) {
                    // too far from previous event - start over
                    verify = new VerifyLidDddStruct();
                    port1Events.Clear();
                    port2Events.Clear();
                    port3Events.Clear();
                }
                // The gap is measured from the previous event, not from the first event of the
                // chain.
                dtTmp = dt;

                // A controller containing 'M' counts as M, and anything else counts as S.
                string port = objs[(int)DisruptorColumns.Port].ToString().Trim();
                string controller = objs[(int)DisruptorColumns.Controller].ToString().Trim();
                bool isMaster = controller.IndexOf('M') != -1;

                if (string.Compare(port, "dp-1a", true) == 0) {
                    if (isMaster) {
                        verify.port1A_M = true;
                    } else {
                        verify.port1A_S = true;
                    }
                    port1Events.Add(objs);
                } else if (string.Compare(port, "dp-1b", true) == 0) {
                    if (isMaster) {
                        verify.port1B_M = true;
                    } else {
                        verify.port1B_S = true;
                    }
                    port1Events.Add(objs);
                } else if (string.Compare(port, "dp-2a", true) == 0) {
                    if (isMaster) {
                        verify.port2A_M = true;
                    } else {
                        verify.port2A_S = true;
                    }
                    port2Events.Add(objs);
                } else if (string.Compare(port, "dp-2b", true) == 0) {
                    if (isMaster) {
                        verify.port2B_M = true;
                    } else {
                        verify.port2B_S = true;
                    }
                    port2Events.Add(objs);
                } else if (string.Compare(port, "dp-3a", true) == 0) {
                    if (isMaster) {
                        verify.port3A_M = true;
                    } else {
                        verify.port3A_S = true;
                    }
                    port3Events.Add(objs);
                } else if (string.Compare(port, "dp-3b", true) == 0) {
                    if (isMaster) {
                        verify.port3B_M = true;
                    } else {
                        verify.port3B_S = true;
                    }
                    port3Events.Add(objs);
                }

                // Port pair 1 wins over 2 and 2 over 3 when several pairs are complete at once.
                // The chosen pair's list keeps every event since the last reset, not only the four
                // that completed it.
                if (verify.Disruptor_In_Port1 || verify.Disruptor_In_Port2 || verify.Disruptor_In_Port3) {
                    flag = true;
                    ArrayList portEvents;
                    if (verify.Disruptor_In_Port1) {
                        portEvents = port1Events;
                    } else {
                        portEvents = verify.Disruptor_In_Port2 ? port2Events : port3Events;
                    }
                    // Passes verify by ref so GroupDisruptor clears the flags, and the next group
                    // needs all four reports again.
                    this.GroupDisruptor(type, dt, portEvents, ref verify);
                }
            }

            port1Events.Clear();
            port2Events.Clear();
            port3Events.Clear();

            return flag;
        }

        /// <summary>
        /// process each Disruptor event
        /// </summary>
        /// <param name="type"></param>
        /// <param name="currentDateTime"></param>
        /// <param name="portEvents"></param>
        /// <param name="verify"></param>
        private void GroupDisruptor(DisruptorType type, DateTime currentDateTime, ArrayList portEvents, ref VerifyLidDddStruct verify) {

            // update
            if (type == DisruptorType.LID) {
                this._lid.IsDisruptor = true;
            } else {
                this._ddd.IsDisruptor = true;
            }
            var arrList = new ArrayList();
            // Copies the rows because the caller keeps adding to and clearing portEvents
            // afterwards.
            arrList.AddRange(portEvents);

            if (type == DisruptorType.LID) {
                if (this._lidGroup.Count > 0) {
                    TimeSpan ts = currentDateTime - _lidGroup[_lidGroup.Count - 1].dt;
                    if (ts.TotalMinutes > 5) {
                        this._lidGroup.Add(new DisruptorGroup(arrList, currentDateTime));
                    } else {
                        this._lidGroup[_lidGroup.Count - 1] = new DisruptorGroup(arrList, currentDateTime);
                    }
                } else {
                    this._lidGroup.Add(new DisruptorGroup(arrList, currentDateTime));
                }
            } else { // DDD
                if (this._dddGroup.Count > 0) {
                    TimeSpan ts = currentDateTime - _dddGroup[_dddGroup.Count - 1].dt;
                    if (ts.TotalMinutes > 5) {
                        this._dddGroup.Add(new DisruptorGroup(arrList, currentDateTime));
                    } else {
                        this._dddGroup[_dddGroup.Count - 1] = new DisruptorGroup(arrList, currentDateTime);
                    }
                } else {
                    this._dddGroup.Add(new DisruptorGroup(arrList, currentDateTime));
                }
            }

            // Renames the rows to the current group time. Rows shared with an earlier replaced
            // group get the newer name.
            foreach (object[] objsRow in portEvents) {
                objsRow[(int)DisruptorColumns.Disruptor] = BuildDisruptorName(currentDateTime, type == DisruptorType.LID ? "LID" : "DDD");
            }

            // clear old data
            verify = new VerifyLidDddStruct();
        }

        /// <summary>
        /// search for LID/DDD group (each one is with 4 ports)
        /// the 2nd one in this.lidDiscoveryList[n] is Recovery Status
        /// recovery status code is:
        ///     0x0 = Bypass eliminated error condition
        ///     0x1 = FNB target failed to respond within {timeout} seconds
        ///     0x2 = Bypass did not eliminate error condition
        ///     0x16 = Loop Breadown
        ///     0xA = Port 0 loop is down
        ///     0xB = Port 1 loop is down
        ///     0x11 = a drive in the target shelf know Status Unknown    
        /// LID / DDD status code
        /// LID: Recovery Status: found in reason
        /// 0x0 = Bypass eliminated error condition - SUCCESS
        /// 0x1 = FNB target failed to respond within {timeout} seconds
        /// 0x2 = Bypass did not eliminate error condition
        /// 0x16 = Loop Breadown
        /// 0xA = Port 0 loop is down
        /// 0xB = Port 1 loop is down
        /// or do not read status code (0x3 = Retry drive - even if success)
        /// 0x11 = a drive in the target shelf know Status Unknown    
        /// DDD: Status Code: maybe '2' or '5' in Reason
        /// 0x2 = success (LIP count not related)
        /// 0x5 = failure (the drive(s) didn’t come back as expected)
        /// </summary>
        /// <param name="recoveryStatus">recovery status can be obtained from Description column: status code & status text</param>
        private static string RecoveryStatusDescription(object recoveryStatus, ref int statusCode) {
            // get code and text from Description column: status code & status text
            // e.g. Description =  reason: ... recovery started var 1=unknown; var 2=DC Enclosure; was owning dubgate 0;var 1 = ; var 2 = ; state1 = ; state2 = ; state3 = ; state4 =  external recovery: 2140; disk: 2346;
            // strings:  "reason: EMU 1920 Loop Recovery Started: Collision detected; drive y0-18-0[2000000184E3947D]: device did not respond to EMU 3 command; shelf 8.2 ; failure cause: 0x0 = Loop Status port 1B;  reason code: 3; bypass disposition: KeepBypassVariable;  recovery status: 0x0;  status text: ;  replacementWWID:;";
            // EMU 1920: "reason: EMU 1920 Loop Recovery Started: enclosure storage colleision detected; shelf 6.2 ; failure cause: unknown; recovery status: 0x16 = Loop breakdown unexpected ; status text: unknown;";
            // EMU 2560 Recovery Completed: "reason: EMU 2560 Recovery Completed: Successful Drive Force Removal Recovery; drive y0-19-0[20000003859DC381]; description: Loop Recovery Exit; Recovery Action: Successful Drive Force Removal Recovery; Slot(s): unknown; recovery area: unknown; failure cause: ; recovery status: 0x2 = Bypass did not eliminate error condition ; status text: ; replacement WWID: 3cba4372d2dde72a";
            // EMU 2241 Recovery Completed: "reason: EMU 2241 Recovery Completed: Successful Drive Force Removal Recovery; drive y0-30-0[2000000395B4BA10]; description: LID Recovery Exit; Recovery Action: Successful Drive Force Removal Recovery; Slot(s): unknown; recovery area: unknown; failure cause: ; recovery status: 0x2 = Bypass did not eliminate error condition ; status text: ; replacement WWID: 3cba1b6953774d6e";

            string recoveryTag;
            string recoveryStatusText = string.Empty;
            string strRecoveryStatus = string.Empty;
            string[] strList = recoveryStatus.ToString().Split(';');
            for (int i = 0; i < strList.Length; i++) {
                int index = strList[i].ToLower().IndexOf("recovery status: ");
                if (index != -1) {
                    recoveryTag = strList[i].Substring(index + "recovery status: ".Length).Trim();
                    recoveryTag = recoveryTag.Split(' ', '=')[0];
                    // Strips a "0x" prefix by cutting after the first 'x'. A value without 'x' is
                    // parsed as hex as it stands; text after the code ("0x2 = Bypass ...") is cut off.
                    index = recoveryTag.IndexOf('x');
                    if (index != -1) {
                        recoveryTag = recoveryTag.Substring(index+1);
                    }
                    statusCode = Int32.Parse(recoveryTag, System.Globalization.NumberStyles.HexNumber);
                }
                index = strList[i].ToLower().IndexOf("status text: ");
                if (index != -1) {
                    recoveryStatusText = strList[i].Substring(index + "status text: ".Length).Trim();
                }
            }
            if (!string.IsNullOrEmpty(recoveryStatusText)) {
                strRecoveryStatus = recoveryStatusText;
            } else {
                strRecoveryStatus = AnalysisHelpers.GetEnumDesc((DisruptorStatusCode)statusCode);
            }
            return (strRecoveryStatus + ". (Recovery Status: " + statusCode + ")");
        }

        // search for possible recovery from based on time range
        // min: >= time range
        // max: <= time range
        private string GetDisruptorRecoveryProcess(DateTime refDateTime, DisruptorType type, int min, int max) {
            string recoveryProcess = string.Empty;

            DisruptorGroup disruptorGroup = new DisruptorGroup();
            List<DisruptorGroup> disruptorHistory;
            if (type == DisruptorType.LID) {
                disruptorHistory = this._lidGroup;
            } else {
                disruptorHistory = type == DisruptorType.DDD ? this._dddGroup : this._dedGroup;
            }

            int i = 0;
            for (; i < disruptorHistory.Count; i++) {
                disruptorGroup = disruptorHistory[i];
                TimeSpan ts = refDateTime - disruptorGroup.dt;
                // Duration makes the window symmetric, so an event 20 minutes before a group
                // matches just like one 20 minutes after.
                TimeSpan compareMinutes = ts.Duration();
                if (compareMinutes.TotalMinutes >= min && compareMinutes.TotalMinutes <= max) {
                    recoveryProcess = disruptorGroup.dt.ToString(" @ yyyy-MMM-dd HH:mm:ss");
                    disruptorGroup.display = true;
                    break;
                }
            }
            if (!string.IsNullOrEmpty(recoveryProcess)) {
                // DisruptorGroup is a struct, so setting display on the local copy is lost unless
                // the copy is written back into the list.
                disruptorHistory[i] = disruptorGroup;
            }
            // When no group matches and no post-recovery window is open, a running start time is
            // returned instead of empty. It moves to refDateTime only when it lies more than max
            // minutes away. Outside post-recovery this call therefore never returns empty, and
            // callers' empty checks only drop rows in post-recovery.
            if (string.IsNullOrEmpty(recoveryProcess) && !_postRecovery) {
                TimeSpan compareMinutes = (refDateTime - this._recoveryStartDate).Duration();
                if (compareMinutes.TotalMinutes > max) {
                    this._recoveryStartDate = refDateTime;
                }
                recoveryProcess = this._recoveryStartDate.ToString(" @ yyyy-MMM-dd HH:mm:ss");
            }
            return recoveryProcess;
        }
        
        // helper functions
        private static string BuildDisruptorName(DateTime dt, string typeStr) {
            return typeStr + dt.ToString(" @ yyyy-MMM-dd HH:mm:ss");
        }

        private static string BuildDisruptorName(string dtStr, string typeStr) {
            return typeStr + dtStr;
        }
        #endregion

        /// <summary>
        /// Seeded with the run's start time. The field is never reset by Analyze, so a second run
        /// continues from the previous run's value.
        /// </summary>
        private DateTime _recoveryStartDate = DateTime.Now;
    }
}
