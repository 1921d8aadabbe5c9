namespace NavAnalysis.Event.Drives
{
    using System.Collections.Specialized;

    /// <summary>
    /// The disk drive error table.
    /// Event Codes
    /// 061F0013 - disk drive switches routes
    /// 06304E13 - flow control error - R_RDY do not all get credited (not handled as SSK, do not KNOW behavior)
    /// 06324E13 - no response after flow control error 
    /// 
    /// Desc
    /// 420E0024 - disk drive switched routes
    /// 42000008 - socket closed
    /// 09D50005 - fibre channel port entered bypass
    /// Sense Codes
    /// 09010005(80 A1 8Exxx) - drive unloaded
    /// 09-36-0E
    /// 021104
    /// 060b4709 
    /// 060c13
    /// 061d4709
    /// </summary>
    internal class ErrorTable
    {
        /// <summary>
        /// The set of alert / relevant event codes.
        /// </summary>
        private readonly StringCollection mAlertEventCodes;

        /// <summary>
        /// The set of informational / non-relevant event codes.
        /// </summary>
        private readonly StringCollection mInfoEventCodes;


        /// <summary>
        /// Constructor...
        /// </summary>
        public ErrorTable()
        {
            // Both lists are used to build the SQL IN clause, so every code here is fetched from
            // the database.
            this.mAlertEventCodes = new StringCollection();

            this.mAlertEventCodes.Add("06020009");
            this.mAlertEventCodes.Add("06034713");
            this.mAlertEventCodes.Add("060b4709");
            this.mAlertEventCodes.Add("061d4709");
            this.mAlertEventCodes.Add("061e4c13");
            this.mAlertEventCodes.Add("06304e13");        // flow control error
            this.mAlertEventCodes.Add("06324e13");        // no response after flow control error
            this.mAlertEventCodes.Add("093e420e");
            this.mAlertEventCodes.Add("09d50005");        // fibre channel port entered bypass

            this.mInfoEventCodes = new StringCollection();
            // Codes in this list are tagged "<informational>" when rows are read, and are left out
            // of the noteworthy count.
            this.mInfoEventCodes.Add("061f0013");         // disk drive switches routes
            this.mInfoEventCodes.Add("09010005");         // drive unloaded
            this.mInfoEventCodes.Add("0936000e");
        }


        /// <summary>
        /// Gets a collection of alert event codes.
        /// </summary>
        public StringCollection AlertEventCodes
        {
            get
            {
                return mAlertEventCodes;
            }
        }


        /// <summary>
        /// Gets a list of informational event codes.
        /// </summary>
        public StringCollection InfoEventCodes
        {
            get
            {
                return mInfoEventCodes;
            }
        }


        /// <summary>
        /// Gets the SkAscAscq description.
        /// </summary>
        /// <param name="sSkAscAscq">The target SkAscAscq.</param>
        public string GetCheckCondDescription(string sSkAscAscq)
        {
            return SkAscAscqCodes.SkAscAscqDescription(sSkAscAscq);
        }
    }
}
