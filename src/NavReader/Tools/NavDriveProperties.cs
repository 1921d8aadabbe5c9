using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using NavDbClassLibrary;

namespace NavReader.Tools
{
    /// <summary>
    /// The drive properties of an event table: the rows of the table that the event table's TOT
    /// Links field names, keyed by drive WWID (upper case, at most 16 characters, as the event
    /// scan looks them up). No such table, no drives.
    /// </summary>
    public class NavDriveProperties
    {
        private const string columnWwid = "WWID";
        private const int wwidLength = 16;

        private readonly Dictionary<string, Hashtable> _drives = new Dictionary<string, Hashtable>();

        /// <summary>
        /// Read the drive properties table of an event table from the workspace file: its WWID column
        /// and those of the requested property columns that exist.
        /// </summary>
        public NavDriveProperties(string workspaceFileSpec, string eventTable, string[] propertyNames)
        {
            var db = new NavDb();
            if (!db.WsOpen(workspaceFileSpec))
            {
                return;
            }
            string tableType, codeTag, links, additionalData, description;
            DateTime created, oldest, newest;
            var ds = new DataSet();
            if (db.TableGet(eventTable, out tableType, out created, out oldest, out newest, out codeTag, out links, out additionalData, out description)
                && links.Trim().Length > 0 && db.DatasetFill(ds, links.Trim())
                && ds.Tables[0].Columns.Contains(columnWwid))
            {
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    var wwid = row[columnWwid].ToString().Trim().ToUpper();
                    if (wwid.Length > wwidLength)
                    {
                        wwid = wwid.Substring(0, wwidLength);
                    }
                    if (wwid.Length == 0 || _drives.ContainsKey(wwid))
                    {
                        continue;
                    }
                    var properties = new Hashtable();
                    foreach (var name in propertyNames)
                    {
                        if (ds.Tables[0].Columns.Contains(name) && !(row[name] is DBNull))
                        {
                            properties[name] = row[name].ToString();
                        }
                    }
                    _drives[wwid] = properties;
                }
            }
            db.WsClose();
        }

        /// <summary>The WWIDs of the drives that have properties.</summary>
        public List<string> GetListOfIds()
        {
            return new List<string>(_drives.Keys);
        }

        /// <summary>Property name to value of one drive, only the columns that exist; null for an unknown drive.</summary>
        public Hashtable GetPropertiesHash(string wwid)
        {
            Hashtable properties;
            return _drives.TryGetValue(wwid, out properties) ? properties : null;
        }
    }
}
