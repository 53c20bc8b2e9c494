/*
 * Classes that XmlSerializer maps to and from the testing vendor's appointment transaction XML and
 * the response to it. Element and enum text follow the property and member names as written, so
 * renaming one changes the XML it reads or writes.
 */
using System;
using System.Xml.Serialization;

namespace Belvidex.Components.Brileren.Integration.Examination.Model
{
    /// <summary>
    /// An appointment transaction sent by the testing vendor.
    /// </summary>
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class appointmentTransaction
    {
        public appointmentTransactionAppointments appointments { get; set; }
    }

    public class appointmentTransactionAppointments
    {
        /// <summary>
        /// Appointments appear as repeated appointment elements directly inside appointments, with
        /// no extra wrapper.
        /// </summary>
        [XmlElement("appointment")]
        public appointmentType[] appointment { get; set; }

        [XmlAttribute]
        public bool multipleAppointments { get; set; }
    }

    public class appointmentType
    {
        public string eligibilityCode { get; set; }
        public appointmentTypeTransactionType transactionType { get; set; }
        public DateTime appointmentDateTimeStart { get; set; }
        public DateTime appointmentDateTimeEnd { get; set; }

        /// <summary>
        /// Follows XmlSerializer's Specified pattern: appointmentDateTimeEnd is written only when
        /// this is true, and it becomes true when the element is read.
        /// </summary>
        [XmlIgnore]
        public bool appointmentDateTimeEndSpecified { get; set; }

        public siteType site { get; set; }
    }

    /// <summary>
    /// Values travel as their member names, so the XML must use these exact uppercase words.
    /// </summary>
    public enum appointmentTypeTransactionType
    {
        SCHEDULED,
        RESCHEDULED,
        CANCELLED,
        NOSHOW
    }

    public class siteType
    {
        public string siteId { get; set; }
        public string name { get; set; }
        public addressType address { get; set; }
        public string region { get; set; }
        public string timeZoneOffset { get; set; }
    }

    public class addressType
    {
        [XmlElement("addressLine")]
        public string[] addressLine { get; set; }
        public string city { get; set; }
        public string county { get; set; }
        public string stateProvince { get; set; }
        public string countryCode { get; set; }
        public string postalCode { get; set; }
    }

    /// <summary>
    /// The answer to a transaction.
    /// </summary>
    public class response
    {
        public responseResponseCode responseCode { get; set; }
        public string message { get; set; }
    }

    public enum responseResponseCode
    {
        PASS,
        FAIL
    }
}
