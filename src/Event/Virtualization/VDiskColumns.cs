/*
 * Lists virtual disk record fields; the Date/Time and Seq # labels match the backend enum's.
 */
using System;
using System.ComponentModel;

namespace NavAnalysis.Event.Virtualization
{
    enum VDiskColumns
    {
        UUID,
        Timeline,
        [Description("Date/Time")]DateTime,
        [Description("Seq #")]SeqNo,
        Controller,
        /// <summary>
        /// The label text differs from the member name.
        /// </summary>
        [Description("Current Ctlr")]OwningController,
        Description,
        Reason,
        Extra
    }
}
