// Stand-in for the vendor's customer and geography components: addresses mapped onto a record's
// address attributes, and the state/province and country records.
using System;
using System.Collections.Generic;
using System.Linq;
using Belvidex.Components.Crm.BusinessObjects.Geography;

namespace Belvidex.Components.Crm.BusinessObjects.Customer
{
    public class AddressMapping
    {
        public string Line1 { get; protected set; }
        public string Line2 { get; protected set; }
        public string Line3 { get; protected set; }
        public string City { get; protected set; }
        public string PostalCode { get; protected set; }
        public string StateProvince { get; protected set; }
        public string Country { get; protected set; }
    }

    public class ContactPrimaryAddressMapping : AddressMapping
    {
        public ContactPrimaryAddressMapping()
        {
            Line1 = "address1_line1";
            Line2 = "address1_line2";
            Line3 = "address1_line3";
            City = "address1_city";
            PostalCode = "address1_postalcode";
            StateProvince = "belvidex_address1_stateprovinceid";
            Country = "belvidex_address1_countryid";
        }
    }

    public class ContactSecondaryAddressMapping : AddressMapping
    {
        public ContactSecondaryAddressMapping()
        {
            Line1 = "address2_line1";
            Line2 = "address2_line2";
            Line3 = "address2_line3";
            City = "address2_city";
            PostalCode = "address2_postalcode";
            StateProvince = "belvidex_address2_stateprovinceid";
            Country = "belvidex_address2_countryid";
        }
    }

    public class Address
    {
        public Address()
        {
        }

        public Address(DynamicBusinessObject entity, AddressMapping mapping)
        {
            var values = entity.CrmEntity;
            Line1 = values.GetPropertyValue(mapping.Line1) as string;
            Line2 = values.GetPropertyValue(mapping.Line2) as string;
            Line3 = values.GetPropertyValue(mapping.Line3) as string;
            City = values.GetPropertyValue(mapping.City) as string;
            PostalCode = values.GetPropertyValue(mapping.PostalCode) as string;
            var state = values.GetPropertyValue(mapping.StateProvince);
            var country = values.GetPropertyValue(mapping.Country);
            StateProvince = state == null ? null : DynamicEntityBusinessObject.Create<StateProvinceBusinessObject>(new Guid(state.ToString()));
            Country = country == null ? null : DynamicEntityBusinessObject.Create<CountryBusinessObject>(new Guid(country.ToString()));
        }

        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string Line3 { get; set; }
        public string City { get; set; }
        public string PostalCode { get; set; }
        public StateProvinceBusinessObject StateProvince { get; set; }
        public CountryBusinessObject Country { get; set; }

        public string FormattedAddress
        {
            get
            {
                var lines = new List<string> { Line1, Line2, Line3 };
                var stateAndPostalCode = string.Join(" ", new[] { StateProvince == null ? null : StateProvince.belvidex_name_displayvalue, PostalCode }.Where(x => !string.IsNullOrWhiteSpace(x)));
                lines.Add(string.Join(", ", new[] { City, stateAndPostalCode }.Where(x => !string.IsNullOrWhiteSpace(x))));
                lines.Add(Country == null ? null : Country.belvidex_name_displayvalue);
                return string.Join("\n", lines.Where(x => !string.IsNullOrWhiteSpace(x)));
            }
        }

        public void UpdateEntity(DynamicBusinessObject entity, AddressMapping mapping)
        {
            entity.SetPropertyValue(mapping.Line1, Line1);
            entity.SetPropertyValue(mapping.Line2, Line2);
            entity.SetPropertyValue(mapping.Line3, Line3);
            entity.SetPropertyValue(mapping.City, City);
            entity.SetPropertyValue(mapping.PostalCode, PostalCode);
            entity.SetPropertyValue(mapping.StateProvince, StateProvince == null ? (Guid?)null : StateProvince.Id);
            entity.SetPropertyValue(mapping.Country, Country == null ? (Guid?)null : Country.Id);
        }
    }
}

namespace Belvidex.Components.Crm.BusinessObjects.Customer.Model
{
    public static class contact
    {
        public const string EntityLogicalName = "contact";
    }
}

namespace Belvidex.Components.Crm.BusinessObjects.Geography
{
    public class StateProvinceBusinessObject : DynamicEntityBusinessObject
    {
        public const string EntityLogicalName = "belvidex_stateprovince";

        public string belvidex_name_displayvalue { get { return GetDisplayValue(); } }
    }

    public class CountryBusinessObject : DynamicEntityBusinessObject
    {
        public const string EntityLogicalName = "belvidex_country";

        public string belvidex_name_displayvalue { get { return GetDisplayValue(); } }
    }
}
