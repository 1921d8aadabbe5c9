/*
 * Holds one controller's boot sequence data as a mutable struct: timestamps, untyped Hashtable and
 * ArrayList collections, flags, and status arrays.
 */
using System;
using System.Collections;

namespace NavAnalysis.Event.SystemLevel
{
    struct BootSequenceRecord
    {
        public string controller;
        public DateTime startDT;
        public DateTime endDT;
        public Hashtable start;
        public Hashtable end;
        public ArrayList reasons;
        public ArrayList otherEvents;
        public bool ResynchEventSeen;
        public bool TerminationEventSeen;
        public string results;
        /// <summary>
        /// Both status arrays stay null until they are assigned.
        /// </summary>
        public bool[] BatteryStatus;
        public bool[] BlowerStatus;
    }
}
