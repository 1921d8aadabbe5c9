/*
 * Holds one event occurrence: timestamp, sequence number, code, description, output column values.
 */
using System;

namespace NavAnalysis
{
    struct Occurance
    {
        public DateTime dt;
        public int seqNum;
        public string eventCode;
        public string description;
        public string[] outputColumnData;
    }

}
