using System;

namespace NavReader.ParseFiles
{
    public class EventMap
    {
        public EventMap(string workspaceFileSpec, string eventTable) { throw new NotImplementedException(); }
        public string FindPosition(string diskOrVolumeId, long ticks) { throw new NotImplementedException(); }
        public string FindDisk(string volumeId, long ticks) { throw new NotImplementedException(); }
        public string FindDiskFromPosition(string position, long ticks) { throw new NotImplementedException(); }
        public bool FindAlpasDisk(string alpa, string port, long ticks, out string wwid) { throw new NotImplementedException(); }
        public string FindVolume(string diskId, long ticks) { throw new NotImplementedException(); }
        public string FindRss(string diskId, long ticks) { throw new NotImplementedException(); }
    }
}
