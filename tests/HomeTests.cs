using System.Net;
using Xunit;

namespace minimalist_oauth_rp.Tests
{
    public class HomeTests
    {
        [Fact]
        public async Task HomePageLinksTheThreeJobs()
        {
            var (respuesta, html) = await new Navegador().Get("/");

            Assert.Equal(HttpStatusCode.OK, respuesta.StatusCode);
            Assert.Contains("href=\"/Authentication/OAuthStart\"", html);
            Assert.Contains("href=\"/Signature/DocumentSignatureInit\"", html);
            Assert.Contains("href=\"/Signature/BatchDocumentSignatureInit\"", html);
        }

        [Fact]
        public async Task UnknownUrlEndsOnThe404Page()
        {
            var (respuesta, html) = await new Navegador().Get("/NoExiste/Nada");

            Assert.Equal(HttpStatusCode.NotFound, respuesta.StatusCode);
            Assert.Equal("/Errors/Http404", respuesta.RequestMessage.RequestUri.AbsolutePath);
            Assert.Contains("Error 404", html);
        }
    }
}
