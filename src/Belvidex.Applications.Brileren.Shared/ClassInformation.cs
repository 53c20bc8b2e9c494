/*
 * Builds display rows for the activity search from class records. RetrieveActivities turns the
 * search options into one query on active classes. That query is joined to each class's course
 * and, when a country or state is given, to its location. The keyword is then applied in memory,
 * and the constructor wraps each remaining class by reading its course, provider and address. A
 * text field falls back to an empty string when the related record is missing.
 */
using System;
using System.Linq;
using Belvidex.Adapters.Platform.Core;
using Belvidex.Applications.Crm.Shared.Events;
using Belvidex.Components.Crm.BusinessObjects;
using Belvidex.Components.Brileren.BusinessObjects.Education;

namespace Belvidex.Applications.Brileren.Shared.Education
{
    /// <summary>
    /// A class as the activity search shows it: its provider, credits and location.
    /// </summary>
    public class ClassInformation : EventInformation
    {
        public string Provider { get; set; }
        public string State { get; set; }
        public string Country { get; set; }

        public ClassInformation(ClassBusinessObject classInstance, ClassLocationBusinessObject location)
        {
            // The course is fetched only when the class points to one; GetProvider resolves the
            // course again on its own to reach the provider.
            var course = classInstance.belvidex_courseid == null ? null : DynamicEntityBusinessObject.Create<CourseBusinessObject>(classInstance.belvidex_courseid.Value);
            var provider = classInstance.GetProvider();
            var address = location == null ? null : location.RetrieveThreeLineLocationAddress();

            EventId = classInstance.Id;
            Credits = course == null ? string.Empty : course.belvidex_cecredits_displayvalue;
            Provider = provider == null ? string.Empty : provider.belvidex_name_displayvalue;
            LocationFormattedAddress = address == null ? string.Empty : address.FormattedAddress;
            // State and Country need both the address and the related record; a location with no
            // state gives an empty State.
            State = address == null || address.StateProvince == null ? string.Empty : address.StateProvince.belvidex_name_displayvalue;
            Country = address == null || address.Country == null ? string.Empty : address.Country.belvidex_name_displayvalue;
        }

        /// <summary>
        /// Searches the active, non-adhoc classes; the competency is a brileren_competency record.
        /// </summary>
        public static ClassInformation[] RetrieveActivities(DateTime? beginDate, DateTime? endDate, Guid? functionalArea, Guid? competency, int? activityFormat,
            Guid? country, Guid? state, Guid? provider, string keyword)
        {
            // The two public overloads differ only in the type of competency, which picks the
            // course attribute it is matched against: a record id here, an option value in the int
            // overload.
            return RetrieveActivities(beginDate, endDate, functionalArea, "brileren_competencyid", competency, activityFormat, country, state, provider, keyword);
        }

        /// <summary>
        /// Searches the active, non-adhoc classes; the competency is an option value of the course's competency.
        /// </summary>
        public static ClassInformation[] RetrieveActivities(DateTime? beginDate, DateTime? endDate, Guid? functionalArea, int? competency, int? activityFormat,
            Guid? country, Guid? state, Guid? provider, string keyword)
        {
            return RetrieveActivities(beginDate, endDate, functionalArea, "brileren_competency", competency, activityFormat, country, state, provider, keyword);
        }

        private static ClassInformation[] RetrieveActivities(DateTime? beginDate, DateTime? endDate, Guid? functionalArea, string competencyAttribute, object competency,
            int? activityFormat, Guid? country, Guid? state, Guid? provider, string keyword)
        {
            var query = new QueryWrapper(ClassBusinessObject.EntityLogicalName);
            // Date bounds are inclusive: a class must begin on or after beginDate and end on or
            // before endDate, and a null bound leaves that side open.
            query.AppendFilter("statecode", "Active");
            if (beginDate != null)
                query.AppendFilter("belvidex_classbegindate", beginDate.Value, ConditionOperator.GreaterEqual);
            if (endDate != null)
                query.AppendFilter("belvidex_classenddate", endDate.Value, ConditionOperator.LessEqual);
            if (activityFormat != null)
                query.AppendFilter("brileren_programtype", activityFormat.Value);

            var courseLink = new LinkWrapper(ClassBusinessObject.EntityLogicalName, "belvidex_courseid", CourseBusinessObject.EntityLogicalName, "belvidex_courseid");
            // Courses marked as adhoc entries are excluded whatever other options are set.
            courseLink.AppendFilter("brileren_adhocentry", true, ConditionOperator.NotEqual);
            if (functionalArea != null)
                courseLink.AppendFilter("brileren_knowledgedomainid", functionalArea.Value);
            // competency arrives as object, so a Guid or an int reaches the filter as passed; a
            // null nullable boxes to null and skips the filter.
            if (competency != null)
                courseLink.AppendFilter(competencyAttribute, competency);
            if (provider != null)
                courseLink.AppendFilter("belvidex_courseproviderid", provider.Value);
            query.AppendLink(courseLink);

            // Without a country or state the location join is left out, so classes with no
            // location stay in the results.
            if (country != null || state != null)
            {
                var locationLink = new LinkWrapper(ClassBusinessObject.EntityLogicalName, "belvidex_locationid", ClassLocationBusinessObject.EntityLogicalName, "belvidex_classlocationid");
                if (country != null)
                    locationLink.AppendFilter("belvidex_countryid", country.Value);
                if (state != null)
                    locationLink.AppendFilter("belvidex_stateprovinceid", state.Value);
                query.AppendLink(locationLink);
            }

            // After the query runs, the keyword is trimmed and matched as a case-insensitive
            // substring of the name, description or speaker; a null or blank keyword keeps every
            // class. Example: " lead " matches a class named "Leadership Basics". Each kept class
            // then needs its own location lookup.
            return query.Execute<ClassBusinessObject>()
                .Where(c => string.IsNullOrWhiteSpace(keyword)
                            || new[] { c.belvidex_name_displayvalue, c.belvidex_description_displayvalue, c.brileren_speaker_displayvalue }
                                .Any(text => text.IndexOf(keyword.Trim(), StringComparison.OrdinalIgnoreCase) >= 0))
                .Select(c => new ClassInformation(c, c.belvidex_locationid == null ? null : DynamicEntityBusinessObject.Create<ClassLocationBusinessObject>(c.belvidex_locationid.Value)))
                .ToArray();
        }
    }
}
