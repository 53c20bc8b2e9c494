/*
 * Returns one contact's badges to a caller holding a valid token. User tokens may only read their
 * own contact id, while service tokens look the contact up by its SSO user id field. Badges are
 * then found through activity parties that reference that contact, and each badge is mapped
 * together with the contact's names.
 */
using Belvidex.Applications.Brileren.Api.Model;
using Belvidex.Components.Crm.BusinessObjects;
using Belvidex.Components.Brileren.BusinessObjects.Customer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using Belvidex.Components.Brileren.BusinessObjects.Administration;
using Belvidex.Adapters.Platform.Core;
using Belvidex.Components.Crm.BusinessObjects.Customer.Model;

namespace Belvidex.Applications.Brileren.Api.Controllers
{
	/// <summary>
	/// Class BadgeController.
	/// </summary>
	public class BadgeController : ApiController
	{
        /// <summary>
        /// Retrieves a list of badge details for the specified contact.
        /// </summary>
        /// <param name="contactId"></param>
        /// <returns></returns>
        [HttpGet]
        public BadgeInformation[] RetrieveBadges(Guid contactId)
        {
            Security.ValidateSecurityKey();

            AuthorizationHelper.ApiId id;

            // Forbidden when the token fails validation or when a user token's id differs from the
            // requested contact; service tokens pass for any contact id.
            if (!AuthorizationHelper.ValidateAuthToken(Request, out id) || (id.Context == AuthorizationHelper.TokenContext.User && id.Id != contactId))
                throw new HttpResponseException(System.Net.HttpStatusCode.Forbidden);

            // For service callers, contactId is an SSO id matched as a string, not the record key;
            // user callers get a business object built directly from the id.
            var contact = id.Context == AuthorizationHelper.TokenContext.Service ? GetContact(contactId.ToString()) : DynamicEntityBusinessObject.Create<ContactBusinessObject>(contactId);

            var badges = new List<BadgeInformation>();
            // No matching contact yields an empty array rather than an error.
            if (contact == null)
                return badges.ToArray();

            var query = new QueryWrapper("belvidex_badge");
            // Badges are joined to activity parties on activityid, so a badge is returned when the
            // contact is any of its parties.
            var link = new LinkWrapper("belvidex_badge", "activityid", "activityparty", "activityid");
            link.AppendFilter("partyid", contact.Id);
            query.AppendLink(link);
            var result = query.Execute<DynamicBusinessObject>();

            foreach (var dynamicBusinessObject in result)
            {
                badges.Add(BuildBadgeInfo(dynamicBusinessObject, contact));
            }
                       
            return badges.ToArray();
        }

        private BadgeInformation BuildBadgeInfo(DynamicBusinessObject badge, ContactBusinessObject contact)
        {
            // Names come from the contact, while email, credential and dates come from the badge's
            // earner, badge type and date fields.
            var info = new BadgeInformation();
            info.FirstName = contact.firstname_displayvalue;
            info.LastName = contact.lastname_displayvalue;
            info.EmailAddress = badge.CrmEntity["belvidex_earnerid"].PropertyDisplayValue;
            info.Credential = badge.CrmEntity["belvidex_badgetypeid"].PropertyDisplayValue;
            info.InitialCertificationDate = (badge.CrmEntity.GetPropertyValue("belvidex_earneddate") as DateTimeAttribute).Value;
            info.EndDate = (badge.CrmEntity.GetPropertyValue("belvidex_expirationdate") as DateTimeAttribute).Value;
            return info;
        }

        private ContactBusinessObject GetContact(string contactId)
        {
            var query = new QueryWrapper(contact.EntityLogicalName);
            query.AppendFilter("brileren_ssouid", contactId);
            return query.ExecuteFirstOrNull<ContactBusinessObject>();
        }
    }
}
