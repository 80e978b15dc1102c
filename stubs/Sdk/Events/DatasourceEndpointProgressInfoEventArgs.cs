// Stand-in for the host program's datasource SDK, which can't be had here.
using System;

namespace BravaLor.Datasources.RUS2015.Events
{
    /// <summary>
    /// Records downloaded so far from the current endpoint. TotalRecords is null when unknown.
    /// </summary>
    public class DatasourceEndpointProgressInfoEventArgs : EventArgs
    {
        public int Progress { get; set; }

        public int? TotalRecords { get; set; }
    }
}
