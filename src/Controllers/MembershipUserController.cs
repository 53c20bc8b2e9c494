/*
 * Serves a contact's profile only to a caller whose User-context token belongs to that same
 * contact. Both Get overloads check the security key and the token. They resolve a CMS user
 * through AuthenticationCache and shape it with MembershipUser.RetrieveUserDetails. The paging and
 * changed-members endpoints always answer 403.
 */
namespace Belvidex.Applications.Brileren.Api.Controllers
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Web.Http;
    using Belvidex.Adapters.Platform.Core;
    using Belvidex.Applications.Brileren.Api.Model;
    using Belvidex.Components.Crm.BusinessObjects;
    using Belvidex.Components.Crm.BusinessObjects.ContentManagement;
    using Belvidex.Components.Crm.Web.Authentication;
    using Belvidex.Components.Brileren.BusinessObjects.Customer;

    public class MembershipUserController : ApiController
    {
        public MembershipUser Get(string userName)
        {
            Security.ValidateSecurityKey("The supplied securityKey is invalid");

            AuthorizationHelper.ApiId apiId;
            // Service tokens are refused even when valid, because only the User context passes.
            if (!AuthorizationHelper.ValidateAuthToken(this.Request, out apiId) || apiId.Context != AuthorizationHelper.TokenContext.User)
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }

            QueryWrapper queryWrapper = new QueryWrapper(ContactBusinessObject.EntityLogicalName, DataRequestExecutionOption.None);
            queryWrapper.Columns = new string[] { "emailaddress2", "contactid", "statuscode", "brileren_ssouid" };
            // Matches only contacts with statuscode 1 and emailaddress2 equal to userName; if
            // several match, only the first is used.
            queryWrapper.AppendFilter("statuscode", 1);
            queryWrapper.AppendFilter("emailaddress2", userName);
            ContactBusinessObject contact = queryWrapper.ExecuteFirstOrNull<ContactBusinessObject>();
            if (contact != null)
            {
                CmsUserBusinessObject user = Belvidex.Components.Crm.Web.Authentication.AuthenticationCache.Current.RetrieveUserById(contact.Id);          
                MembershipUser result = MembershipUser.RetrieveUserDetails(user);

                // Only a user can get the CRM profile.
                if (result.Id == apiId.Id)
                {
                    return result;
                }
            }

            // An unknown name and another person's name both get 403, so the response does not
            // reveal which one applied.
            throw new HttpResponseException(HttpStatusCode.Forbidden);
        }

        public MembershipUser Get(Guid id)
        {
            AuthorizationHelper.ApiId apiId;
            // The token id must equal the requested id. Here the token is checked before the
            // security key, the reverse of the by-name overload.
            if (!AuthorizationHelper.ValidateAuthToken(this.Request, out apiId) || apiId.Context != AuthorizationHelper.TokenContext.User || apiId.Id != id)
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }

            Security.ValidateSecurityKey("The supplied securityKey is invalid");

            CmsUserBusinessObject user = Belvidex.Components.Crm.Web.Authentication.AuthenticationCache.Current.RetrieveUserById(id);
            if (user != null)
            {
                return MembershipUser.RetrieveUserDetails(user);
            }

            // Returns null when the cache has no user for the id.
            return null;
        }

        public IEnumerable<MembershipUser> Get(int pageSize, int pageIndex)
        {
            // Always forbidden, whatever the page arguments.
            throw new HttpResponseException(HttpStatusCode.Forbidden);
        }

        public IEnumerable<ChangedMembershipUser> GetChangedMembers(DateTime updatedSince, int pageSize, int pageIndex)
        {
            throw new HttpResponseException(HttpStatusCode.Forbidden);
        }
    }
}
