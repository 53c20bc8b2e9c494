/*
 * Tests the appointment web service, which takes an appointmentTransaction XML document either in
 * a SOAP envelope or as a plain HTTP POST form field. E, Appointment and Transaction build that
 * document. The service answers a responseCode of PASS or FAIL and a message, which Answer reads
 * from the vendor namespace. When a transaction changes several things, the message holds one
 * sentence per change, joined by "|". The service has its own security key; sending ApiHost.Key
 * instead is how the wrong-key cases are tested.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

namespace Brileren.Api.Tests
{
    [Collection("api")]
    public class AppointmentTests
    {
        private const string Service = "Integrations/Prometric/Appointment.asmx";
        private const string Key = "sample-prometric-key-2b91";
        private static readonly XNamespace Vendor = "http://vendor.example/";
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private readonly ApiHost api;

        public AppointmentTests(ApiHost api)
        {
            this.api = api;
        }

        /// <summary>
        /// Builds an element with no namespace; the transaction document itself is unqualified, and
        /// only the SOAP wrapper uses namespaces.
        /// </summary>
        private static XElement E(string name, params object[] content) => new XElement(name, content);

        /// <summary>
        /// The extra content is passed as a nested array, which XElement flattens, so each element
        /// in more becomes a child after eligibilityCode and transactionType.
        /// </summary>
        private static XElement Appointment(string code, string type, params object[] more) => E("appointment", E("eligibilityCode", code), E("transactionType", type), more);

        /// <summary>
        /// multipleAppointments is true only when more than one appointment is passed. The result
        /// is serialized to a string because the service receives the transaction as text, not as
        /// child XML.
        /// </summary>
        private static string Transaction(params XElement[] appointments) =>
            E("appointmentTransaction", E("appointments", new XAttribute("multipleAppointments", appointments.Length > 1), appointments)).ToString();

        // SOAP wraps the response element in an envelope, HTTP POST answers it bare.
        private async Task<(string Code, string Message)> Answer(HttpRequestMessage request)
        {
            var response = await api.Http.SendAsync(request);
            // Descendants searches at any depth, so the same lookup works on a SOAP envelope and
            // on a bare response element. Single throws if either element is missing or repeated.
            var xml = XDocument.Parse(await response.Content.ReadAsStringAsync());
            return (xml.Descendants(Vendor + "responseCode").Single().Value, xml.Descendants(Vendor + "message").Single().Value);
        }

        /// <summary>
        /// The operation name goes in the path after the service for the HTTP POST binding, whereas
        /// the SOAP call below posts to the service itself.
        /// </summary>
        private Task<(string Code, string Message)> PostForm(string method, Dictionary<string, string> form, string key = Key) =>
            Answer(api.Request(HttpMethod.Post, Service + "/" + method, key: key, form: form));

        private Task<(string Code, string Message)> Submit(string transaction, string key = Key) =>
            PostForm("SubmitAppointment", new Dictionary<string, string> { ["transaction"] = transaction }, key);

        [Fact]
        public async Task SoapScheduledAppointmentUpdatesDateAndSite()
        {
            // A SCHEDULED appointment with start and end times and a full site block, which the
            // service turns into a date update and a location update.
            var transaction = Transaction(Appointment("EL-2026-0001", "SCHEDULED", E("appointmentDateTimeStart", "2026-12-20T09:00:00"),
                E("appointmentDateTimeEnd", "2026-12-20T12:00:00"), E("site", E("siteId", "4410"), E("name", "Chicago Loop"),
                    E("address", E("addressLine", "1 N State St"), E("city", "Chicago"), E("county", "Cook"), E("stateProvince", "IL"),
                        E("countryCode", "US"), E("postalCode", "60602")), E("region", "NA"), E("timeZoneOffset", "-6"))));
            // The transaction string becomes the text of the transaction element, so its markup is
            // escaped inside the envelope rather than nested as XML.
            var envelope = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
                new XElement(Vendor + "SubmitAppointment", new XElement(Vendor + "transaction", transaction))));
            var request = api.Request(HttpMethod.Post, Service, key: Key);
            // The SOAPAction header, quoted as SOAP 1.1 expects, selects the operation; the body
            // is sent as text/xml.
            request.Headers.Add("SOAPAction", "\"http://vendor.example/SubmitAppointment\"");
            request.Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml");

            var (code, message) = await Answer(request);
            Assert.Equal("PASS", code);
            Assert.Equal("Appointment start date updated for EL-2026-0001.|Appointment location information updated for EL-2026-0001.", message);
        }

        [Fact]
        public async Task HttpPostTransactionCancelsMarksNoShowAndNamesAnUnknownCode()
        {
            // Three appointments in one transaction: a cancellation, a no-show and an eligibility
            // code that matches no test application. The unknown code adds only its own message
            // and the overall code is still PASS.
            var transaction = Transaction(Appointment("EL-2026-0001", "CANCELLED"), Appointment("EL-2026-0002", "NOSHOW"), Appointment("EL-1999-0404", "RESCHEDULED"));
            var (code, message) = await Submit(transaction);
            Assert.Equal("PASS", code);
            Assert.Equal(new[]
            {
                "Appointment cancellation date set for Test Application EL-2026-0001. Marked as eligible.",
                "Test Application EL-2026-0002 marked as no show.",
                "No test application exists with the provided Eligibility Code: EL-1999-0404.",
            }, message.Split('|'));
        }

        [Fact]
        public async Task WrongKeyOrUnreadableXmlFailsWithTheError()
        {
            // ApiHost.Key is the API's key and not this service's, so the service refuses it with
            // FAIL.
            Assert.Equal(("FAIL", "The following error has occurred: The supplied securityKey is invalid"),
                await Submit(Transaction(Appointment("EL-2026-0002", "NOSHOW")), ApiHost.Key));

            // A truncated document cannot be parsed; the message keeps the fixed prefix followed
            // by the parser's error text.
            var (code, message) = await Submit("<appointmentTransaction><oops");
            Assert.Equal("FAIL", code);
            Assert.StartsWith("The following error has occurred: There is an error in XML document", message);
        }

        /// <summary>
        /// SubmitAppointmentTest takes the appointment as flat form fields instead of a transaction
        /// document; only action changes between the tests.
        /// </summary>
        private static Dictionary<string, string> TestForm(string action) => new Dictionary<string, string>
        {
            ["action"] = action, ["dateTimeStart"] = "2026-12-21T09:00:00", ["dateTimeEnd"] = "2026-12-21T12:00:00",
            ["locationName"] = "Dallas Uptown", ["locationLine1"] = "2100 McKinney Ave", ["locationLine2"] = "", ["locationCity"] = "Dallas",
            ["locationCounty"] = "Dallas", ["locationCountryCode"] = "US", ["locationState"] = "TX", ["locationPostalCode"] = "75201",
            ["locationCode"] = "5120", ["locationTimezoneOffset"] = "-6", ["locationRegion"] = "NA", ["eligibilityCode"] = "EL-2026-0002",
        };

        [Fact]
        public async Task SubmitAppointmentTestBuildsTheTransactionFromItsFields()
        {
            // A Reschedule action answers the same two update messages as a SCHEDULED transaction
            // does through SOAP.
            var (code, message) = await PostForm("SubmitAppointmentTest", TestForm("Reschedule"));
            Assert.Equal("PASS", code);
            Assert.Equal("Appointment start date updated for EL-2026-0002.|Appointment location information updated for EL-2026-0002.", message);
        }

        [Fact]
        public async Task SubmitAppointmentTestRefusesAWrongKeyOrAnUnknownAction()
        {
            Assert.Equal(("FAIL", "The following error has occurred: The supplied securityKey is invalid"), await PostForm("SubmitAppointmentTest", TestForm("NoShow"), ApiHost.Key));
            // An action name the service does not know fails with its own message, without the
            // "error has occurred" prefix.
            Assert.Equal(("FAIL", "Invalid appointment action code provided."), await PostForm("SubmitAppointmentTest", TestForm("Postpone")));
        }
    }
}
