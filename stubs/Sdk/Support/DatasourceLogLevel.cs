// Stand-in for the host program's datasource SDK, which can't be had here.
namespace BravaLor.Datasources.RUS2015.Support
{
    /// <summary>
    /// Level of a message that a datasource logs.
    /// </summary>
    public enum DatasourceLogLevel
    {
        Info,
        Warning,
        Error
    }
}
