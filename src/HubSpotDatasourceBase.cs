/*
 * Abstract base for HubSpot datasources. It holds a fixed list of two endpoints, Companies then
 * Contacts, and authenticates a HubSpotApi client from settings. It then pages raw JSON records
 * from the current endpoint into a buffer that it hands out in portions. A subclass calls
 * InitializeHubSpot first, then InitializeEndpoint for each endpoint, then calls
 * ReadNextDataFromHubSpot repeatedly until FinishedReadingEndpoint turns true. The buffer, paging
 * offset, progress count and both finished flags are per-endpoint state, and InitializeEndpoint
 * resets all of it. It also answers GetInfo requests with the endpoint names or an authorization
 * URL.
 */
using BravaLor.Datasources.HubSpot.RUS2015.API;
using BravaLor.Datasources.HubSpot.RUS2015.Support;
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace BravaLor.Datasources.HubSpot.RUS2015
{
    public abstract class HubSpotDatasourceBase : DatasourceBase
    {
        /// <summary>
        /// Endpoint names are compared against these in ReadNextDataFromHubSpot to pick the API
        /// call; the subclass switches on the same literal strings, so a rename must be made in
        /// both places.
        /// </summary>
        private const string constEndpointCompaniesName = "Companies";
        private const string constEndpointContactsName = "Contacts";

        /// <summary>
        /// Records already downloaded but not yet returned; a whole page is added at once, so this
        /// can hold more than one Portion.
        /// </summary>
        private List<JToken> data;
        /// <summary>
        /// Set when the API reports no further page or returns no response; once set, the read loop
        /// makes no more API calls for this endpoint.
        /// </summary>
        private bool finishedDownloading;
        /// <summary>
        /// True only after downloading has finished and a read has drained the buffer, so no
        /// records are lost when the subclass advances to the next endpoint.
        /// </summary>
        private bool finishedReadingEndpoint;
        private HubSpotApi api;
        private HubSpotSettingsBase settings;
        private HubSpotEndpoint endpoint;
        /// <summary>
        /// Paging cursor sent with the next API call: 0 for the first page, then taken from
        /// "offset" for companies or "vid-offset" for contacts.
        /// </summary>
        private long offset;
        /// <summary>
        /// Running count of raw records downloaded for the current endpoint, reported through
        /// fireDatasourceEndpointProgressInfo after each page.
        /// </summary>
        private int progress;

        /// <summary>
        /// The constructor fixes the order, and subclasses read the endpoints in that order.
        /// </summary>
        private List<HubSpotEndpoint> endpoints;

        /// <summary>
        /// Re-declared abstract so every concrete HubSpot datasource must supply its own lifecycle
        /// implementation.
        /// </summary>
        protected abstract override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);

        protected abstract override IEnumerable<DatasourceField> DatasourceAutoCreateFields();

        protected abstract override int DatasourceGetTotalRecords();

        protected abstract override void DatasourcePrepareForPreview(int PreviewSize);

        protected abstract override void DatasourcePrepareForRead();

        protected abstract override IEnumerable<object> DatasourceReadNextData(int Portion);

        protected abstract override void DatasourceFinalize();

        public HubSpotDatasourceBase()
        {
            // Companies is added before Contacts, so enumeration of Endpoints reads companies
            // first.
            endpoints = new List<HubSpotEndpoint>();
            endpoints.Add(new HubSpotEndpoint() { Name = constEndpointCompaniesName });
            endpoints.Add(new HubSpotEndpoint() { Name = constEndpointContactsName });
        }

        protected IEnumerable<HubSpotEndpoint> Endpoints
        {
            get { return endpoints; }
        }

        protected bool FinishedReadingEndpoint
        {
            get { return finishedReadingEndpoint; }
        }

        /// <summary>
        /// The request JSON is read once as HubSpotGetInfoBase just to get Resource. The
        /// AuthorizationUrl case builds its own HubSpotApi rather than using the api field, so it
        /// works before InitializeHubSpot has run. An unknown resource returns a message string
        /// instead of throwing.
        /// </summary>
        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {

            HubSpotGetInfoBase request = JsonConvert.DeserializeObject<HubSpotGetInfoBase>(JsonDatasourceGetInfoRequest);
            switch (request.Resource)
            {
                case HubSpotGetInfoResource.Info:
                    // For the constructor's list this yields ["Companies", "Contacts"].
                    return Endpoints.Select(e => e.Name).ToArray();
                case HubSpotGetInfoResource.AuthorizationUrl:
                    HubSpotGetInfoAuthorizationUrl getInfo = JsonConvert.DeserializeObject<HubSpotGetInfoAuthorizationUrl>(JsonDatasourceGetInfoRequest);
                    HubSpotApi hubSpotApi = new HubSpotApi("https://app.hubspot.com", "https://api.hubapi.com");
                    return hubSpotApi.AuthorizationUrl();
                default:
                    return "Unknown GetInfo request.";
            }
        }

        /// <summary>
        /// Stores the settings and creates the API client used by every later read. An
        /// authorization code takes precedence over a refresh token; if both are null or empty it
        /// throws. The returned AuthorizationResult carries the refresh token the subclass hands
        /// back to its caller.
        /// </summary>
        protected API.OAuth.AuthorizationResult InitializeHubSpot(HubSpotSettingsBase Settings)
        {
            if (Settings == null)
                throw new ArgumentNullException("Settings");

            settings = Settings;

            api = new HubSpotApi("https://app.hubspot.com", "https://api.hubapi.com");
            if (!string.IsNullOrEmpty(settings.AuthorizationCode))
            {
                return api.UseAuthorizationCode(settings.AuthorizationCode);
            }else if (!string.IsNullOrEmpty(settings.RefreshToken))
            {
                return api.Authenticate(settings.RefreshToken);
            }
            throw new ArgumentException("Missing AuthorizationCode or RefreshToken");
        }

        /// <summary>
        /// The only place the buffer is created, so it must run before ReadNextDataFromHubSpot for
        /// each endpoint. Calling it again discards any unreturned records of the previous
        /// endpoint.
        /// </summary>
        protected void InitializeEndpoint(HubSpotEndpoint Endpoint)
        {
            endpoint = Endpoint;
            data = new List<JToken>();
            offset = 0;
            progress = 0;
            finishedReadingEndpoint = false;
            finishedDownloading = false;
        }

        /// <summary>
        /// Downloads pages until the buffer holds at least Portion records or the endpoint is
        /// exhausted, then removes and returns up to Portion records from the front. For example,
        /// with pages of 60 records and Portion 100, the first call fetches two pages (120),
        /// returns 100 and keeps 20 for the next call.
        /// </summary>
        protected IEnumerable<JToken> ReadNextDataFromHubSpot(int Portion)
        {
            // Never assigned here, so every progress event from this method reports no total.
            int? totalRecords = null;
            JToken apiResponse;
            int readSize;
            while ((data.Count < Portion) && !finishedDownloading)
            {
                // The endpoint is chosen by name on every loop pass; any name other than the two
                // constants throws.
                if (endpoint.Name == constEndpointCompaniesName)
                {
                    try
                    {
                        // API failures are logged and rethrown; the offset and buffer stay as they
                        // were before the call.
                        apiResponse = api.GetCompaniesV2Paged(offset);
                    }
                    catch (Exception ex)
                    {
                        fireLog(DatasourceLogLevel.Warning, "Hubspot ReadNextDataFromHubSpot: api.GetCompaniesV2Paged error: " + ex.Message);
                        throw;
                    }
                    if (apiResponse != null)
                    {
                        // A missing "companies" array adds nothing, but the paging check below
                        // still runs.
                        JToken apiData = apiResponse["companies"];
                        if (apiData != null)
                        {
                            // A non-array value is skipped with a warning, and paging still
                            // continues from the response's cursor.
                            if (apiData.Type != JTokenType.Array)
                            {
                                fireLog(DatasourceLogLevel.Warning, "Hubspot ReadNextDataFromHubSpot: apiData.Type is not of type JTokenType.Array. Skip this ApiData");
                            }
                            else
                            {
                                try
                                {
                                    IEnumerable<JToken> results = apiData;
                                    data.AddRange(results);
                                    progress += results.Count();
                                    fireDatasourceEndpointProgressInfo(progress, totalRecords);
                                }
                                catch (Exception ex)
                                {
                                    fireLog(DatasourceLogLevel.Warning, "Hubspot ReadNextDataFromHubSpot: Adding records exception: "+ ex.Message);
                                    throw;
                                }
                            }
                        }

                        // Paging continues only when "has-more" is true and an "offset" is
                        // present; any other combination ends the download for this endpoint.
                        if (apiResponse["has-more"] != null && apiResponse["has-more"].Value<bool>() == true && apiResponse["offset"] != null)
                        {
                            fireLog(DatasourceLogLevel.Warning, "Hubspot ReadNextDataFromHubSpot: has-more is true and offset is not null");
                            offset = apiResponse["offset"].Value<long>();
                            fireLog(DatasourceLogLevel.Warning, "Hubspot ReadNextDataFromHubSpot: new offset is " + offset.ToString());
                        }
                        else
                        {
                            finishedDownloading = true;
                        }
                    }
                    else
                    {
                        // A null response ends the endpoint instead of failing the read.
                        fireLog(DatasourceLogLevel.Warning, "Hubspot ReadNextDataFromHubSpot: apiResponse not assigned. finishedDownloading");
                        finishedDownloading = true;
                    }
                }else if (endpoint.Name == constEndpointContactsName)
                {
                    try
                    {
                        // Contacts are paged with the same offset field, fed from the response's
                        // "vid-offset".
                        apiResponse = api.GetContactsV1All(offset);
                    }
                    catch (Exception ex)
                    {
                        fireLog(DatasourceLogLevel.Warning, "Hubspot ReadNextDataFromHubSpot: api.GetContactsV1All error: " + ex.Message);
                        throw;
                    }
                    if (apiResponse != null)
                    {
                        JToken apiData = apiResponse["contacts"];
                        if (apiData != null)
                        {
                            if (apiData.Type != JTokenType.Array)
                            {
                                fireLog(DatasourceLogLevel.Warning, "Hubspot ReadNextDataFromHubSpot: apiData.Type is not of type JTokenType.Array. Skip this ApiData");
                            }
                            else
                            {
                                try
                                {
                                    IEnumerable<JToken> results = apiData;
                                    data.AddRange(results);
                                    progress += results.Count();
                                    fireDatasourceEndpointProgressInfo(progress, totalRecords);
                                }
                                catch (Exception ex)
                                {
                                    fireLog(DatasourceLogLevel.Warning, "Hubspot ReadNextDataFromHubSpot: Adding records exception: " + ex.Message);
                                    throw;
                                }
                            }
                        }

                        // For contacts, the next-page cursor comes from "vid-offset", not
                        // "offset".
                        if (apiResponse["has-more"] != null && apiResponse["has-more"].Value<bool>() == true && apiResponse["vid-offset"] != null)
                        {
                            fireLog(DatasourceLogLevel.Warning, "Hubspot ReadNextDataFromHubSpot: has-more is true and offset is not null");
                            offset = apiResponse["vid-offset"].Value<long>();
                            fireLog(DatasourceLogLevel.Warning, "Hubspot ReadNextDataFromHubSpot: new offset is " + offset.ToString());
                        }
                        else
                        {
                            finishedDownloading = true;                            
                        }
                    }
                    else
                    {
                        fireLog(DatasourceLogLevel.Warning, "Hubspot ReadNextDataFromHubSpot: apiResponse not assigned. finishedDownloading");
                        finishedDownloading = true;
                    }
                }
                else
                {
                    // Reached only when InitializeEndpoint was given an endpoint whose name
                    // matches neither constant.
                    throw new InvalidOperationException("Unknown API Endpoint.");
                }
            }
            // The portion is clamped to what is buffered. For example, with 20 records left,
            // Portion 100 and downloading finished, 20 are returned and the endpoint is marked
            // read. Because the test is >=, an exact fit or an empty buffer also marks the
            // endpoint read once downloading is finished.
            int max = data.Count;
            readSize = Portion;
            if(readSize >= max)
            {
                readSize = max;
                if(finishedDownloading)
                {
                    finishedReadingEndpoint = true;
                }
            }
            // GetRange copies the front records into a new list before RemoveRange drops them from
            // the buffer, so the caller's list does not change on the next read.
            List<JToken> dataPortion = data.GetRange(0, readSize);
            data.RemoveRange(0, readSize);
            return dataPortion;
        }
    }
}
