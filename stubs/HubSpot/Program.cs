// Stand-in for HubSpot's OAuth and CRM API, which can't be reached here: serves the app and portal
// of a data file on http://localhost:PORT/ until it is stopped.
using System;
using System.IO;
using System.Threading;

namespace BravaLor.Datasources.HubSpot.StandIn
{
    /// <summary>
    /// HubSpotStandIn.exe PORT DATAFILE [MAXPAGESIZE]
    /// </summary>
    class Program
    {
        static int Main(string[] Args)
        {
            if (Args.Length < 2)
            {
                Console.Error.WriteLine("Usage: HubSpotStandIn.exe PORT DATAFILE [MAXPAGESIZE]");
                return 2;
            }
            int port = int.Parse(Args[0]);
            new HubSpotStandIn(File.ReadAllText(Args[1]), Args.Length > 2 ? int.Parse(Args[2]) : int.MaxValue).Start(port);
            Console.WriteLine("HubSpot stand-in serving http://localhost:{0}/", port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
