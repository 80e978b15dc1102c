// Stand-in for the host program's datasource SDK, which can't be had here. It holds only what the
// plug-in calls and the public calls by which a host drives it; each call hands on to its
// Datasource* member.
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Support;
using System;
using System.Collections.Generic;

namespace BravaLor.Datasources.RUS2015
{
    /// <summary>
    /// Base of every datasource that the host loads.
    /// </summary>
    public abstract class DatasourceBase
    {
        public event EventHandler<DatasourceLogEventArgs> OnLog;

        public event EventHandler<DatasourceProgressInfoEventArgs> OnProgressInfo;

        public event EventHandler<DatasourceEndpointProgressInfoEventArgs> OnEndpointProgressInfo;

        /// <summary>
        /// Set by the datasource once its last record has been handed out.
        /// </summary>
        public bool FinishedReading { get; protected set; }

        public string Initialize(string JsonDatasourceSettings, bool FullImport)
        {
            return DatasourceInitialize(JsonDatasourceSettings, FullImport);
        }

        public object GetInfo(string JsonDatasourceGetInfoRequest)
        {
            return DatasourceGetInfo(JsonDatasourceGetInfoRequest);
        }

        public IEnumerable<DatasourceField> AutoCreateFields()
        {
            return DatasourceAutoCreateFields();
        }

        public int GetTotalRecords()
        {
            return DatasourceGetTotalRecords();
        }

        public void PrepareForPreview(int PreviewSize)
        {
            DatasourcePrepareForPreview(PreviewSize);
        }

        public void PrepareForRead()
        {
            DatasourcePrepareForRead();
        }

        public IEnumerable<object> ReadNextData(int Portion)
        {
            return DatasourceReadNextData(Portion);
        }

        public void FinalizeDatasource()
        {
            DatasourceFinalize();
        }

        protected abstract string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);

        protected abstract object DatasourceGetInfo(string JsonDatasourceGetInfoRequest);

        protected abstract IEnumerable<DatasourceField> DatasourceAutoCreateFields();

        protected abstract int DatasourceGetTotalRecords();

        protected abstract void DatasourcePrepareForPreview(int PreviewSize);

        protected abstract void DatasourcePrepareForRead();

        protected abstract IEnumerable<object> DatasourceReadNextData(int Portion);

        protected abstract void DatasourceFinalize();

        protected void fireLog(DatasourceLogLevel Level, string Message)
        {
            OnLog?.Invoke(this, new DatasourceLogEventArgs { Level = Level, Message = Message });
        }

        protected void fireProgressInfo(string Message, int Progress)
        {
            OnProgressInfo?.Invoke(this, new DatasourceProgressInfoEventArgs { Message = Message, Progress = Progress });
        }

        protected void fireDatasourceEndpointProgressInfo(int Progress, int? TotalRecords)
        {
            OnEndpointProgressInfo?.Invoke(this, new DatasourceEndpointProgressInfoEventArgs { Progress = Progress, TotalRecords = TotalRecords });
        }
    }
}
