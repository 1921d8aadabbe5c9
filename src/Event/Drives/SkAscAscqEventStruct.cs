/*
 * Data holder for one drive, code and position group: its first event's details and every event
 * ID.
 */
using System;

namespace NavAnalysis.Event.Drives
{
     public class SkAscAscqEventStruct
    {
        public System.Collections.ArrayList IDs;

        public DateTime eventDT;
        public int seqnum;
        public string port;
        public string description;
    }
}
