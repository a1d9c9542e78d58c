using System.Net;
using System.Text.RegularExpressions;

namespace minimalist_oauth_rp.Tests
{
    /// <summary>
    /// A browser of one user: its cookies, and a client that follows redirects and one that doesn't.
    /// </summary>
    public class Navegador
    {
        public const string App = "http://localhost:8080";

        private readonly CookieContainer cookies = new CookieContainer();

        public Navegador()
        {
            this.Cliente = new HttpClient(new HttpClientHandler { CookieContainer = this.cookies });
            this.SinRedirigir = new HttpClient(new HttpClientHandler { CookieContainer = this.cookies, AllowAutoRedirect = false });
        }

        public HttpClient Cliente { get; }

        public HttpClient SinRedirigir { get; }

        public async Task<(HttpResponseMessage respuesta, string html)> Get(string url)
        {
            HttpResponseMessage respuesta = await this.Cliente.GetAsync(url.StartsWith("http") ? url : App + url);
            return (respuesta, await respuesta.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Sends the stand-in's sign-in page with the user typed, and Accept or Cancel.
        /// </summary>
        public async Task<(HttpResponseMessage respuesta, string html)> EnviarLogin(string html, Uri pagina, string usuario, string boton)
        {
            var campos = Regex.Matches(html, "type=\"hidden\" name=\"(\\w+)\" value=\"([^\"]*)\"")
                .ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
            campos["usuario"] = usuario;
            campos["boton"] = boton;
            HttpResponseMessage respuesta = await this.Cliente.PostAsync(pagina, new FormUrlEncodedContent(campos));
            return (respuesta, await respuesta.Content.ReadAsStringAsync());
        }
    }
}
