/*
 * Holds a set of flags, a group number, a retry counter and a hashtable for one disruptor record.
 * Every field is exposed through a plain read/write property except the table, whose reference is
 * fixed but whose contents callers can change.
 */
using System.Collections;

namespace NavAnalysis.Event.Backend
{
    class Disruptor
    {
        readonly Hashtable _hashTable;
        int _disruptorGroup;
        bool _isDisruptor;
        bool _isRecovery;
        int _recoveryAttempts;

        public Disruptor()
        {
            _isDisruptor = _isRecovery = false;
            _recoveryAttempts = _disruptorGroup = 0;
            // Starts the table with a capacity of 53 buckets; it grows as entries are added.
            _hashTable = new Hashtable(53);
        }
        public bool IsDisruptor
        {
            get { return _isDisruptor; }
            set { _isDisruptor = value; }
        }
        public bool IsRecovery
        {
            get { return _isRecovery; }
            set { _isRecovery = value; }
        }

        public int DisruptorGroup
        {
            get { return _disruptorGroup; }
            set { _disruptorGroup = value; }
        }

        public int RecoveryAttempts
        {
            get { return _recoveryAttempts; }
            set { _recoveryAttempts = value; }
        }
        public Hashtable DisruptorTable
        {
            get { return _hashTable; }
        }
    }
}
