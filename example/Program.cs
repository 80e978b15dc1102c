using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using System;
using System.IO;

namespace BravaLor.Datasources.HubSpot.RUS2015.Example
{
    /// <summary>
    /// Does the host program's part: creates HubSpotSimpleDatasource and drives it through the
    /// SDK's public calls. Records go to standard output, log and progress to standard error.
    /// </summary>
    class Program
    {
        static int Main(string[] Args)
        {
            if (Args.Length < 2 || (Args[0] != "getinfo" && Args[0] != "read"))
            {
                Console.Error.WriteLine("Usage: Example.exe getinfo JSON | read SETTINGSFILE [PORTION]");
                return 2;
            }
            HubSpotSimpleDatasource datasource = new HubSpotSimpleDatasource();
            datasource.OnLog += (sender, e) => Console.Error.WriteLine("{0}: {1}", e.Level, e.Message);
            datasource.OnProgressInfo += (sender, e) => Console.Error.WriteLine("{0}: {1}", e.Message, e.Progress);
            try
            {
                if (Args[0] == "getinfo")
                    Console.WriteLine(JsonConvert.SerializeObject(datasource.GetInfo(Args[1])));
                else
                    read(datasource, Args[1], Args.Length > 2 ? int.Parse(Args[2]) : 100);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Writes the settings that Initialize returns back into SettingsFile, as a host keeps
        /// them for the next run.
        /// </summary>
        private static void read(HubSpotSimpleDatasource Datasource, string SettingsFile, int Portion)
        {
            File.WriteAllText(SettingsFile, Datasource.Initialize(File.ReadAllText(SettingsFile), true));
            foreach (DatasourceField field in Datasource.AutoCreateFields())
                Console.WriteLine("Field {0}: {1}", field.Identifier, field.FieldType);
            Console.WriteLine("Total records: {0}", Datasource.GetTotalRecords());
            Datasource.PrepareForRead();
            while (!Datasource.FinishedReading)
            {
                foreach (object record in Datasource.ReadNextData(Portion))
                    Console.WriteLine(JsonConvert.SerializeObject(record));
            }
            Datasource.FinalizeDatasource();
        }
    }
}
