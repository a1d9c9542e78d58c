using System.Net;
using Xunit;

namespace minimalist_oauth_rp.Tests
{
    public class SignatureTests
    {
        private static readonly string files = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/Files"));

        private static void AssertFirmado(string html, string nombre)
        {
            string firmado = Path.Combine(files, "signed_" + nombre);
            Assert.Contains(firmado, html);
            Assert.Equal(File.ReadAllBytes(Path.Combine(files, nombre)), File.ReadAllBytes(firmado));
        }

        [Fact]
        public async Task SignsOneDocument()
        {
            File.Delete(Path.Combine(files, "signed_documento.pdf"));

            var (respuesta, html) = await new Navegador().Get("/Signature/DocumentSignatureInit");

            Assert.Equal(HttpStatusCode.OK, respuesta.StatusCode);
            AssertFirmado(html, "documento.pdf");
        }

        [Fact]
        public async Task SignsABatchOfTwo()
        {
            File.Delete(Path.Combine(files, "signed_documento.pdf"));
            File.Delete(Path.Combine(files, "signed_documento2.pdf"));

            var (respuesta, html) = await new Navegador().Get("/Signature/BatchDocumentSignatureInit");

            Assert.Equal(HttpStatusCode.OK, respuesta.StatusCode);
            AssertFirmado(html, "documento.pdf");
            AssertFirmado(html, "documento2.pdf");
        }

        [Fact]
        public async Task EndBeforeTheTaskIsDoneGivesThe400Page()
        {
            var navegador = new Navegador();
            HttpResponseMessage inicio = await navegador.SinRedirigir.GetAsync(Navegador.App + "/Signature/DocumentSignatureInit");
            Assert.Equal(HttpStatusCode.Redirect, inicio.StatusCode);

            var (respuesta, html) = await navegador.Get("/Signature/DocumentSignatureEnd");

            Assert.Equal(HttpStatusCode.BadRequest, respuesta.StatusCode);
            Assert.Contains("(409) Conflict", html);
        }
    }
}
