// Stand-in for the host program's datasource SDK, which can't be had here.
using System;

namespace BravaLor.Datasources.RUS2015.Events
{
    /// <summary>
    /// Progress of the whole read, as the datasource reports it to the host.
    /// </summary>
    public class DatasourceProgressInfoEventArgs : EventArgs
    {
        public string Message { get; set; }

        public int Progress { get; set; }
    }
}
