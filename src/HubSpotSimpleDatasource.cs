/*
 * Concrete HubSpot datasource that turns companies and contacts into flat phone-number records
 * with six fields. Initialization authenticates and returns settings JSON holding only the refresh
 * token. PrepareForRead starts an enumerator over the base endpoints. Each ReadNextData call pulls
 * raw JSON through ReadNextDataFromHubSpot and converts every item into one record per phone key,
 * keeping only records that have a number. It moves to the next endpoint when the base reports the
 * current one finished, and sets FinishedReading once all endpoints are done and the buffer is
 * empty. Progress from the base event is added to the totals of endpoints already read.
 */
using BravaLor.Datasources.HubSpot.RUS2015.API;
using BravaLor.Datasources.HubSpot.RUS2015.API.OAuth;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;

namespace BravaLor.Datasources.HubSpot.RUS2015
{
    public class HubSpotSimpleDatasource : HubSpotDatasourceBase
    {
        #region Constants

        /// <summary>
        /// Field identifiers; they carry the same names as the HubSpotSimplePhoneRecord properties.
        /// </summary>
        private const string constIdentifier = "Identifier";
        private const string constDisplayName = "DisplayName";
        private const string constPhoneNumber = "PhoneNumber";
        private const string constPhoneLabel = "PhoneLabel";
        private const string constType = "Type";
        private const string constPopUpUri = "PopUpUri";

        /// <summary>
        /// Host used to build each record's PopUpUri.
        /// </summary>
        private const string defaultHubSpotAppUrl = "https://app.hubspot.com";

        #endregion

        #region Private Fields

        private HubSpotSimpleSettings settings;

        /// <summary>
        /// Current supplies the endpoint name for the conversion switch and for progress messages.
        /// </summary>
        private IEnumerator<HubSpotEndpoint> endpointEnumerator;
        /// <summary>
        /// Converted phone records waiting to be returned; this is separate from the base class's
        /// raw JSON buffer.
        /// </summary>
        private List<HubSpotSimplePhoneRecord> data;
        private bool endpointsDone;
        /// <summary>
        /// Latest count reported by the base for the current endpoint; it is added into progress
        /// when the next endpoint starts.
        /// </summary>
        private int endpointProgress;
        private int? endpointTotalRecords;
        /// <summary>
        /// Sum of the raw record counts of endpoints already read.
        /// </summary>
        private int progress;
        private int? totalRecords;

        #endregion
        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            // ServicePointManager is process-wide, so this protocol setting applies to every HTTP
            // call in the process, not only HubSpot.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            settings = JsonConvert.DeserializeObject<HubSpotSimpleSettings>(JsonDatasourceSettings);
            // DeserializeObject returns null for empty or "null" input, which is rejected here.
            if (settings == null)
                throw new ArgumentException("Invalid settings");

            // Throws if the settings hold neither an authorization code nor a refresh token.
            AuthorizationResult result = InitializeHubSpot(settings);

            // Only the refresh token is returned; with NullValueHandling.Ignore, a null token
            // serializes to "{}".
            HubSpotSimpleSettings returnedSettings = new HubSpotSimpleSettings
            {
                RefreshToken = result.refresh_token
            };

            base.OnEndpointProgressInfo += HubSpotSimpleDatasource_OnEndpointProgressInfo;

            return JsonConvert.SerializeObject(returnedSettings, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }

        /// <summary>
        /// Reads endpointEnumerator.Current, so it relies on PrepareForRead having run. The
        /// reported value counts raw JSON items, not phone records. For example, with 300 companies
        /// already read and 120 contacts so far, it reports 420.
        /// </summary>
        private void HubSpotSimpleDatasource_OnEndpointProgressInfo(object sender, DatasourceEndpointProgressInfoEventArgs e)
        {
            endpointProgress = e.Progress;
            endpointTotalRecords = e.TotalRecords;
            fireProgressInfo(string.Format("Reading Data from {0}", endpointEnumerator.Current.Name), progress + endpointProgress);
        }

        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            return createDatasourceFields();
        }

        /// <summary>
        /// No count is computed, because records come from paged downloads and each contact can
        /// yield zero to three records.
        /// </summary>
        protected override int DatasourceGetTotalRecords()
        {
            return -1;
        }

        protected override void DatasourcePrepareForPreview(int PreviewSize)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Resets every counter and buffer, then positions the enumerator on the first endpoint
        /// (Companies) and resets the base state for it.
        /// </summary>
        protected override void DatasourcePrepareForRead()
        {
            data = new List<HubSpotSimplePhoneRecord>();
            progress = 0;
            totalRecords = 0;
            endpointProgress = 0;
            endpointTotalRecords = 0;
            endpointsDone = false;
            endpointEnumerator = Endpoints.GetEnumerator();
            endpointEnumerator.MoveNext();
            initializeEndpoint(endpointEnumerator.Current);

        }

        /// <summary>
        /// Loops until Portion phone records are buffered or every endpoint is exhausted. Each pass
        /// asks the base for Portion raw items, and each item may yield several records or none.
        /// For example, a contact with "phone" and "mobilephone" but no "direct_phone" yields two
        /// records.
        /// </summary>
        protected override IEnumerable<object> DatasourceReadNextData(int Portion)
        {

            while ((data.Count < Portion) && !endpointsDone)
            {
                try
                {
                    IEnumerable<JToken> dataFromSource = ReadNextDataFromHubSpot(Portion);
                    if (dataFromSource != null)
                    {
                        // These literals must match the base class's endpoint name constants.
                        switch (endpointEnumerator.Current.Name)
                        {
                            case "Companies":
                                foreach (JToken company in dataFromSource)
                                {
                                    // A failing item is logged and skipped without stopping the
                                    // read.
                                    try
                                    {
                                        addIfValidRecord(new HubSpotCompanySimplePhoneRecord(company, "phone"));
                                    }
                                    catch (Exception ex)
                                    {
                                        fireLog(DatasourceLogLevel.Error, "Hubspot export skipped company item. Exception:" + ex.Message);
                                    }
                                }
                                break;
                            case "Contacts":
                                foreach (JToken contact in dataFromSource)
                                {
                                    // The three keys are tried in order; if one throws, records
                                    // already added for this contact stay, and later keys are
                                    // skipped.
                                    try
                                    {
                                        addIfValidRecord(new HubSpotContactSimplePhoneRecord(contact, "phone"));
                                        addIfValidRecord(new HubSpotContactSimplePhoneRecord(contact, "direct_phone"));
                                        addIfValidRecord(new HubSpotContactSimplePhoneRecord(contact, "mobilephone"));
                                    }
                                    catch (Exception ex)
                                    {
                                        fireLog(DatasourceLogLevel.Error, "Hubspot export skipped contact item. Exception:" + ex.Message);
                                    }
                                }
                                break;
                        }
                    }
                
                    // After each batch, the read moves on to the next endpoint only once the base
                    // has handed out all of the current endpoint's records.
                    if (FinishedReadingEndpoint)
                    {
                        if (endpointEnumerator.MoveNext())
                        {
                            initializeEndpoint(endpointEnumerator.Current);
                        }
                        else
                        {
                            endpointsDone = true;
                        }

                    }
                }
                catch (Exception ex)
                {
                    fireLog(DatasourceLogLevel.Error, "Hubspot DatasourceReadNextData failed. Exception:" + ex.Message);
                    throw;
                }
            }
            // The same clamping as in the base class. FinishedReading is set only when all
            // endpoints are done and this call empties the buffer.
            int max = data.Count;
            int readSize = Portion;
            if (readSize >= max)
            {
                readSize = max;
                if (endpointsDone)
                    FinishedReading = true;
            }
            List<HubSpotSimplePhoneRecord> dataPortion = data.GetRange(0, readSize);
            data.RemoveRange(0, readSize);
            return dataPortion;
        }

        protected override void DatasourceFinalize()
        {
            data = null;
        }

        /// <summary>
        /// Records without a number are dropped, covering keys that are absent, have no "value", or
        /// whose value is empty.
        /// </summary>
        private void addIfValidRecord(HubSpotSimplePhoneRecord record)
        {
            if (!string.IsNullOrEmpty(record.PhoneNumber))
            {
                data.Add(record);
            }
        }

        /// <summary>
        /// Defines six fields in a fixed order. DisplayName is typed Alias, PhoneNumber is typed
        /// PhoneNumber, and PopUpUri is typed URL; the rest are strings.
        /// </summary>
        private IEnumerable<DatasourceField> createDatasourceFields()
        {
            List<DatasourceField> result = new List<DatasourceField>();

            result.Add(new DatasourceField
            {
                Identifier = constIdentifier,
                FieldLabel = constIdentifier,
                FieldType = DatasourceFieldType.String
            });

            result.Add(new DatasourceField
            {
                Identifier = constDisplayName,
                FieldLabel = constDisplayName,
                FieldType = DatasourceFieldType.Alias
            });

            result.Add(new DatasourceField
            {
                Identifier = constPhoneNumber,
                FieldLabel = constPhoneNumber,
                FieldType = DatasourceFieldType.PhoneNumber
            });

            result.Add(new DatasourceField
            {
                Identifier = constPhoneLabel,
                FieldLabel = constPhoneLabel,
                FieldType = DatasourceFieldType.String
            });

            result.Add(new DatasourceField
            {
                Identifier = constType,
                FieldLabel = constType,
                FieldType = DatasourceFieldType.String
            });

            result.Add(new DatasourceField
            {
                Identifier = constPopUpUri,
                FieldLabel = constPopUpUri,
                FieldType = DatasourceFieldType.URL
            });

            return result;
        }

        /// <summary>
        /// Order matters here: endpointProgress still holds the final count of the previous
        /// endpoint and is folded into progress before the next progress event overwrites it. On
        /// the first call it is 0.
        /// </summary>
        private void initializeEndpoint(HubSpotEndpoint Endpoint)
        {
            fireLog(DatasourceLogLevel.Info, string.Format("Read data from Endpoint \"{0}\"", Endpoint.Name));
            InitializeEndpoint(Endpoint);
            progress += endpointProgress;
            totalRecords += endpointTotalRecords;
        }

        /// <summary>
        /// Builds a record from one company's JSON for one phone key. Missing parts leave the
        /// matching properties null.
        /// </summary>
        private class HubSpotCompanySimplePhoneRecord : HubSpotSimplePhoneRecord
        {
            public HubSpotCompanySimplePhoneRecord(JToken Company, string PhoneKey) : base()
            {
                // Identifier must be set before the URI below is built, because the path uses it.
                JToken identifier = Company["companyId"];
                if(identifier != null)
                {
                    Identifier = identifier.ToString();
                }
                JToken portalId = Company["portalId"];
                if(portalId != null)
                {
                    UriBuilder popupUri = new UriBuilder(defaultHubSpotAppUrl);
                    popupUri.Path = string.Format("/sales/{0}/company/{1}/", portalId, Identifier);
                    PopUpUri = popupUri.Uri.ToString();
                }
                JToken properties = Company["properties"];
                if(properties != null)
                {
                    JToken phone = properties[PhoneKey];
                    if((phone != null) && (phone["value"] != null))
                    {
                        // The label is the key name itself, such as "phone", and is set only when
                        // that key has a value.
                        PhoneLabel = PhoneKey;
                        PhoneNumber = phone["value"].ToString();
                    }
                    JToken name = properties["name"];
                    if ((name != null) && (name["value"] != null))
                        DisplayName = name["value"].ToString();
                }
                Type = "Company";
           }
        }

        /// <summary>
        /// Builds a record from one contact's JSON for one phone key, reading "vid" and "portal-id"
        /// where companies use "companyId" and "portalId".
        /// </summary>
        private class HubSpotContactSimplePhoneRecord : HubSpotSimplePhoneRecord
        {
            public HubSpotContactSimplePhoneRecord(JToken Contact, string PhoneKey) : base()
            {
                JToken identifier = Contact["vid"];
                if (identifier != null)
                {
                    Identifier = identifier.ToString();
                }
                JToken portalId = Contact["portal-id"];
                if (portalId != null)
                {
                    UriBuilder popupUri = new UriBuilder(defaultHubSpotAppUrl);
                    popupUri.Path = string.Format("/sales/{0}/contact/{1}/", portalId, Identifier);
                    PopUpUri = popupUri.Uri.ToString();
                }
                JToken properties = Contact["properties"];
                if (properties != null)
                {
                    JToken phone = properties[PhoneKey];
                    if ((phone != null) && (phone["value"] != null))
                    {
                        PhoneLabel = PhoneKey;
                        PhoneNumber = phone["value"].ToString();
                    }
                    // The display name needs a last name: firstname "A" with lastname "B" gives "A
                    // B", a last name alone is used as is, and a first name alone leaves
                    // DisplayName unset.
                    JToken lastname = properties["lastname"];
                    if((lastname != null) && (lastname["value"] != null))
                    {
                        JToken firstname = properties["firstname"];
                        if ((firstname != null) && (firstname["value"] != null))
                            DisplayName = string.Format("{0} {1}", firstname["value"].ToString(), lastname["value"].ToString());
                        else
                            DisplayName = lastname["value"].ToString();
                    }
                }
                Type = "Contact";
            }
        }

        /// <summary>
        /// Plain property bag shared by both record kinds; these are the objects returned from
        /// DatasourceReadNextData.
        /// </summary>
        private class HubSpotSimplePhoneRecord
        {
            public string Identifier { get; set; }

            public string PhoneLabel { get; set; }

            public string PhoneNumber { get; set; }

            public string DisplayName { get; set; }

            public string Type { get; set; }

            public string PopUpUri { get; set; }
        }
    }
}
