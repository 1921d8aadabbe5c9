/*
 * Holds one code load operation: its end time DT, old and new versions, drive-load and activity
 * flags, and its events as column-keyed dictionaries. Instances order by DT.
 */
using System;
using System.Collections.Generic;


namespace NavAnalysis.Event.CodeLoad
{
	public class ControllerCodeLoadDetails : IComparable
	{
		public int CompareTo(object obj)
		{
			if (obj is ControllerCodeLoadDetails)
				return DT.CompareTo(((ControllerCodeLoadDetails)obj).DT);
			throw new ArgumentException("object is not a 'ControllerCodeLoadDetails' object");
		}

		/// <summary>
		/// Stays at MinValue until the operation is closed.
		/// </summary>
		public DateTime DT = DateTime.MinValue;
		public bool DriveCodeLoad;
		public bool CodeLoadActivityEvent;
		public string OldFirmware = string.Empty;
		public string OldBaselevel = string.Empty;
		public string NewFirmware = string.Empty;
		public string NewBaselevel = string.Empty;

		public List<Dictionary<string, Object>> EventList = new List<Dictionary<string, Object>>();
	}
}
