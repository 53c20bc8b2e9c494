/*
 * Renders the help pages from the global Web API configuration. Index lists every API description
 * and passes the documentation provider through the ViewBag. Api shows one call's model, or a
 * NotFound view with status 404.
 */
using System.Web.Http;
using System.Web.Mvc;
using Belvidex.Applications.Brileren.Api.Areas.HelpPage.Models;

namespace Belvidex.Applications.Brileren.Api.Areas.HelpPage.Controllers
{
    /// <summary>
    /// The controller that will handle requests for the help page.
    /// </summary>
    public class HelpController : Controller
    {
        public HelpController()
        {
            Configuration = GlobalConfiguration.Configuration;
        }

        public HttpConfiguration Configuration { get; private set; }

        public ActionResult Index()
        {
            ViewBag.DocumentationProvider = Configuration.Services.GetDocumentationProvider();
            return View(Configuration.Services.GetApiExplorer().ApiDescriptions);
        }

        public ActionResult Api(string apiId)
        {
            if (!string.IsNullOrEmpty(apiId))
            {
                HelpPageApiModel apiModel = Configuration.GetHelpPageApiModel(apiId);
                if (apiModel != null)
                {
                    return View(apiModel);
                }
            }

            Response.StatusCode = 404;
            // Keeps IIS from replacing the NotFound view with its own error page.
            Response.TrySkipIisCustomErrors = true;
            // The cast selects the View(string, object) overload so that apiId becomes the model;
            // passed as a plain string it would be taken as a master page name.
            return View("NotFound", (object)apiId);
        }
    }
}
