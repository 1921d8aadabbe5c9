/*
 * Holds the inputs and outputs shared by an analysis run: the database handle, the table names to
 * read, and a summary-only flag go in; summary text, a status message, grid display hints and
 * result tables in the DataSet come back out. The constructor creates the DataSet and database
 * handle once and then resets the output and display fields. InitializeAnalysisVariables resets
 * only those output and display fields, leaving the handle, table names, Log and DataSet as they
 * are. AnalysisRoutine pairs a routine name with its category.
 */
using System;
using System.Data;
using System.Windows.Forms;

namespace NavAnalysis
{
    using NavDbClassLibrary;
    

    public class AnalysisParameters
    {
        #region Fields

        public NavDb dbHandle;
        public string eventTable;
        public string terminationTable;
        public string enclosureTable;
        public string counterTable;
        public bool buildSummaryOnly;
        public LogFile.Log Log;
        /// <summary>
        /// Routines add their result tables to this DataSet; InitializeAnalysisVariables does not
        /// clear it, so tables from an earlier run stay in it.
        /// </summary>
        public DataSet ds;
        public string results;
        public string status;
        public bool displayAsGrid;
        public bool displayGridInGroupBy;
        public bool displayGridGroupExpanded;
        public int displayGridGroupExpandLevel;
        public string[] columnNamesForGrouping;
        public string columnNameForSorting;
        public string columnNameForIndexing;
        public string columnNameForCounting;

        #endregion

        #region Constructors
        
        public AnalysisParameters()
        {
            ds = new DataSet();
            dbHandle = new NavDbClassLibrary.NavDb();
            InitializeAnalysisVariables();
        }

        #endregion

        #region ClassMethods

        /// <summary>
        /// Safe to call between runs: it restores the display defaults and blank results/status
        /// without reopening the database or touching the table names.
        /// </summary>
        public void InitializeAnalysisVariables()
        {
            results = String.Empty;
            status = String.Empty;

            // Grid or display related items
            buildSummaryOnly = false;
            displayAsGrid = false;
            displayGridInGroupBy = false;
            displayGridGroupExpanded = false;
            displayGridGroupExpandLevel = -2; // expand level = -2, which means don't expand any
            columnNamesForGrouping = null;
            columnNameForSorting = String.Empty;
            columnNameForIndexing = String.Empty;
            columnNameForCounting = String.Empty;
            RowHeight = 0; // default to "autosize" for compatibility with prior versions
        }

       

        public int RowHeight {get; set;}
        #endregion
    }

    public class AnalysisRoutine
    {
        public string name;
        public Analysis.AnalysisCategory category;

        public AnalysisRoutine(string name, Analysis.AnalysisCategory category)
        {
            this.name = name;
            this.category = category;
        }
    }
}
