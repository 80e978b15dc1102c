using BravaLor.Datasources.HubSpot.StandIn;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace BravaLor.Datasources.HubSpot.RUS2015.Tests
{
    /// <summary>
    /// Class fixture: starts the HubSpot stand-in once, on a free localhost port with pages of two
    /// and its portal.json, and points HubSpotApi at it.
    /// </summary>
    public class HubSpotPortal
    {
        public HubSpotPortal()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new HubSpotStandIn(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "portal.json")), 2).Start(port);
            Environment.SetEnvironmentVariable("HUBSPOT_APP_URL", "http://localhost:" + port);
            Environment.SetEnvironmentVariable("HUBSPOT_API_URL", "http://localhost:" + port);
        }

        /// <summary>
        /// Opens the datasource's authorization URL as a browser would, and takes the code from
        /// the redirect.
        /// </summary>
        public static string AuthorizationCode(HubSpotSimpleDatasource Datasource)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create((string)Datasource.GetInfo("{\"Resource\":\"AuthorizationUrl\"}"));
            request.AllowAutoRedirect = false;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                return response.Headers["Location"].Split(new[] { "?code=" }, StringSplitOptions.None)[1];
        }

        public static HubSpotSimpleDatasource Connected()
        {
            HubSpotSimpleDatasource datasource = new HubSpotSimpleDatasource();
            datasource.Initialize("{\"AuthorizationCode\":\"" + AuthorizationCode(datasource) + "\"}", true);
            return datasource;
        }
    }
}
