using System;
using System.ComponentModel;
using NavReader;

namespace NavAnalysis.Event.Backend
{
   /// <summary>
   /// Members without a Description attribute show their own name as the column caption.
   /// </summary>
   public enum LoopMapEntryEnum
   {
      [Description("Date/Time")] DateTime,
      [Description("Seq #")] SeqNo,
      Controller,
      Port,
      [Description("Shelf Order")] ShelfOrder,
      
   }
}
