using System;
using System.Data.OleDb;
using System.Globalization;
using System.Text;
using System.Data;
using NavDbClassLibrary;

namespace NavAnalysis.Event.SystemLevel
{
  /// <summary>
  /// Lists the significant system events logged in the NUM_OF_DAYS calendar days before the newest
  /// event in the event table, and shows them as a grid sorted by time and sequence number.
  /// </summary>
  public class RecentSystemIssues : AnalysisReportBaseClass
  {
    /// <summary>
    /// The window starts at midnight NUM_OF_DAYS days before the last event's date. A last event at
    /// 14:25 on day D gives a start of 00:00 on day D-3, so the window covers three full days plus
    /// the partial last day.
    /// </summary>
    public const int NUM_OF_DAYS = 3;
    public const string routineName       = "Recent System Issues";
    public const Analysis.AnalysisCategory routineCategory= Analysis.AnalysisCategory.System_Level;

    // event codes used in this routine
    // **** don't forget to update mEventCodes if you add/remove anything to this list
    private const string ecBeginBoot        = "0303000a";         // Sequencing finished
    private const string ecOustedSs         = "0306000a";         // Outside Safe State alart cleared
    private const string ecLastGaspOther    = "0401031c";         // Reset, last gasp w/reason, other contrlr was offline, had no power and did not reset
    private const string ecLastGaspBoth     = "040e031c";         // Reset, last gasp w/reason, other contrlr was offline, both had no power at same time
    private const string ecLastGaspOther2   = "0415031d";         // same as Other2 except this is being logged by the jaguar controller(no BBRAM log)
    private const string ecLastGaspBoth2    = "0416031d";         // Same as Both except this is being logged by the jaguar controller(no BBRAM log)
    private const string ecFailedInop       = "0915b905";         // Controller Inoperative
    private const string ecLeftSs           = "0944ba0e";         // Left Safe State alert - Alert 047 - Alert 2070
    private const string ecDeletedSs        = "0945000e";         // Deleted Safe State alert - Alert 048 - Alert 2074
    private const string ecRcvSdReq         = "0971000f";         // Received shut down request
    private const string ecCompSdPrep       = "0972000f";         // Complete shut down preparations
    private const string ecOffTempDisagree  = "09d63705";         // cache offline temporarily due to C-1 and C-2 RAM disagreement
    private const string ecOffTempNoAccess  = "09d73705";         // cache offline temporarily because peer contoller cannot access cache
    private const string ecResync           = "0b000010";         // Maint Mode Exit Alert 1C0 - i.e. forcing an exit/resync of mmode
    private const string ecPresResync       = "0b0b0024";         // Presenting MMode Resync Alert FB
    private const string ecDrmResync        = "0c19020c";         // resynchronization failed for drm.  Forcing drm ci
    private const string ecSystemInop       = "031b0d23";         // system loop outside of safe area, contrlrs resetting each other
    private const string ecRecurseTerm      = "0403047f";         // recursive term (hard-route loop for SAS/FC)
    private const string ecDskGrpInop       = "09c95105";         // disk group going inop - missing 2 or more disks
    private const string ecCntrlrOvertemp   = "090e3605";         // both FCs or SCs are running at elevated temperature
    private const string ecShelfOvertemp    = "0d5b8606";         // rack switch sensors in elevated temperature range
    private const string ecElmoOvertemp     = "0d5f8706";         // MMI ELMO sensors in elevated temperature state
    private const string ecCntrlrOvertemp2  = "0ea13619";
    private const string ecShelfOvertemp2   = "0d5b8611";
    private const string ecCntrlrOvertemp3  = "0e213619";
    private const string ecHostLinkDown     = "42000008";         // host link down
    private const string ecHostLinkFail     = "42010008";         // host link failed
    private const string ecHostXsLinkErrs   = "42030007";         // host is receiving bad packets
    private const string ecHostNoRespond    = "42044a08";         // host not processing the requests
    private const string ecHostPortFailed   = "09cdc305";         // host port failed
    private const string ecDriveInop        = "0301400b";         // Media Error: Correctable Data Error
    private const string ecVolumeMissing    = "0906bf05";         // Volume missing disk(s)
    private const string ecSplMrgStart      = "03090018";         // Begin split mirror resurrection
    private const string ecSplMrgFinish     = "030a0018";         // Finish split mirror resurrection
    private const string ecMigRecRevStart   = "07040015";         // start WBCache Migration and Reconstruction Revival
    private const string ecMigRecRevFinish  = "07050015";         // complete ""      ""          ""      ""         ""
    private const string ecMigRecRevStall   = "0709b515";         // migration and reconstruction revival stalled - tell customer
    private const string ecIoSpof           = "06684c13";         // io module spoof
    private const string ecPortSpof         = "06324e13";         // port spoof
    private const string ecShelfSpof        = "06304e13";         // shelf spoof
    private const string ecSnapOvercommit   = "09cb5005";         // snapshot spare part threshold reached/overcommitment
    private const string ecVdiskOvercommit  = "09ecb505";         // vdisk space overcommitted

    public RecentSystemIssues()
    {
    }

    /// <summary>
    /// These are the columns read from the event table. The query and the reads below refer to them
    /// by these exact names.
    /// </summary>
    private readonly string[] mDbColumns = {
                                             
"Date/Time"  /*DateTime*/,"Seq #"  /*int*/,"Description"  /*string*/,"Controller"  /*string*/,"Position"  /*string*/,"Port"  /*string*/,"Reason"  /*string*/,"Extra"  /*string*/,"Alerts"  /*string*/,
};

    /// <summary>
    /// These are the codes the query filters on. A code constant that is not listed here is never
    /// selected.
    /// </summary>
    private readonly string[] mEventCodes = {
                                              ecBeginBoot       ,   
ecOustedSs        ,   
ecLastGaspOther   ,   
ecLastGaspBoth    ,   
ecLastGaspOther2  ,   
ecLastGaspBoth2   ,   
ecFailedInop      ,   
ecLeftSs          ,   
ecDeletedSs       ,   
ecRcvSdReq        ,   
ecCompSdPrep      ,   
ecOffTempDisagree ,   
ecOffTempNoAccess ,   
ecResync          ,   
ecPresResync      ,   
ecDrmResync       ,   
ecSystemInop      ,   
ecRecurseTerm     ,   
ecDskGrpInop      ,   
ecCntrlrOvertemp  ,   
ecShelfOvertemp   ,   
ecElmoOvertemp    ,   
ecCntrlrOvertemp2 ,
ecShelfOvertemp2  ,
ecCntrlrOvertemp3 ,   
ecHostLinkDown    ,   
ecHostLinkFail    ,   
ecHostXsLinkErrs  ,   
ecHostNoRespond   ,   
ecHostPortFailed  ,   
ecDriveInop       ,   
ecVolumeMissing   ,   
ecSplMrgStart     ,   
ecSplMrgFinish    ,   
ecMigRecRevStart  ,   
ecMigRecRevFinish ,   
ecMigRecRevStall  , 
ecIoSpof          ,
ecPortSpof        ,  
ecShelfSpof       ,  
ecSnapOvercommit  ,
ecVdiskOvercommit               
};

    public override string RoutineName
    {
      get { return routineName; }
    }
    public override Analysis.AnalysisCategory RoutineCategory
    {
      get { return routineCategory; }
    }
    public override bool Analyze(ref AnalysisParameters args)
    {
      args.results         = String.Empty;
      args.status          = String.Empty;
      args.displayAsGrid   = false;


      // Specify "outputData" table for this routine
      DataTable outputData = args.ds.Tables.Add(routineName);

      // Add columns to "outputData" table
      outputData.Columns.Add("Date/Time", typeof(DateTime));
      // Rows are filled by column name, so the order here need not match mDbColumns.
      outputData.Columns.Add("Seq #", typeof(int));
      outputData.Columns.Add("Description", typeof(string));
      outputData.Columns.Add("Controller", typeof(string));
      outputData.Columns.Add("Port", typeof(string));
      outputData.Columns.Add("Position", typeof(string));
      outputData.Columns.Add("Reason", typeof(string));
      outputData.Columns.Add("Extra", typeof(string));
      outputData.Columns.Add("Alerts", typeof(string));


      // get date of last event
      DateTime dtLast  = GetLastEventDate(args.dbHandle, args.eventTable);
      if (DateTime.MinValue == dtLast)
      {
        args.results = string.Format("{0} Summary:\r\n  No events found.\r\n", routineName);
        args.status  = "Analysis completed successfully.";
        return true;
      }
      // Stripping the time puts the window on a day boundary rather than exactly 72 hours before
      // the last event.
      DateTime dtStart = new DateTime(dtLast.Year, dtLast.Month, dtLast.Day).AddDays( -1 * NUM_OF_DAYS);    // strip off time
      OleDbDataReader reader = ConstructDbReader(args, dtStart);
      // A null reader means the query could not run, so the database handle's status text is
      // passed on.
      if (null == reader)
      {
        args.results = string.Format("{0} Summary:\r\n  Error collecting data.\r\n", routineName);
        args.status =  args.dbHandle.TxtStatus;
        return false;
      }
      // An empty result still counts as a successful analysis, just with no grid to show.
      if (reader.HasRows == false)
      {
        args.results = string.Format("{0} Summary:\r\n  No events found.\r\n", routineName);
        args.status  = "Analysis completed successfully.";
        return true;
      }
      while (reader.Read())
      {
        DateTime evtDate = (DateTime)(reader["Date/Time"]);
        int      seqNum  = (int)     (reader["Seq #"]);
        string   desc    =((string)  (reader["Description"])).Trim();
        // Controller names are trimmed and lower-cased, while the other text fields are only
        // trimmed.
        string   contrlr =((string)  (reader["Controller"])).Trim().ToLower();
        string   port    =((string)  (reader["Port"])).Trim();
        string   position=((string)  (reader["Position"])).Trim();
        string   reason  =((string)  (reader["Reason"])).Trim();
        string   extra   =((string)  (reader["Extra"])).Trim();
        // Alerts is the only column checked for DBNull. The others are cast directly, so a null in
        // any of them would throw.
        object   alertsObj=          (reader["Alerts"]);
        string   alerts  =  (alertsObj == DBNull.Value ? string.Empty : ((string)alertsObj).Trim());

        DataRow row = outputData.NewRow();
        row["Date/Time"]    = evtDate;
        row["Seq #"]        = seqNum;
        row["Description"]  = desc; 
        row["Controller"]   = contrlr; 
        row["Port"]         = port; 
        row["Position"]     = position;
        row["Reason"]       = reason; 
        row["Extra"]        = extra; 
        row["Alerts"]       = alerts; 

        outputData.Rows.Add(row);
      }
      reader.Close();

      // note that we have a grid to show
      args.displayAsGrid               = true;
      args.displayGridInGroupBy        = false;
      // This sort matches the ORDER BY in the query. Sequence number breaks ties between events
      // logged in the same second.
      args.columnNameForSorting        = "Date/Time, Seq #";

      // update analysis text
      args.ds.DataSetName = string.Format("Analysis: {0}", routineName);
      args.results  = string.Format("{0} Summary:\r\n", routineName);
      // The count is the number of rows copied from the reader, which equals the number of
      // matching events.
      args.results += string.Format("  {0} event(s) of interest identified in the last {1} days (since {2}).\r\n", outputData.Rows.Count, NUM_OF_DAYS, dtStart.ToShortDateString());
      // The last event time can fall after the window's start date by up to NUM_OF_DAYS days plus
      // that day's time of day.
      args.results += string.Format("  Last event @ {0}\r\n", dtLast.ToString("yyyy-MMM-dd HH:mm:ss"));
      args.status   = "Analysis completed successfully.";
      return true;
    }


    private OleDbDataReader ConstructDbReader(AnalysisParameters args, DateTime dtStart)
    {
      // The statement is built as a Jet/Access SQL string. Column names are bracketed because they
      // contain spaces and symbols.
      StringBuilder stmt = new StringBuilder("SELECT ");
      foreach (string col in mDbColumns)
      {
        // A comma is added only once a bracketed column is already present, so none comes before
        // the first column.
        if (stmt.ToString().EndsWith("]")) stmt.Append(',');
        stmt.AppendFormat("[{0}]", col);
      }
      stmt.AppendFormat(" FROM {0} WHERE ([{1}] IN (", args.eventTable, "Event Code");
      foreach (string evtCode in mEventCodes)
      {
        // The same rule applies to the double-quoted code list: separators go only between
        // entries.
        if (stmt.ToString().EndsWith("\"")) stmt.Append(',');
        stmt.AppendFormat("\"{0}\"", evtCode);
      }
      // Dates are written as #...# literals. Because the start is at midnight, the >= test
      // includes every event on the start day.
      stmt.AppendFormat(")) AND ([{0}] >= #{1}#) ORDER BY [{0}] ASC, [{2}] ASC", "Date/Time", dtStart.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), "Seq #");

      return args.dbHandle.DataReader(args.eventTable, stmt.ToString());
    }

    // determine date of last event in the event table
    private static DateTime GetLastEventDate(NavDb navDb, string sTableName)
    {
      OleDbDataReader dbReader = null;
      DateTime ret = DateTime.MinValue;
      try
      {
        // Timestamps at or beyond 1/1/3000 are ignored, so the newest event is taken from values
        // below that bound.
        string stmt = string.Format("SELECT TOP 1 [{0}] FROM {1} WHERE ([{0}] < #1/1/3000#) ORDER BY [{0}] DESC", "Date/Time", sTableName);
        dbReader      = navDb.DataReader(sTableName, stmt);
        // HasRows is checked before Read so that an empty table leaves the result at
        // DateTime.MinValue.
        if (null != dbReader && dbReader.HasRows && dbReader.Read())
        {
          ret = (DateTime)dbReader["Date/Time"];
        }
      }
      catch { }
      finally { if (null != dbReader) dbReader.Close(); }
      // Any query failure is swallowed and also yields DateTime.MinValue, since the catch leaves
      // ret untouched.
      return ret;
    }
  }
}
