// Stand-in for the host program's datasource SDK, which can't be had here.
namespace BravaLor.Datasources.RUS2015.Support
{
    /// <summary>
    /// How the host treats a field's value.
    /// </summary>
    public enum DatasourceFieldType
    {
        String,
        Alias,
        PhoneNumber,
        URL
    }
}
