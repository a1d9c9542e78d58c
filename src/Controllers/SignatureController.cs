/*
 * Runs a PDF signing flow against a remote signing service across two browser round trips. Each
 * init action gets an application access token with a client-credentials request, uploads the PDF
 * or PDFs with a signer-process description, stores the token and the returned URLs in Session,
 * and redirects the browser to a URL taken from the service's reply. Each end action then reads
 * those Session values, downloads the signed content into ~/Files with a "signed_" prefix, and
 * renders the Signature view. The single-document path builds its request here through Upload,
 * fillSignatureRequest and tratarRespuesta; the batch path hands upload and process creation to
 * SignManager and starts from a JSON template in App_Data. An end action only works after its init
 * action has run in the same session, and the hostname field set in Initialize must be in place
 * before either init action runs.
 */
using minimalist_oauth_rp.Clases;
using minimalist_oauth_rp.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using System.Web.Routing;

namespace minimalist_oauth_rp.Controllers
{
    public class SignatureController : Controller
    {
        /// <summary>
        /// Full URL of the current request. fillSignatureRequest uses only its scheme and
        /// authority, and the batch flow passes it whole to SignManager.
        /// </summary>
        private Uri hostname;

        /// <summary>
        /// Runs before any action method, so hostname is already set when the actions and
        /// fillSignatureRequest read it.
        /// </summary>
        protected override void Initialize(RequestContext requestContext)
        {
            hostname = requestContext.HttpContext.Request.Url;
            base.Initialize(requestContext);
        }

        public ActionResult DocumentSignatureInit()
        {
            string accessToken = String.Empty;

            try
            {
                // A failed HTTP call inside getAccessToken surfaces as a WebException from
                // WebClient.UploadValues. Errors while parsing the token reply are not caught here
                // and propagate.
                accessToken = getAccessToken();
            }
            catch (WebException err)
            {
                // The error text and inner exception become route values for Errors/Http400, so
                // they reach that action through the redirect URL.
                return RedirectToAction("Http400", "Errors", new RouteValueDictionary(new { error = err.Message, error_description = err.InnerException }));
            }

            string trustedxwebservicesurl = WebConfigurationManager.AppSettings["trustedxResourcesBaseUri"];
            // The path is appended to the configured base with plain concatenation, so the base
            // setting must not end with a slash or the URL gets a double slash.
            string url = trustedxwebservicesurl + "/esignsp/v2/signer_processes";
            // Upload returns null when the service answers with a non-success status. Exceptions
            // thrown while sending the request are not caught here.
            Stream responseStream = Upload(url, accessToken);

            SignatureResponse firstResponse = null;

            if(responseStream != null)
            { 
                firstResponse = tratarRespuesta(responseStream);
            }
            else
            {
                return RedirectToAction("Http400", "Errors");
            }
            

            // Only the first pending task and the first document are used. An empty pending-task
            // list or document list makes the indexing below throw.
            string url_self = firstResponse.self;
            string url_firma = firstResponse.tasks.pending[0].url;
            // Appending "/content" to the document URL gives the address the end action downloads
            // the signed PDF from.
            string url_document = firstResponse.documents[0].url + "/content";

            // These three Session entries are the only state DocumentSignatureEnd has, and they
            // carry the same bearer token into the download.
            Session["applicationAccessToken"] = accessToken;
            Session["urlSignatureProcess"] = url_self;
            Session["urlSignedDocument"] = url_document;

            // The browser leaves the application here and continues at the service's pending-task
            // URL.
            return Redirect(url_firma);
        }

        public ActionResult DocumentSignatureEnd()
        {
            // All three values come from DocumentSignatureInit. If it has not run in this session
            // they are null, and the download below fails with a WebException that is redirected
            // to Http400.
            string accessToken = (string)Session["applicationAccessToken"];
            string url_document = (string)Session["urlSignedDocument"];
            string url_self = (string)Session["urlSignatureProcess"];

            string status = Request.QueryString.Get("status");

            WebClient client = new WebClient();
            client.Headers.Set("Authorization", "Bearer " + accessToken);

            string pdfFileName = WebConfigurationManager.AppSettings["pdfFileName"];
            // Output path is ~/Files/signed_ followed by the configured name. For example, a
            // pdfFileName of contract.pdf is saved as ~/Files/signed_contract.pdf, next to the
            // source file.
            string localFilename = Server.MapPath("~/Files/signed_" + pdfFileName);

            try
            {
                client.DownloadFile(url_document, localFilename);
            }
            catch (WebException err)
            {
                return RedirectToAction("Http400", "Errors", new RouteValueDictionary(new { error = err.Message, error_description = err.InnerException }));
            }

            // The view receives the physical server path produced by MapPath, not a URL.
            ViewData["pdfFileName"] = localFilename;

            return View("Signature");
        }

        /// <summary>
        /// Sends one multipart POST with two parts: the JSON process description and the PDF file.
        /// It blocks on .Result for the send, then returns the response body as a stream on a
        /// success status and null on any other status.
        /// </summary>
        private Stream Upload(string url, string accessToken)
        {
            string pdfFileName = WebConfigurationManager.AppSettings["pdfFileName"];

            using (HttpClient client = new HttpClient())
            {
                //La autentificación que obtenemos tiene que ir en el header del request
                client.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);

                //Indicamos formato de entrada
                using (MultipartFormDataContent form = new MultipartFormDataContent())
                {
                    // The boundary parameter in the Content-Type header comes in double quotes.
                    // This strips them so the header carries the bare boundary value, while the
                    // separators written in the body stay the same.
                    var boundary = form.Headers.ContentType.Parameters.FirstOrDefault(p => p.Name == "boundary");
                    boundary.Value = boundary.Value.Replace("\"", string.Empty);

                    //Generamos la ruta del documento que queremos subir
                    string fileUploadPath = Server.MapPath("~/Files/" + pdfFileName);

                    //Aqui estamos generando el Json del Request
                    SignatureRequest signatureRequest = fillSignatureRequest();

                    //Construimos el primer parámetro del Post, el Json del Request
                    MemoryStream stream = new MemoryStream();
                    // DataContractJsonSerializer writes "/" as "\/", so URLs such as
                    // finish_callback_url come out escaped.
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SignatureRequest));
                    serializer.WriteObject(stream, signatureRequest);
                    // Rewinding to 0 is required because WriteObject leaves the position at the
                    // end, and ReadToEnd would otherwise return an empty string.
                    stream.Position = 0;
                    // The backslash removal on the next line turns every "\/" back into "/", but
                    // it also removes the backslash from any other escape sequence in the JSON
                    // text.
                    StreamReader sr = new StreamReader(stream);
                    //Tenemos que eliminar los backslashes del json, sino no funciona
                    StringContent content = new StringContent(sr.ReadToEnd().Replace(@"\", ""), System.Text.Encoding.UTF8, "application/json");
                    // The name is passed with its quotes included, so the part header reads
                    // name="process" with the value quoted.
                    form.Add(content, "\"process\"");

                    //Construimos el segundo parámetro del Post, el fichero a firmar
                    FileStream fileStream = System.IO.File.OpenRead(fileUploadPath);
                    var streamContent = new StreamContent(fileStream);
                    // Content-Disposition is set by hand here, giving the part the name "document"
                    // and the configured file name.
                    streamContent.Headers.Add("Content-Disposition", "form-data; name=\"document\"; filename=\"" + pdfFileName + "\"");
                    streamContent.Headers.Add("Content-Type", "application/pdf");
                    streamContent.Headers.Add("Content-Transfer-Encoding", "binary");
                    // MultipartFormDataContent.Add only creates a Content-Disposition header when
                    // the content has none, so the "file" name and file name passed here are not
                    // applied. The part goes out as "document".
                    form.Add(streamContent, "file", Path.GetFileName(fileUploadPath));

                    //Ahora enviamos el post
                    var response = client.PostAsync(url, form).Result;

                    //Devolvemos
                    return response.IsSuccessStatusCode ? response.Content.ReadAsStreamAsync().Result : null;
                }
            }
        }

        /// <summary>
        /// Builds a fixed PAdES signer-process request. Only the callback URL and the labels come
        /// from the request or from configuration.
        /// </summary>
        private SignatureRequest fillSignatureRequest()
        {
            // The path and query of the current request are dropped, and the appPdfRedirectUri
            // setting is appended right after the authority, so the setting has to start with "/".
            string redirectUri = hostname.Scheme + "://" + hostname.Authority + WebConfigurationManager.AppSettings["appPdfRedirectUri"];

            string stringLabels = WebConfigurationManager.AppSettings["labels"];
            // The labels setting is split on commas with no trimming. For example, "a, b" gives
            // "a" and " b", both kept in one inner list.
            string[] individualLabels = stringLabels.Split(',');
            List<string> listLabels = new List<string>(individualLabels);
            List<List<string>> labels = new List<List<string>>();
            // labels is a list of lists, and all configured labels go into a single group.
            labels.Add(listLabels);

            SignatureRequest signatureRequest = new SignatureRequest();
            signatureRequest.process_type = "urn:safelayer:eidas:processes:document:sign";
            signatureRequest.signer = new Signer();
            signatureRequest.signer.signature_policy_id = "urn:safelayer:eidas:policies:sign:document:pdf";
            signatureRequest.signer.parameters = new Parameters();
            signatureRequest.signer.parameters.type = "pades-bes";
            signatureRequest.signer.parameters.default_digest_algorithm = "sha256";
            signatureRequest.signer.parameters.location = "Vitoria, Spain";
            signatureRequest.signer.parameters.signature_field = new SignatureField();
            signatureRequest.signer.parameters.signature_field.name = "user_signature";
            signatureRequest.signer.parameters.signature_field.location = new Location();
            signatureRequest.signer.parameters.signature_field.location.page = new Page();
            // The signature field goes on the page named "last". Its rectangle starts at x 160, y
            // 290 and is 90 wide by 30 high.
            signatureRequest.signer.parameters.signature_field.location.page.number = "last";
            signatureRequest.signer.parameters.signature_field.location.rectangle = new Rectangle();
            signatureRequest.signer.parameters.signature_field.location.rectangle.x = 160;
            signatureRequest.signer.parameters.signature_field.location.rectangle.y = 290;
            signatureRequest.signer.parameters.signature_field.location.rectangle.height = 30;
            signatureRequest.signer.parameters.signature_field.location.rectangle.width = 90;
            signatureRequest.signer.parameters.signature_field.appearance = new Appearance();
            signatureRequest.signer.parameters.signature_field.appearance.signature_details = new SignatureDetails();
            signatureRequest.signer.parameters.signature_field.appearance.signature_details.details = new List<Detail>();
            // The signature appearance gets four detail entries, added in this order: a fixed
            // text, the subject, the location and the date. Only the text entry has a value; the
            // other three carry a title, and the date entry also carries a time zone.
            Detail detailText = new Detail();
            detailText.type = "text";
            detailText.value = "Detalle de la firma";
            signatureRequest.signer.parameters.signature_field.appearance.signature_details.details.Add(detailText);
            Detail detailSubject = new Detail();
            detailSubject.type = "subject";
            detailSubject.title = "Firmado por: ";
            signatureRequest.signer.parameters.signature_field.appearance.signature_details.details.Add(detailSubject);
            Detail detailLocation = new Detail();
            detailLocation.type = "location";
            detailLocation.title = "Firmado en: ";
            signatureRequest.signer.parameters.signature_field.appearance.signature_details.details.Add(detailLocation);
            Detail detailDate = new Detail();
            detailDate.type = "date";
            detailDate.title = "Fecha: ";
            detailDate.timezone = "Europe/Madrid";
            signatureRequest.signer.parameters.signature_field.appearance.signature_details.details.Add(detailDate);
            // The background image is sent as an inline encoded string literal in the JSON body.
            signatureRequest.signer.parameters.signature_field.appearance.background_image = new BackgroundImage();
            signatureRequest.signer.parameters.signature_field.appearance.background_image.binary = "iVBORw0KGgoAAAANSUhEUgAAAJYAAACWCAMAAAAL34HQAAAABGdBTUEAAK/INwWK6QAAABl0RVh0U29mdHdhcmUAQWRvYmUgSW1hZ2VSZWFkeXHJZTwAAAMAUExURZHV5xsbIFlZXezt7e3u8KWlqfP46wCw0GVladXW2ZKSlhMmHBxaSnp5fYqJjvr8/SRAM8HCxRkrI62useDh4gKtzxQVGZWVmJ2doaGhpfr6+/Hx8vz8/IaFiamqrZmZnUFBRbW2uOrr7Lm6vejp6o+9Qvj4+Hu1FI2MkGJhZYKBhvb29gCAiHJxdXx8gAB9g6XJZ2l+cXR0eClWRfb3+FqFJL2+wHy1FW1tcVJRVSgoLAwNEbCxtTs6PgB4ePL09cXGyPj6+mDF3eTl5gCuz83O0OTx8gCLmDyiqtbY2r7Awj0+QoTBEA2uz0pJTVVUWMnKzGppbSEhJUVESNjZ2k1MUMzNz/T09f3+/tzc3ry8v9DS1PT19rO0tlxbYACFjvX2+O/w8ebo6be4ujVcSw4hGtHR09LU1f///xgYHN3e4OXm6MTExvj5+WdobPr7+zMxNiwsMCUlKdja3Kysr05WT8jJyxERFuHi4/z9/bi4u3OyEmhna/Lz9AgIDVdZXAUbFbO1uFBPVK6ws0hGS5eXmvT29yFSQen4+wCtzIO5Lm2xFWiAdLS0t2BeY56fo9rc3icoLDU1OXWyGeLk5aioq8LDxaanqrq7vnd4fC1TQMvMzoeIi8DBwwKszs/Q0gCDjTAvM5ubnqSkqN/g4p2cn1dWW9TU1Kqsr39+g8fIyn+AgxkaHpCPkkE/RHd3e6CgpC5UQipZSIeGihYYHDk3PK+vso+QkycmKxgZHR4eI29ucj9ARBobHxsbH/7+/hoaHgB/iClZR/7//wCuzen3+xoaH/7+/xsaHxwbIA8PE5ucnxCx0LPRe6Sjp7Oztvz8+/v7+4zEKfb673u0HVJbU2GKMSdgUX6+FgCz0e/v8BscIFxsY+rt7hkZHf79/gCAhzifpv/+/0qbnUiqtLni7/7+/ePj45XASR09L/T29fX19RcXGwCRnODg4RobHiExKBsaHqyrrzU4PAKqywCrzQCsy63SaHi0FQCtzqenqomkZaKkp5iYnLKxtO7w6PRIcK8AAA4mSURBVHja7Jp7XFPnGcebABNwwVm2BMJVYZBwSbuUUULKAJW2wsYlXESEVEorJ2CEIDXCIJ0IvawVhisCFYp4R6LYOi4JnhBLZzXd6lh3K2eLnbu4jcxt7s6g23s5uWOL3ae0f5wn4eTknPec8z3P+7y/93lOuIf4VNo9DBaDxWAxWAwWg8VgMVgMFoPFYDFYDBaDxWAxWAwWg8VgMVgM1v+HNR089WnDCk5o3nto4VsriPXbzyxh7zg0ivW4tfO8OHtCLStZQax3fvdFd/u+vc1UW2uy2sS1GHWdh1YQ6zM/euHrrvbC/cW2NnyJRmcwkAaDOXlFsb75rweRRT9os2/fb2+z5mkTSRpIijR3rl1prGhoNFq0CxbbxAK+At7qXGFvRSMuBAQ+ot28ZWCBF6n7RLAATjSGinbFYsHQ+gSwsNnYol29BUNrpTvxh191s5/90ym2DCQMenPySob8f3/yZXf7j7O3ENbH34kJPuunrFg3/7z6Xldb/eNpZ4EAVKyPVbcajpeEieUXI+xYq590s2885axbIORZDp1YPO1yUuXutT3vdwXwBDEi8WReXlMS52zXQI19/3GfzT4+m4GhBb1Eaxvh6Qq8RE+3HpSpTdKH7Fj3rnazJ5+64dKJLBJg5RJE5DrBJFsiYScJIlLtl725S1U7mDwh0xsUXC5XreYq9KoUSd9N63551h0sRQz2lvfqFSZwjJZl2fchWK4jEWiEcWJszDtrUGYB11VbZIP5PJs/buZouJbvWBQKs06rNWq1Wp0CtNJnhdL7z3Ghqblupm4He2eFGjOME8rwoVjTriMRKJd+UKXgWsxaqPmkzsKVyR+n20QKpbABjkF4fhIqioJ7dQHvzwZHsODNwQa4GTql9i9N0Fu7pFfw4dy78xZ9TYtCC09o/aowS+iO9NglZeHLsVAYwrkKtlOrdmIsvIVCB+LD0Vt7BWE1SUkKHkTejbdgyKNTGdDJDfiGoUu0V2Nwm6AkqZEGJmlssJuiSOmkJ8Ji4VOAo5DHDBidNBq9sbcoCp3UCetJwIFgaKbVq91GIoWdQdqg0FfWleS9qM0WsQY0QS5kkWhBt+EmH7Z5C94JIsaMsIHWLKS9hW7ZEav6c+72+5+7hDyMeeR4cINaEkUOCW9QH4babO+V6qHJZOANFpQWXR4013jB/fnYR2BJASMNtPtZCtU1GPJNUroj7FjTHk888Dqw1157/XXb57MvOmNREIRkGc1avWwiOVnG0tLBQclRm5oDovGwwK6xsojE/p1p/Qvtxj/h+7+q6YsC++MlLRJkLZIW9jm9Fh9s0NadhUfPgsjE7ncI+cgnnn3A1VyxYEwA06vOcfb7VFePhXPpSDOORi2l2XNNahIPO2n8rGu1Em/R0nGvjydoLOuYsmOtXw4WimNZ3gA9EipUXDzotMnVS84lZRqsFaR0l4fznqgLFh0etAbFyTVoUzn2lnPIL+2taXeB0CUXWbd5SkwknVUsXaSVaCi032DyXu/sq7dlXAO+JUvKS4TNWywkKdx1y+9EkDSD22Y5lhjb2SY08FiXO31sDctvnUrrqUC2LsZES4nUBStzUE3h8axQpRE2LDzADR/aic7eQiPbocQofZpWfm3nZrpsK/CazE82m6BJTSY1RSuEi7cKwjUUVlyF3st2P7ukl3E2YHH01suvAnv51ZeRoZVnv+RS+UD9dvBWKZJYoD/GZIy1kZclBdMimBHhlGg0GllYUVy85dkOqaC0aS1DdjdD3UIK4oj108+624tOcyIWFYekuRRN39BbGGubRGq6jKUWj1q0DnXLCSt2RHoZxQNJmZrSbZuhbiEZdAz5h+/7irv9yrnEoLNTx07E+oixNmdptFdJq0rC67JY9GTj2IlTbVwLVnhK2uowgme9gUBQrliPHHkM2JEj8I1XHjvy6LRz5cNyrnxKcWoIBBZiBXlrzFfQSKIsJqlUI9VoTFeB1EKvOXqrR8bFCk+pVUUOXVsOdQtOHQYHOX34sUvA4sALLOPeA39xcfc96h5bpHNsoZCnUMhXqBVYDSipPrt9V9JkvDiH645VedCE8wSKS/k7jgMwEqmlseLi4BshuWGx6Thyiy3YiQArKB6LlIEytby/OXK2uXR7wj4NhUPN3onVrVIKR5+O6xvsiAVCHs2zTlM1xIpDWLRdcvcW4tI6dyKUHxaMrVspXChhYHgnn7E+oSvR0FmCDavGW4qVjKI04gQnLSuHukW6JDYA6z3YhXaqS5dcsNBAZDl6i23CAQ6xdugVUCvA6JLbJhrsLdDC1ol9FnRhiqQ0EpcJC2enMBlw7sQ4J2+BdffYMjipPC0QLCSnh9RaetTl2bDWamipsGL5y3RAlKE0SFMGCDcsCsocyym2jtznbr90fTTi/HyrFD9cAqlJZwGRqdZiNTR5W7FqeFI6XaSx9qgs2Hsgj44g3LEu452OnfjHR9zt166xBS6rc518DFjlE4G3UBLDHayEO9c3ivI7dXiY0CH/UgoYq0jLLHredE16eroyHZpSqWygYwtWJpSDyj+36h/PP//GG+APvsECfPxtww2XTmQ5TT7P0CMRYBUQZ7hm/IVUpIjOcnJqO/UKHbwTmIcirGdyYLbKQooiG72YYrfR/HmrtwzOAvHcu6vc7AsbXJ8GgsNcsJAzQGzdKFBZKDpZNeplelKh0+L0wUDSWBdkRpJOmkFZYTbrzNDAUmeR+SKBwAWyYwbx3Xc3rVq1aRPCAR/wteqVDYTznAjHlVvI050YyVbjwghWGVqU5tMvMKGg2MrTI05r+cOyF1GKujY6g0DcFkdvWZkgEFrd9MoG16TZQLpOPujKcCQWL2iMBmsxg+tAJGpoDXlrUk9XNhiKZNHhT1I6iAWmagofzHXyFsbZhPE2uXoLdRhlWAKLzrduStRG1AIUofj8pFFhxhemsQx0QYdrRFR2IzgFjUUXmc7eQj6yMa1aAgvNGfaR+Iy1pMVpYFEK10LS7gBdZ1RYZKo6LToIdeIknpywA+maG/UoS1G3iKdq7GSn2Pr3Jlf7+waHDOKkFMQmMMuEXSCs2xQTKGneIZFxuRaFzgwfiXBBgRQy0KdBzz407QCrycK9g6n1IOQ9hRr6qYnJ/iDpue99zd0cvFUjV+uxqTKt21LZXOs2nMsrT0gOqupA/ToxmJLNOdAMBHT0Yjiwv4pAtR8Tfie7mA1S56Dhg/TXrEwbVvo9S9hv7N4q7h4KwSaosv2yMQ+2XQCvEIEtb9ns73shRHBiXUEDnq1TPZGVggv9wfOOVg5m7eJUD+vX9A/6hWx6mvmZ8yNivdkwRawhGoji6e3FxDTuIWVqUENpENhMePJrZqMSamqagzwSQG63ptyztHkGNroOmhDFwdNE1Jvgq4eSqCGKi5WzoM+uw4RUWdxANHgEJTQXFxMJa4iociV8rnsXWEFhW9f3fj4wNDBNFODh5Qs3nQn0He4Trd3aW7V49PDQsbK+Dp6It5CXSTSM+4bG9GVyjhPXE0X+oQU768d8B0piyv3HKyN7C9K6eAuhJ47uIVL73iq5Vl8/XL/AOdbNOy4Imx/37+g++rhg/gfLxno8+9QBfZhwIqtNEu9bGA4fo50VCYQhhW2COp64/a06XpisfVx+4kT+TkI5KswQigSyRYLfd3A+vv+oOEe/LX4itGVoPLQuhCcsFPDqLAFEqtx7aChe3NLbGO4lyQ5szS9s9RqpU+3Pag1aNpZnoehky0l2Tu2J7KTJUfl4xhwh8K3wS5tsyWcX8s5xav14o+Iewdre7M0E/5y8WhDWLskhggW1C00cjsj7nF9ha15OXqEwJ58T3xLDa6njEQm8lKH27EXOuY3eXuHCHPlYWzhP1HJQeLL2zNRysWYqOuaLyvZtvVYQWLLjQAbPT0lUVlZlVO2r9x+oT+zKCG3M7S/y2VbVGFZFFJfVvzSQe62orOHGqcAzPaERRUVpp/ft6T/kVbauaCzz8L6KnQMlpwjlWq/d/sduldUHJeY2Hj69k4gMTez3KanPXbf1o47EWKcHQ8Fu+4uXPMq6teGDGt3VSKwJDdnbeLSkO3C24/BWwYGMtsbdbddyM6r3zyX2FcCHBWfrcyP2lIz5buw/Vv1+M4KtTGwODAuZDzxfUO+7vuTY+tsAP7Zi3TVQW0zPJ27L9ShJPJR6e4DnH1FSshjTdXos0v9obs9W366ZZWP9Iq/Jj+3dleK7uzXkodGkEUmSvG/4ZGBl0+688SZwuR2jk0mctsn48I7hkxVCVNSkHxu6Jezw7h0aFjeF346XZMrB5YLLkieBPFSxRWfPHx/pS2kpXMwPHKoTns9r48jHRgpF8UIeu3J6uViRwvaR1vYe35TJ2taQOnaIii2PEecPP1R4u4VXCLCK9Dki4Uhe+6CIrRLln2lOfZPgB8gzhf29AtGIsGXwQr4qJtwH9N7WFB44XX1toXwooknc4l14IcWLI8tK6/Nj14rlgzF5rWGth5ftLSVPvO3tmG7fmPH6sICAru7Asf2CwMyQANFihwimFHsF+68t+mXuD/AL7D4/cp7T00BcPyM+P7bbvypAULK/A2wO4PCAu2YDMkDzxo4u3+GwY92Z5WERnLfqTx/dHRHY1T0eGhC6kHZhfMvyQz5qyxQ/NmEuKiFYGcXnR83M8GOVDXOxsbHKLTCCG5Qz/KjYYLh1RjkXmwvn7uAtsfwG/jTezA+Oip2DD2yUcIDw+TVRc7FKsK6siU1ID1YG10TxZxL4fKVyai6K+Y8kBovBYrAYLAaLwWKwGCwGi8FisBgsBovBYrAYLAaLwWKwGCwGi8FisBgsBovBYrAYLAaLwXKw/wkwAOG82SgjAoHNAAAAAElFTkSuQmCC";
            signatureRequest.ui_locales = new List<string>();
            signatureRequest.ui_locales.Add("es_ES");
            // The callback URL built at the start of this method, pointing back at this
            // application's host.
            signatureRequest.finish_callback_url = redirectUri;
            signatureRequest.labels = labels;

            return signatureRequest;
        }

        /// <summary>
        /// Reads the whole success body from Upload into a SignatureResponse. The caller then takes
        /// self, the pending task URL and the document URL from it.
        /// </summary>
        private SignatureResponse tratarRespuesta(Stream respuesta)
        {
            DataContractJsonSerializer jsonSerializer = new DataContractJsonSerializer(typeof(SignatureResponse));
            return (SignatureResponse)jsonSerializer.ReadObject(respuesta);
        }

        /// <summary>
        /// Requests a token with grant_type client_credentials and the configured scopes, POSTed as
        /// a form to the /token path under the sign-server base URI. Returns only the access_token
        /// field.
        /// </summary>
        private string getAccessToken()
        {
            string scopes = WebConfigurationManager.AppSettings["appSignScopes"];
            string uri = WebConfigurationManager.AppSettings["trustedxSignServerBaseUri"];
            CustomWebClient cwc = new CustomWebClient();
            string apikey = WebConfigurationManager.AppSettings["apiKey"];
            // The apiKey setting is sent after "Basic " exactly as stored, so it must already hold
            // the encoded credential string.
            cwc.Headers.Add("Authorization", "Basic " + apikey);
            NameValueCollection formData = new NameValueCollection();
            formData["grant_type"] = "client_credentials";
            formData["scope"] = scopes;
            byte[] responsebytes = cwc.UploadValues(uri + "/token", "POST", formData);

            int resultCode = cwc.StatusCode();
            // The body bytes are decoded with the system default encoding, then re-encoded as
            // UTF-16 for the stream, and the serializer's JSON reader detects that encoding.
            string responsebody = Encoding.Default.GetString(responsebytes);
            MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(responsebody));
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(OauthAccessToken));
            OauthAccessToken resultObject = (OauthAccessToken)serializer.ReadObject(stream);
            return resultObject.access_token;
        }

        /// <summary>
        /// Batch variant of DocumentSignatureInit for the two files named in pdfFileName and
        /// pdfFileName2. SignManager handles upload, the template edits and starting the process,
        /// and the controller keeps Session state for DocumentsSignatureEnd.
        /// </summary>
        public ActionResult BatchDocumentSignatureInit()
        {
            string accessToken = string.Empty;

            try
            {
                accessToken = getAccessToken();
            }
            catch (WebException err)
            {
                return RedirectToAction("Http400", "Errors", new RouteValueDictionary(new { error = err.Message, error_description = err.InnerException }));
            }

            List<UploadFile> documentsToSign = new List<UploadFile>();
            string pdfFileName = WebConfigurationManager.AppSettings["pdfFileName"];
            string pdfFileName2 = WebConfigurationManager.AppSettings["pdfFileName2"];

            // Each file is read fully into memory. Path.GetFileName strips any folders from the
            // setting for the upload name, while the read path still uses the full setting under
            // ~/Files.
            documentsToSign.Add(new UploadFile(Path.GetFileName(pdfFileName), System.IO.File.ReadAllBytes(Server.MapPath("~/Files/" + pdfFileName))));
            documentsToSign.Add(new UploadFile(Path.GetFileName(pdfFileName2), System.IO.File.ReadAllBytes(Server.MapPath("~/Files/" + pdfFileName2))));

            string trustedxResourcesServerUri = WebConfigurationManager.AppSettings["trustedxResourcesBaseUri"];

            SignManager signManager = new SignManager(hostname, trustedxResourcesServerUri);

            List<KeyValuePair<string, string>> idNameList;
            try
            {
                // Each returned pair holds a document id as its key and a file name as its value,
                // in the form the end action relies on. Any exception here turns into a bare
                // Http400 redirect with no error details.
                idNameList = signManager.UploadFilesToSign(documentsToSign, "application/pdf", accessToken);
            }
            catch (Exception)
            {
                return RedirectToAction("Http400", "Errors");
            }

            // The signer-process template is App_Data/pdfSignature.json under the application base
            // directory. If the file is missing, the read throws and nothing catches it.
            string actualfilepath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
            string file = System.IO.Path.Combine(actualfilepath, "pdfSignature.json");
            string signerRequestJsonString = System.IO.File.ReadAllText(file);

            // Modificamos id de los documentos en el JSON
            var keyValueList = idNameList.Select(kv => kv.Key).ToList();
            // Only the ids are passed, in upload order, for insertion into the template.
            signerRequestJsonString = signManager.ActualizarDocumentos(keyValueList, signerRequestJsonString);

            // Modificamos la direccion de retorno
            signerRequestJsonString = signManager.ActualizarRedirectUri(signerRequestJsonString);

            // Iniciamos el proceso de firma
            string respuestaProcesoFirma = signManager.IniciarProcesoFirma(signerRequestJsonString, accessToken);

            InicioProcesoFirmaResponse inicioProcesoFirmaResponse = signManager.ObtenerUrlsFirma(respuestaProcesoFirma);

            Session["applicationAccessToken"] = accessToken;
            // The id-to-name pairs are stored so DocumentsSignatureEnd can give each downloaded
            // document its original file name.
            Session["idNameList"] = idNameList;
            Session["inicioProcesoFirmaResponse"] = inicioProcesoFirmaResponse;

            // The browser is sent to the authorization URL parsed from the process-start response.
            return Redirect(inicioProcesoFirmaResponse.UrlUserRedirectAuthorization);
        }

        /// <summary>
        /// Downloads every signed document listed in the stored process response, using the token
        /// and id-to-name pairs saved by BatchDocumentSignatureInit.
        /// </summary>
        public ActionResult DocumentsSignatureEnd()
        {
            string status = Request.QueryString.Get("status");

            WebClient client = new WebClient();
            // The Session value is concatenated directly, so a missing token leaves the header as
            // just "Bearer ".
            client.Headers.Set("Authorization", "Bearer " + Session["applicationAccessToken"]);

            List<KeyValuePair<string, string>> idNameList = Session["idNameList"] as List<KeyValuePair<string, string>>;
            InicioProcesoFirmaResponse inicioProcesoFirmaResponse = Session["inicioProcesoFirmaResponse"] as InicioProcesoFirmaResponse;

            foreach (var content in inicioProcesoFirmaResponse.DocumentsContent)
            {
                string fileName;
                try
                {
                    // Picks the first pair whose id appears as a substring of the content URL. If
                    // no id matches, First throws InvalidOperationException, which the
                    // WebException handler below does not catch.
                    fileName = (from x in idNameList
                                where content.Contains(x.Key)
                                select x.Value).First();

                    // Each document is saved as ~/Files/signed_ followed by its original name,
                    // matching the naming used in DocumentSignatureEnd.
                    string localFilename = Server.MapPath("~/Files/signed_" + fileName);

                    client.DownloadFile(content, localFilename);

                    // The ViewData entry starts out null, and concatenating with null yields the
                    // empty string, so two files give "<br>path1<br>path2", with a break before
                    // the first path too.
                    ViewData["pdfFileName"] += "<br>" + localFilename;
                }
                catch (WebException err)
                {
                    // A failed download stops the loop at once. Files already downloaded stay on
                    // disk, and the user is redirected to Http400.
                    return RedirectToAction("Http400", "Errors", new RouteValueDictionary(new { error = err.Message, error_description = err.InnerException }));
                }
                
            }

            // Same view as the single-document flow, here with the accumulated list of paths in
            // pdfFileName.
            return View("Signature");
        }
    }
}
