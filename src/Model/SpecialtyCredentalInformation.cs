/*
 * Copies a microcredential's type, status and date range into a serializable object with public
 * fields.
 */
using System;

using Belvidex.Components.Brileren.BusinessObjects.Microcredential;

namespace Belvidex.Applications.Brileren.Api.Model
{
    [Serializable]
    public class SpecialtyCredentalInformation
    { 
        public String MicrocredentalType;
        public DateTime StartDate;
        public DateTime EndDate;
        public String Status;

        public SpecialtyCredentalInformation(MicrocredentialBusinessObject microcredental)
        {
            MicrocredentalType = microcredental.brileren_microcredentialtype_displayvalue;
            Status = microcredental.statuscode_displayvalue;
            // A missing end or start date leaves that field at default(DateTime), which is
            // DateTime.MinValue, so callers should treat MinValue as "not set".
            if (microcredental.brileren_enddate != null)
                EndDate = microcredental.brileren_enddate.Value;
            if (microcredental.brileren_startdate != null)
                StartDate = microcredental.brileren_startdate.Value; 
        }
    }
}
