/*
 * Serializable carrier for one certification's type, dates and status, with its PDC limits held as
 * text.
 */
using System;

namespace Belvidex.Applications.Brileren.Api.Model
{
    public class CertificationModelCertDetails
    {
        public String CertificationType { get; set; }

        public DateTime StartDate { get; set; }
        public DateTime InitialDate { get; set; }
        public DateTime EndDate { get; set; }

        public String Status { get; set; }
        /// <summary>
        /// The limit and minimum values are strings, so callers must parse them before doing any
        /// arithmetic.
        /// </summary>
        public String MaximumAllowedOrganizationalPdcs { get; set; }
        public String MaximumAllowedInstructorLedEducationalPdcs { get; set; }
        public String MaximumAllowedEducationalSelfDirectedPdcs { get; set; }
        public String MaximumAllowedProfessionalPdcs { get; set; }
        public String OverallMinimumNumberOfRequiredPdcs { get; set; }
    }
}
