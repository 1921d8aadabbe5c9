using System;
using System.Collections;
using System.Collections.Generic;

namespace NavReader.Tools
{
    public class NavDriveProperties
    {
        public NavDriveProperties(string workspaceFileSpec, string eventTable, string[] propertyNames) { throw new NotImplementedException(); }
        public List<string> GetListOfIds() { throw new NotImplementedException(); }
        public Hashtable GetPropertiesHash(string wwid) { throw new NotImplementedException(); }
    }
}
