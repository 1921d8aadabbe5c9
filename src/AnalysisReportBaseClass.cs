using System;

namespace NavAnalysis
{
    /// <summary>
    /// Base for analysis routines. A routine is picked by RoutineName and RoutineCategory, and
    /// Analyze fills the passed parameters with its results.
    /// </summary>
    public abstract class AnalysisReportBaseClass
    {
        /// <summary>
        /// Status text of a routine that completed.
        /// </summary>
        public const string analysisSuccess = "Analysis completed successfully.";

        protected AnalysisReportBaseClass()
        {
        }

        /// <summary>
        /// Returns false when the analysis could not run; the reason is left in args.status.
        /// </summary>
        abstract public bool Analyze(ref AnalysisParameters args);

        /// <summary>
        /// Define the routine, for selection purposes
        /// </summary>
        abstract public String RoutineName
        { get; }

        abstract public Analysis.AnalysisCategory RoutineCategory
        { get; }
	}
}
