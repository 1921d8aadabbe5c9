using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using NavDbClassLibrary;


namespace NavAnalysis
{
    /// <summary>
    /// Static helpers that pull hex identifiers out of semicolon-separated event text and classify
    /// them by their last four hex digits.
    /// </summary>
    internal static class AnalysisHelpers
    {
        #region Private Members

        public const string VdStr = "Virtual Disk: ";
        public const string ScvdStr = "Storage System Virtual Disk: ";
        public const string LdStr = "Associated Virtual Disk: ";
        public const string SnapshotStr = "snapshot virtual disk: ";
        public const string SnapcloneStr = "Virtual disk copy: ";
        public const string DgStr = "Disk Group: ";
        public const string ContainerStr = "Empty Container";

        #endregion

        #region Public Methods

        /// <summary>
        /// Parse UUID from event log dataColumn
        /// </summary>
        /// <param name="column">dataColumn to perform the parse</param>
        /// <param name="searchStr">the search tokens</param>
        /// <returns>UUID string if found otherwise empty string</returns>
        public static string GetUUIDFromDataColumn(string column, string[] searchStr)
        {
            string uuidStr = string.Empty;

            foreach (string s in searchStr)
            {
                // The case-insensitive containment check is only a cheap prefilter; the anchored
                // regex below does the real match.
                if (column.IndexOf(s, StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    // The token must start a segment, followed by optional spaces and at least 16
                    // hex digits. Token text is inserted unescaped, so regex metacharacters in it
                    // are interpreted.
                    string pattern = @"\s*(?<uuid>[0-9a-fA-F]{16,})";
                    pattern = pattern.Insert(0, @"^" + s);
                    Regex re = new Regex(pattern, RegexOptions.IgnoreCase);
                    bool foundUUID = false;
                    // Each ';' segment is trimmed and tried; the first match wins, and the first
                    // token that yields a match stops the outer search.
                    string[] columnResults = column.Split(';');
                    foreach (string resultStr in columnResults)
                    {
                        Match m = re.Match(resultStr.Trim());
                        if (m.Success)
                        {

                            uuidStr = m.Groups["uuid"].Value;
                            foundUUID = true;
                            break;
                        }
                    }
                    if (foundUUID)
                    {
                        break;
                    }
                }
            }

            // Empty string when no token matched; a null column throws.
            return uuidStr;
        }

        /// <summary>
        /// Single-token form of the overload above with the same matching rules.
        /// </summary>
        public static string GetUUIDFromDataColumn(this string column, string searchStr)
        {
            string uuidStr = string.Empty;

            if (column.IndexOf(searchStr, StringComparison.CurrentCultureIgnoreCase) == -1)
            {
                return uuidStr;
            }

            string pattern = @"\s*(?<uuid>[0-9a-fA-F]{16,})";
            pattern = pattern.Insert(0, @"^" + searchStr);
            Regex re = new Regex(pattern, RegexOptions.IgnoreCase);

            string[] columnResults = column.Split(';');
            foreach (string resultStr in columnResults)
            {
                Match m = re.Match(resultStr.Trim());
                if (m.Success)
                {

                    uuidStr = m.Groups["uuid"].Value;
                    break;
                }
            }
            return uuidStr;
        }

        /// <summary>
        /// Trim the event description
        /// </summary>
        /// <param name="originalDesc">The original event description string</param>
        /// <returns>result string after description trimmed</returns>
        public static string NoEventDescription(string originalDesc)
        {
            // Drops everything up to and including the first ';'; text without one is returned
            // trimmed but otherwise whole.
            string trimmedDesc = originalDesc.Trim();
            int endIndex = trimmedDesc.IndexOf(';');
            if (endIndex != -1)
            {
                trimmedDesc = trimmedDesc.Substring(endIndex + 1).Trim();
            }

            return trimmedDesc;
        }

        /// <summary>
        /// Check if is a logical disk UUID
        /// </summary>
        /// <param name="uuid">UUID string to be checked</param>
        /// <returns>true if is a virtual disk UUID, false otherwise</returns>
        public static bool IsLogicalDisk(this string uuid)
        {
            // Check length
            if (!string.IsNullOrEmpty(uuid) && uuid.Length == 32 && uuid[0] != '0')
            {
                // Version 1 format UUID
                // Extract the unprintable characters
                string IDSub = uuid.Substring(uuid.Length - 4);
                // Type is taken from the last four hex digits; a non-hex tail throws
                // FormatException rather than returning false.
                uint val = Convert.ToUInt32(IDSub, 16);

                // For example, an ID ending "2a10" gives 0x2a10, which is inside the first range.
                if ((val >= 0x2000 && val <= 0x2fff) || (val >= 0x9000 && val <= 0xcfff))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Check if is a storage system virtual disk UUID
        /// </summary>
        /// <param name="uuid">UUID string to be checked</param>
        /// <returns>true if is a storage system disk UUID, false otherwise</returns>
        public static bool IsScvd(this string uuid)
        {
            // Check length
            if (!string.IsNullOrEmpty(uuid) && uuid.Length == 32)
            {
                // Version 1 format UUID
                // Extract the unprintable characters
                string IDSub = uuid.Substring(uuid.Length - 4);
                uint val = Convert.ToUInt32(IDSub, 16);

                // Ranges 0x1000-0x1fff overlap IsVolume and 0x4000-0x7fff stand alone; callers
                // testing several types in turn get the first matching one.
                if ((val >= 0x1000 && val <= 0x1fff) || (val >= 0x4000 && val <= 0x7fff))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Check if is a Derived Unit UUID
        /// </summary>
        /// <param name="uuid">UUID string to be checked</param>
        /// <returns>true if is a derived unit UUID, false otherwise</returns>
        public static bool IsDerivedUnit(string uuid)
        {
            // Check length
            if (!string.IsNullOrEmpty(uuid) &&
                uuid.Length == 32 &&
                uuid[0] != '0')
            {
                // Version 1 format UUID
                // Extract the unprintable characters
                string IDSub = uuid.Substring(uuid.Length - 4);
                uint val = Convert.ToUInt32(IDSub, 16);

                // Only IDs not starting with '0' qualify, as in IsLogicalDisk.
                if (val >= 0xa000 && val <= 0xafff)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Check if is a Disk Group UUID
        /// </summary>
        /// <param name="uuid">UUID string to be checked</param>
        /// <returns>true if is a disk group UUID, false otherwise</returns>
        public static bool IsDiskGroup(this string uuid)
        {
            if (!string.IsNullOrEmpty(uuid) &&
                uuid.Length == 32)
            {
                // Version 1 format UUID
                // Extract the unprintable characters
                string IDSub = uuid.Substring(uuid.Length - 4);
                uint val = Convert.ToUInt32(IDSub, 16);

                if (val >= 0x100 && val <= 0x1ff)
                    return true;
            }
            return false;
        }

       /// <summary>
        /// Check if is a Disk Recovery Group UUID
        /// </summary>
        /// <param name="uuid">UUID string to be checked</param>
        /// <returns>true if is a disk recovery group UUID, false otherwise</returns>
        public static bool IsDrGroup(string uuid)
        {
            // Check length
            if (!string.IsNullOrEmpty(uuid) &&
                uuid.Length == 32)
            {
                // Version 1 format UUID
                // Extract the unprintable characters
                string IDSub = uuid.Substring(uuid.Length - 4);
                uint val = Convert.ToUInt32(IDSub, 16);

                // 0x8000-0x8fff is also accepted by IsPresentedUnit, so the two can both be true
                // for one ID.
                if ((val >= 0xb000 && val <= 0xbfff) || (val >= 0x8000 && val <= 0x8fff) )
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Check if is Host Presented Unit UUID
        /// </summary>
        /// <param name="uuid">UUID string to be checked</param>
        /// <returns>true if is a host presented unit UUID, false otherwise</returns>
        public static bool IsPresentedUnit(string uuid)
        {
            // Check length
            if (!string.IsNullOrEmpty(uuid) &&
                uuid.Length == 32)
            {
                // Version 1 format UUID
                // Extract the unprintable characters
                string IDSub = uuid.Substring(uuid.Length - 4);
                uint val = Convert.ToUInt32(IDSub, 16);

                if ((val >= 0x8000 && val <= 0x8fff) || (val >= 0xd000 && val <= 0xffff))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Check if is a Storage System UUID
        /// </summary>
        /// <param name="uuid">UUID string to be checked</param>
        /// <returns>true if is a storage system UUID, false otherwise</returns>
        public static bool IsStorageSystem(string uuid)
        {
            // Check length
            if (!string.IsNullOrEmpty(uuid) && uuid.Length == 32)
            {
                // Version 1 format UUID
                // Extract the unprintable characters
                string IDSub = uuid.Substring(uuid.Length - 4);
                uint val = Convert.ToUInt32(IDSub, 16);

                // The lower bound is always true for uint, so this is any tail up to 0x00ff.
                if (val >= 0x0000 && val <= 0x00ff)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Check if is a drive UUID
        /// </summary>
        /// <param name="uuid">UUID string to be checked</param>
        /// <returns>true if is a drive UUID, false otherwise</returns>
        public static bool IsDevice(string uuid)
        {
            // Check length
            if (!string.IsNullOrEmpty( uuid) &&
                uuid.Length == 32)
            {
                // Version 1 format UUID
                // Extract the unprintable characters
                string IDSub = uuid.Substring(uuid.Length - 4);
                uint val = Convert.ToUInt32(IDSub, 16);

                // 0x2000-0x2fff also satisfies IsLogicalDisk when the first digit is not '0'.
                if ((val >= 0x0800 && val <= 0x08ff) || (val >= 0x2000 && val <= 0x3fff))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Same 32-character rule as the other checks; tails 0x0400-0x04ff or 0x1000-0x1fff.
        /// </summary>
        public static bool IsVolume(string uuid)
        {
            // Check length
            if (!string.IsNullOrEmpty( uuid) &&
                uuid.Length == 32)
            {
                // Version 1 format UUID
                // Extract the unprintable characters
                string IDSub = uuid.Substring(uuid.Length - 4);
                uint val = Convert.ToUInt32(IDSub, 16);

                if ((val >= 0x0400 && val <= 0x04ff) || (val >= 0x1000 && val <= 0x1fff))
                    return true;
            }
            return false;
        }


        /// <summary>
        /// Retrieve the enumeration description as string
        /// </summary>
        /// <param name="e">enumeration</param>
        /// <returns>text string representing the enumeration</returns>
        public static string GetEnumDesc(this Enum e)
        {
            // Falls back to the member name when no Description attribute exists; a value with no
            // matching named field gives a null FieldInfo and throws.
            FieldInfo fi = e.GetType().GetField(e.ToString());
            DescriptionAttribute[] attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);
            return (attributes.Length > 0) ? attributes[0].Description : e.ToString(); //返回列举的文本描述。
        }

        #endregion

    }
}
