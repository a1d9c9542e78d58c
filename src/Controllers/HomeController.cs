/*
 * Renders the home page after it changes the process-wide TLS settings and writes them to the
 * console.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Web.Mvc;

namespace minimalist_oauth_rp.Controllers
{
    [HandleError]
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            // Prints the runtime version taken from the assembly that defines int.
            Console.WriteLine("Runtime: " + FileVersionInfo.GetVersionInfo(typeof(int).Assembly.Location).ProductVersion);

            Console.WriteLine("Enabled protocols:   " + ServicePointManager.SecurityProtocol);

            Console.WriteLine("Available protocols: ");
            bool tls12Supported = false;
            // Tls12 counts as supported when the enum defines it, which depends on the framework
            // the code runs on.
            foreach (SecurityProtocolType sp in Enum.GetValues(typeof(SecurityProtocolType)))
            {
                // For an enum, GetHashCode gives its underlying integer, so the protocols are
                // printed as numbers.
                Console.WriteLine(sp.GetHashCode());
                if (sp == SecurityProtocolType.Tls12)
                {
                    tls12Supported = true;
                }
            }

            Console.WriteLine("Is Tls12 enabled: " + ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Tls12));
            Console.WriteLine("Is Tls12 supported: " + tls12Supported);
            // Enable Tls12 if supported but not enabled
            if (!ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Tls12))
            {
                if (tls12Supported)
                {
                    Console.WriteLine("Platform supports Tls12, but it is not enabled. Enabling it now.");

                    // SecurityProtocol is static, so this OR adds Tls12 for every later outgoing
                    // connection, including the token request.
                    ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls12;
                }
                else
                {
                    Console.WriteLine("Platform does not supports Tls12.");
                }
            }

            //Disable insecure Ssl3 protocol
            if (ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3))
            {
                Console.WriteLine("Ssl3SSL3 is enabled. Disabling it now.");
                // AND with the complement clears only the Ssl3 flag and keeps the others.
                ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol & ~SecurityProtocolType.Ssl3;
            }

            Console.WriteLine("Enabled protocols:   " + ServicePointManager.SecurityProtocol);
            return this.View();
        }

    }
}
