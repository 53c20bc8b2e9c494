/*
 * Copies a contact's name, email, phones and two addresses into a flat serializable shape. Address
 * components are copied as text, while state and country are kept only as ids.
 */
using System;

using Belvidex.Components.Crm.BusinessObjects;
using Belvidex.Components.Crm.BusinessObjects.Customer;
using Belvidex.Components.Crm.BusinessObjects.Geography;

using Belvidex.Components.Brileren.BusinessObjects.Customer;

namespace Belvidex.Applications.Brileren.Api.Model
{
    [Serializable]
    public class ContactInformation
    {
        public String FirstName { get; set; }
        public String LastName { get; set; }
        public Guid contactId { get; set; }
        public String Email { get; set; }
        public String HomePhone { get; set; }
        public String CellPhone { get; set; }
        public String BusinessPhone { get; set; }
        public String MailingLine1 { get; set; }
        public String MailingLine2 { get; set; }
        public String MailingLine3 { get; set; }
        public String MailingCity { get; set; }
        public Guid MailingStateProvinceId { get; set; }
        public String MailingZip { get; set; }
        public Guid MailingCountryId { get; set; }
        public String BillingLine1 { get; set; }
        public String BillingLine2 { get; set; }
        public String BillingLine3 { get; set; }
        public String BillingCity { get; set; }
        public Guid BillingStateProvinceId { get; set; }
        public String BillingZip { get; set; }
        public Guid BillingCountryId { get; set; }

        /// <summary>
        /// Allows an empty instance that is then filled through the property setters.
        /// </summary>
        public ContactInformation()
        {
        }
        /// <summary>
        /// The contact must not be null. Phones are mapped field by field: telephone2 becomes
        /// HomePhone, mobilephone becomes CellPhone and telephone1 becomes BusinessPhone.
        /// </summary>
        public ContactInformation(ContactBusinessObject contact)
        {
            contactId = contact.Id;
            FirstName = contact.firstname_displayvalue;
            LastName = contact.lastname_displayvalue;
            Email = contact.emailaddress1;
            HomePhone = contact.telephone2;
            CellPhone = contact.mobilephone;
            BusinessPhone = contact.telephone1;
            //our mailing address
            var primaryAddress = new Address(contact, new ContactPrimaryAddressMapping());
            MailingLine1 = primaryAddress.Line1;
            MailingLine2 = primaryAddress.Line2;
            MailingLine3 = primaryAddress.Line3;
            MailingCity = primaryAddress.City;
            MailingZip = primaryAddress.PostalCode;
            // When the address has no state or country, the id stays Guid.Empty instead of causing
            // a null dereference, so Guid.Empty means the value is missing.
            if (primaryAddress.StateProvince != null) MailingStateProvinceId = primaryAddress.StateProvince.Id;
            if (primaryAddress.Country != null) MailingCountryId = primaryAddress.Country.Id;
            //our billing address
            var secondaryAddress = new Address(contact, new ContactSecondaryAddressMapping());
            BillingLine1 = secondaryAddress.Line1;
            BillingLine2 = secondaryAddress.Line2;
            BillingLine3 = secondaryAddress.Line3;
            BillingCity = secondaryAddress.City;
            BillingZip = secondaryAddress.PostalCode;
            if (secondaryAddress.StateProvince != null) BillingStateProvinceId = secondaryAddress.StateProvince.Id;
            if (secondaryAddress.Country != null) BillingCountryId = secondaryAddress.Country.Id;
        }
    }
}
