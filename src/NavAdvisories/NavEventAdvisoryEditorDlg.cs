using System;

namespace NavAdvisories
{
    public class NavEventAdvisoryEditorDlg
    {
        public string FetchAdvisory(string eventCode, string firmware, string baselevel) { throw new NotImplementedException(); }
    }
}
