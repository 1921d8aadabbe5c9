using System.Collections.Generic;

namespace NavAdvisories
{
    /// <summary>
    /// The termination advisories: TermAdvisories.txt beside the assembly, in the format of the event
    /// advisories with the fields term code, location, model, firmware and base level.
    /// </summary>
    public class NavTermAdvisoryEditorDlg
    {
        private readonly List<string[]> _advisories = NavEventAdvisoryEditorDlg.Load("TermAdvisories.txt", 5);

        /// <summary>The text of the first advisory that matches the termination record, or "" when none does.</summary>
        public string FetchAdvisory(string termCode, string location, string model, string firmware, string baselevel)
        {
            return NavEventAdvisoryEditorDlg.Find(_advisories, termCode, location, model, firmware, baselevel);
        }
    }
}
