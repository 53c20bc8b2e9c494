/*
 * A Web API endpoint that returns one page of names from the brileren_knowledgedomain entity as
 * NameList items, after checking the caller's security key.
 */
using Newtonsoft.Json;
using System.Net.Http;
using System.Web.Http;
using Belvidex.Applications.Brileren.Api.Model;
using Belvidex.Components.Crm.BusinessObjects.ContentManagement;
using Belvidex.Components.Brileren.Integration;

namespace Belvidex.Applications.Brileren.Api.Controllers
{
    public class PdcFuntionalAreaController : ApiController
    {
        public NameList[] RetrievePdcFunctionalAreas(int pageSize, int pageIndex)
        {
            Security.ValidateSecurityKey("The supplied securityKey is invalid");
            // pageSize and pageIndex go to GenericRetrieve unchanged, so any range or zero
            // handling happens there.
            return NameList.GenericRetrieve("brileren_knowledgedomain",pageSize, pageIndex);
        }
    }
}
