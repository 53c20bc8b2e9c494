/*
 * Reads and updates a contact's email, phone numbers and two addresses over Web API. Get and Post
 * both check the security key and the auth token. A user-context token must carry the same id as
 * the contact. With a service-context token, the id is looked up as an SSO id through GetContact;
 * otherwise the contact is loaded directly by id. Post binds the form body through ParseForm, and
 * UpdateContact writes the values onto the contact and saves it. Post reports parse, lookup and
 * save problems as ValidatorResult messages, while auth failures become HTTP status errors.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Web.Http;
using System.Web.Http.ModelBinding;
using Belvidex.Applications.Brileren.Api.Model;
using Belvidex.Components.Common.Validation.ValidatorResults;
using Belvidex.Components.Crm.BusinessObjects;
using Belvidex.Components.Crm.BusinessObjects.Customer;
using Belvidex.Components.Crm.BusinessObjects.Geography;
using ContactBusinessObject = Belvidex.Components.Brileren.BusinessObjects.Customer.ContactBusinessObject;

namespace Belvidex.Applications.Brileren.Api.Controllers
{
    public class ContactInfoController : ApiController
    {
        /// <summary>
        /// This service gets an Contact  data set
        /// </summary>
        /// <param name="contactId">contactId of the current user</param>
        /// <returns>Returns an Contact  object </returns>
        [HttpGet]
        public ContactInformation Get(Guid contactId)
        {

            Security.ValidateSecurityKey("The supplied securityKey is invalid");
            AuthorizationHelper.ApiId tokenId;
            // A user token may only read its own contact; a service token may read any contact.
            if (!AuthorizationHelper.ValidateAuthToken(Request, out tokenId) ||
                tokenId.Context == AuthorizationHelper.TokenContext.User && tokenId.Id != contactId)
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }

            // In service context, contactId is treated as an SSO id rather than the record id.
            var contact = tokenId.Context == AuthorizationHelper.TokenContext.Service ? 
                GetContact(contactId.ToString()) :
                DynamicEntityBusinessObject.Create<ContactBusinessObject>(contactId);
            // A missing contact becomes a 404 here, whereas Post reports the same case as a
            // validation message.
            if (contact == null)
            {
                throw new HttpResponseException(HttpStatusCode.NotFound);
            }

            return new ContactInformation(contact);
        }

        [HttpPost]
        public ValidatorResult Post()
        {
            Security.ValidateSecurityKey("The supplied securityKey is invalid");
            // .Result blocks the request thread until the form body has been read.
            var form = Request.Content.ReadAsFormDataAsync().Result;
            var contactInfo = ParseForm(form);
            // A form without a usable contact id leaves the Guid at its default, Guid.Empty. That
            // case is answered before the token is checked, so it comes back even without valid
            // authorization.
            if (contactInfo.contactId == Guid.Empty)
            {
                var result = new ValidatorResult();
                result.AddErrorMessage("Could not parse contact id.");
                return result;
            }

            AuthorizationHelper.ApiId tokenId;
            // This check repeats the one in Get, using the id taken from the form.
            if (!AuthorizationHelper.ValidateAuthToken(Request, out tokenId) ||
                tokenId.Context == AuthorizationHelper.TokenContext.User && tokenId.Id != contactInfo.contactId)
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }

            var contact = tokenId.Context == AuthorizationHelper.TokenContext.Service ?
                GetContact(contactInfo.contactId.ToString()) :
                DynamicEntityBusinessObject.Create<ContactBusinessObject>(contactInfo.contactId);
            if (contact == null)
            {
                var result = new ValidatorResult();
                result.AddErrorMessage("Could not find contact.");
                return result;
            }

            return UpdateContact(contact, contactInfo);
        }

        /// <summary>
        /// The fields are copied into a dictionary so FormDataCollection can bind them to
        /// ContactInformation. A key sent more than once arrives as one comma-joined value from the
        /// NameValueCollection indexer. Any binding failure becomes a 500.
        /// </summary>
        private ContactInformation ParseForm(NameValueCollection formData)
        {
            try
            {
                var dict = new Dictionary<string, string>();
                foreach (var key in formData.AllKeys)
                {
                    dict[key] = formData[key];
                }
                var dataCollection = new FormDataCollection(dict);
                return dataCollection.ReadAs<ContactInformation>();
            }
            catch
            {
                throw new HttpResponseException(HttpStatusCode.InternalServerError);
            }
        }

        /// <summary>
        /// Each field is assigned unconditionally, so a value absent from the form replaces the
        /// stored one with whatever the parsed model holds.
        /// </summary>
        private ValidatorResult UpdateContact(ContactBusinessObject toUpdate, ContactInformation newInfo)
        {
            // Update primary address
            toUpdate.emailaddress1 = newInfo.Email;
            // Home phone goes to telephone2 and business phone to telephone1.
            toUpdate.telephone2 = newInfo.HomePhone;
            toUpdate.mobilephone = newInfo.CellPhone;
            toUpdate.telephone1 = newInfo.BusinessPhone;

            // The state/province and country are loaded by their ids and set on the address, which
            // is written through the primary-address mapping.
            var address1 = new Address
            {
                Line1 = newInfo.MailingLine1,
                Line2 = newInfo.MailingLine2,
                Line3 = newInfo.MailingLine3,
                City = newInfo.MailingCity,
                PostalCode = newInfo.MailingZip,
                StateProvince = DynamicEntityBusinessObject.Create<StateProvinceBusinessObject>(newInfo.MailingStateProvinceId),
                Country = DynamicEntityBusinessObject.Create<CountryBusinessObject>(newInfo.MailingCountryId)
            };
            address1.UpdateEntity(toUpdate, new ContactPrimaryAddressMapping());

            // Update secondary address
            var address2 = new Address
            {
                Line1 = newInfo.BillingLine1,
                Line2 = newInfo.BillingLine2,
                Line3 = newInfo.BillingLine3,
                City = newInfo.BillingCity,
                PostalCode = newInfo.BillingZip,
                StateProvince = DynamicEntityBusinessObject.Create<StateProvinceBusinessObject>(newInfo.BillingStateProvinceId),
                Country = DynamicEntityBusinessObject.Create<CountryBusinessObject>(newInfo.BillingCountryId)
            };
            // The billing fields are written through the secondary-address mapping, so billing
            // lands in the contact's second address slot.
            address2.UpdateEntity(toUpdate, new ContactSecondaryAddressMapping());

            try
            {
                // Refresh runs only after a successful Save. Any exception from either call
                // becomes an error message instead of an HTTP error.
                toUpdate.Save();
                toUpdate.Refresh();
                var result = new ValidatorResult();
                result.AddInfoMessage("Contact updated successfully");
                return result;
            }
            catch (Exception)
            {
                var result = new ValidatorResult();
                result.AddErrorMessage("Update to contact failed.");
                return result;
            }
        }

        /// <summary>
        /// Finds a contact by brileren_ssouid. When several match, the first is returned, and null
        /// is returned when none do.
        /// </summary>
        private ContactBusinessObject GetContact(string contactId)
        {
            var query = new QueryWrapper("contact");
            query.AppendFilter("brileren_ssouid", contactId);
            return query.ExecuteFirstOrNull<ContactBusinessObject>();
        }

    }
}
