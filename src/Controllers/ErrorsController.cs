/*
 * Renders error pages and sets the matching HTTP status code. Http400 and Http500 put error and
 * error_description into ViewData, and AuthenticationController supplies both values. Http404
 * ignores its source argument. Each action renders the view that has its own name.
 */
using System.Web.Mvc;

namespace minimalist_oauth_rp.Controllers
{
   
    public class ErrorsController : Controller
    {
        [HttpGet]
        public ActionResult Http400(string error, string error_description)
        {
            this.Response.StatusCode = 400;
            this.ViewData["error"] = error;
            this.ViewData["error_description"] = error_description;
            return this.View();
        }

        [HttpGet]
        public ActionResult Http404(string source)
        {
            this.Response.StatusCode = 404;
            return this.View();
        }

        [HttpGet]
        public ActionResult Http500(string error, string error_description)
        {
            this.Response.StatusCode = 500;
            this.ViewData["error"] = error;
            this.ViewData["error_description"] = error_description;
            return this.View();
        }
    }
}
