// Stand-in for HubSpot's OAuth and CRM API, which can't be reached here. It serves the four calls
// that the plug-in makes (authorize, token, companies, contacts) as HubSpot's public API documents
// them, over the registered app and the portal of a data file.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace BravaLor.Datasources.HubSpot.StandIn
{
    /// <summary>
    /// Issues one-use authorization codes, refresh and access tokens, and pages through the
    /// portal's companies and contacts in id order. MaxPageSize caps every page.
    /// </summary>
    public class HubSpotStandIn
    {
        private readonly JObject portal;
        private readonly int maxPageSize;
        private readonly HashSet<string> codes = new HashSet<string>();
        private readonly HashSet<string> refreshTokens = new HashSet<string>();
        private readonly HashSet<string> accessTokens = new HashSet<string>();
        private HttpListener listener;

        public HubSpotStandIn(string PortalJson, int MaxPageSize)
        {
            portal = JObject.Parse(PortalJson);
            maxPageSize = MaxPageSize;
        }

        /// <summary>
        /// Serves http://localhost:Port/ on a background thread, one request at a time.
        /// </summary>
        public void Start(int Port)
        {
            listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://localhost:{0}/", Port));
            listener.Start();
            new Thread(serve) { IsBackground = true }.Start();
        }

        private void serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    handle(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    respond(context.Response, 500, error("ERROR", ex.Message));
                }
            }
        }

        private void handle(HttpListenerRequest Request, HttpListenerResponse Response)
        {
            NameValueCollection query = Request.QueryString;
            switch (Request.Url.AbsolutePath)
            {
                case "/oauth/authorize":
                    authorize(query, Response);
                    return;
                case "/oauth/v1/token":
                    using (StreamReader reader = new StreamReader(Request.InputStream))
                        token(HttpUtility.ParseQueryString(reader.ReadToEnd()), Response);
                    return;
                case "/companies/v2/companies/paged":
                    if (authorized(Request, Response))
                        respond(Response, 200, page("companies", "companyId", "offset", query.GetValues("properties"), query["limit"], 100, 250, query["offset"]));
                    return;
                case "/contacts/v1/lists/all/contacts/all":
                    if (authorized(Request, Response))
                        respond(Response, 200, page("contacts", "vid", "vid-offset", query.GetValues("property"), query["count"], 20, 100, query["vidOffset"]));
                    return;
                default:
                    respond(Response, 404, error("NOT_FOUND", "No such call."));
                    return;
            }
        }

        private void authorize(NameValueCollection Query, HttpListenerResponse Response)
        {
            if (Query["client_id"] != (string)portal["app"]["client_id"] || Query["redirect_uri"] != (string)portal["app"]["redirect_uri"])
            {
                respond(Response, 400, error("BAD_CLIENT_ID", "Unknown client_id or redirect_uri."));
                return;
            }
            string code = Guid.NewGuid().ToString();
            codes.Add(code);
            // Redirects at once, with no consent page. HubSpot first asks the user to grant
            // access.
            Response.Redirect(Query["redirect_uri"] + "?code=" + code);
            Response.Close();
        }

        private void token(NameValueCollection Form, HttpListenerResponse Response)
        {
            JToken app = portal["app"];
            if (Form["client_id"] != (string)app["client_id"] || Form["client_secret"] != (string)app["client_secret"] || Form["redirect_uri"] != (string)app["redirect_uri"])
            {
                respond(Response, 400, error("BAD_CLIENT_ID", "Unknown client_id, client_secret or redirect_uri."));
                return;
            }
            string refreshToken = Form["refresh_token"];
            if (Form["grant_type"] == "authorization_code" && codes.Remove(Form["code"]))
            {
                refreshToken = Guid.NewGuid().ToString();
                refreshTokens.Add(refreshToken);
            }
            else if (Form["grant_type"] != "refresh_token" || !refreshTokens.Contains(refreshToken))
            {
                bool refresh = Form["grant_type"] == "refresh_token";
                respond(Response, 400, error(refresh ? "BAD_REFRESH_TOKEN" : "BAD_AUTH_CODE", refresh ? "Unknown refresh token." : "Unknown or used authorization code."));
                return;
            }
            string accessToken = Guid.NewGuid().ToString();
            // Tokens here never lapse, whatever expires_in says, unlike HubSpot's access tokens,
            // which expire.
            accessTokens.Add(accessToken);
            respond(Response, 200, new JObject { { "access_token", accessToken }, { "refresh_token", refreshToken }, { "expires_in", 21600 } });
        }

        private bool authorized(HttpListenerRequest Request, HttpListenerResponse Response)
        {
            string authorization = Request.Headers["Authorization"] ?? "";
            if (authorization.StartsWith("Bearer ") && accessTokens.Contains(authorization.Substring(7)))
                return true;
            respond(Response, 401, error("error", "Authentication credentials not found."));
            return false;
        }

        /// <summary>
        /// The records of ListKey whose IdKey is above After, in id order, at most Size of them,
        /// with only the properties asked for.
        /// </summary>
        private JObject page(string ListKey, string IdKey, string OffsetKey, string[] Properties, string Size, int DefaultSize, int MaxSize, string After)
        {
            int size = Math.Min(Math.Min(Size == null ? DefaultSize : int.Parse(Size), MaxSize), maxPageSize);
            long after = After == null ? 0 : long.Parse(After);
            List<JToken> rest = portal[ListKey].Where(r => (long)r[IdKey] > after).OrderBy(r => (long)r[IdKey]).ToList();
            JArray items = new JArray();
            foreach (JToken record in rest.Take(size))
            {
                JObject item = (JObject)record.DeepClone();
                item["properties"] = new JObject(((JObject)record["properties"]).Properties().Where(p => Properties != null && Properties.Contains(p.Name)));
                items.Add(item);
            }
            return new JObject
            {
                { ListKey, items },
                { "has-more", rest.Count > size },
                { OffsetKey, items.Count > 0 ? items.Last[IdKey] : after }
            };
        }

        private static JObject error(string Status, string Message)
        {
            return new JObject { { "status", Status }, { "message", Message } };
        }

        private static void respond(HttpListenerResponse Response, int Status, JToken Body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Body.ToString());
            Response.StatusCode = Status;
            Response.ContentType = "application/json";
            Response.OutputStream.Write(bytes, 0, bytes.Length);
            Response.Close();
        }
    }
}
