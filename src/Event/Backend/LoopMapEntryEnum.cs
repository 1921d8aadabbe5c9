/*
 * Enumerates loop map entry fields; Description attributes attach label text that differs from the
 * member names.
 */
using System;
using System.ComponentModel;
using NavReader;

namespace NavAnalysis.Event.Backend
{
   public enum LoopMapEntryEnum
   {
      [Description("Date/Time")] Date,
      [Description("Seq #")] SeqNum,
      Controller,
      Port,
      [Description("Shelf Order")] Discovered,
      
   }
}
