/*
 * Returns paged picklist option information for one entity field. Two belvidex_ field names are
 * first mapped to their brileren_ equivalents, then the security key is checked; no auth token is
 * read.
 */
namespace Belvidex.Applications.Brileren.Api.Controllers
{
    using System;
    using System.Web.Http;
    using Belvidex.Applications.Brileren.Api.Model;

    public class MetadataController : ApiController
    {
        [HttpPost]
        public PicklistInformation[] Get(string entityName, string fieldName, int pageSize, int pageIndex)
        {
            // The match ignores case via ToLower, and the replacement is always the lowercase
            // brileren_ name. A null fieldName throws here, before the key check.
            if (fieldName.ToLower() == "belvidex_primarycompetency")
            {
                fieldName = "brileren_primarycompetency";
            }

            if (fieldName.ToLower() == "belvidex_programtype")
            {
                fieldName = "brileren_programtype";
            }

            Security.ValidateSecurityKey("The supplied securityKey is invalid");

            return PicklistInformation.RetrievePicklistMetadata(entityName, fieldName, pageSize, pageIndex);
        }
    }
}
