/*
 * Declares typed views over five CRM entities: certification, certification type, microcredential,
 * microcredential type and test application. It also declares an integration service class with no
 * members of its own. Each business object derives from DynamicEntityBusinessObject and names its
 * entity in an EntityLogicalName constant. Attributes are exposed as properties that call the base
 * GetValue, SetValue and GetDisplayValue helpers without passing an attribute name. The property
 * name is therefore the only place in this file where an attribute is named, so renaming a
 * property can change what it reads or writes.
 */
using System;
using Belvidex.Adapters.Platform.Core;
using Belvidex.Components.Crm.BusinessObjects;

namespace Belvidex.Components.Brileren.BusinessObjects.Certification
{
    public class CertificationBusinessObject : DynamicEntityBusinessObject
    {
        /// <summary>
        /// Logical name of the entity this class wraps; each class here declares its own constant
        /// in the same way.
        /// </summary>
        public const string EntityLogicalName = "belvidex_certification";

        /// <summary>
        /// Nullable, so an unset attribute can be represented as null rather than as Guid.Empty.
        /// </summary>
        public Guid? belvidex_certificationtypeid { get { return GetValue<Guid?>(); } }
        /// <summary>
        /// Each value property with a _displayvalue twin exposes the same attribute's formatted
        /// text, read through GetDisplayValue rather than converted from the raw value.
        /// </summary>
        public string belvidex_certificationtypeid_displayvalue { get { return GetDisplayValue(); } }
        public DateTimeAttribute belvidex_expirationdate { get { return GetValue<DateTimeAttribute>(); } }
        public DateTimeAttribute brileren_initialcertificationdate { get { return GetValue<DateTimeAttribute>(); } }
        public DateTimeAttribute brileren_startdate { get { return GetValue<DateTimeAttribute>(); } }
        public decimal? brileren_advanceyoureducationinstructorled { get { return GetValue<decimal?>(); } }
        public string brileren_advanceyoureducationinstructorled_displayvalue { get { return GetDisplayValue(); } }
        public decimal? brileren_advanceyoureducationselfdirected { get { return GetValue<decimal?>(); } }
        public string brileren_advanceyoureducationselfdirected_displayvalue { get { return GetDisplayValue(); } }
        public decimal? brileren_advanceyourorganization { get { return GetValue<decimal?>(); } }
        public string brileren_advanceyourorganization_displayvalue { get { return GetDisplayValue(); } }
        public decimal? brileren_advanceyourprofession { get { return GetValue<decimal?>(); } }
        public string brileren_advanceyourprofession_displayvalue { get { return GetDisplayValue(); } }
    }

    /// <summary>
    /// Read-only, like CertificationBusinessObject: no property here has a setter.
    /// </summary>
    public class CertificationTypeBusinessObject : DynamicEntityBusinessObject
    {
        public const string EntityLogicalName = "belvidex_certificationtype";

        public decimal? brileren_maximuminstructorledpdcs { get { return GetValue<decimal?>(); } }
        public string brileren_maximuminstructorledpdcs_displayvalue { get { return GetDisplayValue(); } }
        public decimal? brileren_maximumselfdirectedpdcs { get { return GetValue<decimal?>(); } }
        public string brileren_maximumselfdirectedpdcs_displayvalue { get { return GetDisplayValue(); } }
        public decimal? brileren_maximumorganizationallowedce { get { return GetValue<decimal?>(); } }
        public string brileren_maximumorganizationallowedce_displayvalue { get { return GetDisplayValue(); } }
        public decimal? brileren_maximumprofessionallowedce { get { return GetValue<decimal?>(); } }
        public string brileren_maximumprofessionallowedce_displayvalue { get { return GetDisplayValue(); } }
        /// <summary>
        /// Only the display text of this attribute is exposed; there is no typed property for its
        /// raw value.
        /// </summary>
        public string brileren_minimumoverallcerequired_displayvalue { get { return GetDisplayValue(); } }
    }
}

namespace Belvidex.Components.Brileren.BusinessObjects.Microcredential
{
    /// <summary>
    /// Unlike the certification classes, these properties have setters, so a microcredential's
    /// type, contact, certification and dates can be assigned through this class.
    /// </summary>
    public class MicrocredentialBusinessObject : DynamicEntityBusinessObject
    {
        public const string EntityLogicalName = "brileren_microcredential";

        public Guid? brileren_microcredentialtype { get { return GetValue<Guid?>(); } set { SetValue(value); } }
        public string brileren_microcredentialtype_displayvalue { get { return GetDisplayValue(); } }
        public Guid? brileren_contact { get { return GetValue<Guid?>(); } set { SetValue(value); } }
        public Guid? brileren_certification { get { return GetValue<Guid?>(); } set { SetValue(value); } }
        public DateTimeAttribute brileren_startdate { get { return GetValue<DateTimeAttribute>(); } set { SetValue(value); } }
        public DateTimeAttribute brileren_enddate { get { return GetValue<DateTimeAttribute>(); } set { SetValue(value); } }
    }

    public class MicrocredentialTypeBusinessObject : DynamicEntityBusinessObject
    {
        public const string EntityLogicalName = "brileren_microcredentialtype";

        public string brileren_apiname_displayvalue { get { return GetDisplayValue(); } }
    }
}

namespace Belvidex.Components.Brileren.BusinessObjects.Examination
{
    /// <summary>
    /// Maps only these three attributes, each of them both readable and writable.
    /// </summary>
    public class TestApplicationBusinessObject : DynamicEntityBusinessObject
    {
        public const string EntityLogicalName = "belvidex_testapplication";

        public DateTimeAttribute brileren_appointmentcancellationdate { get { return GetValue<DateTimeAttribute>(); } set { SetValue(value); } }
        public DateTimeAttribute brileren_examscheduleddate { get { return GetValue<DateTimeAttribute>(); } set { SetValue(value); } }
        public string brileren_appointmentlocation { get { return GetValue<string>(); } set { SetValue(value); } }
    }
}

namespace Belvidex.Components.Brileren.BusinessObjects.Integration
{
    using Belvidex.Components.Crm.Integration;

    /// <summary>
    /// The integration service through which the Prometric testing vendor submits appointments.
    /// </summary>
    public class BrilerenPrometricTestingVendorIntegrationService : IntegrationService
    {
    }
}
