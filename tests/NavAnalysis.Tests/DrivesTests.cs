/*
 * Runs the drive-oriented routines on a few built events and checks parts of each summary and
 * selected grid columns. Grid here takes column names and sorts rows ordinally, so expected arrays
 * are in string order, not event order. Several events give a position with a trailing " ?", and
 * the expected rows show it folded into the plain position.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace NavAnalysis.Tests
{
    /// <summary>The Drives routines run through Analysis.Analyze on event rows that reach their findings.</summary>
    public class DrivesTests
    {
        /// <summary>
        /// Two drive WWIDs that differ only in their last two hex digits.
        /// </summary>
        private const string Drive1 = "2000000C50A1B2C3";
        private const string Drive2 = "2000000C50A1B2D4";

        /// <summary>The grid's rows as "a|b|c" texts of the given columns, sorted.</summary>
        private static string[] Grid(Analysis analysis, params string[] columns)
        {
            // Cells go through ToString, so DBNull gives an empty field, and the ordinal sort
            // keeps the order independent of culture.
            return analysis.GetDataSet.Tables[0].Rows.Cast<DataRow>()
                .Select(r => String.Join("|", columns.Select(c => r[c].ToString()))).OrderBy(s => s, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void BouncingDrivesGridListsEachBounceUnderOnePosition()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                var t = Workspace.T0;
                // Drive1 appears, disappears, appears again under "0-03-05 ?" and disappears
                // again. Drive2 appears once, so only Drive1 counts as bouncing.
                ws.Event("0936000e", t, "WWID", Drive1, "Position", "0-03-05");
                ws.Event("093e420e", t.AddMinutes(1), "WWID", Drive1, "Position", "0-03-05");
                ws.Event("0936000e", t.AddMinutes(2), "WWID", Drive1, "Position", "0-03-05 ?");
                ws.Event("093e420e", t.AddMinutes(3), "WWID", Drive1, "Position", "0-03-05");
                ws.Event("0936000e", t.AddMinutes(4), "WWID", Drive2, "Position", "0-03-06");

                var a = ws.Run("Bouncing Drives");
                Assert.Contains("5 events analyzed.\r\n  2 unique Drive WWIDs found.\r\n  1 bouncing drive found.", a.GetResults);
                // One row per action under the single position, with seqs 1 and 3 under Appeared
                // and seqs 2 and 4 under Disappeared.
                Assert.Equal(new[] { Drive1 + " (0-03-05)|Appeared|1|3", Drive1 + " (0-03-05)|Disappeared|2|4" },
                    Grid(a, "WWID", "Action", "Seq #-01", "Seq #-02"));
            }
        }

        [Fact]
        public void DiskDriveErrorsNamesCheckConditionsAndNoteworthyCodes()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                var t = Workspace.T0;
                // The expected Disk ID is the WWID after "Physical disk drive:" in Extra, and the
                // position loses its " ?".
                ws.Event("06020009", t, "Position", "0-03-05 ?", "Sk/Asc/Ascq", "3/11/00", "Extra", "Physical disk drive: " + Drive1 + ";");
                ws.Event("06020009", t.AddMinutes(1), "Position", "0-03-06", "Sk/Asc/Ascq", "4/40/01", "Extra", "Physical disk drive: " + Drive2 + ";");
                // Of these three, 09d50005 and 0936000e get rows, the latter marked informational,
                // while 0301400b gets none.
                ws.Event("09d50005", t.AddMinutes(2), "Position", "0-03-06");
                ws.Event("0936000e", t.AddMinutes(3), "Position", "0-03-06");
                ws.Event("0301400b", t.AddMinutes(4), "Position", "0-03-06");

                var a = ws.Run("Disk Drive Errors");
                Assert.Contains("Found 2 events with relevant check conditions.\r\n  Found 1 events with noteworthy event codes.", a.GetResults);
                Assert.Equal(new[]
                {
                    "1|0-03-05|3/11/00|Medium Error (Unrecovered read error)|" + Drive1,
                    "2|0-03-06|4/40/01|Hardware Error (Diagnostic failure on component 01)|" + Drive2,
                    "3|0-03-06||09d50005; event|",
                    "4|0-03-06||0936000e <informational>|",
                }, Grid(a, "Seq #", "Position", "Sk/Asc/Ascq", "Description", "Disk ID"));
            }
        }

        [Fact]
        public void InoperableDrivesGathersEachFailedDrivesEvents()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                var t = Workspace.T0;
                const string volume = "6001438002A5B1C2";
                // The volume UUID is what ties the later 0d33000b event, which names no drive,
                // into Drive1's group.
                ws.Event("0301400b", t, "WWID", Drive1, "Position", "0-03-05", "UUID1", volume);
                // First of two check conditions with the same code: its Extra gets the "(First
                // Check Condition of 2)" prefix, and the second one (seq 3) gets no row.
                ws.Event("06020009", t.AddMinutes(1), "WWID", Drive1, "Position", "0-03-05 ?", "Sk/Asc/Ascq", "3/11/00", "Extra", "x");
                ws.Event("06020009", t.AddMinutes(2), "WWID", Drive1, "Position", "0-03-05", "Sk/Asc/Ascq", "3/11/00", "Extra", "y");
                ws.Event("060a0013", t.AddMinutes(3), "WWID", Drive1, "Position", "0-03-05");
                ws.Event("0d33000b", t.AddMinutes(4), "UUID1", volume);
                // A 32-digit WWID; the group name shows only its first 16 digits.
                ws.Event("09314205", t.AddMinutes(5), "WWID", Drive2 + "0000000000000000", "Position", "0-03-06");
                // This third drive has only 0936000e and forms no group, which leaves two drives.
                ws.Event("0936000e", t.AddMinutes(6), "WWID", "2000000C50A1B2E5", "Position", "0-03-07");

                var a = ws.Run("Inoperable Drives");
                Assert.Contains("7 events analyzed.\r\n   5 significant events found.\r\n   2 inoperative or degraded drives found.", a.GetResults);
                Assert.Equal(new[]
                {
                    "001; " + Drive1 + "|1|0-03-05|0301400b; event|",
                    "001; " + Drive1 + "|2|0-03-05|06020009; event|(First Check Condition of 2); x",
                    "001; " + Drive1 + "|5||0d33000b; event|",
                    "002; " + Drive2 + "|6|0-03-06|09314205; event|",
                }, Grid(a, "Group", "Seq #", "Position", "Description", "Extra"));
            }
        }

        [Fact]
        public void MediaErrorsCountsMediumErrorsPerDriveAndLba()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                var t = Workspace.T0;
                ws.Event("06020009", t, "WWID", Drive1, "Position", "0-03-05", "Sk/Asc/Ascq", "3/11/00", "Reason", "LBA: 0x0012ABCD;");
                // The same LBA with extra spaces around the colon and after 0x still counts under
                // 0012ABCD, giving 2 under 3/11/00.
                ws.Event("06020009", t.AddMinutes(1), "WWID", Drive1, "Position", "0-03-05 ?", "Sk/Asc/Ascq", "3/11/00", "Reason", "LBA : 0x 0012ABCD;");
                // 1/18/00 counts as a media error on its own LBA row.
                ws.Event("06020009", t.AddMinutes(2), "WWID", Drive1, "Position", "0-03-05", "Sk/Asc/Ascq", "1/18/00", "Reason", "LBA: 0x00AB0000;");
                ws.Event("06020009", t.AddMinutes(3), "WWID", Drive2, "Position", "0-03-06", "Sk/Asc/Ascq", "4/40/01", "Reason", "LBA: 0x00000010;");
                ws.Event("06020009", t.AddMinutes(4), "WWID", Drive2, "Position", "0-03-06", "Sk/Asc/Ascq", "6/29/00", "Reason", "LBA: 0x00000020;");
                // The event at 0-03-00 makes no row and stays out of Drive2's count of 1, so the
                // total is 3 plus 1.
                ws.Event("06020009", t.AddMinutes(5), "WWID", Drive2, "Position", "0-03-00", "Sk/Asc/Ascq", "3/11/00", "Reason", "LBA: 0x00000030;");

                var a = ws.Run("Media Errors");
                // The drive is named by position without its leading "0-": 03-05.
                Assert.Contains("2 drive(s) had a total of 4 media error(s).\r\n  The maximum was 3 errors on 03-05 (" + Drive1 + ").", a.GetResults);
                Assert.Equal(new[]
                {
                    "03-05 (" + Drive1 + ")\t[cnt=3]|0012ABCD|2||2|",
                    "03-05 (" + Drive1 + ")\t[cnt=3]|00AB0000|1|1||",
                    "03-06 (" + Drive2 + ")\t[cnt=1]|00000010|1|||1",
                }, Grid(a, "Drive", "LBA", "Total", "1/18/00", "3/11/00", "4/40/01"));
            }
        }

        [Fact]
        public void SkAscAscqAnalysisCountsEachDriveCodeAndPosition()
        {
            using (var ws = new Workspace())
            {
                ws.EventTable();
                var t = Workspace.T0;
                ws.Event("06020009", t, "WWID", Drive1, "Port", "DP-1A", "Position", "0-03-05", "Sk/Asc/Ascq", "3/11/00");
                ws.Event("06020009", t.AddMinutes(1), "WWID", Drive1, "Port", "DP-1B", "Position", "0-03-05 ?", "Sk/Asc/Ascq", "3/11/00");
                ws.Event("06020009", t.AddMinutes(2), "WWID", Drive2, "Port", "DP-2A", "Position", "0-03-06", "Sk/Asc/Ascq", "4/40/01");
                // 061d4709 carries 3/11/00 but is not among the three events analyzed.
                ws.Event("061d4709", t.AddMinutes(3), "WWID", Drive2, "Port", "DP-2A", "Position", "0-03-06", "Sk/Asc/Ascq", "3/11/00");

                var a = ws.Run("Sk/Asc/Ascq Analysis");
                Assert.Contains("3 events analyzed.\r\n  2 unique WWIDs found.\r\n  2 unique positions found.\r\n  2 unique codes found.", a.GetResults);
                Assert.Equal(new[]
                {
                    Drive1 + "|0-03-05|3/11/00|Medium Error (Unrecovered read error)|2|1|DP-1A",
                    Drive2 + "|0-03-06|4/40/01|Hardware Error (Diagnostic failure on component 01)|1|3|DP-2A",
                }, Grid(a, "WWID", "Position", "Sk/Asc/Ascq", "Sk/Asc/Ascq Description", "Occurrences", "Seq #", "Port"));
            }
        }

        [Fact]
        public void SkAscAscqStatisticsTotalsDrivesOfAnEventTableNotInTot()
        {
            using (var ws = new Workspace())
            {
                // Created without registering it in TOT, so no month window is known.
                ws.Sql("CREATE TABLE [Events] (" + Workspace.EventColumns + ")");
                var t = Workspace.T0;
                ws.Event("06020009", t, "WWID", Drive1, "Position", "0-03-05", "Sk/Asc/Ascq", "3/11/00");
                ws.Event("06020009", t.AddMinutes(1), "WWID", Drive1, "Position", "0-03-05", "Sk/Asc/Ascq", "3/11/00");

                var a = ws.Run("Sk/Asc/Ascq Statistics");
                Assert.Contains("2 events analyzed.\r\n  1 unique Drive WWID found.", a.GetResults);
                // Both expected rows show 0-03-05 with a total of 2, the count of Drive1's two
                // events.
                Assert.Equal(new[] { "0-03-05|2", "0-03-05|2" }, Grid(a, "Position", "Total"));
            }
        }
    }
}
