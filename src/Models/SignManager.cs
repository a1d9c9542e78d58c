using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Web;

namespace minimalist_oauth_rp.Models
{
    /// <summary>
    /// Talks to the e-signature service: uploads documents, starts a signer process and reads its
    /// links. Every call sends the caller's OAuth access token as a Bearer header.
    /// </summary>
    class SignManager
    {

        private Uri documentsUrl;
        private Uri processesUrl;
        private Uri redirectUrl;


        internal SignManager(Uri hostname, string trustedxResourcesBaseUri)
        {
            documentsUrl = new Uri(trustedxResourcesBaseUri + "/esignsp/v2/documents");
            processesUrl = new Uri(trustedxResourcesBaseUri + "/esignsp/v2/signer_processes");
            redirectUrl = new Uri(hostname.Scheme + "://" + hostname.Authority + "/Signature/documentsSignatureEnd");
        }
        /* Subida de los archivos a firmar al servidor.
	     * Cada archivo se sube en una petición independiente. Una vez subido, 
	     * se extrae el id en JSON de la respuesta devuelta por el servidor y se almacena en la lista devuelta junto al nombre del archivo.
         */
        internal List<KeyValuePair<string, string>> UploadFilesToSign(List<UploadFile> filesToSign, string mimeType, string accessToken)
        {

            List<KeyValuePair<string, string>> idList = new List<KeyValuePair<string, string>>();
            // One client per call. The bearer header is set once and reused for every file upload.
            HttpClient httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);

            foreach (UploadFile file in filesToSign)
            {
                var documentContent = new ByteArrayContent(file.FileToSign);
                documentContent.Headers.ContentType = MediaTypeHeaderValue.Parse(mimeType);

                // Each document is sent with an empty JSON array as its "signers" part.
                var signersContent = new StringContent("[]", Encoding.UTF8, "application/json");
                // The part names are passed with their quotes so the Content-Disposition names
                // come out quoted.
                var multipartContent = new MultipartFormDataContent {
                    { signersContent, "\"signers\"" },
                    { documentContent, "\"document\"", file.FileName }
                };
                // .Result blocks until the upload ends. The status is not checked, so a body that
                // is not JSON makes ObtenerId throw.
                var result = httpClient.PostAsync(documentsUrl, multipartContent);
                string responseText = result.Result.Content.ReadAsStringAsync().Result;
                result.Result.Dispose();
                // The key is the server id and the value is the file name. Order follows
                // filesToSign.
                idList.Add(new KeyValuePair<string, string>(this.ObtenerId(responseText), file.FileName));
            }
            httpClient.Dispose();
            return idList;
        }

        /* Actualización de la petición JSON rellenando en "documents" los Ids devueltos por el servidor
             * (recogidos en idList) 
             */
        internal string ActualizarDocumentos(List<string> idList, string jsonInput)
        {
            JArray idListArray = new JArray();
            JObject idObject;

            foreach (string id in idList)
            {
                idObject = new JObject {
                    {"id", id}
                };
                idListArray.Add(idObject);
            }

            // Any "documents" already in jsonInput is replaced as a whole. An empty idList gives
            // "documents": [].
            JObject jsonObject = JObject.Parse(jsonInput);
            jsonObject["documents"] = idListArray;

            return jsonObject.ToString();
        }

        /* Actualización de la petición JSON incluyendo en "finish_callback_url" la URL que procesará 
             * el resultado del proceso.
             */
        internal string ActualizarRedirectUri(string jsonInput)
        {
            JObject jsonObject = JObject.Parse(jsonInput);
            // The Uri is converted to a JToken, so it is written out as a JSON string.
            jsonObject["finish_callback_url"] = redirectUrl;

            return jsonObject.ToString();
        }

        /* De la respuesta del servidor tras comenzar el proceso de firma extraemos los atributos necesarios
	     * en las siguientes fases del proceso: las URLs para continuar con la firma de la transacción y redirigir a la 
         * página de autorización, el id del proceso, una lista con las direcciones URL de los documentos a firmar
         * y el contenido de los documentos a firmar.
        */
        internal InicioProcesoFirmaResponse ObtenerUrlsFirma(string jsonFirma)
        {
            InicioProcesoFirmaResponse inicioProcesoFirmaResponse = new InicioProcesoFirmaResponse();
            JObject jsonObject = JObject.Parse(jsonFirma);

            inicioProcesoFirmaResponse.SignedId = jsonObject["id"].ToString();
            inicioProcesoFirmaResponse.UrlSignatureProcess = jsonObject["self"].ToString();
            // Only the first pending task is used. If there is none, SelectToken returns null and
            // ToString throws.
            inicioProcesoFirmaResponse.UrlUserRedirectAuthorization = jsonObject.SelectToken("tasks.pending[0].url").ToString();
            inicioProcesoFirmaResponse.DocumentsContent = new List<string>();
            inicioProcesoFirmaResponse.DocumentsUrl = new List<string>();
            // Every document needs both "content" and "url", or indexing returns null and ToString
            // throws. Both lists grow together, so index i matches.
            foreach (JToken document in jsonObject["documents"])
            {
                inicioProcesoFirmaResponse.DocumentsContent.Add(document["content"].ToString());
                inicioProcesoFirmaResponse.DocumentsUrl.Add(document["url"].ToString());

            }

            return inicioProcesoFirmaResponse;
        }

        /* De la respuesta del servidor tras la subida del documento extraemos el atributo "id" necesario para todas 
         * las posteriores llamadas. 
         */
        internal string ObtenerId(string jsonRespuesta)
        {
            JObject jsonObject = JObject.Parse(jsonRespuesta);
            // A response without "id" makes ToString throw a NullReferenceException.
            return jsonObject["id"].ToString();
        }

        /* Petición al servidor para forzar la fase de autorización del firmante a través de su OP */
        internal string IniciarProcesoFirma(String jsonInput, string accessToken)
        {
            WebClient client = new WebClient();
            // The JSON is sent in UTF-8, not in the system's code page.
            client.Encoding = Encoding.UTF8;
            client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
            client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
            // UploadString sends a POST. A non-success status surfaces as a WebException.
            return client.UploadString(processesUrl, jsonInput);
        }

        internal HttpStatusCode DeleteMethod(string accessToken, string url)
        {
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + accessToken);
                // Error statuses are returned, not thrown. Only transport failures raise an exception.
                return httpClient.DeleteAsync(url).Result.StatusCode;
            }
        }
    }
}
