using System.Net;

namespace minimalist_oauth_rp.Clases
{
    /// <summary>
    /// WebClient that keeps its last response, so the caller can read its HTTP status code.
    /// </summary>
    public class CustomWebClient : WebClient
    {
        private WebResponse ultimaRespuesta;

        protected override WebResponse GetWebResponse(WebRequest request)
        {
            this.ultimaRespuesta = base.GetWebResponse(request);
            return this.ultimaRespuesta;
        }

        public int StatusCode()
        {
            HttpWebResponse respuesta = this.ultimaRespuesta as HttpWebResponse;
            return respuesta == null ? 0 : (int)respuesta.StatusCode;
        }
    }
}
