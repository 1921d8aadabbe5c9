/*
 * Checks that a routine fills in the position, WWID or volume that a row lacks by looking at other
 * events in the same event table. Each test builds a Workspace, creates its event table and logs
 * events at offsets from Workspace.T0. It then runs one routine by name and checks both the result
 * text and the sorted grid. The shared location event code supplies drive, position and volume
 * facts but is never itself a grid row. So the rows belong to the other events, while their
 * missing values come from it.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace NavAnalysis.Tests
{
    /// <summary>
    /// The event map, through the three routines that ask it for what a row lacks: Disk Life Cycle,
    /// Drive Location Checks and Migrate/Reconstruct/Revert.
    /// </summary>
    public class EventMapTests
    {
        private const string DriveA = "2000000C50A1B2C3";
        private const string DriveB = "2000000C50A1B2D4";
        private const string VolumeA = "600508B4000138A70000F00000000410";
        private const string LocationCode = "060e0013";   // a drive event that none of the three routines selects

        /// <summary>The grid's rows, each as the named columns joined by '|', in ordinal order.</summary>
        private static string[] Grid(DataSet ds, params string[] columns)
        {
            // Each cell becomes text through ToString, so a DBNull cell shows as an empty string.
            // The ordinal sort makes rows "2|..." and "3|..." come out in a fixed order whatever
            // the culture, so assertions never depend on the table's own row order.
            return ds.Tables[0].Rows.Cast<DataRow>().Select(r => String.Join("|", columns.Select(c => r[c].ToString()))).OrderBy(s => s, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void DiskLifeCycleShowsThePositionDeducedFromAnotherEvent()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                var t = Workspace.T0;
                // This location event ties DriveA to position 0-03-05, to AL-PA e8 on port DP-1A
                // and to VolumeA. The routine does not count it among the 2 analyzed events.
                ws.Event(LocationCode, t, "WWID", DriveA, "Position", "0-03-05", "AL-PA", "e8", "Port", "DP-1A", "Extra", "Volume: " + VolumeA + ";");
                // Only the WWID is logged, so position and volume come from the location event.
                // The trailing " ?" on both marks a value taken from another event rather than
                // logged on this row.
                ws.Event("09324005", t.AddMinutes(10), "WWID", DriveA);
                // No WWID is logged. The AL-PA e8 on DP-1A pair leads back to DriveA, so the WWID
                // also carries " ?", alongside the position and volume.
                ws.Event("061d4709", t.AddMinutes(20), "AL-PA", "e8", "Port", "DP-1A");

                var analysis = ws.Run("Disk Life Cycle");

                Assert.Contains("2 events analyzed.", analysis.GetResults);
                Assert.Contains("2 unique disk WWIDs found.", analysis.GetResults);
                Assert.Equal(new[]
                {
                    "2|0-03-05 ?|" + DriveA + " / " + VolumeA + " ?",
                    "3|0-03-05 ?|" + DriveA + " ? / " + VolumeA + " ?",
                }, Grid(analysis.GetDataSet, "Seq #", "Position", "WWID / Volume"));
            }
        }

        [Fact]
        public void DriveLocationChecksResolvesAVolumeToTheDriveBehindIt()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                var t = Workspace.T0;
                // The first sighting places DriveA at 0-03-05.
                ws.Event(LocationCode, t, "WWID", DriveA, "Position", "0-03-05", "Extra", "Volume: " + VolumeA + ";");
                // VolumeA is logged in the WWID field here. The map resolves it to DriveA, so the
                // routine finds 1 drive WWID in two positions: 0-03-05 and then 0-03-07.
                ws.Event(LocationCode, t.AddHours(1), "WWID", VolumeA, "Position", "0-03-07", "Extra", "Volume: " + VolumeA + ";");

                var analysis = ws.Run("Drive Location Checks");

                Assert.Contains("2 events analyzed.", analysis.GetResults);
                Assert.Contains("2 unique Drive positions found.", analysis.GetResults);
                Assert.Contains("1 unique Drive WWID found.", analysis.GetResults);
                Assert.Contains("1 Drive found in multiple positions.", analysis.GetResults);
                Assert.Equal(new[] { "WWID|" + DriveA + "|0-03-05|0-03-07" }, Grid(analysis.GetDataSet, "Type", "Value", "#01", "#02"));
            }
        }

        [Fact]
        public void DriveLocationChecksMapsDrivesWhoseWwidStartsWith500()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                // The position carries a trailing " ?" but still groups with the plain 0-0-1 of
                // the next event. Both WWIDs begin with 500 and count as drives, giving one
                // position with two drive WWIDs.
                ws.Event(LocationCode, Workspace.T0, "WWID", "500000E014052CF2", "Position", "0-0-1 ?");
                ws.Event(LocationCode, Workspace.T0.AddHours(1), "WWID", "5000C500A1B2C3D4", "Position", "0-0-1");

                var analysis = ws.Run("Drive Location Checks");

                Assert.Contains("1 position found with more than one Drive WWID.", analysis.GetResults);
                Assert.Equal(new[] { "Position|0-0-1|500000E014052CF2|5000C500A1B2C3D4" }, Grid(analysis.GetDataSet, "Type", "Value", "#01", "#02"));
            }
        }

        [Fact]
        public void MigrateReconstructRevertRecoversTheVolumeAndTakesThePositionFromTheMap()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                var t = Workspace.T0;
                // Extra names the volume and Redundant Storage Set 0003, which the grid shows as
                // "0x3 (3)".
                ws.Event(LocationCode, t, "WWID", DriveA, "Position", "0-03-05", "Extra", "Volume: " + VolumeA + "; Redundant Storage Set: 0003;");
                // Only the drive appears, in UUID2. The row's volume, RSS and position all come
                // from the location event.
                ws.Event("07040015", t.AddMinutes(60), "UUID2", DriveA, "Reason", "State: Reconstructing;");
                // Only the short volume "0410", the last four characters of VolumeA, is named. The
                // row still shows the full VolumeA and DriveA.
                ws.Event("03624218", t.AddMinutes(70), "Reason", "Volume: 0410; Member state: Reconstructing;");
                // "Status: success" ends the operation. That gives 1 operation and 1 completed,
                // over 3 events with the location event left out.
                ws.Event("07050015", t.AddMinutes(90), "UUID1", VolumeA, "UUID2", DriveA, "Reason", "State: Reconstructing; Status: success;");

                var analysis = ws.Run("Migrate/Reconstruct/Revert");

                Assert.Contains("1 operations found for 1 unique volume IDs after searching 3 individual events.", analysis.GetResults);
                Assert.Contains("1 completed successfully.", analysis.GetResults);
                var row = "|" + VolumeA + "|" + DriveA + "|0x3 (3)|0-03-05|";
                Assert.Equal(new[] { "2" + row, "3" + row, "4" + row + "success" },
                    Grid(analysis.GetDataSet, "Seq #", "Volume ID", "Disk ID", "RSS ID", "Position", "Status"));
            }
        }

        [Fact]
        public void ADriveThatMovesIsAnsweredWithTheBayInForceAtTheTime()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                var t = Workspace.T0;
                // This event is logged an hour before DriveB is ever located, yet its row gets
                // 0-04-01, the first bay known for the drive.
                ws.Event("07040015", t.AddHours(-1), "UUID1", VolumeA.Replace("0410", "0411"), "UUID2", DriveB, "Reason", "State: Migrating;");
                ws.Event(LocationCode, t, "WWID", DriveB, "Position", "0-04-01");
                // It falls between the two location events, so the bay in force is the earlier
                // one, 0-04-01.
                ws.Event("07040015", t.AddHours(1), "UUID1", VolumeA.Replace("0410", "0412"), "UUID2", DriveB, "Reason", "State: Migrating;");
                ws.Event(LocationCode, t.AddHours(2), "WWID", DriveB, "Position", "0-04-02");
                // It comes after the move, so the row gets 0-04-02.
                ws.Event("07040015", t.AddHours(3), "UUID1", VolumeA.Replace("0410", "0413"), "UUID2", DriveB, "Reason", "State: Migrating;");
                // A drive that appears in no location event and no volume: both columns read
                // "Unknown", and the event is counted as having insufficient data.
                ws.Event("07040015", t.AddHours(4), "UUID2", "2000000C50A1FFFF", "Reason", "State: Migrating;");

                var analysis = ws.Run("Migrate/Reconstruct/Revert");

                // Each of the three volumes has its own operation, and none logs a success status.
                Assert.Contains("3 still in progress.", analysis.GetResults);
                Assert.Contains("1 events with insufficient data to correlate", analysis.GetResults);
                Assert.Equal(new[]
                {
                    VolumeA.Replace("0410", "0411") + "|0-04-01",
                    VolumeA.Replace("0410", "0412") + "|0-04-01",
                    VolumeA.Replace("0410", "0413") + "|0-04-02",
                    "Unknown|Unknown",
                }, Grid(analysis.GetDataSet, "Volume ID", "Position"));
            }
        }
    }
}
