/*
 * Builds a last-known status for each element of each controller or enclosure from the event
 * table. Analyze queries rows whose event code matches a set of LIKE patterns, ordered by
 * date/time and then sequence number. It picks a start row per controller: its latest boot event,
 * or else its first row marked partial. Each later non-boot row is classified by
 * DetermineElementFromText, decoded by DecodeSignifcantData and stored through UpdateElements into
 * that controller's hashtable, so newer events overwrite older ones with the same key. Finally
 * each stored element becomes a grid row or only adds to a failure count, followed by a text
 * summary.
 */
using System;
using System.Text;
using System.Data;
using System.Collections;
using System.Text.RegularExpressions;


namespace NavAnalysis.Event.SystemLevel
{
	public class LastReportedStatus : AnalysisReportBaseClass
	{
        public const string routineName = "Last Reported Status";
        public const Analysis.AnalysisCategory routineCategory = Analysis.AnalysisCategory.System_Level;
        override public string RoutineName { get { return routineName; } }
        override public Analysis.AnalysisCategory RoutineCategory { get { return Analysis.AnalysisCategory.System_Level; } }

        /// <summary>
        /// Returns false only when the query fails, leaving the database status text in
        /// args.status. An empty result and a normal run both return true with a summary in
        /// args.results.
        /// </summary>
        public override bool Analyze(ref AnalysisParameters args)
        {
            DataSet ds = new DataSet();
            DataTable dtOutput = null;
            StringBuilder sb = new StringBuilder(4096);
            StringBuilder sbResults = new StringBuilder(4096);
            // Maps each stripped controller name to its own Hashtable. That table holds start-row
            // values (date/time, sequence number, first row, optional model, optional partial
            // flag) alongside one nested Hashtable per decoded element.
            Hashtable htControllerList = new Hashtable();
            // Keeps controller names in first-seen order without duplicates, so controllers that
            // never logged a boot event can be found afterwards.
            ArrayList alControllerList = new ArrayList();
            #region Build SQL statement.
            // Build and execute SQL statement
            sb.Append("SELECT ");
            foreach (string name in inputColumns)
            {
                sb.AppendFormat("[{0}],", name);
            }
            // Drops the trailing comma left by the column loop.
            sb.Length -= 1;
            sb.AppendFormat(" FROM {0} WHERE ", args.eventTable);
            foreach (string str in eventCodePatterns)
            {
                //	Format. The 3rd argument is intentionally left out of the next statement to allow the
                //	use of the "%" wildcard characters in the search argument.
                sb.AppendFormat("[{0}] LIKE \"{1}\" OR ", "Event Code", str);
            }
            // Each clause ends with a closing quote, a space, OR and a space. Cutting three
            // characters removes the OR and its space but keeps the space after the quote, so
            // ORDER BY follows cleanly.
            sb.Length -= 3;
            // Ascending date/time then sequence number order is what lets later rows overwrite
            // earlier ones as the last reported status.
            sb.AppendFormat("ORDER BY [{0}] ASC, [{1}] ASC", outputNameDateTime, outputNameSequenceNum);
            #endregion
            #region Fetch events from database.
            if (!args.dbHandle.DatasetFill(ds, args.eventTable, sb.ToString()))
            {
                // Table lock results in error status - set it and return the error
                args.status = args.dbHandle.TxtStatus;
                return false;
            }

            // With no matching rows, the summary text is set and the grid is turned off before any
            // controller processing.
            if (ds.Tables[0].Rows.Count == 0)
            {
                sbResults.AppendFormat("{0} Summary:\r\n  No events found.\r\n", routineName);
                args.results = sbResults.ToString();
                args.status = "Analysis completed successfully.";
                args.displayAsGrid = false;
                return true;
            }
            #endregion
            #region Determine top of log boot dates for each controller and generate overall list
            // Search for local boot event codes and store datetime and dataset ref for first event found
            // Also build storage shelf list and assign to hashtable (datetime and dataset ref are mirrors of
            // controller hashtable information)
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow r = ds.Tables[0].Rows[i];
                string localEventCode = (string) r["Event Code"];
                // A trailing " M" is removed first, so both spellings of a controller share one
                // key.
                string localShelfName = StripMasterDesignation((string)r["Controller"]);
                // Case-insensitive match on the boot code. Because rows arrive in time order,
                // removing and re-adding lets the last boot seen for a shelf win: boots at rows 4
                // and 20 leave FirstRow 20.
                if (String.Compare(localEventCode, eventCodeBootStart, true) == 0)
                {
                    if (htControllerList.ContainsKey(localShelfName))
                    {
                        htControllerList.Remove(localShelfName);
                    }
                    htControllerList.Add(localShelfName, BuildControllerRef(i, r));
                }
                // Build complete storage shelf list
                if (!alControllerList.Contains(localShelfName))
                {
                    alControllerList.Add(localShelfName);
                }
            }
            // Build alternate reference for controllers that have no boot events seen
            foreach (string controller in alControllerList)
            {
                // A controller with no boot row gets its earliest matching row as its start. It is
                // flagged with the partial tag so the output header notes incomplete data.
                if (!htControllerList.ContainsKey(controller))
                {
                    bool bFound = false;
                    for (int i = 0; i < ds.Tables[0].Rows.Count && !bFound; i++)
                    {
                        DataRow r = ds.Tables[0].Rows[i];
                        string localShelfName = StripMasterDesignation((string)r["Controller"]);
                        if (localShelfName == controller)
                        {
                            Hashtable ctrlHash = BuildControllerRef(i, r);
                            ctrlHash.Add(tagPartialSequence, "true");
                            htControllerList.Add(localShelfName, ctrlHash);
                            bFound = true;
                        }
                    }
                }
            }
            #endregion
            #region Find starting row.
            int firstRowNum = 0;
            foreach (Hashtable ct2 in htControllerList.Values)
            {
                int rownum = (int)ct2[tagFirstRow];
                if (firstRowNum > rownum)
                {
                    firstRowNum = rownum;
                }
            }
            #endregion
            #region Process remaining events identifying elements and switch on element type to decode info.
            // Loop through all remaining events checking for one of the following element types: battery, blower,
            // power supply, temperature, controller, ROHS, port, network switch, management module
            for (int i = firstRowNum; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow r = ds.Tables[0].Rows[i];
                // Get controller name plus event code
                string localShelfName = StripMasterDesignation((string)r["Controller"]);
                string localEventCode = (string)r["Event Code"];
                // Skip over boot events - we already know about them
                if (String.Compare(localEventCode, eventCodeBootStart, true) != 0)
                {
                    if (htControllerList.ContainsKey(localShelfName))
                    {
                        Hashtable ct = (Hashtable)htControllerList[localShelfName];
                        // Belt and suspenders - need to be in synch with the latest beginning event for this controller
                        if (i >= (int)ct[tagFirstRow])
                        {
                            string strDescription = (string)r["Description"];
                            // Check for patterns that control decode to determine element type that should be updated
                            string sElement = DetermineElementFromText(strDescription);
                            // Skip all events we don't know how or care to decode
                            if (!String.IsNullOrEmpty(sElement))
                            {
                                // Any exception while reading, casting or decoding this row drops
                                // just this row, and the loop moves on. A null column value
                                // failing a string cast is one such case.
                                try
                                {
                                    int iSeqNum = (int)r[outputNameSequenceNum];
                                    DateTime dtActual = (DateTime)r[outputNameDateTime];
                                    string strReason = (string)r["Reason"];
                                    string strExtra = (string)r["Extra"];
                                    // ELMS relab'd SEs are identified by the Port table entry, others by the
                                    // Position table entry
                                    string strPortInfo;
                                    if (sElement == tagPort)
                                    {
                                        strPortInfo = (string)r[tagPort];
                                    }
                                    else
                                    {
                                        strPortInfo = (string)r["Position"];
                                    }
                                    // Decode all of the regular expressions and set element status into hashtable
                                    DecodeSignifcantData(ct, sElement, strPortInfo, iSeqNum, dtActual, strDescription, strReason, strExtra);
                                }
                                catch
                                {
                                    // Continue on processing information
                                }
                            }
                        }
                    }
                }
            }
            #endregion
            #region Build output structure based on desired results format.
            // Summary-only mode builds no output table, so dtOutput stays null and elements are
            // only counted.
            if (args.buildSummaryOnly)
            {
                args.displayAsGrid = false;
            }
            else
            {
                args.displayAsGrid = true;
                args.displayGridInGroupBy = true;
                args.displayGridGroupExpanded = false;
                args.displayGridGroupExpandLevel = -1;
                args.columnNamesForGrouping = new string[1];
                // Grid rows are grouped under each controller header and sorted and indexed by
                // element name.
                args.columnNamesForGrouping[0] = "Controller";
                args.columnNameForSorting = outputNameElement;
                args.columnNameForIndexing = outputNameElement;
                dtOutput = InitializeOutputDataSet(args);
            }
            #endregion
            #region Output element information from hashtables as it will now all be up to date.
            int iFlagged = 0;
            foreach (DictionaryEntry ctrlEle in htControllerList)
            {
                Hashtable ht = (Hashtable)ctrlEle.Value;
                // The group header text is built from the controller's start-row date/time and
                // sequence number, not from the name alone.
                string shelf = BuildShelfResult((string)ctrlEle.Key, ht);
                IDictionaryEnumerator eEnum = ht.GetEnumerator();
                while (eEnum.MoveNext())
                {
                    string element = (string)eEnum.Key;
                    // Only nested Hashtables are element entries. The start-row values stored in
                    // the same table (a DateTime, ints and strings) are skipped here.
                    if (eEnum.Value is Hashtable)
                    {
                        Hashtable status = (Hashtable)eEnum.Value;
                        if (args.buildSummaryOnly)
                        {
                            // HELP page with summary only format just build list of significant elements
                            if ((bool)status[tagFailureState])
                            {
                                iFlagged++;
                            }
                        }
                        else
                        {
                            // Only display in results if display output enabled
                            if (dtOutput != null)
                            {
                                DataRow row = dtOutput.NewRow();
                                row["Controller"] = shelf;
                                row[outputNameElement] = element;
                                row["Status"] = status["Status"];
                                // Sequence number and date/time are optional in an element entry;
                                // when absent, those cells are left unset.
                                if (status.ContainsKey(tagSequenceNum))
                                {
                                    row[outputNameSequenceNum] = status[tagSequenceNum];
                                }
                                if (status.ContainsKey(tagDateTime))
                                {
                                    row[outputNameDateTime] = status[tagDateTime];
                                }
                                if ((bool)status[tagFailureState])
                                {
                                    row["Alerts"] = "Failed/Degraded";
                                    iFlagged++;
                                }
                                dtOutput.Rows.Add(row);
                            }
                        }
                    }
                }
            }
            #endregion
            #region Clean up and set results.
            sbResults.AppendFormat("{0} Summary:\r\n", routineName);
            sbResults.AppendFormat("   {0} events analyzed.\r\n", ds.Tables[0].Rows.Count);
            sbResults.AppendFormat("   {0} controllers/enclosures found.\r\n", htControllerList.Count);
            // Writes "element " for exactly one flagged element and "elements " otherwise,
            // including zero.
            sbResults.AppendFormat("   {0} element{1}reporting a failed or degraded state.\r\n", iFlagged, (iFlagged == 1 ? " " : "s "));
            args.results = sbResults.ToString();
            args.status = "Analysis completed successfully.";
            return true;
            #endregion
        }

        #region Declarations
        /// <summary>
        /// SQL LIKE patterns on the Event Code column. The % matches any run of characters, so
        /// "09%05" covers every code starting with 09 and ending with 05.
        /// </summary>
        private readonly string[] eventCodePatterns = {
            "0303000A",	// Controller has booted
			"09%05",	// Controller Power supplies
            "0E%19",	// temperature CR sensors
            "83%14",	// Controller SE regulator module
            "030F001E",	// DPE RoHS code
            "06240013",	// Phy Port retried successfully
            "0672002D",	// Phy_Link_Down	Neo 4 SAS and 6 FC SEs
            "0673002D",	// Phy_Link_Up	Neo 4 SAS and 6 FC SEs
            "0674002D"	// Phy_Transition
        };
        /// <summary>
        /// Walks a ;-separated reason text. Each match lazily captures any leading text as
        /// additional, then either a device keyword with its number and data up to the next ;, or
        /// just a final ; at the end. "Blower 1: Good; Blower 2: Failed;" yields type Blower, num
        /// 1, data Good, then num 2, data Failed.
        /// </summary>
        private Regex decoder = new Regex(@"(?<additional>.*?)(?:(?<type>Blower|Battery|Brick|Battery Pack|Battery Module|Temperature|Sensor|Power\s+Supply|PS|Port)[\s:]*(?<num>\d+)[\s:]*(?<data>.*?);|;\s*$)", RegexOptions.IgnoreCase);
        /// <summary>
        /// After a State label or a label ending in Status, captures either an "old --&gt; new"
        /// pair or a single state value up to the next ;. "Status: Good --&gt; Failed;" gives
        /// newStatus Failed.
        /// </summary>
        private Regex stateSatusDecode = new Regex(@"(?<type>State|.*?Status)\s*?:\s*?((?<oldStatus>[^;]*?)\s*-->\s*(?<newStatus>[^;]*?)|(?<state>.+?));", RegexOptions.IgnoreCase);
        /// <summary>
        /// Condition text with two -&gt; arrows yields first, middle and last; otherwise the whole
        /// value up to ; is current. "Condition: Normal -&gt; Warning -&gt; Failed" gives last
        /// Failed.
        /// </summary>
        private Regex condSatusDecode = new Regex(@"Condition\s*:\s*(((?<first>[^-]+)\s+->\s+(?<middle>[^-]+)\s+->\s+(?<last>[^;]+))|(?<current>[^;]+))", RegexOptions.IgnoreCase);
        /// <summary>
        /// Any of these words anywhere in the chosen status text, matched case-insensitively, marks
        /// an element as failed or degraded.
        /// </summary>
        private Regex failureDecode = new Regex(@"Bad|Degraded|Disabled|Fault|Faulted|Failed|Failure|Inoperative", RegexOptions.IgnoreCase);
        /// <summary>
        /// Columns selected by the query. They are bracket-quoted in the SQL because several
        /// contain spaces or symbols.
        /// </summary>
        private readonly string[] inputColumns = new string[]{
        	"Event Code",
        	outputNameDateTime,
        	outputNameSequenceNum,
            "Controller",
            "Port",
            "Position",
            "Description",
            "Reason",
            "Extra"
        };
        private const string outputNameShelf = "Controller";
        private const string outputNameDateTime = "Date/Time";
        private const string outputNameSequenceNum = "Seq #";
        private const string outputNameElement = "Element";
        private const string outputNameStatus = "Status";
        // Tags for internal storage hashtable
        private const string tagFirstRow = "FirstRow";
        private const string tagDateTime = "DateTime";
        private const string tagSequenceNum = "Seq";
        /// <summary>
        /// Present only for controllers that had no boot row.
        /// </summary>
        private const string tagPartialSequence = "Partial";
        private const string tagStatus = "Status";
        private const string tagControllerModel = "Model";
        private const string tagFailureState = "FailureState";
        // Element category strings for switching
        private const string tagBlower = "Blower";
        private const string tagBatt1 = "Battery";
        private const string tagBatt2 = "Brick";
        private const string tagBatt3 = "Battery Pack";
        private const string tagBatt4 = "Battery Module";
        private const string tagFanModule = "Fan Module";
        private const string tagTemperature1 = "Temperature";
        private const string tagTemperature2 = "Sensor";
        private const string tagController = "Controller";
        private const string tagPowerSupply1 = "Power Supply";
        private const string tagPowerSupply2 = "PS";
        private const string tagPort = "Port";
        private const string tagROHS = "RoHS";
        private const string tagNetworkSwitch = "Network Switch";
        private const string tagManagementModule = "Management Module";
        // Event codes
        private const string eventCodeBootStart = "0303000A";
        private const string eventCodeROHS = "030F001E";
        private const string eventCodePortRetrySuccess = "06240013";
        private const string eventCodeLinkDown = "0672002D";
        private const string eventCodeLinkUp = "0673002D";
        private const string eventCodePhyTransition = "0674002D";
        #endregion

        #region Support functions.
        /// <summary>
        /// Chooses the element category with case-insensitive substring tests in a fixed order, and
        /// the first hit wins, so a text naming both a blower and a battery returns Blower. Aliases
        /// collapse to one tag: Brick, Battery Pack and Battery Module become Battery, and Sensor
        /// becomes Temperature. Port also matches when the description carries the phy transition
        /// code. Controller is tried last and only when none of the excluded phrases occur. Returns
        /// an empty string when nothing matches.
        /// </summary>
        private static string DetermineElementFromText(string str)
        {
            string strx = str.ToLower();
            if (strx.IndexOf(tagBlower.ToLower()) != -1)
            {
                return tagBlower;
            }
            if (strx.IndexOf(tagFanModule.ToLower()) != -1)
            {
                return tagFanModule;
            }
            if ((strx.IndexOf(tagBatt1.ToLower()) != -1) ||
                (strx.IndexOf(tagBatt2.ToLower()) != -1) ||
                (strx.IndexOf(tagBatt3.ToLower()) != -1) ||
                (strx.IndexOf(tagBatt4.ToLower()) != -1))
            {
                return tagBatt1;
            }
            if ((strx.IndexOf(tagTemperature1.ToLower()) != -1) ||
                (strx.IndexOf(tagTemperature2.ToLower()) != -1))
            {
                return tagTemperature1;
            }
            if (strx.IndexOf(tagPowerSupply1.ToLower()) != -1)
            {
                return tagPowerSupply1;
            }
            if (strx.IndexOf(tagROHS.ToLower()) != -1)
            {
                return tagROHS;
            }
            // But not single port on fibre event that matches pattern
            if (((strx.IndexOf(tagPort.ToLower()) != -1) &&
                (strx.IndexOf("single port on fibre") == -1)) ||
                (strx.IndexOf(eventCodePhyTransition.ToLower()) != -1))
            {
                return tagPort;
            }
            if (strx.IndexOf(tagNetworkSwitch.ToLower()) != -1)
            {
                return tagNetworkSwitch;
            }
            if (strx.IndexOf(tagManagementModule.ToLower()) != -1)
            {
                return tagManagementModule;
            }
            if ((strx.IndexOf(tagController.ToLower()) != -1) &&
                (strx.IndexOf("controller has") == -1) &&
                (strx.IndexOf("controller identified") == -1) &&
                (strx.IndexOf("controller needs attention") == -1))
            {
                if ((strx.IndexOf("controller's") == -1) ||
                        (strx.IndexOf("controller's on-board diagnostics") != -1) ||
                        (strx.IndexOf("controller's SRAM") != -1)
                   )
                return tagController;
            }
            return string.Empty;
        }

        /// <summary>
        /// Reduces a status text to the part that describes the current state, then tests that part
        /// against failureDecode. Texts with "Link went down" (as DecodeSignifcantData builds for
        /// link-down events) or "Phy went down" count as failed. A State/Status match uses its
        /// single state or the new side of --&gt;, a Condition match uses current or last, and
        /// anything else is tested whole. A failure word in text that also contains "successfully
        /// retried" is not flagged.
        /// </summary>
        private bool DetermineFailureStateFromText(string str)
        {
            bool ret = false;
            string statusText;

            // Extract the substring for the status operator
            Match reg1 = stateSatusDecode.Match(str);
            Match reg2 = condSatusDecode.Match(str);
            // Check for special cases that won't have labels
            if ((str.IndexOf("Link went down") != -1) ||
                (str.IndexOf("Phy went down") != -1))
            {
                statusText = "Failed";
            }
            else if (reg1.Success)
            {
                statusText = ((!String.IsNullOrEmpty(reg1.Groups["state"].Value)) ? reg1.Groups["state"].Value : reg1.Groups["newStatus"].Value);
            }
            else if (reg2.Success)
            {
                statusText = ((!String.IsNullOrEmpty(reg2.Groups["current"].Value)) ? reg2.Groups["current"].Value : reg2.Groups["last"].Value);
            }
            else
            {
                statusText = str;
            }
            Match m = failureDecode.Match(statusText);
            if (m.Success && statusText.IndexOf("successfully retried") == -1)
            {
                 ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Creates a controller entry from its start row: boot date/time, sequence number and row
        /// index. When the description contains HSV in any case, six characters starting there are
        /// stored as the model.
        /// </summary>
        private static Hashtable BuildControllerRef(int rowNum, DataRow r)
        {
            Hashtable ret = new Hashtable();
            DateTime bootDt = (DateTime)r[outputNameDateTime];
            int bootSeqNum = (int)r[outputNameSequenceNum];
            string desc = (string)r["Description"];
            ret.Add(tagDateTime, bootDt);
            ret.Add(tagSequenceNum, bootSeqNum);
            ret.Add(tagFirstRow, rowNum);
            int modelIndex = desc.ToUpper().IndexOf("HSV");
            if (modelIndex != -1)
            {
                ret.Add(tagControllerModel, desc.Substring(modelIndex, 6));
            }
            return ret;
        }

        /// <summary>
        /// Wraps one element status. DateTime.MinValue and -1 mean no date or sequence number, and
        /// those keys are then left out. An empty status is shown as a placeholder, but the failure
        /// check still runs on the status as passed.
        /// </summary>
        private Hashtable BuildElementRef(string status, DateTime dt, int seqnum)
        {
            Hashtable h = new Hashtable();
            h.Add(tagStatus, (!String.IsNullOrEmpty(status)) ? status : "<No Status Decoded>");
            if (dt != DateTime.MinValue)
            {
                h.Add(tagDateTime, dt);
            }
            if (seqnum != -1)
            {
                h.Add(tagSequenceNum, seqnum);
            }
            h.Add(tagFailureState, DetermineFailureStateFromText(status));
            return h;
        }

        /// <summary>
        /// Stores the entry in the controller table under element name plus position, so Blower
        /// with position 2 becomes Blower2. This replaces any earlier entry with that key, so the
        /// newest event wins. Without a position, the key comes from the element type or from the
        /// status text.
        /// </summary>
        private void UpdateElements(IDictionary elements, string element, string position, string status, int seqNum, DateTime dt)
        {
            Hashtable eleHash = BuildElementRef(status, dt, seqNum);

            // Special handling for elements that don't use position identifiers
            // that need to be pulled from status text or are known otherwise
            if (!String.IsNullOrEmpty(position))
            {
                elements[element + position] = eleHash;
                return;
            }
            else
            {
                // Handle controller, ROHS and management modules
                if ((element == tagController) || (element == tagROHS) || (element == tagManagementModule))
                {
                    // These elements are keyed by the bare element name, so each controller holds
                    // one entry apiece.
                    elements[element] = eleHash;
                    return;
                }
                // Handle network switch - only provided with reporting controller number
                // NTP status exception
                if (element == tagNetworkSwitch)
                {
                    Regex regex = new Regex(@"Reporting Cntrl\s*:\s*(?<num>\d+)", RegexOptions.IgnoreCase);
                    Match m = regex.Match(status);
                    // "Reporting Cntrl: 1" gives the key Network Switch1; without that label the
                    // key is Network Switch?.
                    position = (m.Success ? m.Groups["num"].ToString() : "?");
                    elements[element + position] = eleHash;
                    return;
                }
                // Handle temperature sensors - must decode position
                if (element == tagTemperature1)
                {
                    Regex regex1 = new Regex(@"temperature\s+reported\s+by\s+the\s+(?<label>.+?)\s*sensor\s+", RegexOptions.IgnoreCase);
                    Match m1 = regex1.Match(status);
                    // The sensor label is upper-cased so different letter case still maps to one
                    // key. If neither pattern matches, the key is just Temperature.
                    position = (m1.Success ? m1.Groups["label"].ToString().ToUpper() : String.Empty);
                    if (String.IsNullOrEmpty(position))
                    {
                        Regex regex2 = new Regex(@";\s*(?<label>.+?)\s*temperature\s+sensor\s*:", RegexOptions.IgnoreCase);
                        Match m2 = regex2.Match(status);
                        position = (m2.Success ? m2.Groups["label"].ToString().ToUpper() : String.Empty);
                    }
                    elements[element + position] = eleHash;
                    return;
                }
                // Shouldn't happen - need to find a match for any other elements somehow
                IDictionaryEnumerator eleEnum = elements.GetEnumerator();
                ArrayList keyMatches = new ArrayList();
                while (eleEnum.MoveNext())
                {
                    if (eleEnum.Key.ToString().IndexOf(element) != -1)
                    {
                        keyMatches.Add(eleEnum.Key);
                    }
                }
                foreach (string key in keyMatches)
                {
                    elements[key] = eleHash;
                }
            }
        }

        /// <summary>
        /// Chooses which text becomes the status and which position keys it. Checks run in order:
        /// RoHS in reason; the port retry, link down, link up and phy transition codes in the
        /// description; a --&gt; transition in reason or extra; a description starting with 83; and
        /// finally per-number parsing of reason with decoder. Each earlier branch returns after its
        /// work, so only the first applicable branch is used.
        /// </summary>
        private void DecodeSignifcantData(IDictionary elements, string elementType, string position, int seqNum, DateTime dt, string description, string reason, string extra)
        {
            #region RoHS
            //multiple match for RoHS, event 83-30 is before event, 03_0F before StatusUpdate
            if (reason.IndexOf(tagROHS) != -1)
            {
                UpdateElements(elements, elementType, position, reason, seqNum, dt);
                return;
            }
            #endregion
            #region Port retried, link up/down, phy transition
            // And port retried, PhyLink up or down
            if (description.ToUpper().IndexOf(eventCodePortRetrySuccess) != -1)
            {
                // Keeps the text from two characters after the first ; onward, skipping the
                // separator and the space that follows it.
                string str = description.Substring(description.IndexOf(";") + 2);
                UpdateElements(elements, elementType, position, str, seqNum, dt);
                return;
            }
            if (description.ToUpper().IndexOf(eventCodeLinkDown) != -1)
            {
                // The "Link went down" prefix is what makes DetermineFailureStateFromText flag
                // this element as failed.
                string str = String.Format("Link went down; {0}", reason);
                UpdateElements(elements, elementType, position, str, seqNum, dt);
                return;
            }
            if (description.ToUpper().IndexOf(eventCodeLinkUp) != -1)
            {
                string str = String.Format("Link came up;  {0}", reason);
                UpdateElements(elements, elementType, position, str, seqNum, dt);
                return;
            }
            if (description.ToUpper().IndexOf(eventCodePhyTransition) != -1)
            {
                Regex regex = new Regex(@"Phy\s+Number:\s*(?<phy>\d+);");
                Match m = regex.Match(reason);
                if (m.Success)
                {
                    // Appends the phy number to the position so each phy gets its own key: element
                    // Port with position 3 and "Phy Number: 5;" becomes Port3 - Phy5. A reason
                    // without that field stores nothing.
                    position += String.Format(" - Phy{0}", m.Groups["phy"].Value);
                    UpdateElements(elements, elementType, position, reason, seqNum, dt);
                    return;
                }
                return;
            }
            #endregion
            #region Conditions -- ignore
            // General status update -- reason only from 0x0E events
            // This should fix the broken logic in the original app - it wouldn't have decoded in this
            // case since it matched the broader cases first.
            if (reason.IndexOf("-->") != -1)
            {
                UpdateElements(elements, elementType, position, reason, seqNum, dt);
                return;
            }
            if (extra.IndexOf("-->") != -1)
            {
                UpdateElements(elements, elementType, position, extra, seqNum, dt);
                return;
            }
            // From sub-event 1400/1401 (SEMA containers), fifth entry is appropriate - it's condition transition string
            if (description.IndexOf("83") == 0)
            {
                UpdateElements(elements, elementType, position, reason, seqNum, dt);
                return;
            }
            #endregion
            #region Reason if 0C event, should be forced to the condition field only if 0E - if it was from 83 or 03 we'd never get here.
            // If reason is used first, decode the ";" separated reason field
            StringBuilder sb = new StringBuilder();
            // Collects status fragments per device number found in reason, for this element type
            // only.
            Hashtable statusByNumber = new Hashtable(10);

            for (Match m1 = decoder.Match(reason); m1.Success; m1 = m1.NextMatch())
            {
                // Text between device entries is gathered into sb with a single "; " separator,
                // and it is later appended to every device's status.
                if (!String.IsNullOrEmpty(m1.Groups["additional"].Value.Trim()))
                {
                    sb.Append(m1.Groups["additional"].Value.Trim());
                    if (!sb.ToString().EndsWith("; "))
                    {
                        if (sb.ToString().EndsWith(";"))
                        {
                            sb.Append(" ");
                        }
                        else
                        {
                            sb.Append("; ");
                        }
                    }
                }
                // Now handle all regular matches
                string devText = m1.Groups["type"].Value;

                // Convert all aliases for storage and lookup in hashtable
                if (String.Compare(devText, tagBatt2, true) == 0)
                {
                    devText = tagBatt1;
                }
                else if (String.Compare(devText, tagBatt3, true) == 0)
                {
                    devText = tagBatt1;
                }
                else if (String.Compare(devText, tagBatt4, true) == 0)
                {
                    devText = tagBatt1;
                }
                else if (String.Compare(devText, tagTemperature2, true) == 0)
                {
                    devText = tagTemperature1;
                }
                else if (String.Compare(devText, tagPowerSupply2, true) == 0)
                {
                    devText = tagPowerSupply1;
                }

                // Keeps only entries naming the element type chosen from the description. For
                // Blower, a Battery 1 entry in the same reason is ignored.
                if (String.Compare(elementType, devText, true) == 0)
                {
                    string devNum = m1.Groups["num"].Value;
                    string devStatus = m1.Groups["data"].Value + "; ";

                    // Ignore lines with "Celsius" stuffed in the payload that don't have
                    // temperature sensor match prefix - they are associated with
                    // cache battery temps and don't belong in the temperature sensor list
                    if ((elementType != tagTemperature1) || (!m1.Groups["data"].Value.StartsWith("Celsius")))
                    {
                        // A missing key reads as null, which concatenates as empty, so repeated
                        // numbers accumulate. "Blower 1: Good;" then "Blower 1: Fan Fault;" gives
                        // "Good; Fan Fault; ".
                        statusByNumber[devNum] = statusByNumber[devNum] + devStatus;
                    }
                }
            }
            // Output decoded elements into temporary hashtable if any are discovered
            if (statusByNumber.Keys.Count != 0)
            {
                foreach (string ele in statusByNumber.Keys)
                {
                    // Each device number becomes the position, so one event can give keys such as
                    // Blower1 and Blower2.
                    UpdateElements(elements, elementType, ele, statusByNumber[ele] + sb.ToString(), seqNum, dt);
                }
            }
            // In the case of over-temperature events there is no number identifier for element code, so just
            // update the contents with what we have.
            else
            {
                UpdateElements(elements, elementType, position, reason, seqNum, dt);
            }
            #endregion
        }

        private static string BuildShelfResult(string controller, Hashtable element)
        {
            string strDateTime;
            // Uses the controller entry's start-row values. The format puts the sequence label
            // before its value: controller name, "After:" with the formatted date/time, then "Seq
            // #" and the number.
            DateTime dt = (DateTime)element[tagDateTime];
            strDateTime = dt.ToString("yyyy-MMM-dd HH:mm:ss");
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0}, After: {1}, {3} {2}", controller, strDateTime, element[tagSequenceNum], outputNameSequenceNum);
            if (element.ContainsKey(tagPartialSequence))
                sb.Append(" (incomplete data)");
            return sb.ToString();
        }

        private static string StripMasterDesignation(string name)
        {
            // Removes a trailing " M" only when the first " M" in the name is also its last two
            // characters, so "Shelf 3 M" becomes "Shelf 3".
            int iMaster = name.IndexOf(" M");
            if ((iMaster != -1) && (iMaster == (name.Length - 2)))
                return name.Substring(0, name.Length - 2);
            return name;
        }
        #endregion

        #region Setup output dataset oader.
        /// <summary>
        /// Adds the result table to the caller's dataset. Column names and types match what Analyze
        /// writes into each row, with sequence number as int and date/time as DateTime.
        /// </summary>
        private static DataTable InitializeOutputDataSet(AnalysisParameters args)
        {
            args.ds.DataSetName = "Analysis: Last Reported Status";
            DataTable dt = args.ds.Tables.Add(LastReportedStatus.routineName);
            dt.Columns.Add("Controller", typeof(string));
            dt.Columns.Add(outputNameElement, typeof(string));
            dt.Columns.Add("Status", typeof(string));
            dt.Columns.Add(outputNameSequenceNum, typeof(int));
            dt.Columns.Add(outputNameDateTime, typeof(DateTime));
            dt.Columns.Add("Alerts", typeof(string));
            return dt;
        }
        #endregion
	}
}
