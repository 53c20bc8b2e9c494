/*
 * Serializable data holder for one person's badge details: name, email, credential, and initial
 * certification and end dates.
 */
using System;

namespace Belvidex.Applications.Brileren.Api.Model
{
    [Serializable]
    public class BadgeInformation
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string EmailAddress { get; set; }
        public string Credential { get; set; }
        public DateTime InitialCertificationDate { get; set; }
        public DateTime EndDate { get; set; }
    }
}
