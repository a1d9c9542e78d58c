using System.Net;
using System.Web;
using Xunit;

namespace minimalist_oauth_rp.Tests
{
    public class AuthenticationTests
    {
        [Fact]
        public async Task SignInShowsTheUserAndLogoutLeadsHome()
        {
            var navegador = new Navegador();
            var (pagina, html) = await navegador.Get("/Authentication/OAuthStart");
            var (login, htmlLogin) = await navegador.EnviarLogin(html, pagina.RequestMessage.RequestUri, "ana.garcia", "accept");

            Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            Assert.Contains("Hola, ana.garcia", htmlLogin);
            Assert.Contains("ana.garcia@localhost", htmlLogin);

            var (salida, htmlSalida) = await navegador.Get("/Authentication/Logout");
            Assert.Equal(Navegador.App + "/", salida.RequestMessage.RequestUri.ToString());
            Assert.Contains("href=\"/Authentication/OAuthStart\"", htmlSalida);
        }

        [Fact]
        public async Task CallbackErrorBranches()
        {
            var navegador = new Navegador();
            var (pagina, html) = await navegador.Get("/Authentication/OAuthStart");
            string state = HttpUtility.ParseQueryString(pagina.RequestMessage.RequestUri.Query)["state"];
            string callback = "/Authentication/OauthCallback?state=" + Uri.EscapeDataString(state);

            var (otroState, _) = await navegador.Get("/Authentication/OauthCallback?state=otro&code=x");
            Assert.Equal(HttpStatusCode.BadRequest, otroState.StatusCode);

            var (sinSesion, _) = await new Navegador().Get("/Authentication/OauthCallback?error=access_denied");
            Assert.Equal(HttpStatusCode.BadRequest, sinSesion.StatusCode);

            var (cancelado, _) = await navegador.EnviarLogin(html, pagina.RequestMessage.RequestUri, "", "cancel");
            Assert.Equal(HttpStatusCode.OK, cancelado.StatusCode);
            Assert.Equal(Navegador.App + "/", cancelado.RequestMessage.RequestUri.ToString());

            var (conDescripcion, htmlDescripcion) = await navegador.Get(callback + "&error=server_error&error_description=fallo+del+servidor");
            Assert.Equal(HttpStatusCode.InternalServerError, conDescripcion.StatusCode);
            Assert.Contains("fallo del servidor", htmlDescripcion);

            var (codigoFalso, htmlCodigo) = await navegador.Get(callback + "&code=falso");
            Assert.Equal(HttpStatusCode.BadRequest, codigoFalso.StatusCode);
            Assert.Contains("(400)", htmlCodigo);
        }
    }
}
