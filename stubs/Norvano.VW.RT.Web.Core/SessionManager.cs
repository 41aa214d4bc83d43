// Stand-in for the web application's core assembly (Norvano.VW.RT.Web.Core), which is the host
// application's own and is not part of this library. It holds only what the page events call:
// the session manager that names the deployment segment of the current request.
using System.Web;

namespace Norvano.VW.RT.Web.Core
{
    public class SessionManager
    {
        // The segment comes from the current request's "segment" query value; null when there is none.
        public string GetDeploymentSegmentationName()
        {
            return HttpContext.Current.Request.QueryString["segment"];
        }
    }
}
