// Stand-in for the host program's datasource SDK, which can't be had here.
using BravaLor.Datasources.RUS2015.Support;
using System;

namespace BravaLor.Datasources.RUS2015.Events
{
    /// <summary>
    /// A message that a datasource logs to the host.
    /// </summary>
    public class DatasourceLogEventArgs : EventArgs
    {
        public DatasourceLogLevel Level { get; set; }

        public string Message { get; set; }
    }
}
