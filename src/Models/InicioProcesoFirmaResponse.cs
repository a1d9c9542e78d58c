/*
 * Holds the values that SignManager.ObtenerUrlsFirma reads from a new signing process: ids, URLs
 * and per-document lists.
 */
using System.Collections.Generic;

namespace minimalist_oauth_rp.Models
{
    public class InicioProcesoFirmaResponse
    {
        public string  SignedId { get; set; }
        public string  UrlSignatureProcess { get; set; }
        public List<string>  DocumentsContent { get; set; }
        public List<string>  DocumentsUrl { get; set; }
        public string  UrlUserRedirectAuthorization { get; set; }


    }
}
