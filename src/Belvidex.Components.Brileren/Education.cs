/*
 * Typed business objects for classes, courses, providers, class locations, registrations,
 * continuing education activities and PDC validators. Static classes hold the entity names, field
 * names and option values. ClassBusinessObject and ContinuingEducationActivityBusinessObject carry
 * the cycle queries that find a contact's attended classes and PDC entries between a cycle's start
 * and end. A class reaches its provider through its course, and its location address through
 * ClassLocationAddressMapping, which tells Address which attributes hold each part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Belvidex.Adapters.Platform.Core;
using Belvidex.Components.Crm.BusinessObjects;
using Belvidex.Components.Crm.BusinessObjects.Customer;

namespace Belvidex.Components.Brileren.BusinessObjects.Education
{
    /// <summary>
    /// Most attributes come in pairs: the typed value with a setter, and a read-only formatted
    /// _displayvalue that the search and display code reads.
    /// </summary>
    public class ClassBusinessObject : DynamicEntityBusinessObject
    {
        public const string EntityLogicalName = "belvidex_class";

        public string brileren_classnumber { get { return GetValue<string>(); } set { SetValue(value); } }
        public string brileren_classnumber_displayvalue { get { return GetDisplayValue(); } }
        public string belvidex_name { get { return GetValue<string>(); } set { SetValue(value); } }
        public string belvidex_name_displayvalue { get { return GetDisplayValue(); } }
        public DateTimeAttribute belvidex_classbegindate { get { return GetValue<DateTimeAttribute>(); } set { SetValue(value); } }
        public string belvidex_classbegindate_displayvalue { get { return GetDisplayValue(); } }
        public DateTimeAttribute belvidex_classenddate { get { return GetValue<DateTimeAttribute>(); } set { SetValue(value); } }
        public string belvidex_classenddate_displayvalue { get { return GetDisplayValue(); } }
        public string brileren_speaker { get { return GetValue<string>(); } set { SetValue(value); } }
        public string brileren_speaker_displayvalue { get { return GetDisplayValue(); } }
        public string belvidex_description_displayvalue { get { return GetDisplayValue(); } }
        public int? brileren_programtype { get { return GetValue<int?>(); } set { SetValue(value); } }
        public string brileren_programtype_displayvalue { get { return GetDisplayValue(); } }
        public string brileren_url_displayvalue { get { return GetDisplayValue(); } }
        public Guid? belvidex_locationid { get { return GetValue<Guid?>(); } }
        public Guid? belvidex_courseid { get { return GetValue<Guid?>(); } set { SetValue(value); } }

        /// <summary>
        /// The classes that the contact attended (an attended registration that is not inactive) and that ended within the cycle.
        /// </summary>
        public static List<ClassBusinessObject> GetAttendedClassesWithinCycle(Guid contactId, DateTime cycleStart, DateTime cycleEnd)
        {
            // Both bounds apply to the class end date and are inclusive, so a class that began
            // before the cycle but ended within it counts.
            var query = new QueryWrapper(EntityLogicalName);
            query.AppendFilter("belvidex_classenddate", cycleStart, ConditionOperator.GreaterEqual);
            query.AppendFilter("belvidex_classenddate", cycleEnd, ConditionOperator.LessEqual);
            // The join keeps only classes that have a registration by this contact marked attended
            // with a statuscode other than 2; all three conditions apply to the same linked
            // registration.
            var registrationLink = new LinkWrapper(EntityLogicalName, "belvidex_classid", "belvidex_classregistration", "belvidex_classid");
            registrationLink.AppendFilter("belvidex_contactid", contactId);
            registrationLink.AppendFilter("belvidex_attended", true);
            registrationLink.AppendFilter("statuscode", 2, ConditionOperator.NotEqual);
            query.AppendLink(registrationLink);
            return query.Execute<ClassBusinessObject>().ToList();
        }

        /// <summary>
        /// The provider of the class's course.
        /// </summary>
        public CourseProviderBusinessObject GetProvider()
        {
            // Returns null when the class has no course or the course has no provider, so callers
            // must check for null, as the ClassInformation constructor does.
            var course = belvidex_courseid == null ? null : Create<CourseBusinessObject>(belvidex_courseid.Value);
            return course == null || course.belvidex_courseproviderid == null ? null : Create<CourseProviderBusinessObject>(course.belvidex_courseproviderid.Value);
        }

        /// <summary>
        /// The next class number: one more than the highest numeric class number.
        /// </summary>
        public string GenerateClassNumber()
        {
            // Reads every class and takes the largest value among class numbers made only of
            // digits; NumberStyles.None rejects signs, spaces and separators, so "ABC", "-5" or "
            // 12" count as 0. The result is never below 100001: with no classes, or none above
            // 100000, it is "100001", and with "100234" as the highest it is "100235".
            long number;
            var highest = new QueryWrapper(EntityLogicalName).Execute<ClassBusinessObject>()
                .Select(x => long.TryParse(x.brileren_classnumber, NumberStyles.None, CultureInfo.InvariantCulture, out number) ? number : 0)
                .DefaultIfEmpty(0)
                .Max();
            return (Math.Max(highest, 100000) + 1).ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// brileren_competency is the option value that the int overload of the class search filters
    /// on, and brileren_adhocentry marks courses that the search leaves out.
    /// </summary>
    public class CourseBusinessObject : DynamicEntityBusinessObject
    {
        public const string EntityLogicalName = "belvidex_course";

        public string belvidex_name { get { return GetValue<string>(); } set { SetValue(value); } }
        public string belvidex_cecredits { get { return GetValue<string>(); } set { SetValue(value); } }
        public string belvidex_cecredits_displayvalue { get { return GetDisplayValue(); } }
        public Guid? belvidex_courseproviderid { get { return GetValue<Guid?>(); } set { SetValue(value); } }
        public bool? brileren_adhocentry { get { return GetValue<bool?>(); } set { SetValue(value); } }
        public int? brileren_competency { get { return GetValue<int?>(); } set { SetValue(value); } }
    }

    public class CourseProviderBusinessObject : DynamicEntityBusinessObject
    {
        public const string EntityLogicalName = "belvidex_courseprovider";

        public string belvidex_name { get { return GetValue<string>(); } set { SetValue(value); } }
        public string belvidex_name_displayvalue { get { return GetDisplayValue(); } }
        public bool? brileren_adhocentry { get { return GetValue<bool?>(); } set { SetValue(value); } }
    }

    /// <summary>
    /// Tells Address which belvidex_classlocation attributes hold each address part; state and
    /// country are references to other records, whose names ClassInformation reads.
    /// </summary>
    public class ClassLocationAddressMapping : AddressMapping
    {
        public ClassLocationAddressMapping()
        {
            Line1 = "belvidex_line1";
            Line2 = "belvidex_line2";
            Line3 = "belvidex_line3";
            City = "belvidex_city";
            PostalCode = "belvidex_postalcode";
            StateProvince = "belvidex_stateprovinceid";
            Country = "belvidex_countryid";
        }
    }

    public class ClassLocationBusinessObject : DynamicEntityBusinessObject
    {
        public const string EntityLogicalName = "belvidex_classlocation";

        /// <summary>
        /// The location's address: its three lines, then city, state and postal code, then country.
        /// </summary>
        public Address RetrieveThreeLineLocationAddress()
        {
            // A new Address and mapping are built on each call.
            return new Address(this, new ClassLocationAddressMapping());
        }
    }

    /// <summary>
    /// The adhoc start and end dates sit on the registration itself, apart from the class dates.
    /// </summary>
    public class ClassRegistrationBusinessObject : DynamicEntityBusinessObject
    {
        public const string EntityLogicalName = "belvidex_classregistration";

        public Guid? belvidex_classid { get { return GetValue<Guid?>(); } set { SetValue(value); } }
        public bool? belvidex_attended { get { return GetValue<bool?>(); } set { SetValue(value); } }
        public Guid? belvidex_contactid { get { return GetValue<Guid?>(); } set { SetValue(value); } }
        public DateTimeAttribute brileren_adhocstartdate { get { return GetValue<DateTimeAttribute>(); } set { SetValue(value); } }
        public DateTimeAttribute brileren_adhocenddate { get { return GetValue<DateTimeAttribute>(); } set { SetValue(value); } }
    }

    /// <summary>
    /// A PDC entry: brileren_activitystartdate serves as its start and belvidex_date as its end, as
    /// GetPdcsWithinCycle uses them.
    /// </summary>
    public class ContinuingEducationActivityBusinessObject : DynamicEntityBusinessObject
    {
        public const string EntityLogicalName = "belvidex_continuingeducationactivity";

        public Guid? belvidex_continuingeducationactivityid { get { return GetValue<Guid?>(); } }
        public Guid? brileren_classregistrationid { get { return GetValue<Guid?>(); } }
        public Guid? belvidex_contactid { get { return GetValue<Guid?>(); } set { SetValue(value); } }
        public string belvidex_name { get { return GetValue<string>(); } set { SetValue(value); } }
        public string belvidex_name_displayvalue { get { return GetDisplayValue(); } }
        public string belvidex_description { get { return GetValue<string>(); } set { SetValue(value); } }
        public DateTimeAttribute brileren_activitystartdate { get { return GetValue<DateTimeAttribute>(); } set { SetValue(value); } }
        public DateTimeAttribute belvidex_date { get { return GetValue<DateTimeAttribute>(); } set { SetValue(value); } }
        public decimal? brileren_units { get { return GetValue<decimal?>(); } set { SetValue(value); } }
        public string brileren_units_displayvalue { get { return GetDisplayValue(); } }
        public int? brileren_category { get { return GetValue<int?>(); } set { SetValue(value); } }
        public string brileren_category_displayvalue { get { return GetDisplayValue(); } }
        public bool? brileren_imported { get { return GetValue<bool?>(); } set { SetValue(value); } }
        public bool? brileren_shrmmemberpdc { get { return GetValue<bool?>(); } set { SetValue(value); } }

        /// <summary>
        /// The contact's active PDCs that started and ended within the cycle.
        /// </summary>
        public static List<ContinuingEducationActivityBusinessObject> GetPdcsWithinCycle(Guid contactId, DateTime cycleStart, DateTime cycleEnd)
        {
            var query = new QueryWrapper(EntityLogicalName);
            query.AppendFilter("belvidex_contactid", contactId);
            query.AppendFilter("statecode", "Active");
            // The start must fall on or after the cycle start and the end on or before the cycle
            // end. An entry that crosses either boundary is left out, unlike the class query,
            // which tests only the end date. Results are sorted on belvidex_date.
            query.AppendFilter("brileren_activitystartdate", cycleStart, ConditionOperator.GreaterEqual);
            query.AppendFilter("belvidex_date", cycleEnd, ConditionOperator.LessEqual);
            query.AppendOrder("belvidex_date");
            return query.Execute<ContinuingEducationActivityBusinessObject>().ToList();
        }
    }

    /// <summary>
    /// The per-entry bounds feed ActivityValidator's unit checks, and the display name decides
    /// whether a validator is the Other or the exam item development kind. Every property here is
    /// read-only.
    /// </summary>
    public class PdcValidatorBusinessObject : DynamicEntityBusinessObject
    {
        public const string EntityLogicalName = "brileren_pdcvalidator";

        public string brileren_name_displayvalue { get { return GetDisplayValue(); } }
        public int? brileren_validationaggregate { get { return GetValue<int?>(); } }
        public decimal? brileren_basepdcvalue { get { return GetValue<decimal?>(); } }
        public decimal? brileren_maxpdcentryperyear { get { return GetValue<decimal?>(); } }
        public decimal? brileren_minimumunitsperentry { get { return GetValue<decimal?>(); } }
        public decimal? brileren_maximumunitsperentry { get { return GetValue<decimal?>(); } }
    }
}

namespace Belvidex.Components.Brileren.BusinessObjects.Education.Model
{
    /// <summary>
    /// Constant entity and field names for code that refers to records by string.
    /// </summary>
    public static class belvidex_class
    {
        public const string EntityLogicalName = "belvidex_class";

        public static class Fields
        {
            public const string belvidex_classId = "belvidex_classid";
            public const string brileren_classnumber = "brileren_classnumber";
        }
    }

    public static class belvidex_classregistration
    {
        /// <summary>
        /// Attended is stored as 0 for No and 1 for Yes.
        /// </summary>
        public enum belvidex_attended_value
        {
            No = 0,
            Yes = 1
        }
    }

    public static class brileren_pdctype
    {
        public const string EntityLogicalName = "brileren_pdctype";

        public static class Fields
        {
            public const string brileren_pdctypeid = "brileren_pdctypeid";
            public const string brileren_subtype = "brileren_subtype";
            public const string statecode = "statecode";
        }

        public static class statecode_Option
        {
            public const string Active = "Active";
        }

        /// <summary>
        /// Option values of the PDC type's subtype field; each member name carries its stored
        /// number as a suffix.
        /// </summary>
        public enum Subtype_OptionSet
        {
            Presentating_Activity_410920000 = 410920000,
            Writing_Activity_410920001 = 410920001,
            Volunteering_Activity_410920002 = 410920002,
            Organization_Activity_410920003 = 410920003,
            Membership_Activity_410920004 = 410920004
        }
    }

    public static class belvidex_continuingeducationactivity
    {
        /// <summary>
        /// The same activity names carry other numbers here than in
        /// brileren_pdctype.Subtype_OptionSet, so values from the two sets must not be mixed.
        /// </summary>
        public enum brileren_activitytype_OptionSet
        {
            Organization_Activity_410920001 = 410920001,
            Writing_Activity_410920002 = 410920002
        }
    }
}

namespace Belvidex.Components.Ccms.BusinessObjects.Education.Model
{
    /// <summary>
    /// Sits in a separate namespace from the class of the same name above, so code that imports
    /// both must qualify which one it means.
    /// </summary>
    public static class belvidex_continuingeducationactivity
    {
        public const string EntityLogicalName = "belvidex_continuingeducationactivity";

        public static class statuscode_Option
        {
            /// <summary>
            /// Declared static readonly int? rather than const, so it cannot serve as a switch case
            /// label or an attribute argument.
            /// </summary>
            public static readonly int? PDCPending_410920004 = 410920004;
        }
    }
}
