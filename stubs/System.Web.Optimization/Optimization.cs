// Stand-in for System.Web.Optimization (NuGet's Microsoft.AspNet.Web.Optimization is not served
// here). It holds only the members this application calls: bundles are registered by their
// virtual path, and Styles.Render writes a <link> for each included file that exists. Nothing is
// minified or joined.
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;

namespace System.Web.Optimization
{
    public class Bundle
    {
        public Bundle(string virtualPath)
        {
            this.Path = virtualPath;
            this.Files = new List<string>();
        }

        public string Path { get; private set; }

        public List<string> Files { get; private set; }

        public Bundle Include(params string[] virtualPaths)
        {
            this.Files.AddRange(virtualPaths);
            return this;
        }
    }

    public class ScriptBundle : Bundle
    {
        public ScriptBundle(string virtualPath) : base(virtualPath) { }
    }

    public class StyleBundle : Bundle
    {
        public StyleBundle(string virtualPath) : base(virtualPath) { }
    }

    public class BundleCollection : List<Bundle>
    {
    }

    public static class BundleTable
    {
        private static readonly BundleCollection bundles = new BundleCollection();

        public static BundleCollection Bundles
        {
            get { return bundles; }
        }
    }

    public static class Styles
    {
        public static IHtmlString Render(params string[] paths)
        {
            StringBuilder html = new StringBuilder();
            foreach (string path in paths)
            {
                Bundle bundle = BundleTable.Bundles.Find(b => b.Path == path);
                if (bundle == null)
                {
                    continue;
                }
                foreach (string file in bundle.Files)
                {
                    // An include with no file behind it, a wildcard among them, is left out.
                    if (File.Exists(HostingEnvironment.MapPath(file)))
                    {
                        html.AppendLine("<link href=\"" + VirtualPathUtility.ToAbsolute(file) + "\" rel=\"stylesheet\"/>");
                    }
                }
            }
            return new HtmlString(html.ToString());
        }
    }
}
