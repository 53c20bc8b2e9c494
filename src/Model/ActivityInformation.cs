/*
 * Flattens a class offering and its related course, provider, location, state and country records
 * into one serializable set of display strings and dates. One constructor takes records the caller
 * has already loaded. The other starts from event information: it reloads the class record by its
 * event id and reads provider, state and country from the same object cast to class information.
 */
using System;

using Belvidex.Adapters.Platform.Core;

using Belvidex.Components.Crm.BusinessObjects;
using Belvidex.Components.Crm.BusinessObjects.Education;
using Belvidex.Components.Crm.BusinessObjects.Geography;

using Belvidex.Components.Brileren.BusinessObjects.Education;
using Belvidex.Components.Brileren.BusinessObjects.Education.Model;

namespace Belvidex.Applications.Brileren.Api.Model
{
    [Serializable]
    public class ActivityInformation
    {
        public String ActivityId { get; set; }
        public String ActivityName { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public String Provider { get; set; }
        public String Pdc { get; set; }
        public String Speaker { get; set; }
        public String ActivityFormat { get; set; }
        public String Description { get; set; }
        public String LocationDescription { get; set; }
        public String StateLocation { get; set; }
        public String CountryLocation { get; set; }
        public String Url { get; set; }

        /// <summary>
        /// The class and course are read without null checks, and both class dates are unwrapped
        /// with Value, so the caller must supply them with dates set. Provider, location, state and
        /// country may be null; each then yields String.Empty.
        /// </summary>
        public ActivityInformation(ClassBusinessObject classInstance, CourseBusinessObject course, CourseProviderBusinessObject provider, ClassLocationBusinessObject location, StateProvinceBusinessObject state, CountryBusinessObject country)
        {
            ActivityId = classInstance.brileren_classnumber_displayvalue;
            ActivityName = classInstance.belvidex_name_displayvalue;
            StartDate = classInstance.belvidex_classbegindate.Value;
            EndDate = classInstance.belvidex_classenddate.Value;
            Provider = provider == null ? String.Empty : provider.belvidex_name_displayvalue;
            Pdc = course.belvidex_cecredits_displayvalue;
            Speaker = classInstance.brileren_speaker_displayvalue;
            Description = classInstance.belvidex_description_displayvalue;
            // The location is rendered as a three-line address, and only its formatted text is
            // kept.
            LocationDescription = (location == null ? String.Empty : location.RetrieveThreeLineLocationAddress().FormattedAddress);
            StateLocation = (state == null ? String.Empty : state.belvidex_name_displayvalue);
            CountryLocation = (country == null ? String.Empty : country.belvidex_name_displayvalue);
            ActivityFormat = classInstance.brileren_programtype_displayvalue;
            Url = classInstance.brileren_url_displayvalue;
        }
        /// <summary>
        /// The info must really be a ClassInformation, or the cast below throws. The class record
        /// is loaded again from info.EventId to fill the fields the event data does not carry.
        /// </summary>
        public ActivityInformation(Belvidex.Applications.Crm.Shared.Events.EventInformation info)
        {
            var instance = ClassBusinessObject.Create<ClassBusinessObject>(info.EventId);
            var addInfo = (Shared.Education.ClassInformation)info;

            ActivityId = instance?.brileren_classnumber_displayvalue;
            ActivityName = instance?.belvidex_name_displayvalue;
            // If Create returns null, the null-conditional chain gives null and the date falls
            // back to DateTime.MinValue instead of throwing.
            StartDate = instance?.belvidex_classbegindate.Value ?? DateTime.MinValue;
            EndDate = instance?.belvidex_classenddate.Value ?? DateTime.MinValue;
            // Provider, credits, location, state and country come from the event data, not from
            // the reloaded class record.
            Provider = addInfo.Provider;
            Pdc = info.Credits;
            Speaker = instance?.brileren_speaker_displayvalue;
            Description = instance?.belvidex_description_displayvalue;
            LocationDescription = info.LocationFormattedAddress;
            StateLocation = addInfo.State;
            CountryLocation = addInfo.Country;
            ActivityFormat = instance?.brileren_programtype_displayvalue;
            Url = instance?.brileren_url_displayvalue;
        }
    }
}
