/*
 * Exposes a contact's email, phone and name values as typed properties.
 */
using System;
using Belvidex.Components.Crm.BusinessObjects;

namespace Belvidex.Components.Brileren.BusinessObjects.Customer
{
    public class ContactBusinessObject : DynamicEntityBusinessObject
    {
        public const string EntityLogicalName = "contact";

        /// <summary>
        /// contactid and the _displayvalue properties have no setter, so they can only be read
        /// through this type; the first email address and the phone numbers can also be set.
        /// </summary>
        public Guid? contactid { get { return GetValue<Guid?>(); } }
        public string emailaddress1 { get { return GetValue<string>(); } set { SetValue(value); } }
        public string emailaddress2_displayvalue { get { return GetDisplayValue(); } }
        public string telephone1 { get { return GetValue<string>(); } set { SetValue(value); } }
        public string telephone2 { get { return GetValue<string>(); } set { SetValue(value); } }
        public string mobilephone { get { return GetValue<string>(); } set { SetValue(value); } }
        public string firstname_displayvalue { get { return GetDisplayValue(); } }
        public string lastname_displayvalue { get { return GetDisplayValue(); } }
        public string fullname_displayvalue { get { return GetDisplayValue(); } }
    }
}
