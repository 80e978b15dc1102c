// Stand-in for the host program's datasource SDK, which can't be had here.
namespace BravaLor.Datasources.RUS2015.Support
{
    /// <summary>
    /// A field that a datasource offers to the host.
    /// </summary>
    public class DatasourceField
    {
        public string Identifier { get; set; }

        public string FieldLabel { get; set; }

        public DatasourceFieldType FieldType { get; set; }
    }
}
