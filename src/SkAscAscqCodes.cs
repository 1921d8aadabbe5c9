using System;
using System.IO;
using System.Reflection;
using System.Collections;

namespace NavAnalysis
{
    /// <summary>
    /// Translates "SK/ASC/ASCQ" strings such as "4/40/01" into text from SkAscAscqCodes.txt beside
    /// the assembly, loaded once on first lookup.
    /// </summary>
    public static class SkAscAscqCodes
    {
        private static Hashtable _skHt;
        private static Hashtable _ascAscqHt;

        public static string SkAscAscqDescription(string code)
        {
            return GetCode(code);
        }

        private static readonly string[,] skascascqDescriptions = new string[,] 
        {
            {"0/", "No Sense"},                                                 // 00 00/nn: No specific sense key
            {"1/5D/", "SMART Trip"},                                            // 01 5D/nn: SMART TRIP (imminent drive problem predicted)
            {"1/", "Recoverable Medium Error"},                                 // 01 nn/nn: A problem/error from a removable medium may exist, but data was recovered
            {"2/04/", "Logical Unit Not Ready"},                                // 02 04/nn: LOGICAL UNIT NOT READY
            {"2/35/", "Enclosure Services Not Ready"},                          // 02 35/nn: ENCLOSURE SERVICES NOT READY
            {"2/", "Not Ready"},                                                // 02 nn/nn; Receipt of this sense code indicates that a device was inaccessible.
            {"3/", "Medium Error"},                                             // 03 nn/nn; the command terminated due to a medium error.
            {"4/35/", "Enclosure Services errors"},                             // 04 35/nn; an error was reported with one of the Enclosure Monitoring/Controls functions. 
            {"4/40/", "Hardware Error - Memory Parity"},                        // 04 40/nn: Error detected while doing write cache memory parity check
            {"4/42/", "Drive Self Test Error"},                                 // 04 42/nn: A self-test failed.
            {"4/", "Hardware Error"},                                           // 04 nn/nn; an irrecoverable hardware failure was reported.
            {"5/", "Illegal request"},                                          // 05 nn/nn; the command terminated due to an illegal combination of command type and LUN.
            {"6/0B/", "Temperature Threshold Exceeded"},                        // 06 0B/nn: TEMPERATURE THRESHOLD EXCEEDED
            {"6/", "Unit Attention"},                                           // 06 nn/nn; a unit attention condition requires immediate response by the host.
            {"7/", "Data Protect"},                                             // 07 nn/nn; the requested operation is not allowed.
            {"8/", "Blank Check"},                                              // 08 nn/nn; information unavailable.
            {"9/", "Vendor Specific"},                                          // 09 nn/nn; vendor-specific.
            {"A/", "Copy Aborted"},                                             // 0A nn/nn; meaningful only for copy. When reported, auto contingent allegiance is not entered and the copy is terminate.
            {"B/47/", "CRC or Parity Error"},                                   // 0B 47/00: SCSI Parity Error
            {"B/", "Aborted Command"},                                          // 0B nn/nn: the target aborted the command, such as in the case of a SCSI parity error.
        };

        /// <summary>
        /// Runs only while both tables are null, so a missing or failed file leaves them empty and
        /// every lookup then returns the not-found text.
        /// </summary>
        private static void Initialize()
        {
            if (_skHt == null && _ascAscqHt == null)
            {
                _skHt = new Hashtable();
                _ascAscqHt = new Hashtable();

                string fileName = String.Format("{0}{1}{2}", Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), Path.DirectorySeparatorChar, @"SkAscAscqCodes.txt");
                if (!File.Exists(fileName))
                    return;

                using (StreamReader reader = new StreamReader(fileName))
                {
                    try
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            // Blank and "//" lines are skipped; everything else splits once on the
                            // first space or tab into key and description.
                            if (line.StartsWith("//") || line.Length == 0)
                                continue;
                            string[] array = line.Split(new char[] { ' ', '\t' }, 2);
                            if (array.Length == 2)
                            {
                                // A one-character key is a sense key such as "4"; any longer key
                                // such as "40/01" is an ASC/ASCQ pair.
                                if (array[0].Length == 1) // It's a SK
                                {
                                    // On duplicate keys the first line in the file wins.
                                    if (!_skHt.ContainsKey(array[0]))
                                        _skHt.Add(array[0], array[1]);
                                }
                                else // It's a ASC/ASCQ
                                {
                                    if (!_ascAscqHt.ContainsKey(array[0]))
                                        _ascAscqHt.Add(array[0], array[1]);
                                }
                            }
                        }
                    }
                    catch
                    {
                        // A read error discards everything loaded so far, so lookups never see a
                        // partly filled table.
                        _skHt.Clear();
                        _ascAscqHt.Clear();
                    }
                    finally
                    {
                        if (reader != null)
                        {
                            reader.Close();
                            reader.Dispose();
                        }
                    }
                }
            }
        }

        private static string GetCode(string skAscAscqIn)
        {
            Initialize();

            // Needs at least three '/'-separated parts; "4/40" alone falls through to the
            // not-found text.
            string[] array = skAscAscqIn.Split(new char[] { '/' });
            if (skAscAscqIn.Length > 2 && array.Length > 2)
            {
                array[0] = array[0].ToUpper();
                // Normalises to the file's two-digit upper-case form, e.g. "4/4/a" gives keys "4"
                // and "04/0A".
                array[1] = array[1].PadLeft(2, '0').ToUpper();
                // ASCQ is cut to its first two characters before padding, so "4/40/01xx" looks up
                // "40/01".
                array[2] = (array[2].Length > 2 ? array[2].Substring(0, 2) : array[2]).PadLeft(2, '0').ToUpper();

                if (_skHt.ContainsKey(array[0]))
                {
                    string skMsg = (string)_skHt[array[0]];
                    string ascAscqKey = String.Format("{0}/{1}", array[1], array[2]);
                    if (!_ascAscqHt.ContainsKey(ascAscqKey))
                    {
                        // Falls back to ASCQ 00 for the same ASC, e.g. "40/07" unknown becomes
                        // "40/00", before giving the sense key text alone.
                        ascAscqKey = String.Format("{0}/00", array[1]);
                        if (_ascAscqHt.ContainsKey(ascAscqKey))
                            return String.Format("{0} ({1})", skMsg, _ascAscqHt[ascAscqKey]);
                        else
                            return skMsg;
                    }
                    else
                    {
                        return String.Format("{0} ({1})", skMsg, _ascAscqHt[ascAscqKey]);
                    }
                }
            }

            return "Translation text not found!";
        }
    }
}
