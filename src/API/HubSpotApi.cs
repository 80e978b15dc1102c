using BravaLor.Datasources.HubSpot.RUS2015.API.OAuth;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace BravaLor.Datasources.HubSpot.RUS2015.API
{
    /// <summary>
    /// Calls HubSpot's OAuth and CRM API. The URLs handed in give way to the environment variables
    /// HUBSPOT_APP_URL and HUBSPOT_API_URL when those are set. A refused call throws its
    /// WebException.
    /// </summary>
    public class HubSpotApi
    {
        // The app as registered with HubSpot. These values are placeholders for the real app's.
        private const string constClientId = "3f6c1a52-8d0e-4b7a-9c21-5e4d7b80a1f3";
        private const string constClientSecret = "b7e2c9d4-1a6f-4e38-8b05-c3f1d2a9e674";
        private const string constRedirectUri = "https://localhost/bravalor/hubspot/oauth";

        private const int constCompaniesLimit = 250;
        private const int constContactsCount = 100;

        private string appUrl;
        private string apiUrl;
        private string accessToken;

        public HubSpotApi(string AppUrl, string ApiUrl)
        {
            appUrl = fromEnvironment("HUBSPOT_APP_URL", AppUrl);
            apiUrl = fromEnvironment("HUBSPOT_API_URL", ApiUrl);
        }

        /// <summary>
        /// The page in which the user grants this app access. HubSpot then redirects to the
        /// redirect URI with the authorization code.
        /// </summary>
        public string AuthorizationUrl()
        {
            return string.Format("{0}/oauth/authorize?client_id={1}&redirect_uri={2}&scope=contacts",
                appUrl, Uri.EscapeDataString(constClientId), Uri.EscapeDataString(constRedirectUri));
        }

        public AuthorizationResult UseAuthorizationCode(string Code)
        {
            return requestToken("authorization_code", "code", Code);
        }

        public AuthorizationResult Authenticate(string RefreshToken)
        {
            return requestToken("refresh_token", "refresh_token", RefreshToken);
        }

        /// <summary>
        /// One page of companies after Offset, the last companyId of the page before.
        /// </summary>
        public JToken GetCompaniesV2Paged(long Offset)
        {
            return get(string.Format("/companies/v2/companies/paged?properties=name&properties=phone&limit={0}&offset={1}",
                constCompaniesLimit, Offset));
        }

        /// <summary>
        /// One page of contacts after Offset, the last vid of the page before.
        /// </summary>
        public JToken GetContactsV1All(long Offset)
        {
            return get(string.Format("/contacts/v1/lists/all/contacts/all?property=firstname&property=lastname&property=phone&property=direct_phone&property=mobilephone&count={0}&vidOffset={1}",
                constContactsCount, Offset));
        }

        private static string fromEnvironment(string Variable, string Url)
        {
            string value = Environment.GetEnvironmentVariable(Variable);
            return (string.IsNullOrEmpty(value) ? Url : value).TrimEnd('/');
        }

        private AuthorizationResult requestToken(string GrantType, string Key, string Value)
        {
            NameValueCollection form = new NameValueCollection
            {
                { "grant_type", GrantType },
                { "client_id", constClientId },
                { "client_secret", constClientSecret },
                { "redirect_uri", constRedirectUri },
                { Key, Value }
            };
            using (WebClient client = new WebClient())
            {
                byte[] answer = client.UploadValues(apiUrl + "/oauth/v1/token", form);
                AuthorizationResult result = JsonConvert.DeserializeObject<AuthorizationResult>(Encoding.UTF8.GetString(answer));
                accessToken = result.access_token;
                return result;
            }
        }

        private JToken get(string PathAndQuery)
        {
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.Authorization] = "Bearer " + accessToken;
                return JToken.Parse(client.DownloadString(apiUrl + PathAndQuery));
            }
        }
    }
}
