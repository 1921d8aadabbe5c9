using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using NavDbClassLibrary;

namespace NavReader.ParseFiles
{
    /// <summary>
    /// A time-indexed map of the array's drives, read once from an event table in time order. Each
    /// row that names a drive (its WWID) records what the row shows beside it: a position, a volume
    /// ID, an AL-PA with its port, an RSS ID. A Find answers with the association in force at the
    /// given time: the last one at or before it, else the first one after it; "" when none.
    /// </summary>
    public class EventMap
    {
        private const int wwidLength = 16;
        private const int shortVolumeLength = 4;

        private readonly Dictionary<string, List<KeyValuePair<long, string>>> _positionOfDrive = new Dictionary<string, List<KeyValuePair<long, string>>>();
        private readonly Dictionary<string, List<KeyValuePair<long, string>>> _driveAtPosition = new Dictionary<string, List<KeyValuePair<long, string>>>();
        private readonly Dictionary<string, List<KeyValuePair<long, string>>> _volumeOfDrive = new Dictionary<string, List<KeyValuePair<long, string>>>();
        private readonly Dictionary<string, List<KeyValuePair<long, string>>> _driveOfVolume = new Dictionary<string, List<KeyValuePair<long, string>>>();
        private readonly Dictionary<string, List<KeyValuePair<long, string>>> _driveAtAlpa = new Dictionary<string, List<KeyValuePair<long, string>>>();
        private readonly Dictionary<string, List<KeyValuePair<long, string>>> _rssOfDrive = new Dictionary<string, List<KeyValuePair<long, string>>>();

        /// <summary>
        /// Read the event table of the workspace file. A file or table that cannot be read gives an
        /// empty map.
        /// </summary>
        public EventMap(string workspaceFileSpec, string eventTable)
        {
            var db = new NavDb();
            if (!db.WsOpen(workspaceFileSpec))
            {
                return;
            }
            var reader = db.DataReader(eventTable, "SELECT * FROM [" + eventTable + "] ORDER BY [Date/Time] ASC, [Seq #] ASC");
            if (reader != null)
            {
                var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                while (reader.Read())
                {
                    Record(reader, names);
                }
                reader.Close();
            }
            db.WsClose();
        }

        /// <summary>Position of a drive, or of the drive that backs a volume (full or short ID).</summary>
        public string FindPosition(string diskOrVolumeId, long ticks)
        {
            var position = Lookup(_positionOfDrive, DriveKey(diskOrVolumeId), ticks);
            return position.Length > 0 ? position : Lookup(_positionOfDrive, DriveKey(FindDisk(diskOrVolumeId, ticks)), ticks);
        }

        /// <summary>WWID of the drive that backs a volume, given its full or its short (last four digits) ID.</summary>
        public string FindDisk(string volumeId, long ticks)
        {
            return Lookup(_driveOfVolume, volumeId, ticks);
        }

        /// <summary>WWID of the drive at a position.</summary>
        public string FindDiskFromPosition(string position, long ticks)
        {
            return Lookup(_driveAtPosition, position, ticks);
        }

        /// <summary>WWID of the drive at an AL-PA on a port; false when there is none.</summary>
        public bool FindAlpasDisk(string alpa, string port, long ticks, out string wwid)
        {
            wwid = Lookup(_driveAtAlpa, alpa + ":" + port, ticks);
            return wwid.Length > 0;
        }

        /// <summary>Full volume ID of a drive.</summary>
        public string FindVolume(string diskId, long ticks)
        {
            return Lookup(_volumeOfDrive, DriveKey(diskId), ticks);
        }

        /// <summary>RSS ID of a drive, as the hex text of the event.</summary>
        public string FindRss(string diskId, long ticks)
        {
            return Lookup(_rssOfDrive, DriveKey(diskId), ticks);
        }

        /// <summary>
        /// The drive of a row is its WWID, else its "Physical Disk Drive: ...;" text, else UUID2. Its
        /// volume is the "Volume: ...;" text, else UUID1 when the drive is the one in UUID2.
        /// </summary>
        private void Record(IDataRecord row, List<string> names)
        {
            Func<string, string> column = name => names.Contains(name) && !row.IsDBNull(names.IndexOf(name)) ? row[name].ToString().Trim() : String.Empty;
            Func<string, string> label = name =>
            {
                var m = Regex.Match(column("Extra"), "(?i)" + name + ":\\s*(?<Value>[0-9a-fA-F]+)\\s*;");
                return m.Success ? m.Groups["Value"].Value : Regex.Match(column("Reason"), "(?i)" + name + ":\\s*(?<Value>[0-9a-fA-F]+)\\s*;").Groups["Value"].Value;
            };
            if (!names.Contains("Date/Time") || row.IsDBNull(names.IndexOf("Date/Time")))
            {
                return;
            }
            var ticks = ((DateTime)row["Date/Time"]).Ticks;

            var uuidDrive = Drive(column("UUID2"));
            var drive = Drive(column("WWID")) ?? Drive(label("Physical Disk Drive")) ?? uuidDrive;
            if (drive == null)
            {
                return;
            }

            var position = column("Position");
            if (position.EndsWith(" ?"))
            {
                position = position.Substring(0, position.Length - 2);
            }
            if (position.Length > 0 && !position.StartsWith("0-99-") && !position.EndsWith("-00"))
            {
                Add(_positionOfDrive, drive, ticks, position);
                Add(_driveAtPosition, position, ticks, drive);
            }

            var volume = label("Volume");
            if (volume.Length == 0 && drive == uuidDrive)
            {
                volume = column("UUID1");
            }
            if (volume.Length > shortVolumeLength && volume.Trim('0').Length > 0)
            {
                Add(_volumeOfDrive, drive, ticks, volume);
                Add(_driveOfVolume, volume, ticks, drive);
                Add(_driveOfVolume, volume.Substring(volume.Length - shortVolumeLength), ticks, drive);
            }

            var alpa = column("AL-PA");
            var port = column("Port");
            if (alpa.Length > 0 && port.Length > 0)
            {
                Add(_driveAtAlpa, alpa + ":" + port, ticks, drive);
            }

            var rss = label("Redundant Storage Set");
            if (rss.Length > 0)
            {
                Add(_rssOfDrive, drive, ticks, rss);
            }
        }

        /// <summary>
        /// A drive WWID cut to 16 characters, or null for none: empty, all zeros, or from '5' up
        /// (controllers, volumes and other UUIDs).
        /// </summary>
        private static string Drive(string wwid)
        {
            if (wwid.Length == 0 || wwid[0] >= '5' || wwid.Trim('0').Length == 0)
            {
                return null;
            }
            return wwid.Length > wwidLength ? wwid.Substring(0, wwidLength) : wwid;
        }

        private static string DriveKey(string id)
        {
            return (id ?? String.Empty).Length > wwidLength ? id.Substring(0, wwidLength) : id;
        }

        private static void Add(Dictionary<string, List<KeyValuePair<long, string>>> map, string key, long ticks, string value)
        {
            List<KeyValuePair<long, string>> list;
            if (!map.TryGetValue(key.ToUpperInvariant(), out list))
            {
                list = new List<KeyValuePair<long, string>>();
                map.Add(key.ToUpperInvariant(), list);
            }
            if (list.Count == 0 || list[list.Count - 1].Value != value)
            {
                list.Add(new KeyValuePair<long, string>(ticks, value));
            }
        }

        /// <summary>The last value at or before ticks, else the first after it; "" when the key is unknown.</summary>
        private static string Lookup(Dictionary<string, List<KeyValuePair<long, string>>> map, string key, long ticks)
        {
            List<KeyValuePair<long, string>> list;
            if (String.IsNullOrEmpty(key) || !map.TryGetValue(key.ToUpperInvariant(), out list))
            {
                return String.Empty;
            }
            var before = list.LastOrDefault(entry => entry.Key <= ticks);
            return before.Value ?? list[0].Value;
        }
    }
}
