/*
 * Registers HandleErrorAttribute for all controllers, so unhandled action exceptions can render an
 * error view.
 */
using System.Web;
using System.Web.Mvc;

namespace minimalist_oauth_rp
{
    public class FilterConfig
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            filters.Add(new HandleErrorAttribute());
        }
    }
}
