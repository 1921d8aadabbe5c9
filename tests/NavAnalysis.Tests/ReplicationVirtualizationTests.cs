/*
 * Runs the replication and virtualization routines over small event tables and checks what they
 * report. Each test builds an event table in a Workspace and adds events as field and value pairs
 * through ws.Event. It then runs one routine by name through ws.Run and checks two things: the
 * summary text in GetResults and the rows of the first table in GetDataSet. The identifiers share
 * one leading part, so they differ only in their last digits. Systems seeds the controller and
 * node WWN events that the pair labels are built from. The last test calls Analysis.Analyze
 * directly on an empty table for every routine.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace NavAnalysis.Tests
{
    /// <summary>
    /// The Data Replication and Virtualization routines through Analysis.Analyze, each on an event
    /// table whose rows reach its findings.
    /// </summary>
    public class ReplicationVirtualizationTests
    {
        /// <summary>
        /// Most identifiers below are this prefix plus eight more digits. System2 and the second
        /// group in the first test differ earlier in the string, so they stand for ids from a
        /// second storage system.
        /// </summary>
        private const string Prefix = "600508B4000138A70000F000";
        private const string Dg = Prefix + "00000100";
        private const string Dg2 = Prefix + "00000101";
        private const string Ld = Prefix + "00002A10";
        private const string Ld2 = Prefix + "00002A20";
        private const string Ld3 = Prefix + "00002A30";
        private const string Scvd = Prefix + "00001A10";
        private const string System1 = Prefix + "00000000";
        private const string System2 = "600508B4000299990000F00000000000";
        /// <summary>
        /// Node WWNs for the two systems. Assertions expect them printed in groups of four joined
        /// by dashes: for example, 50001FE1500B8680 comes out as 5000-1FE1-500B-8680.
        /// </summary>
        private const string Wwn1 = "50001FE1500B8680";
        private const string Wwn2 = "50001FE1500C1230";

        /// <summary>
        /// Every event is placed at a fixed offset from this shared start, so the time order of
        /// events is set by the offsets and not by the order of the calls.
        /// </summary>
        private static readonly DateTime T0 = Workspace.T0;

        /// <summary>
        /// Flattens the first table of the result data set into an array so tests can index, filter
        /// and count rows. It indexes Tables[0] without a check, so it is only used where the
        /// routine produced a table.
        /// </summary>
        private static DataRow[] Rows(Analysis analysis)
        {
            return analysis.GetDataSet.Tables[0].Rows.Cast<DataRow>().ToArray();
        }

        /// <summary>Storage system events that name a controller and each system's node WWN.</summary>
        private static void Systems(Workspace ws, string system1, string system2)
        {
            // The first event links Wwn1 to the controller of system1. The next two give each
            // system's remote node WWN one minute apart, which is what lets rows name a local and
            // a remote system. The path tests pass lowercased ids here and still get the same
            // labels.
            ws.Event("0304000a", T0, "Extra", "controller: " + Wwn1 + "; storage system: " + system1 + ";");
            ws.Event("094c000e", T0.AddMinutes(1), "Extra", "remote node: " + Wwn1 + "; storage system uuid: " + system1 + ";");
            ws.Event("094c000e", T0.AddMinutes(2), "Extra", "remote node: " + Wwn2 + "; storage system uuid: " + system2 + ";");
        }

        [Fact]
        public void DrGroupLifeCyclePairsGroupsByTheirCommonGroup()
        {
            // The two groups sit on different systems but name the same common replication group
            // in their 0c1a000c events. The assertions rely on that to report them as one pair.
            const string group1 = Prefix + "0000B010";
            const string group2 = "600508B4000299990000F0000000B020";
            const string common = Prefix + "0000B0FF";
            using (var ws = new Workspace())
            {
                ws.EventTable();
                Systems(ws, System1, System2);
                // The Reason text sets group1's mode to source; group2's matching event at minute
                // 30 sets destination.
                ws.Event("0946000e", T0.AddMinutes(10), "WWID", group1, "Reason", "Mode: source;");
                // Each group names the other system as its destination, so group1 points at
                // System2 and group2 points at System1.
                ws.Event("0c1a000c", T0.AddMinutes(20), "WWID", group1,
                    "Extra", "data replication group: " + common + "; data replication destination storage system: " + System2 + ";");
                ws.Event("0946000e", T0.AddMinutes(30), "WWID", group2, "Reason", "Mode: destination;");
                ws.Event("0c1a000c", T0.AddMinutes(40), "WWID", group2,
                    "Extra", "data replication group: " + common + "; data replication destination storage system: " + System1 + ";");
                // This event ties Ld to disk group Dg and to Scvd. The 0979000f event then names
                // Scvd under group1, and that is how Ld gets into group1's rows.
                ws.Event("0934000e", T0.AddMinutes(50), "WWID", Dg, "UUID1", Ld, "UUID2", Scvd);
                ws.Event("0979000f", T0.AddMinutes(55), "WWID", group1, "Extra", "Storage System Virtual Disk: " + Scvd + ";");

                var analysis = ws.Run("DR Group Life Cycle");

                Assert.Contains("2 EVA Systems evaluated.", analysis.GetResults);
                Assert.Contains("2 Data Replication Groups identified.", analysis.GetResults);
                var rows = Rows(analysis);
                // All 12 rows are checked by count. Six carry the local pair label, so the other
                // six carry a different pair label.
                Assert.Equal(12, rows.Length);
                var local = rows.Where(r => (string)r["EVA Pair"] == "Local (5000-1FE1-500B-8680) - Remote (5000-1FE1-500C-1230)").ToArray();
                Assert.Equal(6, local.Length);
                Assert.All(local, r => Assert.Equal("(" + group1 + ") -> (" + group2 + ")", r["DR Group Pair"]));
                // For the local pair, group1's three events come first as Source, then a separator
                // row, then group2's two events as Destination.
                Assert.Equal(new[] { "Source", "Source", "Source", ">>> Remote events >>>", "Destination", "Destination" },
                    local.Select(r => (string)r["Mode"]));
                Assert.Equal("DR Log State/Activities Analysis-" + group1, local[0]["Analysis Link"]);
                // local[2] is the 0979000f event. Its link names Ld, found through the Scvd id the
                // event carries, and not group1.
                Assert.Equal("Virtual Disk Report Analysis-" + Ld, local[2]["Analysis Link"]);
            }
        }

        [Fact]
        public void DrGroupRoleTransitionsSetTheGroupsMode()
        {
            const string group = Prefix + "0000B010";
            using (var ws = new Workspace())
            {
                // Firmware is left out of these rows, so it reads as DB null.
                ws.Table("Events", "ED", Workspace.EventColumns.Replace(" NOT NULL DEFAULT '10001000'", ""), T0, T0.AddDays(1));
                // Three events on one group with no Systems events and no replication group event,
                // so the remote side of the pair stays Unknown.
                ws.Event("0c12000c", T0, "WWID", group);
                ws.Event("0c11000c", T0.AddMinutes(10), "WWID", group);
                ws.Event("0c09620c", T0.AddMinutes(20), "WWID", group);

                var analysis = ws.Run("DR Group Life Cycle");

                var rows = Rows(analysis);
                // The first event leaves the group as Source, the second switches it to
                // Destination, and the third keeps Destination.
                Assert.Equal(new[] { "Source", "Destination", "Destination" }, rows.Select(r => (string)r["Mode"]));
                Assert.All(rows, r => Assert.Equal("(" + group + ") <- (Unknown)", r["DR Group Pair"]));
            }
        }

        [Fact]
        public void DrLogFindsEachGroupsLogDiskAndMode()
        {
            const string group1 = Prefix + "0010B010";
            const string log1 = Prefix + "00122A10";
            const string group2 = Prefix + "0020B020";
            using (var ws = new Workspace())
            {
                ws.EventTable();
                Systems(ws, System1, System2);
                // log1 is created one minute before group1's first event. The assertions expect
                // the routine to assign log1 to group1. group2 gets no log event, so its log reads
                // Unknown.
                ws.Event("09030005", T0.AddMinutes(10), "WWID", log1, "Reason", "State: Normal --> Creation in progress;");
                ws.Event("0946000e", T0.AddMinutes(11), "WWID", group1);
                // A single state event. group1 ends up with two rows: the minute-11 row shows
                // Synchronous and this row shows Asynchronous.
                ws.Event("0975000f", T0.AddMinutes(20), "WWID", group1,
                    "Reason", "Actual state: Synchronous --> Asynchronous; Async rundown: On --> Off;");
                ws.Event("0946000e", T0.AddMinutes(30), "WWID", group2);
                ws.Event("0c09620c", T0.AddMinutes(40), "WWID", group2, "Description", "0c09620c; Data Replication Log reset");

                var analysis = ws.Run("DR Log State/Activities");

                // Two log disks are counted even though only group1 has a known log id, so each
                // group counts once.
                Assert.Contains("2 Data Replication Log Disk analyzed.", analysis.GetResults);
                var rows = Rows(analysis);
                // Four rows, two per group. The log creation and the Systems events add no rows of
                // their own.
                Assert.Equal(4, rows.Length);
                Assert.All(rows, r => Assert.Equal("5000-1FE1-500B-8680", r["EVA System"]));
                var first = rows.Where(r => (string)r["DR Group"] == group1).ToArray();
                Assert.Equal(new[] { log1, log1 }, first.Select(r => (string)r["DR Log UUID"]));
                Assert.Equal(new[] { "Synchronous", "Asynchronous" }, first.Select(r => (string)r["Operational Mode"]));
                Assert.Equal("DR Group Life Cycle Analysis-" + group1, first[0]["Analysis Link"]);
                var second = rows.Where(r => (string)r["DR Group"] == group2).ToArray();
                Assert.Equal(new[] { "Unknown", "Unknown" }, second.Select(r => (string)r["DR Log UUID"]));
                // The row keeps only the text after the event code and "; ": "0c09620c; Data
                // Replication Log reset" becomes "Data Replication Log reset".
                Assert.Equal("Data Replication Log reset", second[1]["Description"]);
            }
        }

        [Fact]
        public void DrPathCountsTunnelEventsAndPullsInHostPortErrors()
        {
            // Lowercased ids are passed throughout, yet the EVA Pair labels still match the
            // uppercase WWN forms.
            var system1 = System1.ToLower();
            var system2 = System2.ToLower();
            using (var ws = new Workspace())
            {
                ws.EventTable();
                Systems(ws, system1, system2);
                ws.Event("0c0b000c", T0.AddMinutes(10), "Port", "FP1", "WWID", system2, "Description", "0c0b000c; Data Replication Path opened");
                // A host port error on FP1 falls between the opening at minute 10 and the closing
                // at 1230 seconds (20.5 minutes).
                ws.Event("42000008", T0.AddMinutes(20), "Port", "FP1", "Description", "42000008; Host port link down");
                ws.Event("0c0c000c", T0.AddSeconds(1230), "Port", "FP1", "WWID", system2, "Description", "0c0c000c; Data Replication Path closed");
                // A poll on FP2 whose sent and received times are 5 seconds apart. The row's Extra
                // reports that gap as 00:00:05.
                ws.Event("0c160016", T0.AddMinutes(30), "Port", "FP2", "Extra", "sender: " + system2 + "; receiver: " + system1 + ";",
                    "Reason", "sent: 2011-03-01 12:30:00; received: 2011-03-01 12:30:05;",
                    "Description", "0c160016; Data Replication Path time report message");
                ws.Event("0c0b000c", T0.AddMinutes(40), "Port", "FP1", "WWID", system2, "Description", "0c0b000c; Data Replication Path opened");

                var analysis = ws.Run("DR Path/Connection Activities");

                var results = analysis.GetResults;
                Assert.Contains("1 Unique EVA Pair Analyzed.", results);
                Assert.Contains("2 Unique Path/Connections Found.", results);
                Assert.Contains("2 Tunnel Opening Events.", results);
                Assert.Contains("1 Tunnel Closure Event.", results);
                Assert.Contains("1 Peer Poll Event.", results);
                Assert.Contains("1 Host Port Error Related Event.", results);
                var rows = Rows(analysis);
                Assert.Equal(5, rows.Length);
                Assert.All(rows, r => Assert.Equal("Local (5000-1FE1-500B-8680) - Peer (5000-1FE1-500C-1230)", r["EVA Pair"]));
                // Row order: opened (minute 10), closed (20.5), the host port error with an empty
                // Action (minute 20, placed after the closure), polled (30), opened (40).
                Assert.Equal(new[] { "Opened", "Closed", "", "Polled", "Opened" }, rows.Select(r => r["Action"].ToString()));
                Assert.Equal("42000008; Host port link down", rows[2]["Description"]);
                Assert.Equal("Send/Recv Timespan (hh/mm/ss): 00:00:05", rows[3]["Extra"]);
                // Both openings carry the same tunnel label, although neither opening event itself
                // names FP2.
                Assert.Equal("Local (8680 M/FP1) - Peer (Top/FP2)", rows[0]["DR Tunnel Information (Controller/Port)"]);
                Assert.Equal("Local (8680 M/FP1) - Peer (Top/FP2)", rows[4]["DR Tunnel Information (Controller/Port)"]);
            }
        }

        [Fact]
        public void DrPathPullsEachHostPortErrorInOnce()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                Systems(ws, System1.ToLower(), System2.ToLower());
                var peer = System2.ToLower();
                // Systems adds three events first, so these four get Seq # 4 to 7 in insert order.
                ws.Event("0c0c000c", T0.AddMinutes(10), "Port", "FP1", "WWID", peer, "Description", "0c0c000c; Data Replication Path closed");
                ws.Event("42000008", T0.AddSeconds(620), "Port", "FP1", "Description", "42000008; Host port link down");
                ws.Event("42010008", T0.AddSeconds(640), "Port", "FP1", "Description", "42010008; Host port link failed");
                ws.Event("0c0c000c", T0.AddMinutes(11), "Port", "FP1", "WWID", peer, "Description", "0c0c000c; Data Replication Path closed");

                var analysis = ws.Run("DR Path/Connection Activities");

                Assert.Contains("2 Tunnel Closure Events.", analysis.GetResults);
                Assert.Contains("2 Host Port Error Related Events.", analysis.GetResults);
                // Trace: the close at minute 10 is 4, the error at 620 s is 5, the error at 640 s
                // is 6, and the close at minute 11 is 7. Both errors fall near both closures, yet
                // each appears once, after the two closures.
                Assert.Equal(new[] { 4, 7, 5, 6 }, Rows(analysis).Select(r => (int)r["Seq #"]));
            }
        }

        [Fact]
        public void DiskGroupEventsAttachEventsToTheirDiskGroup()
        {
            const string volume = Prefix + "00000410";
            using (var ws = new Workspace())
            {
                ws.EventTable();
                // This event names Dg and a volume, and its Alerts value makes it the single alert
                // counted.
                ws.Event("0709b515", T0, "WWID", Dg, "Extra", "Volume: " + volume + ";", "Alerts", "Disk group out of space");
                // This event carries only the volume. It is filed under Dg through that volume.
                ws.Event("090d0005", T0.AddMinutes(10), "Extra", "Volume: " + volume + ";");
                // No disk group or volume, so the row is filed under Unknown. That Unknown is the
                // second of the two disk groups counted.
                ws.Event("0c09620c", T0.AddMinutes(20));
                // A drive-style WWID. It is neither counted as a disk group event nor given a row.
                ws.Event("06020009", T0.AddMinutes(30), "WWID", "2000000C50A1B2C3");

                var analysis = ws.Run("Disk Group Events");

                Assert.Contains("2 unique disk groups found.", analysis.GetResults);
                Assert.Contains("3 'disk group' events found.", analysis.GetResults);
                Assert.Contains("1 'alert' event found.", analysis.GetResults);
                // The disk group is printed lowercased, even though it was inserted in uppercase.
                Assert.Equal(new[] { Dg.ToLower() + " 0709b515", Dg.ToLower() + " 090d0005", "Unknown 0c09620c" },
                    Rows(analysis).Select(r => r["Disk Group"] + " " + r["Event Code"]));
            }
        }

        [Fact]
        public void DiskGroupLevelingPairsRunsAndStopsOneAtABoot()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                // Dg has a start and a completion one hour apart, which gives one Success row with
                // a one-hour Duration.
                ws.Event("07020015", T0, "UUID1", Dg, "Reason", "Leveling started;");
                ws.Event("07030015", T0.AddHours(1), "UUID1", Dg, "Reason", "Leveling completed;");
                ws.Event("07020015", T0.AddHours(2), "UUID1", Dg2, "Reason", "Leveling started;");
                // A boot event at minute 130. It closes Dg2's open start from minute 120 and is
                // not counted among the 4 events analyzed.
                ws.Event("0303000a", T0.AddMinutes(130));
                // Dg2 starts again after the boot with no completion, so it stays an Unmatched
                // Start. Both Dg2 rows count as unmatched.
                ws.Event("07020015", T0.AddHours(3), "UUID1", Dg2, "Reason", "Leveling started;");

                var analysis = ws.Run("Disk Group Leveling");

                Assert.Contains("4 events analyzed.", analysis.GetResults);
                Assert.Contains("2 unique identifiers found.", analysis.GetResults);
                Assert.Contains("1 successful sequences identified.", analysis.GetResults);
                Assert.Contains("2 unmatched events identified.", analysis.GetResults);
                var rows = Rows(analysis);
                var success = rows.Single(r => (string)r["UUID1"] == Dg);
                Assert.Equal("Success", success["Status"]);
                Assert.Equal(TimeSpan.FromHours(1), success["Duration"]);
                var dg2 = rows.Where(r => (string)r["UUID1"] == Dg2).ToArray();
                Assert.Equal(new[] { "Unknown", "Unmatched Start" }, dg2.Select(r => (string)r["Status"]));
                Assert.Equal("Stopped at Boot", dg2[0]["Reason"]);
                // The boot is the fourth inserted event, so it is given as the finish sequence.
                // The Duration runs from 120 to 130 minutes.
                Assert.Equal(4, dg2[0]["Finish Seq #"]);
                Assert.Equal(TimeSpan.FromMinutes(10), dg2[0]["Duration"]);
            }
        }

        [Fact]
        public void DiskGroupLevelingPairsRunsWithoutReason()
        {
            using (var ws = new Workspace())
            {
                // Removing the NOT NULL default lets Reason hold nulls. Start and completion still
                // pair, by event code alone.
                ws.Table("Events", "ED", Workspace.EventColumns.Replace(" NOT NULL DEFAULT ''", ""), T0, T0.AddDays(1));
                ws.Event("07020015", T0, "UUID1", Dg, "Reason", null);
                ws.Event("07030015", T0.AddHours(1), "UUID1", Dg, "Reason", null);

                var analysis = ws.Run("Disk Group Leveling");

                Assert.Contains("1 successful sequences identified.", analysis.GetResults);
                Assert.Equal("Success", Rows(analysis).Single()["Status"]);
            }
        }

        [Fact]
        public void EbitsReportsBlocksSetAndNotCleared()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                // Only Ld is tied to a disk group, through the Extra text. Ld2 has no such event
                // and shows as Unknown Source Disk Group.
                ws.Event("0934000e", T0, "WWID", Dg, "UUID1", Ld, "Extra", "Disk Group: " + Dg + ";");
                ws.Event("070e0015", T0.AddMinutes(10), "UUID1", Ld, "UUID2", "0012ABCD", "Reason", "Bad block bit set;");
                // Ld2's block is set and then cleared, so only Ld is named in the summary. All
                // three events still give rows, with UUID2 shown as the LBA.
                ws.Event("070e0015", T0.AddMinutes(20), "UUID1", Ld2, "UUID2", "00000100", "Reason", "Bad block bit set;");
                ws.Event("070e0015", T0.AddMinutes(30), "UUID1", Ld2, "UUID2", "00000100", "Reason", "Bad block bit cleared;");

                var analysis = ws.Run("Ebits");

                Assert.Equal("Ebits Summary:\r\n  Logical disk [" + Ld + "] have bad blocks that were not cleared.\r\n", analysis.GetResults);
                Assert.Equal(new[]
                {
                    Dg + " " + Ld + " 0012ABCD",
                    "Unknown Source Disk Group " + Ld2 + " 00000100",
                    "Unknown Source Disk Group " + Ld2 + " 00000100"
                }, Rows(analysis).Select(r => r["Disk Group"] + " " + r["Vdisk"] + " " + r["LBA"]));
            }
        }

        [Fact]
        public void MigrateReconstructRevertCountsEachRecoveryOnce()
        {
            const string volume = Prefix + "00000410";
            using (var ws = new Workspace())
            {
                ws.EventTable();
                foreach (var i in new[] { 0, 1, 2, 3 })
                {
                    // Statuses alternate: failed at minutes 0 and 20, success at 10 and 30. Each
                    // failure followed by a success counts as one recovery, so there are 4
                    // successes, 2 recovered and 0 failures.
                    ws.Event("07050015", T0.AddMinutes(10 * i), "UUID1", volume, "UUID2", "2000000C50A1B2C3",
                        "Reason", "State: Reconstructing; Status: " + (i % 2 == 0 ? "failed" : "success") + ";");
                }

                var analysis = ws.Run("Migrate/Reconstruct/Revert");

                Assert.Contains("4 completed successfully (2 recovered from errors).", analysis.GetResults);
                Assert.Contains("0 completed with failure.", analysis.GetResults);
            }
        }

        [Fact]
        public void RssSplitMergePairsStartsWithTheirFinish()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                // Dg's split start and finish are 10 minutes apart, so they pair into one Success
                // row. Dg2's merge has no finish and stays unmatched.
                ws.Event("03090018", T0, "WWID", Dg, "Reason", "Split started; Target Redundant Storage Set: 0003;");
                ws.Event("030a0018", T0.AddMinutes(10), "WWID", Dg, "Reason", "Split finished; Target Redundant Storage Set: 0003;");
                ws.Event("07060015", T0.AddMinutes(20), "WWID", Dg2, "Reason", "Merge started; Target Redundant Storage Set: 0004;");

                var analysis = ws.Run("RSS Split/Merge");

                Assert.Contains("3 events analyzed.", analysis.GetResults);
                Assert.Contains("2 unique Disk Group identifiers found.", analysis.GetResults);
                Assert.Contains("1 successful sequences identified.", analysis.GetResults);
                Assert.Contains("1 unmatched event identified.", analysis.GetResults);
                var rows = Rows(analysis);
                var split = rows.Single(r => (string)r["WWID"] == Dg);
                Assert.Equal("Success", split["Status"]);
                Assert.Equal(TimeSpan.FromMinutes(10), split["Duration"]);
                Assert.Equal("Unmatched Start", rows.Single(r => (string)r["WWID"] == Dg2)["Status"]);
            }
        }

        [Fact]
        public void SnapshotAndSnapcloneAreListedUnderTheirParent()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                // Extra text that names Ld2 as parent. It is shared by the snapshot and the
                // snapclone creations.
                var parent = "parent logical disk: " + Ld2 + "; Disk Group: " + Dg + ";";
                // Records Ld2 in disk group Dg. Every row then shows Ld2 as an active, regular
                // source.
                ws.Event("0934000e", T0, "WWID", Dg, "UUID1", Ld2, "UUID2", Dg);
                ws.Event("0948000e", T0.AddMinutes(5), "UUID1", Ld, "UUID2", Dg, "Extra", parent, "Reason", "Snapshot created;");
                // A presentation event that names Ld only as UUID3. It is still listed as the
                // snapshot's LUN Presentation row.
                ws.Event("0937000e", T0.AddMinutes(6), "UUID3", Ld);
                ws.Event("0949000e", T0.AddMinutes(10), "UUID1", Ld3, "Extra", parent);
                // An unshare that names Ld3 and its parent. It is counted under the snapclone in
                // the summary.
                ws.Event("090c0005", T0.AddMinutes(20), "WWID", Ld3, "Extra", "parent logical disk: " + Ld2 + ";");

                var analysis = ws.Run("Snapshot/Snapclone/MirrorClone");

                Assert.Equal("Snapshot/Snapclone/MirrorClone Summary:\r\n  1 snapshot.\r\n  1 snapclone\r\n" +
                    "    1 snapclone unshare event.\r\n  1 presentation event.\r\n", analysis.GetResults);
                var rows = Rows(analysis);
                Assert.All(rows, r => Assert.Equal(Ld2 + " (Active)", r["Source Vdisk"]));
                Assert.All(rows, r => Assert.Equal("Regular/Original", r["Source Vdisk Category"]));
                Assert.Equal(new[]
                {
                    "SnapShot " + Ld + " Created", "SnapShot " + Ld + " LUN Presentation",
                    "SnapClone " + Ld3 + " Created", "SnapClone " + Ld3 + " Unshared"
                }, rows.Select(r => r["Type"] + " " + r["UUID"] + " " + r["Action"]));
            }
        }

        [Fact]
        public void SnapcloneUnshareMovesOnlyThatCloneToItsParent()
        {
            const string ld4 = Prefix + "00002A40";
            using (var ws = new Workspace())
            {
                ws.EventTable();
                // The creations name no parent, so both clones are first filed under an unknown one.
                ws.Event("0934000e", T0, "WWID", Dg, "UUID1", Ld2, "UUID2", Dg);
                // Both clone creations name only a disk group.
                ws.Event("0949000e", T0.AddMinutes(5), "UUID1", Ld3, "Extra", "Disk Group: " + Dg + ";");
                ws.Event("0949000e", T0.AddMinutes(6), "UUID1", ld4, "Extra", "Disk Group: " + Dg + ";");
                // Each unshare names Ld2 as parent. After the run every row, creations included,
                // shows Ld2 as the source, and the rows are listed clone by clone.
                ws.Event("03130021", T0.AddMinutes(10), "UUID1", Ld3, "Extra", "parent logical disk: " + Ld2 + ";");
                ws.Event("03130021", T0.AddMinutes(11), "UUID1", ld4, "Extra", "parent logical disk: " + Ld2 + ";");

                var analysis = ws.Run("Snapshot/Snapclone/MirrorClone");

                var rows = Rows(analysis);
                Assert.All(rows, r => Assert.Equal(Ld2 + " (Active)", r["Source Vdisk"]));
                Assert.Equal(new[] { Ld3 + " Created", Ld3 + " Unshared", ld4 + " Created", ld4 + " Unshared" },
                    rows.Select(r => r["UUID"] + " " + r["Action"]));
            }
        }

        [Fact]
        public void VirtualDiskReportClassifiesEachDisk()
        {
            const string group = Prefix + "0000B010";
            using (var ws = new Workspace())
            {
                ws.EventTable();
                // Ld is created with Scvd. Its create operation at minute 5 completes it, and the
                // 0979000f event that names Scvd makes it a DR Group Member.
                ws.Event("0934000e", T0, "WWID", Dg, "UUID1", Ld, "UUID2", Scvd);
                ws.Event("03600021", T0.AddMinutes(5), "UUID1", Ld, "Reason", "Operation: create;");
                // Ld2 is created with no completing operation, which gives the one not completed
                // creation and its Unfinished creation alert.
                ws.Event("0934000e", T0.AddMinutes(10), "WWID", Dg, "UUID1", Ld2);
                ws.Event("0979000f", T0.AddMinutes(15), "WWID", group, "UUID1", Scvd);
                // The Data lost transition marks Ld2 inoperative. Its rows are keyed with an "
                // (Inoperative)" suffix on the UUID.
                ws.Event("09c85105", T0.AddMinutes(20), "UUID1", Ld2, "Reason", "State: Normal --> Data lost;");

                var analysis = ws.Run("Virtual Disk Report");

                Assert.Equal("Virtual Disk Report Analysis Summary:\r\n    2 unique virtual disks found.\r\n      1 regular vdisk.\r\n" +
                    "      1 data replication member.\r\n    0 Incomplete sequence operation.\r\n    1 Not completed Vdisk creation.\r\n" +
                    "    0 Not completed Vdisk deletion.\r\n    1 Inoperative Vdisks.\r\n", analysis.GetResults);
                var rows = Rows(analysis);
                var member = rows.Where(r => (string)r["UUID"] == Ld).ToArray();
                Assert.Equal(new[] { "Created (Start)", "Created (Complete)", "Added to DR Group" }, member.Select(r => (string)r["Action"]));
                Assert.All(member, r => Assert.Equal("DR Group Member", r["Type"]));
                // The third row of Ld links to the life cycle analysis of the group named in the
                // 0979000f event.
                Assert.Equal("DR Group Life Cycle Analysis-" + group, member[2]["Analysis Link"]);
                var inoperative = rows.Where(r => (string)r["UUID"] == Ld2 + " (Inoperative)").ToArray();
                Assert.Equal(new[] { "Created (Start)", "Inoperative (start)" }, inoperative.Select(r => (string)r["Action"]));
                Assert.Equal("Unfinished creation", inoperative[0]["Alerts"]);
            }
        }

        [Fact]
        public void MirrorCloneDetachKeepsTheCloneRowsOnceUnderItsSource()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                ws.Event("0934000e", T0, "WWID", Dg, "UUID1", Ld2, "UUID2", Dg);
                // The attach names the clone and its parent only inside Extra. Together with the
                // detach it gives exactly two rows, both under Ld2.
                ws.Event("03120021", T0.AddMinutes(5), "Extra", "logical disk: " + Ld + "; parent logical disk: " + Ld2 + ";", "Reason", "Attaching empty container as mirror clone;");
                ws.Event("09df0005", T0.AddMinutes(10), "WWID", Ld, "Extra", "parent logical disk: " + Ld2 + ";", "Reason", "Mirror clone detached;");

                var analysis = ws.Run("Snapshot/Snapclone/MirrorClone");

                var rows = Rows(analysis);
                Assert.All(rows, r => Assert.Equal(Ld2 + " (Active)", r["Source Vdisk"]));
                Assert.Equal(new[] { Ld + " Created/Attached to container", Ld + " Detached/Broken" }, rows.Select(r => r["UUID"] + " " + r["Action"]));
            }
        }

        [Fact]
        public void VirtualDiskReportFilesADuCreateWithoutScvdUnderItsLogicalDisk()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                // A single create event naming only UUID1 still gives one completed-creation row
                // under Ld.
                ws.Event("0933000e", T0, "UUID1", Ld);

                var analysis = ws.Run("Virtual Disk Report");

                var row = Rows(analysis).Single();
                Assert.Equal(Ld + " Created (Complete)", row["UUID"] + " " + row["Action"]);
            }
        }

        [Fact]
        public void VirtualDiskThrashingFlagsTenMastershipChangesInADay()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                // This event's Reason is copied as Trans Type onto every thrashing row of Ld.
                ws.Event("4207001b", T0, "UUID1", Ld, "Reason", "Implicit ownership transition;", "Description", "4207001b; Ownership transitioning");
                for (var i = 0; i < 10; i++)
                {
                    // Ten ownership changes in one day, alternating between two controllers. The
                    // Current Ctlr column keeps the last four digits of the Extra value, for
                    // example 50001FE1500B8680 gives 8680.
                    ws.Event("0310001f", T0.AddMinutes(1 + i), "UUID1", Ld, "Controller", i % 2 == 0 ? "8680 M" : "867C",
                        "Extra", "Current Controller: 50001FE1500B" + (i % 2 == 0 ? "8680" : "867C") + ";");
                }
                // Three changes for Ld2 stay under ten, so Ld2 is neither flagged nor given rows.
                for (var i = 0; i < 3; i++)
                {
                    ws.Event("0310001f", T0.AddMinutes(20 + i), "UUID1", Ld2);
                }

                var analysis = ws.Run("Virtual Disk Thrashing");

                Assert.Equal("Virtual Disk Thrashing Analysis Summary:\r\n" +
                    "    1 virtual disk has repeatedly changed controller ownership 10x or more in a day.\r\n", analysis.GetResults);
                var rows = Rows(analysis);
                Assert.Equal(10, rows.Length);
                // Timeline shows the day of the events, so all ten rows share one day.
                Assert.All(rows, r => Assert.Equal(Ld + " 2011-Mar-01 Implicit ownership transition;", r["UUID"] + " " + r["Timeline"] + " " + r["Trans Type"]));
                Assert.Equal(new[] { "8680", "867C" }, rows.Take(2).Select(r => (string)r["Current Ctlr"]));
            }
        }

        [Fact]
        public void EmptyEventTableGivesNoEventsResults()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                // The workspace is closed before Analyze opens the file. One Analysis is reused,
                // and GetResults is checked after each routine, so each run's text replaces the
                // previous one.
                ws.Close();
                var analysis = new Analysis();
                // Loads the routine list for event tables; Analyze is only called after this.
                analysis.GetAnalysisProcedureListForType("ED");
                foreach (var routine in new[]
                {
                    "DR Group Life Cycle", "DR Log State/Activities", "DR Path/Connection Activities", "Disk Group Events",
                    "Disk Group Leveling", "Ebits", "RSS Split/Merge", "Snapshot/Snapclone/MirrorClone", "Virtual Disk Report",
                    "Virtual Disk Thrashing"
                })
                {
                    // Arguments: routine name, database file, the event table name, then empty
                    // values for the shelf and counter slots.
                    Assert.True(analysis.Analyze(routine, ws.File, "Events", "", "", "", false), routine + ": " + analysis.Status);
                    Assert.Equal(routine + " Summary:\r\n  No events found.\r\n", analysis.GetResults);
                }
            }
        }
    }
}
