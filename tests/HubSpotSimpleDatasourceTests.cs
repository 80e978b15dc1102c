using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Xunit;

namespace BravaLor.Datasources.HubSpot.RUS2015.Tests
{
    /// <summary>
    /// Drives HubSpotSimpleDatasource through the SDK's public calls, as the host does, against
    /// the HubSpot stand-in.
    /// </summary>
    public class HubSpotSimpleDatasourceTests : IClassFixture<HubSpotPortal>
    {
        private const string constPopUp = "https://app.hubspot.com/sales/62515/";

        // Every phone record of portal.json, in the order a read hands them out.
        private static readonly string[] portalRecords =
        {
            "101|phone|+1 617 555 0101|Alder Logistics|Company|" + constPopUp + "company/101/",
            "102|phone|+1 617 555 0102|Birch Bakery|Company|" + constPopUp + "company/102/",
            "104|phone|+1 617 555 0104|Dune Studio|Company|" + constPopUp + "company/104/",
            "105|phone|+1 617 555 0105|Elm Outfitters|Company|" + constPopUp + "company/105/",
            "201|phone|+1 617 555 0201|Ada Lovelace|Contact|" + constPopUp + "contact/201/",
            "201|direct_phone|+1 617 555 0211|Ada Lovelace|Contact|" + constPopUp + "contact/201/",
            "201|mobilephone|+1 617 555 0221|Ada Lovelace|Contact|" + constPopUp + "contact/201/",
            "202|mobilephone|+1 617 555 0222|Alan Turing|Contact|" + constPopUp + "contact/202/",
            "203|phone|+1 617 555 0203||Contact|" + constPopUp + "contact/203/",
            "205|direct_phone|+1 617 555 0215|Hopper|Contact|" + constPopUp + "contact/205/",
            "206|phone|+1 617 555 0206|Barbara Liskov|Contact|" + constPopUp + "contact/206/"
        };

        /// <summary>
        /// Flattens a record as Identifier|PhoneLabel|PhoneNumber|DisplayName|Type|PopUpUri. A
        /// missing DisplayName leaves an empty field, as for 203.
        /// </summary>
        private static string line(object Record)
        {
            JObject record = JObject.FromObject(Record);
            return string.Join("|", record["Identifier"], record["PhoneLabel"], record["PhoneNumber"], record["DisplayName"], record["Type"], record["PopUpUri"]);
        }

        [Fact]
        public void DescribesTheSource()
        {
            HubSpotSimpleDatasource datasource = new HubSpotSimpleDatasource();

            Assert.Equal(new[] { "Companies", "Contacts" }, datasource.GetInfo("{\"Resource\":\"Info\"}"));
            // A number outside HubSpotGetInfoResource gives this message rather than an exception.
            Assert.Equal("Unknown GetInfo request.", datasource.GetInfo("{\"Resource\":2}"));
            Assert.Equal(new[] { "Identifier String", "DisplayName Alias", "PhoneNumber PhoneNumber", "PhoneLabel String", "Type String", "PopUpUri URL" },
                datasource.AutoCreateFields().Select(f => f.Identifier + " " + f.FieldType));
            // -1 comes back before any connection, so the total is not known ahead of the read.
            Assert.Equal(-1, datasource.GetTotalRecords());
        }

        [Fact]
        public void AuthorizationUrlIsGrantedWithACode()
        {
            Assert.Matches("^[0-9a-f-]{36}$", HubSpotPortal.AuthorizationCode(new HubSpotSimpleDatasource()));
        }

        [Fact]
        public void ConnectsWithACodeThenWithTheRefreshTokenItKeeps()
        {
            HubSpotSimpleDatasource datasource = new HubSpotSimpleDatasource();
            string settings = datasource.Initialize("{\"AuthorizationCode\":\"" + HubSpotPortal.AuthorizationCode(datasource) + "\"}", true);

            // Only the refresh token is kept. The authorization code is not saved.
            Assert.Equal(new[] { "RefreshToken" }, JObject.Parse(settings).Properties().Select(p => p.Name));
            // A fresh datasource connecting with the saved refresh token gets the same settings
            // back.
            Assert.Equal(settings, new HubSpotSimpleDatasource().Initialize(settings, true));
        }

        [Fact]
        public void AuthorizationCodeWinsOverRefreshToken()
        {
            HubSpotSimpleDatasource datasource = new HubSpotSimpleDatasource();
            string settings = datasource.Initialize("{\"AuthorizationCode\":\"" + HubSpotPortal.AuthorizationCode(datasource) + "\",\"RefreshToken\":\"unknown\"}", true);

            // If the unknown refresh token were used, Initialize would throw, so the code must
            // have been taken.
            Assert.NotEqual("unknown", (string)JObject.Parse(settings)["RefreshToken"]);
        }

        [Fact]
        public void MissingOrRefusedCredentialsReachTheHost()
        {
            HubSpotSimpleDatasource datasource = new HubSpotSimpleDatasource();

            // "null" parses but yields no settings object, which is refused like empty settings.
            Assert.Equal("Invalid settings", Assert.Throws<ArgumentException>(() => datasource.Initialize("null", true)).Message);
            Assert.Equal("Missing AuthorizationCode or RefreshToken", Assert.Throws<ArgumentException>(() => datasource.Initialize("{}", true)).Message);
            // Refused grants reach the host as the WebException itself, not wrapped.
            Assert.Throws<WebException>(() => datasource.Initialize("{\"AuthorizationCode\":\"unknown\"}", true));
            Assert.Throws<WebException>(() => datasource.Initialize("{\"RefreshToken\":\"unknown\"}", true));
        }

        [Fact]
        public void ImportsEveryPhoneRecordCompaniesFirst()
        {
            HubSpotSimpleDatasource datasource = HubSpotPortal.Connected();
            List<string> logs = new List<string>();
            List<int> progress = new List<int>();
            datasource.OnLog += (sender, e) => logs.Add(e.Message);
            datasource.OnProgressInfo += (sender, e) => progress.Add(e.Progress);

            datasource.PrepareForRead();
            List<string> records = datasource.ReadNextData(100).Select(line).ToList();
            datasource.FinalizeDatasource();

            Assert.True(datasource.FinishedReading);
            Assert.Equal(portalRecords, records);
            Assert.Contains("Read data from Endpoint \"Contacts\"", logs);
            // The last progress report equals the number of records read, 11.
            Assert.Equal(11, progress.Last());
        }

        [Fact]
        public void PortionsSmallerThanAPageHandOutEveryRecordOnce()
        {
            HubSpotSimpleDatasource datasource = HubSpotPortal.Connected();
            List<string> records = new List<string>();

            datasource.PrepareForRead();
            // The cap of 40 calls makes a read that never finishes fail the test instead of
            // hanging it.
            for (int call = 0; call < 40 && !datasource.FinishedReading; call++)
            {
                records.AddRange(datasource.ReadNextData(1).Select(line));
                // FinishedReading must turn true in the very call that hands out the last record,
                // not one call later.
                Assert.Equal(records.Count == portalRecords.Length, datasource.FinishedReading);
            }

            Assert.Equal(portalRecords, records);
        }

        [Fact]
        public void PreviewIsNotSupported()
        {
            Assert.Throws<NotSupportedException>(() => new HubSpotSimpleDatasource().PrepareForPreview(10));
        }
    }
}
