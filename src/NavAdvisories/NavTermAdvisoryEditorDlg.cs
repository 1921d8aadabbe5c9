using System;

namespace NavAdvisories
{
    public class NavTermAdvisoryEditorDlg
    {
        public string FetchAdvisory(string termCode, string location, string model, string firmware, string baselevel) { throw new NotImplementedException(); }
    }
}
