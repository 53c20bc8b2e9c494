using System.Web.Http;
using Belvidex.Applications.Brileren.Api.Model;

namespace Belvidex.Applications.Brileren.Api.Controllers
{
    public class CompetencyController : ApiController
    {
        /// <summary>
        /// This service gets an Competency data set
        /// </summary>
        /// <param name="pageSize">The number of records to retrieve per page</param>
        /// <param name="pageIndex">The page to retrieve</param>
        /// <returns>Returns an Competency object array</returns>
            [HttpGet]
        public NameList[] Get(int pageSize, int pageIndex)
        {
            // The key check runs before any data is read, so this call must stay first.
            Security.ValidateSecurityKey("The supplied securityKey is invalid");
            // The name selects the competency data set; paging values pass through unchanged.
            return NameList.GenericRetrieve("brileren_competency", pageSize, pageIndex);
        }
    }
}
