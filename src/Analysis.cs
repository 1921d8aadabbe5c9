using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LogFile;
using Microsoft.Win32;
using NavDbClassLibrary;
using NavAnalysis.Counters;
using NavAnalysis.Enclosure;
using NavAnalysis.Event.Backend;
using NavAnalysis.Event.CodeLoad;
using NavAnalysis.Event.DataReplication;
using NavAnalysis.Event.Drives;
using NavAnalysis.Event.SystemLevel;
using NavAnalysis.Event.Virtualization;
using NavAnalysis.Termination;

namespace NavAnalysis
{
    /// <summary>
    /// Analysis performs the routine to perform analysis report generation.
    ///
    /// IMPORTANT CODE NOTE: ALL REPORTS MUST EMIT ALL INFORMATION AVAILABLE FROM THE QUERY THAT GENERATED THE REPORT - FUTURE UPDATES TO
    /// THE INTERFACE FOR REPORTS WILL COMPLETELY REPLACE PRIOR METHODS OF DISPLAYING THAT INFORMATION.  REPORTS MUST NEVER EDIT OR DISCARD
    /// ACCURATE INFORMATION FROM THE SOURCE DATA!  To ensure that all data is retained for future presentation, the 
    /// dataset's column name list MUST INCLUDE ALL ITEMS FROM THE SOURCE TABLE. 
    /// </summary>
    public class Analysis
    {
        private readonly string codeVersion;
        private bool forceCacheWrite;
        private bool linksActive;
        private readonly Log _log;
        /// <summary>
        /// Static and reassigned by every constructor, so the summary is bound to the most recently
        /// constructed Analysis.
        /// </summary>
        private static Summary summary;

        /// <summary>
        /// Event table column names.
        /// </summary>
        public const string columnNameEventCode = "Event Code";
        public const string columnNameDateTime = "Date/Time";
        public const string columnNameSequenceNum = "Seq #";
        public const string columnNameController = "Controller";
        public const string columnNameDescription = "Description";
        public const string columnNamePort = "Port";
        public const string columnNamePosition = "Position";
        public const string columnNameReason = "Reason";
        public const string columnNameWWID = "WWID";
        public const string columnNameUUID1 = "UUID1";
        public const string columnNameUUID2 = "UUID2";
        public const string columnNameUUID3 = "UUID3";

        public const string DB_COL_EVENT_CODE = columnNameEventCode;
        public const string DB_COL_DATETME = columnNameDateTime;
        public const string DB_COL_SEQ = columnNameSequenceNum;
        public const string DB_COL_CONTROLLER = columnNameController;
        public const string DB_COL_FIRMWARE = "Firmware";
        public const string DB_COL_BASELEVEL = "Baselevel";
        public const string DB_COL_DESCRIPTION = columnNameDescription;
        public const string DB_COL_WWID = columnNameWWID;
        public const string DB_COL_PORT = columnNamePort;
        public const string DB_COL_POS = columnNamePosition;
        public const string DB_COL_ALPA = "AL-PA";
        public const string DB_COL_SENSE_AND_ASC_AND_ASCQ = "Sk/Asc/Ascq";
        public const string DB_COL_REASON = columnNameReason;
        public const string DB_COL_EXTRA = "Extra";
        public const string DB_COL_UUID1 = columnNameUUID1;
        public const string DB_COL_UUID2 = columnNameUUID2;
        public const string DB_COL_UUID3 = columnNameUUID3;

        private AnalysisParameters args = new AnalysisParameters();
        private string _analysisTableType = String.Empty;

        /// <summary>
        /// The Analysis Routine Categories
        /// <note>Name displayed in the UI only from wrapped category displayed over the category.</note>
        /// </summary>
        public enum AnalysisCategory
        {
            /**************************************************************/
            // DO NOT ADD A SPACE TO THE START OF STRINGS BELOW THIS LINE!
            // The AnalysisCategory contains the Analysis Report names see 'routineList_EventTables' below.
            /**************************************************************/

            [System.ComponentModel.Description("")]
            None = 0,

            [System.ComponentModel.Description("Backend")]
            Backend,

            [System.ComponentModel.Description("Code Load")]
            Code_Load,

            [System.ComponentModel.Description("Data Replication")]
            Data_Replication,

            [System.ComponentModel.Description("Drives")]
            Drives,

            [System.ComponentModel.Description("System Level")]
            System_Level,

            [System.ComponentModel.Description("Virtualization")]
            Virtualization
        }

        /// <summary>
        /// Analysis Routine Instances
        /// </summary>
        private static readonly Battery battery = new Battery();
        private static readonly BootSequence bootSeq = new BootSequence();
        private static readonly BouncingDrives bouncing = new BouncingDrives();
        private static readonly CellStateManager csm = new CellStateManager();
        private static readonly ControllerCodeLoad ctrlCodeLoad = new ControllerCodeLoad();
        private static readonly DiskCodeLoad diskCodeLoad = new DiskCodeLoad();
        private static readonly DiskDriveEnclosureEvents diskDriveEnclosureEvents = new DiskDriveEnclosureEvents();
        private static readonly DiskGroupEvents diskGroupEvents = new DiskGroupEvents();
        private static readonly DiskLeveling diskLeveling = new DiskLeveling();
        private static readonly DiskLifeSpan diskLifeSpan = new DiskLifeSpan();
        private static readonly DRGroup drGroup = new DRGroup();
        private static readonly DRLog drLog = new DRLog();
        private static readonly DRTunnel drTunnel = new DRTunnel();
        private static readonly DriveLocations locationCheck = new DriveLocations();
        private static readonly Ebits ebits = new Ebits();
        private static readonly EmuCodeLoad EMU = new EmuCodeLoad();
        private static readonly EventAdvisories eventAdvisories = new EventAdvisories();
        private static readonly HostPortErrors hostPortErrors = new HostPortErrors();
        private static readonly InoperableDrives inoperableDrives = new InoperableDrives();
        private static readonly LastEventLogged lastEvent = new LastEventLogged();
        private static readonly LastReportedStatus lastStatus = new LastReportedStatus();
        private static readonly LoopDisruptor disruptor = new LoopDisruptor();
        private static readonly LoopMapHistory loopMap = new LoopMapHistory();
        private static readonly LoopPortErrors loopPortErrors = new LoopPortErrors();
        private static readonly LoopPortState loopPortState = new LoopPortState();
        private static readonly LoopPortComm loopPortComm = new LoopPortComm();
        private static readonly PortTransitions portTransitions = new PortTransitions();
        private static readonly SasPaths sasPaths = new SasPaths();
        private static readonly ManagementModule tbm = new ManagementModule();
        private static readonly MediaErrors mediaErrors = new MediaErrors();
        private static readonly DiskDriveErrors diskDriveErrors = new DiskDriveErrors();
        private static readonly MigrateReconstructRevert migrateReconstructRevert = new MigrateReconstructRevert();
        private static readonly RecentSystemIssues recentSystemIssues = new RecentSystemIssues();
        private static readonly RSSSplitMerge rssSplitMerge = new RSSSplitMerge();
        private static readonly SPOFErrors SPOFErrors = new SPOFErrors();
        private static readonly SequenceNumbers sequenceNums = new SequenceNumbers();
        private static readonly SkAscAscqReport SkAscAscq = new SkAscAscqReport();
        private static readonly SkAscAscqDetail SkAscAscqDetail = new SkAscAscqDetail();
        private static readonly SnapShotClone snapClone = new SnapShotClone();
        private static readonly TemperatureEvents temperatureEvents = new TemperatureEvents();
        private static readonly TimeSynch timeSynch = new TimeSynch();
        private static readonly VDiskReport vDisk = new VDiskReport();
        private static readonly VdiskOwnership vDiskOwnership = new VdiskOwnership();
        private static readonly Uptime uptime = new Uptime();
        private static readonly TermAdvisories termAdvisories = new TermAdvisories();
        private static readonly ElmoTimeChange elmoTimeChange = new ElmoTimeChange();
        private static readonly EnclosureBypass enclosureByPass = new EnclosureBypass();
        private static readonly LipSequenceAnalysis lipSequence = new LipSequenceAnalysis();
        private static readonly SmcReset smcReset = new SmcReset();
        private static readonly CounterMap counterMap = new CounterMap();

        /// <summary>
        /// Analysis Routine Instance List
        /// </summary>
        private static readonly AnalysisRoutine[] routineList_EventTables = {new AnalysisRoutine("<Summary Analysis>", AnalysisCategory.None),
                                                                             new AnalysisRoutine(battery.RoutineName, battery.RoutineCategory),
                                                                             new AnalysisRoutine(bootSeq.RoutineName, bootSeq.RoutineCategory),
                                                                             new AnalysisRoutine(bouncing.RoutineName, bouncing.RoutineCategory),
                                                                             new AnalysisRoutine(csm.RoutineName, csm.RoutineCategory),
                                                                             new AnalysisRoutine(ctrlCodeLoad.RoutineName, ctrlCodeLoad.RoutineCategory),
                                                                             new AnalysisRoutine(diskCodeLoad.RoutineName, diskCodeLoad.RoutineCategory),
                                                                             new AnalysisRoutine(diskDriveEnclosureEvents.RoutineName, diskDriveEnclosureEvents.RoutineCategory),
                                                                             new AnalysisRoutine(diskGroupEvents.RoutineName, diskGroupEvents.RoutineCategory),
                                                                             new AnalysisRoutine(diskLeveling.RoutineName, diskLeveling.RoutineCategory),
                                                                             new AnalysisRoutine(diskLifeSpan.RoutineName, diskLifeSpan.RoutineCategory),
                                                                             new AnalysisRoutine(drGroup.RoutineName, drGroup.RoutineCategory),
                                                                             new AnalysisRoutine(drLog.RoutineName, drLog.RoutineCategory),
                                                                             new AnalysisRoutine(drTunnel.RoutineName, drTunnel.RoutineCategory),
                                                                             new AnalysisRoutine(locationCheck.RoutineName, locationCheck.RoutineCategory),
                                                                             new AnalysisRoutine(ebits.RoutineName, ebits.RoutineCategory),
                                                                             new AnalysisRoutine(EMU.RoutineName, EMU.RoutineCategory),
                                                                             new AnalysisRoutine(eventAdvisories.RoutineName, eventAdvisories.RoutineCategory),
                                                                             new AnalysisRoutine(hostPortErrors.RoutineName, hostPortErrors.RoutineCategory),
                                                                             new AnalysisRoutine(inoperableDrives.RoutineName, inoperableDrives.RoutineCategory),
                                                                             new AnalysisRoutine(lastEvent.RoutineName, lastEvent.RoutineCategory),
                                                                             new AnalysisRoutine(lastStatus.RoutineName, lastStatus.RoutineCategory),
                                                                             new AnalysisRoutine(disruptor.RoutineName, disruptor.RoutineCategory),
                                                                             new AnalysisRoutine(loopMap.RoutineName, loopMap.RoutineCategory),
                                                                             new AnalysisRoutine(loopPortErrors.RoutineName, loopPortErrors.RoutineCategory),
                                                                             new AnalysisRoutine(loopPortState.RoutineName, loopPortState.RoutineCategory),
                                                                             new AnalysisRoutine(loopPortComm.RoutineName, loopPortComm.RoutineCategory),
                                                                             new AnalysisRoutine(portTransitions.RoutineName, portTransitions.RoutineCategory),
                                                                             new AnalysisRoutine(sasPaths.RoutineName, sasPaths.RoutineCategory),
                                                                             new AnalysisRoutine(mediaErrors.RoutineName, mediaErrors.RoutineCategory),
                                                                             new AnalysisRoutine(diskDriveErrors.RoutineName, diskDriveErrors.RoutineCategory),
                                                                             new AnalysisRoutine(migrateReconstructRevert.RoutineName, migrateReconstructRevert.RoutineCategory),
                                                                             new AnalysisRoutine(recentSystemIssues.RoutineName, recentSystemIssues.RoutineCategory),
                                                                             new AnalysisRoutine(tbm.RoutineName, tbm.RoutineCategory),
                                                                             new AnalysisRoutine(rssSplitMerge.RoutineName, rssSplitMerge.RoutineCategory),
                                                                             new AnalysisRoutine(SPOFErrors.RoutineName, SPOFErrors.RoutineCategory),
                                                                             new AnalysisRoutine(sequenceNums.RoutineName, sequenceNums.RoutineCategory),
                                                                             new AnalysisRoutine(SkAscAscq.RoutineName, SkAscAscq.RoutineCategory),
                                                                             new AnalysisRoutine(SkAscAscqDetail.RoutineName, SkAscAscqDetail.RoutineCategory),
                                                                             new AnalysisRoutine(snapClone.RoutineName, snapClone.RoutineCategory),
                                                                             new AnalysisRoutine(temperatureEvents.RoutineName, temperatureEvents.RoutineCategory),
                                                                             new AnalysisRoutine(timeSynch.RoutineName, timeSynch.RoutineCategory),
                                                                             new AnalysisRoutine(vDiskOwnership.RoutineName, vDiskOwnership.RoutineCategory),
                                                                             new AnalysisRoutine(vDisk.RoutineName, vDisk.RoutineCategory),
                                                                             new AnalysisRoutine(uptime.RoutineName, uptime.RoutineCategory) };

        /// <summary>
        /// Analysis Routine Instance List
        /// </summary>
        private static readonly AnalysisRoutine[] routineList_TermTables = { new AnalysisRoutine(termAdvisories.RoutineName, termAdvisories.RoutineCategory) };

        /// <summary>
        /// Analysis Routine Instance List
        /// </summary>
        private static readonly AnalysisRoutine[] routineList_ShelfTables = { new AnalysisRoutine(elmoTimeChange.RoutineName, elmoTimeChange.RoutineCategory),
                                                                              new AnalysisRoutine(enclosureByPass.RoutineName, enclosureByPass.RoutineCategory),
                                                                              new AnalysisRoutine(lipSequence.RoutineName, lipSequence.RoutineCategory),
                                                                              new AnalysisRoutine(smcReset.RoutineName, smcReset.RoutineCategory) };

        /// <summary>
        /// Analysis Routine Instance List
        /// </summary>
        private static readonly AnalysisRoutine[] routineList_CounterTables = { new AnalysisRoutine(counterMap.RoutineName, counterMap.RoutineCategory) };

        public Analysis()
        {

            // Get the summary tool ready.
            summary = new Summary(routineList_EventTables, this);

            // Initialize the analysis arguments structure.
            args.InitializeAnalysisVariables();

            // This code version info must be in a form that can be decoded in the Navigator main review form: vM.mm.bbbb
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // The format is major, two-digit minor and four-digit build. For example, 1.2.34
            // becomes "1.02.0034". This string is stored with each cached analysis and compared on
            // load.
            codeVersion = version.Major + "." + version.Minor.ToString("00") + "." + version.Build.ToString("0000");

            // Open the ANL.
            var apppath = Assembly.GetExecutingAssembly().Location;
            apppath = Path.GetDirectoryName(apppath);
            _log = new Log(String.Format(@"{0}{1}logs{1}ANLog.txt", apppath, Path.DirectorySeparatorChar));
            args.Log = _log;

            // Set up the analysis object links.
            drGroup.LinkAnalyses(new object[] { drLog, vDisk});
            drLog.LinkAnalyses(new object[] { drGroup});
            vDisk.LinkAnalyses(new object[] { drGroup});
        }

        /// <summary>
        /// Obtain the storage options settings to determine if user wants to store analyses for quick retrieval.
        /// </summary>
        /// <returns>true if user wants to store analyses.</returns>
        private static bool LoadOptionsSettings()
        {
            var store = String.Empty;

            try
            {
                var parent = Registry.CurrentUser.CreateSubKey(@"Software\MellaDor\Navigator\Options");
                if (parent != null)
                {
                    store = parent.GetValue("SaveAnalyses", "true").ToString();
                }
            }
            catch
            {
                store = String.Empty;
            }

            // Caching is turned off only by a stored value of "false", in any case. A missing
            // value reads as "true", and a registry error yields an empty string, so both leave
            // caching on. CreateSubKey creates the key if it is absent.
            return (String.Compare(store, "false", StringComparison.CurrentCultureIgnoreCase) != 0);
        }

        /// <summary>
        /// Control user choice to accept analysis from cache, or re-generate an analysis from workspace.
        /// </summary>
        /// <param name="flag">True if user wants to generate a fresh analysis</param>
        /// <returns>Returns the prior forced state</returns>
        public bool ForceCacheWrites(bool flag)
        {
            var prevState = forceCacheWrite;
            forceCacheWrite = flag;
            return prevState;
        }

        /// <summary>
        /// Generate an analysis report
        /// </summary>
        /// <param name="taskName">Name of the routine used to generate the analysis resutls.</param>
        /// <param name="workspaceFileSpec">Workspace (review folder) file path specification. Null, will continue on using current settings</param>
        /// <param name="eventTable">Name of event table in the workspace, or used as event table link.</param>
        /// <param name="terminationTable">Name of termination table in the workspace, or used as term table link.</param>
        /// <param name="enclosureTable">Name of enclosure table in the workspace, or used as enclosure table link.</param>
        /// <param name="counterTable">Name of counter table in the workspace, or used as counter table link.</param>
        /// <param name="clearTheLog">true to clear the analysis log file while processing this analysis</param>
        /// <returns>true on success, false on failure</returns>
        public bool Analyze(string taskName, string workspaceFileSpec, string eventTable, string terminationTable, string enclosureTable, string counterTable, bool clearTheLog)
        {
            var successStatus = false;

            var tsLoad = new TimeSpan(0);                           // this var used to track how long the analysis load takes (if it is a loaded analysis)
            var tsSave = new TimeSpan(0);                           // this var used to track how long the analysis save takes (if it is a saved analysis)

            // Start overall run-time timer.
            var startTime = DateTime.Now;

            // If a fresh workspace is identified in the input parameters, use it and assume the requested parameters.
            if (workspaceFileSpec == null)
            {
                // Not opening a new workspace, check analysis options for sanity.
                if ((string.IsNullOrEmpty(args.eventTable) && (string.IsNullOrEmpty(args.terminationTable))) ||
                    (string.IsNullOrEmpty(args.dbHandle.FileSpec)))
                {
                    args.status = @"Invalid parameters to Analyse routine.";
                    return false;
                }
            }
            else
            {
                // User wants to open a fresh workspace.
                args.InitializeAnalysisVariables();
                if (args.dbHandle.WsOpen(workspaceFileSpec) == false)
                {
                    // Database open failed.
                    args.status = args.dbHandle.TxtStatus;
                    // The workspace is closed even after a failed open so that a later WsOpen
                    // starts clean.
                    args.dbHandle.WsClose();                // close file so subsequent opens will work.
                    return false;
                }

                args.eventTable = eventTable;
                args.terminationTable = terminationTable;
                args.enclosureTable = enclosureTable;
                args.counterTable = counterTable;
                // The log is cleared only when a new workspace is opened.
                if (clearTheLog) _log.Reset();
            }

            // Load settings from storage.
            var cacheResults = forceCacheWrite || LoadOptionsSettings();
            // These routines are never cached, even when forceCacheWrite is set.
            if ((taskName == eventAdvisories.RoutineName) ||
                (taskName == termAdvisories.RoutineName) ||
                (taskName == elmoTimeChange.RoutineName) ||
                (taskName == enclosureByPass.RoutineName)||
                (taskName == lipSequence.RoutineName) ||
                (taskName == smcReset.RoutineName) ||
                (taskName == counterMap.RoutineName)) cacheResults = false;                         // no caching for advisories - they are per-open only.

            // See if analysis already exists.
            string targetTableName = FindAnalysisTableEntry(taskName, args.eventTable, args.terminationTable, args.dbHandle);

            if (!string.IsNullOrEmpty(targetTableName))
            {
                // Have a cached analysis, use it.
                var start = DateTime.Now;       // Put this in debug mode to measure load time performance.

                // Should we skip loading cache? CTRL+ALT will bypass using a cached version if one exists.
                if ((Control.ModifierKeys != (Keys.Control | Keys.Alt)) && (!forceCacheWrite))
                {
                    // We can load the prior results.
                    successStatus = LoadSavedDataSet(taskName, targetTableName, args);
                    args.status = String.Format(@"Loaded Analysis Results: {0}", taskName);
                }
                else
                {
                    // No sense keeping the stored analysis, since we won't be reusing it.
                    DeleteSavedAnalysis(taskName, args.dbHandle, args.eventTable, args.terminationTable);
                }
                tsLoad = DateTime.Now - start;
            }

            // Nothing loaded, so load or re-generate analysis, and save results if requested.
            if (!successStatus)
            {
                try
                {
                    switch (taskName)
                    {
                        case "Battery":
                            // Each routine starts from an empty dataset, so tables from a previous
                            // run or a cached load do not mix into its output. The summary branch
                            // does not reset it.
                            args.ds.Reset();
                            successStatus = battery.Analyze(ref args);
                            break;

                        case "Boot Sequence":
                            args.ds.Reset();
                            successStatus = bootSeq.Analyze(ref args);
                            break;

                        case "Bouncing Drives":
                            args.ds.Reset();
                            successStatus = bouncing.Analyze(ref args);
                            break;

                        case "Cell State Manager (CSM)":
                            args.ds.Reset();
                            successStatus = csm.Analyze(ref args);
                            break;

                        case "Controller Code Load":
                            args.ds.Reset();
                            successStatus = ctrlCodeLoad.Analyze(ref args);
                            break;

                        case "Disk Drives Online Code Load (NMCL)":
                            args.ds.Reset();
                            successStatus = diskCodeLoad.Analyze(ref args);
                            break;

                        case "Disk Drive Enclosure Events":
                            args.ds.Reset();
                            successStatus = diskDriveEnclosureEvents.Analyze(ref args);
                            break;

                        case "Disk Group Events":
                            args.ds.Reset();
                            successStatus = diskGroupEvents.Analyze(ref args);
                            break;

                        case "Disk Group Leveling":
                            args.ds.Reset();
                            successStatus = diskLeveling.Analyze(ref args);
                            break;

                        case "Disk Life Cycle":
                            args.ds.Reset();
                            successStatus = diskLifeSpan.Analyze(ref args);
                            break;

                        case "DR Group Life Cycle":
                            args.ds.Reset();
                            successStatus = drGroup.Analyze(ref args);
                            break;

                        case "DR Log State/Activities":
                            args.ds.Reset();
                            successStatus = drLog.Analyze(ref args);
                            break;

                        case "DR Path/Connection Activities":
                            args.ds.Reset();
                            successStatus = drTunnel.Analyze(ref args);
                            break;

                        case "Drive Location Checks":
                            args.ds.Reset();
                            successStatus = locationCheck.Analyze(ref args);
                            break;

                        case "Storage Shelf Code Load":
                            args.ds.Reset();
                            successStatus = EMU.Analyze(ref args);
                            break;

                        case "Ebits":
                            args.ds.Reset();
                            successStatus = ebits.Analyze(ref args);
                            break;

                        case "Event Advisories":
                            args.ds.Reset();
                            successStatus = eventAdvisories.Analyze(ref args);
                            break;

                        case "Host Port Errors":
                            args.ds.Reset();
                            successStatus = hostPortErrors.Analyze(ref args);
                            break;

                        case "Inoperable Drives":
                            args.ds.Reset();
                            successStatus = inoperableDrives.Analyze(ref args);
                            break;

                        case "Last Event Logged":
                            args.ds.Reset();
                            successStatus = lastEvent.Analyze(ref args);
                            break;

                        case "Last Reported Status":
                            args.ds.Reset();
                            successStatus = lastStatus.Analyze(ref args);
                            break;

                        case "Loop Disruptor (LID/DDD/DED)":
                            args.ds.Reset();
                            successStatus = disruptor.Analyze(ref args);
                            break;

                        case "Loop Map History":
                            args.ds.Reset();
                            successStatus = loopMap.Analyze(ref args);
                            break;

                        case "Loop Port Errors":
                            args.ds.Reset();
                            successStatus = loopPortErrors.Analyze(ref args);
                            break;

                        case "Loop Port State":
                            args.ds.Reset();
                            successStatus = loopPortState.Analyze(ref args);
                            break;

                        case "Loop Port Communication":
                            args.ds.Reset();
                            successStatus = loopPortComm.Analyze(ref args);
                            break;

                        case "Port Transitions":
                            args.ds.Reset();
                            successStatus = portTransitions.Analyze(ref args);
                            break;

                        case "SAS Paths":
                            args.ds.Reset();
                            successStatus = sasPaths.Analyze(ref args);
                            break;

                        case "Management Module (ABM)":
                            args.ds.Reset();
                            successStatus = tbm.Analyze(ref args);
                            break;

                        case "Media Errors":
                            args.ds.Reset();
                            successStatus = mediaErrors.Analyze(ref args);
                            break;

                        case "Disk Drive Errors":
                            args.ds.Reset();
                            successStatus = diskDriveErrors.Analyze(ref args);
                            break;

                        case "Migrate/Reconstruct/Revert":
                            args.ds.Reset();
                            successStatus = migrateReconstructRevert.Analyze(ref args);
                            break;

                        case "Recent System Issues":
                            args.ds.Reset();
                            successStatus = recentSystemIssues.Analyze(ref args);
                            break;

                        case "RSS Split/Merge":
                            args.ds.Reset();
                            successStatus = rssSplitMerge.Analyze(ref args);
                            break;

                        case "Single Port On Fiber Errors":
                            args.ds.Reset();
                            successStatus = SPOFErrors.Analyze(ref args);
                            break;

                        case "Sequence Number Checks":
                            args.ds.Reset();
                            successStatus = sequenceNums.Analyze(ref args);
                            break;

                        case "Sk/Asc/Ascq Analysis":
                            args.ds.Reset();
                            successStatus = SkAscAscq.Analyze(ref args);
                            break;

                        case "Sk/Asc/Ascq Statistics":
                            args.ds.Reset();
                            successStatus = SkAscAscqDetail.Analyze(ref args);
                            break;

                        case "Snapshot/Snapclone/MirrorClone":
                            args.ds.Reset();
                            successStatus = snapClone.Analyze(ref args);
                            break;

                        case "Temperature Events":
                            args.ds.Reset();
                            successStatus = temperatureEvents.Analyze(ref args);
                            break;

                        case "Term Advisories":
                            args.ds.Reset();
                            successStatus = termAdvisories.Analyze(ref args);
                            break;

                        case "Time Synch Check":
                            args.ds.Reset();
                            successStatus = timeSynch.Analyze(ref args);
                            break;

                        case "Virtual Disk Thrashing":
                            args.ds.Reset();
                            successStatus = vDiskOwnership.Analyze(ref args);
                            break;

                        case "Virtual Disk Report":
                            args.ds.Reset();
                            successStatus = vDisk.Analyze(ref args);
                            break;

                        case "Uptime":
                            args.ds.Reset();
                            successStatus = uptime.Analyze(ref args);
                            break;

                        case "<Summary Analysis>":
                            successStatus = summary.Analyze(ref args);
                            // The summary supplies its own start time, so the overall time
                            // reported below is measured from that point.
                            startTime = summary.StartDateTime;
                            break;

                        case "Elmo Time Changes":
                            args.ds.Reset();
                            successStatus = elmoTimeChange.Analyze(ref args);
                            break;

                        case "Bypass Events":
                            args.ds.Reset();
                            successStatus = enclosureByPass.Analyze(ref args);
                            break;

                        case "LIP Sequence":
                            args.ds.Reset();
                            successStatus = lipSequence.Analyze(ref args);
                            break;

                        case "SMC Resets":
                            args.ds.Reset();
                            successStatus = smcReset.Analyze(ref args);
                            break;

                        case "Counter Map":
                            args.ds.Reset();
                            successStatus = counterMap.Analyze(ref args);
                            break;

                        default:
                            args.status = @"Error: Analysis routine not found.";
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Any routine exception becomes a failure with a status message. The stack
                    // traces go only to the log file.
                    args.status = String.Format(@"Exception: {0}.", ex.Message);
                    _log.Message(@"{0} failed; Exception: {1}.", taskName, ex.Message);
                    _log.Message(@"Stack Trace: {0}", ex.StackTrace);
                    if (ex.InnerException != null)
                    {
                        _log.Message(@"Inner exception: {0}", ex.InnerException.Message);
                        _log.Message(@"Inner Stack Trace: {0}", ex.InnerException.StackTrace);
                    }

                    successStatus = false;
                }

                // Only freshly generated, successful results are saved. A cached load never
                // reaches this point.
                if (successStatus)
                {
                    // Got good data, save it if requested.
                    if (cacheResults)
                    {
                        DateTime start = DateTime.Now;
                        SaveDataSet(taskName, args);
                        tsSave = DateTime.Now - start;
                    }
                }
            }

            // Close and flush workspace.
            if (workspaceFileSpec != null)
                args.dbHandle.WsClose();

            // Hook in links last - they become a pain when they go stale.
            if (linksActive && taskName != "<Summary Analysis>" && args.displayAsGrid)
            {
                // The summary link marker goes after the first line of the results. If the text
                // has no CRLF, it is appended at the end. It is added after caching, so stored
                // results never contain it.
                var eol = args.results.IndexOf("\r\n");
                if (eol == -1)
                {
                    args.results += String.Format("  [[ {0} ]]\r\n", "file:Summary");
                }
                else
                {
                    args.results = args.results.Insert(eol, String.Format("\r\n  [[ {0} ]]", "file:Summary"));
                }
            }

            var tsTotal = DateTime.Now - startTime;
            // The analysis time is the total minus load and save. For example, a total of 5s with
            // 1s load and 2s save gives 2s of analysis.
            var times = String.Format("Times: Overall: {0}, Load: {1}, Save: {2}, Analysis: {3}\r\n", tsTotal, tsLoad, tsSave, tsTotal - tsLoad - tsSave);
            _log.Message(times);

            // The status is overwritten only for uncached runs. Cached loads keep the load
            // message, and cached generations keep the routine's own status.
            if (successStatus && !cacheResults) args.status = String.Format(@"Executed Analysis: {0}", taskName);
            return (successStatus);
        }


        /// <summary>
        /// Selects the analysis routines list to return to the caller based on the table type.
        /// </summary>
        /// <param name="reportType">Type of report - maps to a list of routines that are normally related to that type.</param>
        /// <returns>The analysis routine list for the indicated type.</returns>
        public AnalysisRoutine[] GetAnalysisProcedureListForType(string reportType)
        {
            // ED and MED share the event routine list and the AN_ED table type. The type set here
            // becomes the prefix and table type for later saves. Any other report type returns
            // null and leaves the type unchanged.
            if (String.Compare(reportType, "ED", StringComparison.CurrentCultureIgnoreCase) == 0 ||
                String.Compare(reportType, "MED", StringComparison.CurrentCultureIgnoreCase) == 0)
            {
                _analysisTableType = "AN_ED";
                return routineList_EventTables;
            }

            if (String.Compare(reportType, "TD", StringComparison.CurrentCultureIgnoreCase) == 0)
            {
                _analysisTableType = "AN_TD";
                return routineList_TermTables;
            }

            if (String.Compare(reportType, "SD", StringComparison.CurrentCultureIgnoreCase) == 0)
            {
                _analysisTableType = "SD";
                return routineList_ShelfTables;
            }

            if (String.Compare(reportType, "CTR", StringComparison.CurrentCultureIgnoreCase) == 0)
            {
                _analysisTableType = "CTR";
                return routineList_CounterTables;
            }

            return null;
        }

        /// <summary>
        /// Provides the Summary information body text for use by other modules. Initializes analysis variables,
        /// Parameters to pass to analysis engine for retrieval
        /// 
        /// <note>Not intended to be used by analyzer form code because it does not
        /// provide the data set, columns or row information for drawing the grid.</note>
        /// </summary>
        /// <param name="workspaceFileSpec">Workspace (review folder) file path specification.</param>
        /// <param name="tableName">Event table name in workspace</param>
        /// <param name="routineList">List of routines to include in the summary.</param>
        /// <returns>The summary text, or the error message if the workspace could not be opened.</returns>
        public string GetSummaryText(string workspaceFileSpec, string tableName, StringCollection routineList)
        {
            args.InitializeAnalysisVariables();
            if (!args.dbHandle.WsOpen(workspaceFileSpec))
            {
                args.status = args.dbHandle.TxtStatus;
                args.dbHandle.WsClose();
                return args.status;
            }
            args.eventTable = tableName;

            string summaryResults = summary.Analyze(ref args, routineList);
            args.dbHandle.WsClose();

            return summaryResults;
        }

        #region Analysis storage and retrieval methods

        /// <summary>
        /// Holds last error message from storage and retrieval methods supplied with Analysis class.
        /// </summary>
        public static String LastErrorMsg = String.Empty;


        /// <summary>
        /// Delete the saved analyses matching the given criteria from a workspace.
        /// </summary>
        /// <param name="taskName">Name of analysis to delete, or '*' to wildcard all names.</param>
        /// <param name="dbHandle">Handle to nav database = see NavDb.</param>
        /// <param name="eventTable">Name of event table associated with target, or '*'.</param>
        /// <param name="terminationTable">Name of termination table associated with target, or '*'.</param>
        /// <returns>true if deleted, or false if could not be deleted.</returns>
        public static bool DeleteSavedAnalysis(string taskName, NavDb dbHandle, string eventTable, string terminationTable)
        {
            var status = true;
            LastErrorMsg = String.Empty;

            string t;

            // Each pass looks up the first remaining match and removes it. The loop ends when no
            // match is left or a removal fails. With '*' arguments this clears every cached
            // analysis entry.
            do
            {
                t = FindAnalysisTableEntry(taskName, eventTable, terminationTable, dbHandle);

                if (!String.IsNullOrEmpty(t))
                {
                    // The table is deleted only after its entry is removed. A failed removal stops
                    // the loop and is returned as false.
                    status = dbHandle.TableRemove(t);
                    if (status)
                    {
                        dbHandle.TableDelete(t);
                    }
                }
            } while ((!String.IsNullOrEmpty(t) && (status != false)));
            // Returns true when nothing matched at all.
            return status;
        }


        // ReSharper disable once UnusedParameter.Global

        /// <summary>
        /// Delete all saved analyses items from the workspace. Use DeleteSavedAnalysis to delete
        /// a specific analysis type or to delete stored entries for specific event and termination logs.
        /// </summary>
        /// <param name="workspaceFileSpec">File path and name of workspace to open.</param>
        /// <param name="eventTable">Name of event table the analysis is composed from.</param>
        /// <param name="terminationTable">Name of termination table the analysis is composed from.</param>
        /// <returns>true if success.</returns>
        public static bool DeleteAllSavedAnalysis(string workspaceFileSpec, string eventTable, string terminationTable)
        {
            var dbHandle = new NavDb();
            LastErrorMsg = String.Empty;

            var status = dbHandle.WsOpen(workspaceFileSpec);
            if (status) status = DeleteAllSavedAnalysis(dbHandle, eventTable, terminationTable);
            dbHandle.WsClose();

            return status;
        }


        // ReSharper disable once UnusedParameter.Global

        /// <summary>
        /// Delete all saved analyses items from the workspace. Use DeleteSavedAnalysis to delete
        /// a specific analysis type or to delete stored entries for specific event and termination logs.
        /// </summary>
        /// <param name="dbHandle">Handle to nav database = see NavDb.</param>
        /// <param name="eventTable">Name of event table the analysis is composed from.</param>
        /// <param name="terminationTable">Name of termination table the analysis is composed from.</param>
        /// <returns>true if success.</returns>
        public static bool DeleteAllSavedAnalysis(NavDb dbHandle, string eventTable, string terminationTable)
        {
            LastErrorMsg = String.Empty;

            var status = DeleteSavedAnalysis("*", dbHandle, eventTable,
                                              terminationTable);
            return (status);
        }

        /// <summary>
        /// Count how many saved analyses items are presently stored in the target workspace.
        /// </summary>
        /// <param name="workspaceFileSpec">File path and name of workspace to open.</param>
        /// <returns>Count of items or -1 if error occurred.</returns>
        public static int CountStoredAnalyses(string workspaceFileSpec)
        {
            var count = -1;
            var dbHandle = new NavDb();
            LastErrorMsg = String.Empty;

            if (dbHandle.WsOpen(workspaceFileSpec)) count = CountStoredAnalyses(dbHandle);
            dbHandle.WsClose();

            return count;
        }


        /// <summary>
        /// Count how many saved analyses items are presently stored in the target workspace.
        /// </summary>
        /// <param name="dbHandle">Input parameter - Handle to nav database object = see NavDb. Must be open before use.</param>
        /// <returns>Count of entries or -1 if failed</returns>
        public static int CountStoredAnalyses(NavDb dbHandle)
        {
            LastErrorMsg = String.Empty;

            int count;
            var tableNameCollection = new StringCollection();

            if (!dbHandle.TableCollection(tableNameCollection))
            {
                LastErrorMsg = String.Format(@"Table List Get failed: " + dbHandle.TxtStatus);
                count = -1;
            }
            else
            {
                count = 0;
                foreach (string s in tableNameCollection)
                {
                    DateTime creationDate, oldestOfThread, newestOfThread;
                    string links, tableType, additionalData, codeLoad, description, description2;
                    if (dbHandle.TableGet(s, out tableType, out creationDate, out oldestOfThread, out newestOfThread, out codeLoad,
                                          out links, out additionalData, out description, out description2))
                    {
                        // Only AN_ED and AN_TD tables are counted as stored analyses.
                        if (tableType == "AN_ED" || tableType == "AN_TD") count++;
                    }
                }
            }

            return (count);
        }


        /// <summary>
        /// Based on input parameters, find the table name that contains the desired analysis.
        /// </summary>
        /// <param name="taskName">Name of analysis to find, or '*' to wild card analysis name in search.</param>
        /// <param name="eventTable">Name of event table the analysis was composed from, or '*' to wild card table names in search.</param>
        /// <param name="terminationTable">Name of termination table the analysis was composed from, or '*' to wild card table names in search.</param>
        /// <param name="dbHandle">Handle to nav database.</param>
        /// <returns>The table name that matches input criteria, or String.Empty if no match.</returns>
        static string FindAnalysisTableEntry(string taskName, string eventTable, string terminationTable,
                                                    NavDb dbHandle)
        {
            var tableToUse = String.Empty;

            var tableNameCollection = new StringCollection();
            if (!dbHandle.TableCollection(tableNameCollection))
            {
                LastErrorMsg = String.Format(@"Table List Get failed: " + dbHandle.TxtStatus);
            }
            else
            {
                // The event and termination table names are captured exactly between ':' and the
                // next ';'. SaveDataSet writes no space after those colons, so the captured text
                // compares equal to the table name. '*' in any argument skips the comparison for
                // that field.
                var linkParserExpression = new Regex(@"Analysis:\s*(?<analysisName>.+?);.*EventTable:(?<eventTable>.*?);.*TerminationTable:(?<terminationTable>.*?);", RegexOptions.Singleline);
                foreach (var s in tableNameCollection)
                {
                    DateTime creationDate, oldestOfThread, newestOfThread;
                    string links, tableType, additionalData, codeLoad, description, description2;
                    if (dbHandle.TableGet(s, out tableType, out creationDate, out oldestOfThread, out newestOfThread, out codeLoad,
                                          out links, out additionalData, out description, out description2))
                    {
                        // Only AN_ED and AN_TD tables are searched. The shelf and counter routines
                        // have caching turned off in Analyze, so their types are never written
                        // here.
                        if (tableType != "AN_ED" && tableType != "AN_TD") continue;

                        Match m = linkParserExpression.Match(description);
                        // Returns the first table that matches. With wildcards, the order of the
                        // workspace table list decides which entry is returned.
                        if (!m.Success ||
                            (m.Groups["analysisName"].Value != taskName && taskName != "*") ||
                            (m.Groups["eventTable"].Value != eventTable && eventTable != "*") ||
                            (m.Groups["terminationTable"].Value != terminationTable && terminationTable != "*"))
                            continue;

                        tableToUse = s;
                        break;
                    }

                    // This line is reached only when TableGet fails. Non-analysis tables and
                    // non-matching descriptions 'continue' past it, and a match breaks out of the
                    // loop. The loop keeps scanning after a failure, so only the last failure
                    // message remains.
                    LastErrorMsg = String.Format(@"TableGet failed: " + dbHandle.TxtStatus);
                }
            }

            return tableToUse;
        }


        /// <summary>
        /// Load an analysis dataset and parameters from target table in a already-open workspace.
        /// </summary>
        /// <param name="taskName"></param>
        /// <param name="targetTableName">Table to load analysis from.</param>
        /// <param name="argsIn"></param>
        /// <returns>true if success.</returns>
        private bool LoadSavedDataSet(string taskName, string targetTableName, AnalysisParameters argsIn)
        {
            // Locate the table - user may have selected a stale link.
            _log.Message(String.Format(@"Attempting to load '{0}' analysis for event table: {1}, or termination table: {2}, from table: '{3}'",
                taskName, argsIn.eventTable, argsIn.terminationTable, targetTableName));

            if (string.IsNullOrEmpty(targetTableName))
            {
                // Referenced table not found - bad link - can't load.
                _log.Message(@"Target analysis table not found.");
                return false;
            }

            // Get the header record from the table.
            DateTime created, oldestOfThread, newestOfThread;
            string contents, status, codeTag, tableType, links, additionalData;
            if (!argsIn.dbHandle.TableGet(targetTableName, out tableType, out created, out oldestOfThread, out newestOfThread, out codeTag,
                 out links, out additionalData, out contents, out status))
            {
                _log.Message(@"TableGet failed: " + argsIn.dbHandle.TxtStatus);
                return false;
            }

            // Compare version of code that created saved data.
            var currentVersion = new Version(codeVersion);
            // The stored version string comes from codeVersion at save time, for example
            // "1.02.0034". Version parses that as 1.2.34, so the comparison is numeric per
            // component. A value that is not a version string makes this constructor throw.
            var storedVersion = new Version(additionalData);
            // Any version difference, older or newer, discards the cached table. This forces
            // regeneration so output from different code is never reused.
            if (currentVersion != storedVersion)
            {
                // Stored version is wrong - must be regenerated and ReSaved.
                _log.Message(@"Stored table was generated by older version: {0}. Discarding.", additionalData);
                DeleteSavedAnalysis(taskName, argsIn.dbHandle, argsIn.eventTable, argsIn.terminationTable);
                return false;
            }

            // Try to read the analysis parameters out of the newly loaded data record.
            var linkParserExpression = new Regex(@"(?<tag>\w+?):(?<data>.*?);", RegexOptions.Singleline);

            var m = linkParserExpression.Match(contents);
            var i = 0;
            // Parameters are reset before decoding, so tags missing from the record keep their
            // initialized defaults.
            argsIn.InitializeAnalysisVariables();
            while (m.Success)
            {
                i++;
                switch (m.Groups["tag"].Value)
                {
                    case "Analysis":
                        break;
                    case "Counting":
                        argsIn.columnNameForCounting = m.Groups["data"].Value;
                        break;
                    case "EventTable":
                        argsIn.eventTable = m.Groups["data"].Value;
                        break;
                    case "Expand":
                        argsIn.displayGridGroupExpanded = Boolean.Parse(m.Groups["data"].Value);
                        break;
                    case "ExpandLevel":
                        argsIn.displayGridGroupExpandLevel = Int32.Parse(m.Groups["data"].Value);
                        break;
                    case "Grid":
                        argsIn.displayAsGrid = Boolean.Parse(m.Groups["data"].Value);
                        break;
                    case "Group":
                        argsIn.displayGridInGroupBy = Boolean.Parse(m.Groups["data"].Value);
                        break;
                    case "Grouping":
                        {
                            // The format is "<count>-<name>," with every name, including the last,
                            // followed by a comma. For example, "2-Ctrl,Port," gives count 2 and
                            // the names "Ctrl" and "Port". A count of 0 ("0-") leaves the grouping
                            // list null, matching a null list at save time.
                            var s = m.Groups["data"].Value;              // <count>-<Col1 name>,<Col2 name>,
                            var n = s.IndexOf('-');
                            var numberOf = Int32.Parse(s.Substring(0, n));
                            if (numberOf == 0)
                            {
                                argsIn.columnNamesForGrouping = null;
                                break;
                            }
                            s = s.Substring(n + 1);
                            argsIn.columnNamesForGrouping = new string[numberOf];

                            for (n = 0; n < numberOf; n++)
                            {
                                // Relies on the trailing comma written by SaveDataSet after each
                                // name. If a comma is missing, IndexOf returns -1 and Substring
                                // throws.
                                var j = s.IndexOf(',');
                                argsIn.columnNamesForGrouping[n] = s.Substring(0, j);
                                s = s.Substring(j + 1);
                            }
                        }
                        break;
                    case "Indexing":
                        argsIn.columnNameForIndexing = m.Groups["data"].Value;
                        break;
                    case "RowHeight":
                        // A missing or unparsable row height falls back to 1.
                        argsIn.RowHeight = Int32.TryParse(m.Groups["data"].Value, out var tempRowHeight) ? tempRowHeight : 1;
                        break;
                    case "Results":
                        // Finding the right terminator is important.  Instead of a regex to
                        // be confused by embedded terminators, the terminator {text}; is recognized
                        // as the opening for the dataset to reappear.
                        argsIn.results = contents.Substring(m.Index + m.Groups["tag"].Value.Length + 1);

                        // See if terminated on a terminator, in which case we need to parse out the input text again,
                        // otherwise the results we recieved goes all the way to the end of the input stream.
                        if (argsIn.results.EndsWith(";"))
                            argsIn.results = argsIn.results.Substring(0, argsIn.results.Length - 1);
                        break;
                    case "Sorting":
                        argsIn.columnNameForSorting = m.Groups["data"].Value;
                        break;
                    case "Status":
                        argsIn.status = m.Groups["data"].Value;
                        break;
                    case "SummaryOnly":
                        argsIn.buildSummaryOnly = Boolean.Parse(m.Groups["data"].Value);
                        break;
                    case "TerminationTable":
                        argsIn.terminationTable = m.Groups["data"].Value;
                        break;
                    default:
                        // Unknown tags are logged and skipped, so records with extra tags still
                        // load.
                        _log.Message(@"Unrecognized TOT data field: " + m.Groups["tag"].Value);
                        break;
                }
                // Results is the last field; everything after it belongs to the results text.
                if (m.Groups["tag"].Value == "Results") break;
                m = m.NextMatch();
            }

            _log.Message(String.Format(@"Decoded {0} parameters from the TOT record.", i));

            // Read the table.
            argsIn.ds.Reset();
            if (argsIn.dbHandle.DatasetFill(argsIn.ds, targetTableName))
            {
                _log.Message(String.Format(@"Loaded {0} records from the table.", argsIn.ds.Tables[0].Rows.Count));
            }
            else
            {
                // A failed dataset read is fatal only for grid output. Text-only results load from
                // the header record alone.
                if (argsIn.displayAsGrid)
                {
                    _log.Message(@"DatasetFill failed: " + argsIn.dbHandle.TxtStatus);
                    return false;
                }

                _log.Message(@"No dataset to load.");
            }

            _log.Message(@"Load operation complete.");
            return (true);
        }

        /// <summary>
        /// Save analysis dataset and parameters to a new name in an already open workspace.
        /// </summary>
        /// <param name="taskName">Name of the analysis task performed.</param>
        /// <param name="argsIn">Analysis arguments to use.</param>
        private void SaveDataSet(string taskName, AnalysisParameters argsIn)
        {
            // If table already exists, choose a new name and then write.
            string newTable = GenerateNewTableName(argsIn.dbHandle);

            _log.Message(String.Format(@"Attempting to save '{0}' analysis to: {1}", taskName, newTable));

            // Skip saving any summary analyses.
            if (taskName == "<Summary Analysis>")
            {
                _log.Message(@"Save skipped on summary analysis type.");
                return;
            }

            // Make sure user didn't screw up calling parameters.
            if ((argsIn.ds == null) || (argsIn.dbHandle == null))
            {
                _log.Message(@"SaveDataSet parameter error, save aborted.");
                return;
            }

            // Save analysis dataset to a table.
            //
            // Map the dataset column types to database column types; anything unrecognized is stored as text.
            var htTypeMatching = new Hashtable();
            ArrayList textColumns;

            // With no tables in the dataset, no data table is created. Only the header record,
            // holding the parameters and the results text, is written.
            if (argsIn.ds.Tables.Count > 0)
            { // Construct the type matching hash table.
                textColumns = new ArrayList();
                foreach (DataColumn dc in argsIn.ds.Tables[0].Columns)
                {
                    string dataBaseType;
                    switch (dc.DataType.ToString())
                    {
                        case "System.DateTime":
                            dataBaseType = "DATETIME";
                            break;
                        case "System.Int32":
                            dataBaseType = "INT";
                            break;
                        case "System.Double":
                            dataBaseType = "DOUBLE";
                            break;
                        default:
                            dataBaseType = "TEXT";
                            // Only columns that fall through to TEXT are size-checked below.
                            // DateTime, Int32 and Double columns keep their fixed types.
                            textColumns.Add(dc.Caption);
                            break;
                    }
                    htTypeMatching.Add(dc.Caption, dataBaseType);
                }
            }
            else
            {
                textColumns = null;
            }

            if ((argsIn.ds.Tables.Count > 0) && (textColumns != null))
            { // See if any text data types are > 254, and if so, convert the column to memo.
                foreach (var t in textColumns)
                {
                    if (htTypeMatching[t].ToString().StartsWith("TEXT"))
                    {
                        // Starts at 1, so a column whose values are all empty still gets TEXT(1).
                        // For example, lengths 10 and 40 give TEXT(40), while any value over 255
                        // characters gives MEMO.
                        var maxLength = 1;

                        foreach (DataRow dr in argsIn.ds.Tables[0].Rows)
                        {
                            var length = dr[(string)t].ToString().Length;
                            if (maxLength < length) maxLength = length;
                            // Once one value exceeds 255, the column is MEMO regardless of the
                            // other rows, so scanning stops there.
                            if (length > 255) break;
                        }

                        htTypeMatching[t] = maxLength > 255 ? "MEMO" : String.Format("TEXT({0})", maxLength);
                    }
                }
            }

            // Start proper writing...
            _log.Message(@"Opening transaction.");
            // The table create, the row inserts and the header TableSet all run inside one
            // transaction. Any failure rolls back, so a partial cached analysis is never left
            // behind.
            var okStatus = argsIn.dbHandle.SqlExecute(@"BEGIN TRANSACTION");
            if (okStatus)
            {
                if (argsIn.ds.Tables.Count > 0)
                {
                    var sqlStatement = new SqlCommandBuilder();
                    sqlStatement.Append("CREATE TABLE [" + newTable + "]");
                    foreach (DataColumn dc in argsIn.ds.Tables[0].Columns)
                    {
                        sqlStatement.AddTypedParam(dc.Caption, htTypeMatching[dc.Caption].ToString());
                    }

                    _log.Message(@"Creating the new table.");
                    okStatus = argsIn.dbHandle.SqlExecute(sqlStatement.ToString());

                    if (okStatus)
                    {
                        _log.Message(@"Writing the records.");
                        foreach (DataRow dr in argsIn.ds.Tables[0].Rows)
                        {
                            sqlStatement.Initialize();
                            sqlStatement.Append(@"INSERT INTO " + newTable);

                            foreach (DataColumn dc in argsIn.ds.Tables[0].Columns)
                            {
                                var v = dr[dc.Caption].ToString();
                                // Empty values are left out of the INSERT, so that field is stored
                                // with the database's default for the column instead of an empty
                                // string.
                                if (!string.IsNullOrEmpty(v))
                                    sqlStatement.AddParam(dc.Caption, v);
                            }

                            okStatus = argsIn.dbHandle.SqlExecute(sqlStatement.ToString());
                            if (okStatus == false)
                            {
                                _log.Message(@"Record write failed: " + argsIn.dbHandle.TxtStatus);
                                break;
                            }
                        }
                    }
                    else
                    {
                        _log.Message(@"Table create failed: " + argsIn.dbHandle.TxtStatus);
                    }
                }

                if (okStatus)
                {
                    _log.Message(@"Write {0}. Updating the links.", argsIn.ds.Tables.Count > 0 ? "complete" : "skipped");
                    // Flush main parameters block...
                    // WARN: THIS CODE IS VERSIONED! IF YOU CHANGE ITS LEGACY, YOU MUST UPDATE THE VERSION TO PREVENT REUSING STALE STORED ANALYSES.
                    var columnNameCount = 0;
                    if (argsIn.columnNamesForGrouping != null)
                        columnNameCount = argsIn.columnNamesForGrouping.Length;

                    // The order and spelling of these tags must match the parser in
                    // LoadSavedDataSet and the lookup regex in FindAnalysisTableEntry. Analysis,
                    // EventTable and TerminationTable must come first, each followed by ';',
                    // because the lookup regex matches them in that order. Results must stay last:
                    // the loader takes everything after "Results:" up to the end of the record, so
                    // the results text may itself contain ';'.
                    var resultParams = String.Format(@"Analysis:{0}; EventTable:{1}; TerminationTable:{2}; SummaryOnly:{3}; Grid:{4}; Group:{5}; Expand:{6}; ExpandLevel:{7}; Grouping:{8}-",
                        taskName, argsIn.eventTable, argsIn.terminationTable, argsIn.buildSummaryOnly, argsIn.displayAsGrid,
                        argsIn.displayGridInGroupBy, argsIn.displayGridGroupExpanded, argsIn.displayGridGroupExpandLevel, columnNameCount);

                    for (var i = 0; i < columnNameCount; i++) { resultParams += String.Format(@"{0},", argsIn.columnNamesForGrouping[i]); }

                    resultParams += String.Format(@"; Sorting:{0}; Counting:{1}; Indexing:{2}; Status:{3}; RowHeight:{4}; Results:{5};",
                        argsIn.columnNameForSorting, argsIn.columnNameForCounting, argsIn.columnNameForIndexing, argsIn.status, argsIn.RowHeight, argsIn.results);

                    // collect data from source analysis event table for the newly formed analyses table
                    DateTime created, oldestOfThread, newestOfThread;
                    string codeTag, message, unused;
                    // Only created, oldest, newest, codeTag and message are read. The
                    // other outputs all go to unused.
                    okStatus = argsIn.dbHandle.TableGet(argsIn.eventTable, out unused, out created, out oldestOfThread, out newestOfThread, out codeTag, out unused, out unused, out message, out unused);
                    if (!okStatus)
                    {
                        _log.Message(@"TableGet for source table failed: " + argsIn.dbHandle.TxtStatus);
                        // on failure to get data, write the following defaults
                        _log.Message(@"Assuming default values for table information.");
                        oldestOfThread = newestOfThread = DateTime.MinValue;
                        // These fallback values let the save go ahead when the source table header
                        // cannot be read.
                        codeTag = @"50001FE100000000";
                    }
                    // The header stores the table type from the last
                    // GetAnalysisProcedureListForType call, the links field as the table's own
                    // name, codeVersion as additional data for the load-time version check, and
                    // resultParams as the description searched by FindAnalysisTableEntry.
                    okStatus = argsIn.dbHandle.TableSet(newTable, _analysisTableType, DateTime.Now, oldestOfThread,
                                                        newestOfThread, codeTag, newTable, codeVersion, resultParams, String.Empty);
                    if (!okStatus)
                        _log.Message(@"Final TableSet failed: " + argsIn.dbHandle.TxtStatus);
                }

                if (okStatus)
                {
                    _log.Message(@"Successful save, closing transaction.");
                    okStatus = argsIn.dbHandle.SqlExecute(@"COMMIT");
                    if (!okStatus)
                    {
                        _log.Message(@"Commit failed: " + argsIn.dbHandle.TxtStatus);
                    }
                }
                else
                {
                    _log.Message(@"Rolling back transaction.");
                    if (!argsIn.dbHandle.SqlExecute(@"ROLLBACK TRANSACTION"))
                        _log.Message(@"Rollback failed: " + argsIn.dbHandle.TxtStatus);
                }
            }
            else
            {
                _log.Message(@"Open failed: " + argsIn.dbHandle.TxtStatus);
            }
            _log.Message(@"Save operation complete.");
        }

        /// <summary>
        /// Create a unique table name for saving new table. Does not support checking for an in progress open within the workspace your accessing. ONLY CHECKS MADE ARE FOR EXISTING TABLE NAMES...
        /// </summary>
        /// <param name="dbHandle">Handle to open database to check existing tables for a duplicate name.</param>
        /// <returns>Suggested name of new table that does not yet exist in the table list.</returns>
        String GenerateNewTableName(NavDb dbHandle)
        {
            var d = DateTime.Now;
            String table;
            do
            {
                // Names have one-second resolution, as the type prefix plus "_" plus 14 digits. If
                // a table with that name exists, the timestamp moves forward one second and is
                // tried again, so saves within the same second still get distinct names.
                table = _analysisTableType + "_" + d.ToString("yyyyMMddHHmmss");
                if (!dbHandle.TableExists(table))
                    continue;
                d = d.AddSeconds(1);
                table = String.Empty;
            } while (String.IsNullOrEmpty(table));

            return (table);
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets/Sets configuration parameter for link links active/inactive so you don't have to render the viewed text to turn them off if you need to print later.
        /// <para>NOTE: NOT INTENDED TO BE USED WITH CACHED ANALYSES - NEED CACHE CONTROL WITH USER FEEDBACK ADDED FIRST.</para>
        /// </summary>
        public bool LinksActive
        {
            set { linksActive = value; }
            get { return (linksActive); }
        }

        /// <summary>
        /// Get a list of all routines that can be performed for event advisories and their categories of operation.
        /// 
        /// <para>NOTE: NOT INTENDED TO BE USED WITH CACHED ANALYSES</para>
        /// </summary>
        /// <returns>Array of routines - each holds the routine name and routine category.</returns>
        public AnalysisRoutine[] GetEventAnalysisProcedureList
        {
            get { return (routineList_EventTables); }
        }

        /// <summary>
        /// Get a list of all routines that can be performed for term advisories and their categories of operation.
        /// 
        /// <para>NOTE: NOT INTENDED TO BE USED WITH CACHED ANALYSES</para>
        /// </summary>
        /// <returns>Array of routines - each holds the routine name and routine category.</returns>
        public AnalysisRoutine[] GetTermAnalysisProcedureList
        {
            get { return (routineList_TermTables); }
        }

        /// <summary>
        /// Returns the grouping column names recommended by the last analysis.
        /// </summary>
        /// <returns>Array of strings containing the grouping column names in order.</returns>
        public string[] GetColumnList
        {
            get { return args.columnNamesForGrouping; }
        }

        /// <summary>
        /// Get latest result or status message from analysis routine.
        /// </summary>
        /// <returns>String contents of status field.</returns>
        public string Status
        {
            get { return (args.status); }
        }

        /// <summary>
        /// Get dataset from analysis when get as grid true.
        /// </summary>
        /// <returns>DataSet which contains the results of the analysis.</returns>
        public DataSet GetDataSet
        {
            get { return (args.ds); }
        }


        /// <summary>
        /// Get results text from analysis.
        /// </summary>
        /// <returns>string with contents for display on edit window.</returns>
        public string GetResults
        {
            get { return (args.results); }
        }


        /// <summary>
        /// Indicates the suggested analysis output should actually display as a grid.
        /// 
        /// <para>Note that you must call this after perfoming an analysis. It should
        /// usually be called before GetDataSet to copy the returned dataset.</para>
        /// 
        /// <para>CAUTION RECOMMEND CALLING THIS BEFORE SETTING GROUP BY - OTHERWISE THERE IS A GOOD CHANCE YOUR COLUMN DISPLAY POSITIONS WILL BE JUMBLED! WRITE HARD CODE TO SORT THEM BACK AFTER BINDING IS COMPLETE!</para>
        /// 
        /// <para>NOTE: This is not intended to be used with cached analyses.</para>
        /// </summary>
        /// <returns>True if analysis should be drawn on a grid,false if is should be drawn on an edit control</returns>
        public bool DisplayAsGrid
        {
            get { return (args.displayAsGrid); }
        }


        /// <summary>
        /// Discover if the output dataset can be used in a DataGridView's grouping mode without any additional preparation.
        /// Meant to be used when this.DisplayAsGrid == true.
        /// </summary>
        /// <returns>True if output dataset must be used in a group-by style older, in which case the caller may wish to ignore the other preparation suggestions.</returns>
        public bool RecommendGroupByView
        {
            get { return (args.displayGridInGroupBy); }
        }


        /// <summary>
        /// Discover if the suggested sort column name.
        /// Meant to be used when this.DisplayAsGrid == true.
        /// </summary>
        /// <returns>Returns a string with the column name to sort (if any).</returns>
        public string SortColumn
        {
            get { return (args.columnNameForSorting); }
        }

        /// <summary>
        /// Discover if the results should be displayed in an expanded or collapsed mode.
        /// Meant to be used when this.DisplayAsGrid == true and this.RecommendGroupByView == true.
        /// </summary>
        /// <returns>True if "Expanded" behavior is recommended by analysis, false for collapsed sections.</returns>
        public bool RecommendExpanded
        {
            get { return (args.displayGridGroupExpanded); }
        }


        /// <summary>
        /// Discover if there are any sections that should be collapsed or expanded initially.
        /// Meant to be used when this.DisplayAsGrid == true and this.RecommendGroupByView == true.
        /// </summary>
        /// <remarks>Level zero will expand all the top-level sections, level one will expand all the
        /// top two levels etc. Remember, this is a recommendation only.</remarks>
        /// <returns>Group level to expand similarly to the # of rows in Excel (level zero means only expand  top-level rows).</returns>
        public int ExpandLevel
        {
            get { return (args.displayGridGroupExpandLevel); }
        }


        /// <summary>
        /// Discover the suggested column name this view can be sorted by (transposed row results collected in the dataset) to count the results.
        /// Meant to be used when this.DisplayAsGrid == true and this.RecommendGroupByView == true.
        /// </summary>
        /// <returns>Table column name to summarize counting rows by. NOTE: If no column name is suggested, there will not be an assigned summarize column.</returns>
        public string CountColumn
        {
            get { return (args.columnNameForCounting); }
        }


        /// <summary>
        /// Returns a recommended or last-used row height value for rendering this analysis on a data grid.
        /// </summary>
        /// <returns>Row height value in pixels.</returns>
        public int RowHeight
        {
            get { return (args.RowHeight); }
        }

        #endregion

        /// <summary>
        /// Is this a live analysis that supports links or not?
        /// </summary>
        /// <returns>true if link field exists in dataset.</returns>
        public bool IsLinked()
        {
            var linkexists = false;
            // Requires at least one table in the dataset. Indexing Tables[0] throws when there are
            // none.
            if (args.ds.Tables[0].Columns.Contains(@"Analysis Link")) linkexists = true;
            return linkexists;
        }


        /// <summary>
        /// Get the type of analysis table present.
        /// </summary>
        /// <returns>Analysis table type.</returns>
        public string AnalysisType
        {
            get { return _analysisTableType; }
        }


        /// <summary>
        /// Gets the description annotation from enumeration's field.
        /// <para>
        /// Usage: string s = Analysis.GetEnumDesc(Analysis.AnalysisCategory.System_Level)
        /// s should == "System Level" which is the description annotated on the field in the enumeration.</para>
        /// </summary>
        /// <param name="e">Enumeration field to process for description string.</param>
        /// <returns>Description of the field in string form.</returns>
        public static string GetEnumDesc(Enum e)
        {
            var fi = e.GetType().GetField(e.ToString());

            var attributes = (System.ComponentModel.DescriptionAttribute[])fi.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);

            // Fields without a Description attribute fall back to the enum member name.
            return (attributes.Length > 0) ? attributes[0].Description : e.ToString();
        }
    }
}
