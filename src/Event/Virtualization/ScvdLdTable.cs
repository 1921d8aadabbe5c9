/*
 * Stores one row of three related strings, an scvd entry, a logical disk entry and a disk group
 * entry, which the constructor sets together.
 */
namespace NavAnalysis.Event.Virtualization
{
    public class ScvdLdTable
    {
        public ScvdLdTable(string scvd, string ld, string dg)
        {
            ScvdEntry = scvd;
            LogicalDiskEntry = ld;
            DiskGroupEntry = dg;
        }

        public string ScvdEntry {get;set;}
        public string LogicalDiskEntry { get; set; }
        public string DiskGroupEntry { get; set; }

    }
}
