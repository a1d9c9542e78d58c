/*
 * Runs an OAuth 2.0 authorization-code login against an external authorization server. OAuthStart
 * builds the authorization URL from app settings, saves a random state in the session and
 * redirects the browser there. OauthCallback checks the returned state against the saved one,
 * which Initialize loads, exchanges the code for an access token and then fetches the user's
 * profile with that token before rendering the Login view. Logout sends the browser to the
 * identity provider's logout endpoint. Every redirect URI is made from the current request's
 * scheme and authority plus a configured path.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using System.Web.Routing;
using minimalist_oauth_rp.Models;

namespace minimalist_oauth_rp.Controllers
{
    [HandleError]
    public class AuthenticationController : Controller
    {
        /// <summary>
        /// Request URL taken in Initialize. Only its scheme and authority are used, to build
        /// absolute redirect URIs.
        /// </summary>
        private Uri hostname;
        private string previousState;

        /// <summary>
        /// Reads the state saved by OAuthStart before any action runs. With an empty session,
        /// previousState stays null.
        /// </summary>
        protected override void Initialize(RequestContext requestContext)
        {
            if (requestContext.HttpContext.Session.Keys.Count > 0)
            {
                this.previousState = (string)requestContext.HttpContext.Session["previousState"];
            }
            this.hostname = requestContext.HttpContext.Request.Url;
            base.Initialize(requestContext);
        }

        public ActionResult OAuthStart()
        {
            string trustedxAuthServerBaseUri = WebConfigurationManager.AppSettings["trustedxAuthServerBaseUri"];

            string appOAuthRedirectUri = this.hostname.Scheme + "://" + this.hostname.Authority +
                                        WebConfigurationManager.AppSettings["appOAuthRedirectUri"];
            string appOAuthClientId = WebConfigurationManager.AppSettings["appOAuthClientId"];
            string appOAuthScopes = WebConfigurationManager.AppSettings["appOAuthScopes"];
            string appOAuthFlowSelection = WebConfigurationManager.AppSettings["appOAuthFlowSelection"];

            // 16 random bytes in Base64 give a 24-character state.
            string state = this.generateRandom();

            UriBuilder uriBuilder = new UriBuilder(trustedxAuthServerBaseUri);
            // Parsing the base URI's query keeps any parameters it already holds. The assignments
            // below overwrite keys with the same name.
            NameValueCollection query = HttpUtility.ParseQueryString(uriBuilder.Query);
            query["redirect_uri"] = appOAuthRedirectUri;
            query["client_id"] = appOAuthClientId;
            query["response_type"] = "code";
            query["state"] = state;
            query["scope"] = appOAuthScopes;
            query["acr_values"] = appOAuthFlowSelection;
            query["prompt"] = "login";
            query["ui_locales"] = "es";

            // Saved before the redirect so that the callback, in a later request, can compare the
            // state through Initialize.
            this.Session["previousState"] = state;

            // The collection returned by ParseQueryString URL-encodes its values in ToString.
            uriBuilder.Query = query.ToString();

            return this.Redirect(uriBuilder.ToString());

        }

        public ActionResult OauthCallback(string code, string state, string error, string error_description)
        {
            // The state must equal the value stored by OAuthStart. Otherwise, or with no stored
            // state, the request stops before any token exchange.
            if (this.previousState == null || this.previousState != state)
            {
                return this.RedirectToAction("Http400", "Errors");
            }
            else
            {

                // Errors are looked at only after the state check, so an error response with a
                // wrong state still ends in the 400 page.
                if (!string.IsNullOrEmpty(error))
                {
                    // En el caso de cancelación por parte del usuario se redirigirá a la página inicial, limpiando los parámetros de la URL
                    if ("access_denied".Equals(error) && string.IsNullOrEmpty(error_description))
                    {
                        return this.RedirectToAction("Index", "Home");
                    }
                    // The error and description become parameters of the Http500 action, which
                    // shows them.
                    return this.RedirectToAction("Http500", "Errors", new RouteValueDictionary(new{ error = error, error_description = error_description}));

                }
                string trustedxAuthServerBaseUri = WebConfigurationManager.AppSettings["trustedxAuthServerBaseUri"];
                string trustedxResourcesBaseUri = WebConfigurationManager.AppSettings["trustedxResourcesBaseUri"];

                string appOAuthRedirectUri = this.hostname.Scheme + "://" + this.hostname.Authority +
                                             WebConfigurationManager.AppSettings["appOAuthRedirectUri"];

                string appHomeRedirectUri = WebConfigurationManager.AppSettings["appHomeRedirectUri"];
                string appReauthenticateUri = WebConfigurationManager.AppSettings["appReauthenticateUri"];

                string apiKey = WebConfigurationManager.AppSettings["apiKey"];

                // One client serves both calls. Its Authorization header changes from Basic to
                // Bearer between them.
                WebClient wc = new WebClient();
                wc.Encoding = UTF8Encoding.UTF8;
                // apiKey goes after "Basic " unchanged, so the setting must already hold the
                // encoded credentials.
                wc.Headers.Add("Authorization", "Basic " + apiKey);

                NameValueCollection postParams = new NameValueCollection();
                postParams["redirect_uri"] = appOAuthRedirectUri;
                postParams["code"] = code;
                postParams["grant_type"] = "authorization_code";

                byte[] rsp;
                string jsonTokenResponsePrettyPrint;

                try
                {
                    // UploadValues posts the fields as a form and throws WebException on a failed
                    // connection or an error status.
                    rsp = wc.UploadValues(trustedxAuthServerBaseUri + "/token", postParams);
                    jsonTokenResponsePrettyPrint = Encoding.UTF8.GetString(rsp);
                }
                catch (WebException e)
                {
                    return this.RedirectToAction("Http400", "Errors", new RouteValueDictionary(new { error = e.Message, error_description = e.InnerException }));
                }

                var mstream = new MemoryStream(rsp);
                var serializer = new DataContractJsonSerializer(typeof(OauthAccessToken));
                // Fields are mapped by JSON member name. Only access_token is used after this.
                var accessToken = (OauthAccessToken)serializer.ReadObject(mstream);

                // Set replaces the Basic value instead of adding a second Authorization header.
                wc.Headers.Set("Authorization", "Bearer " + accessToken.access_token);

                string jsonUserInfoResponsePrettyPrint = "";

                try
                {
                    jsonUserInfoResponsePrettyPrint = wc.DownloadString(trustedxResourcesBaseUri + "/openid/v1/users/me");
                }
                catch (WebException e)
                {
                    return this.RedirectToAction("Http400", "Errors", new RouteValueDictionary(new {  error = e.Message, error_description = e.InnerException }));
                }

                // The raw text is kept for display and encoded again as bytes only for the
                // deserializer.
                var ms = new MemoryStream(Encoding.UTF8.GetBytes(jsonUserInfoResponsePrettyPrint));
                var deserializer = new DataContractJsonSerializer(typeof(UserInfo));
                var userinfo = (UserInfo)deserializer.ReadObject(ms);


                // These values let the Login view show the token and both raw JSON responses next
                // to the parsed user.
                ViewData["accessToken"] = accessToken.access_token;
                ViewData["jsonTokenResponsePrettyPrint"] = jsonTokenResponsePrettyPrint;
                ViewData["jsonUserInfoResponsePrettyPrint"] = jsonUserInfoResponsePrettyPrint;

                return this.View("Login", userinfo);
            }
        }

        public ActionResult Logout()
        {
            string appLogoutRedirectUri = this.hostname.Scheme + "://" + this.hostname.Authority +
                                         WebConfigurationManager.AppSettings["appLogoutRedirectUri"];
            string trustedxIdpServerBaseUri = WebConfigurationManager.AppSettings["trustedxIdpServerBaseUri"];
            // The redirect URI is appended without URL encoding.
            string url = trustedxIdpServerBaseUri + "/logout?redirect_uri=" + appLogoutRedirectUri;

            return this.Redirect(url);
        }

        private string generateRandom()
        {
            // A cryptographic generator keeps the state from being predictable.
            using (RandomNumberGenerator random = new RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[16];
                random.GetBytes(buffer);

                return Convert.ToBase64String(buffer);
            }
        }

    }
}
