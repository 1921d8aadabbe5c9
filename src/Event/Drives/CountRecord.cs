/*
 * Groups three untyped ArrayList collections into one value-type record.
 */
using System.Collections;

namespace NavAnalysis.Event.Drives
{
    struct CountRecord
    {
        public ArrayList positions;
        public ArrayList appeared;
        public ArrayList disappeared;
    }
}
