/*
 * Applies appointment updates, received through web methods callable as SOAP or from script, to
 * test application records. SubmitAppointment deserializes an XML transaction string, while
 * SubmitAppointmentTest assembles the same transaction object from flat string parameters. Both
 * first require a valid integration security key and then pass the transaction to
 * processTransaction. processTransaction finds each appointment's test application by its
 * eligibility code and, by transaction type, records a cancellation date, a scheduled date and
 * location text, or a state change. Exceptions reach callers as FAIL responses, whereas
 * per-appointment problems only add text to a PASS response's message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using System.Web.Services;
using System.Xml.Serialization;
using Belvidex.Adapters.Platform.Core;
using Belvidex.Adapters.Platform.Core.Metadata;
using Belvidex.Components.Crm.BusinessObjects;
using Belvidex.Components.Crm.BusinessObjects.Logging;
using Belvidex.Components.Brileren.BusinessObjects.Examination;
using Belvidex.Components.Brileren.Integration.Examination.Model;

namespace Belvidex.Applications.Brileren.Api.Prometric
{
    [WebService(Namespace = "http://vendor.example/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    [ScriptService]
    public class Appointment : System.Web.Services.WebService
    {
        [WebMethod]
        public response SubmitAppointment(string transaction)
        {
            try
            {
                Trace.Current.LogMessage("public response SubmitAppointment(appointmentTransaction transaction) reached");

                // the security key is validated so as to attribute the request to a Prometric integration service
                Security.ValidateIntegrationSecurityKey("The supplied securityKey is invalid");
                Trace.Current.LogMessage("ValidateIntegrationSecurityKey validated.");

                // if tracing is enabled, will log the raw XML request for debugging purposes
                logIncomingMessage(transaction);

                // deserialize the incoming transaction into an appointment object
                var serializer = new XmlSerializer(typeof(appointmentTransaction));
                appointmentTransaction appointmentTransaction;

                using (StringReader stringReader = new StringReader(transaction))
                {
                    appointmentTransaction = (appointmentTransaction)serializer.Deserialize(stringReader);
                }

                // return the results of the transaction processing 
                return processTransaction(appointmentTransaction);
            }
            catch (Exception e)
            {
                return new response
                {
                    responseCode = responseResponseCode.FAIL,
                    message = "The following error has occurred: " + e.Message
                };
            }
        }

        /// <summary>
        /// Logs the raw XML and a re-serialized copy only when tracing is enabled, so the log shows
        /// how the serializer read the request. Exceptions are logged and swallowed so that logging
        /// never fails the request; malformed XML then fails in SubmitAppointment's own
        /// deserialization instead.
        /// </summary>
        protected void logIncomingMessage(string transaction)
        {
            try
            {
                if (Trace.Current.Enabled)
                {
                    Trace.Current.LogMessage("Raw request: " + transaction);
                    Trace.Current.LogMessage("Deserializing incoming transcation.");
                    var serializer = new XmlSerializer(typeof(appointmentTransaction));

                    using (StringWriter stringWriter = new StringWriter())
                    {
                        serializer.Serialize(stringWriter, serializer.Deserialize(new StringReader(transaction)));
                        Trace.Current.LogMessage("Incoming transcation " + stringWriter.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Trace.Current.LogMessage("Error occured while logging: " + e.Message);
            }
        }

        [WebMethod]
        public response SubmitAppointmentTest(string action, string dateTimeStart, string dateTimeEnd, string locationName, string locationLine1, string locationLine2,
            string locationCity, string locationCounty, string locationCountryCode, string locationState, string locationPostalCode,
            string locationCode, string locationTimezoneOffset, string locationRegion, string eligibilityCode)
        {
            try
            {
                // Only the exception matters here: the returned service is discarded, and a bad
                // key becomes a FAIL response through the catch below.
                Security.ValidateIntegrationSecurityKey("The supplied securityKey is invalid");

                var actionType = appointmentTypeTransactionType.CANCELLED;

                // Action codes are matched case-sensitively against Cancel, Scheduled, Reschedule
                // and NoShow; anything else, including null, returns FAIL before any record
                // lookup.
                switch (action)
                {
                    case "Cancel":
                        actionType = appointmentTypeTransactionType.CANCELLED;
                        break;
                    case "Scheduled":
                        actionType = appointmentTypeTransactionType.SCHEDULED;
                        break;
                    case "Reschedule":
                        actionType = appointmentTypeTransactionType.RESCHEDULED;
                        break;
                    case "NoShow":
                        actionType = appointmentTypeTransactionType.NOSHOW;
                        break;
                    default:
                        return new response
                        {
                            responseCode = responseResponseCode.FAIL,
                            message = "Invalid appointment action code provided."
                        };
                }

                // prepare the address
                addressType address = null;

                // An address is built only when city, country code, county, postal code and state
                // are all non-empty; the two address lines may be null or empty and are kept as
                // given.
                if (!string.IsNullOrEmpty(locationCity) && !string.IsNullOrEmpty(locationCountryCode)
                    && !string.IsNullOrEmpty(locationCounty) && !string.IsNullOrEmpty(locationPostalCode) && !string.IsNullOrEmpty(locationState))
                {
                    address = new addressType
                    {
                        addressLine = new[] { locationLine1, locationLine2 },
                        city = locationCity,
                        countryCode = locationCountryCode,
                        county = locationCounty,
                        postalCode = locationPostalCode,
                        stateProvince = locationState
                    };
                }

                // prepare the location
                siteType site = null;

                // A site needs the address plus a name, code, region and timezone offset. If any
                // is missing, site stays null and processTransaction reports that no site
                // information was provided.
                if (address != null && !string.IsNullOrEmpty(locationName) && !string.IsNullOrEmpty(locationCode) && !string.IsNullOrEmpty(locationRegion)
                    && !string.IsNullOrEmpty(locationTimezoneOffset))
                {
                    site = new siteType
                    {
                        name = locationName,
                        address = address,
                        siteId = locationCode,
                        region = locationRegion,
                        timeZoneOffset = locationTimezoneOffset
                    };
                }

                // prepare the appointment
                var appointment = new appointmentType
                {
                    appointmentDateTimeEnd = string.IsNullOrEmpty(dateTimeEnd) ? DateTime.MinValue : DateTime.Parse(dateTimeEnd),
                    appointmentDateTimeEndSpecified = true,
                    appointmentDateTimeStart = string.IsNullOrEmpty(dateTimeStart) ? DateTime.MinValue : DateTime.Parse(dateTimeStart),
                    eligibilityCode = eligibilityCode,
                    site = site,
                    transactionType = actionType
                };

                var appointmentTransactionAppointments = new appointmentTransactionAppointments();
                // Exactly one appointment is sent, so multipleAppointments is false.
                appointmentTransactionAppointments.multipleAppointments = false;
                appointmentTransactionAppointments.appointment = new[] { appointment };

                var appointmentTransaction = new appointmentTransaction
                {
                    appointments = appointmentTransactionAppointments
                };

                return processTransaction(appointmentTransaction);
            }
            catch (Exception e)
            {
                return new response
                {
                    responseCode = responseResponseCode.FAIL,
                    message = "The following error has occurred: " + e.Message
                };
            }
        }

        /// <summary>
        /// Applies each appointment to the test application whose application number equals its
        /// eligibility code and collects one message per outcome. Once the loop finishes it returns
        /// PASS, so unknown codes and missing data show only in the message text. A null
        /// transaction or a null appointments list throws, and both web methods turn that into
        /// FAIL.
        /// </summary>
        protected response processTransaction(appointmentTransaction transaction)
        {
            Trace.Current.LogMessage(string.Format("Transaction != null ? {0}", transaction != null));
            Trace.Current.LogMessage(string.Format("Transaction.appointments != null ? {0}", transaction.appointments != null));
            var response = new response();

            var appointmentTransactions = transaction.appointments;
            var aggregateMessages = new List<string>();
            foreach (var projectedAppointment in appointmentTransactions.appointment)
            {
                var eligibilityId = projectedAppointment.eligibilityCode;
                Trace.Current.LogMessage("Eligibility Code: " + projectedAppointment.eligibilityCode);
                var testApplicationQuery = new QueryWrapper("belvidex_testapplication", DataRequestExecutionOption.Default);
                testApplicationQuery.AppendFilter("belvidex_applicationnumber", eligibilityId);
                // Only the first matching record is used if several share the application number.
                var testApplication = testApplicationQuery.ExecuteFirstOrNull<TestApplicationBusinessObject>();

                // A missing application is reported and skipped, so the remaining appointments are
                // still processed.
                if (testApplication == null)
                {
                    aggregateMessages.Add($"No test application exists with the provided Eligibility Code: {eligibilityId}.");
                    continue;
                }

                switch (projectedAppointment.transactionType)
                {
                    case appointmentTypeTransactionType.CANCELLED:
                        // set the appointment cancellation date
                        testApplication.brileren_appointmentcancellationdate = new DateTimeAttribute(DateTime.Now, TimeZoneInfo.Local);
                        // The cancellation date is saved before SetState runs, so the date is
                        // stored even if the state change throws.
                        testApplication.Save();
                        testApplication.SetState(533470005);

                        aggregateMessages.Add($"Appointment cancellation date set for Test Application {eligibilityId}. Marked as eligible.");
                        break;
                    case appointmentTypeTransactionType.RESCHEDULED:
                    case appointmentTypeTransactionType.SCHEDULED:
                        // DateTime.MinValue marks a missing start date, as produced for an empty
                        // dateTimeStart or an absent XML element; the scheduled date is then left
                        // unchanged.
                        if(projectedAppointment.appointmentDateTimeStart != DateTime.MinValue)
                        {
                            // The start time is stored with null attribute metadata, unlike the
                            // cancellation date, which is built with TimeZoneInfo.Local.
                            testApplication.brileren_examscheduleddate = new DateTimeAttribute(projectedAppointment.appointmentDateTimeStart, (AttributeMetadata)null);
                            aggregateMessages.Add($"Appointment start date updated for {eligibilityId}.");
                            Trace.Current.LogMessage("Appointment date: " + projectedAppointment.appointmentDateTimeStart.ToShortDateString());
                        }
                        else
                        {
                            aggregateMessages.Add($"No appointment start date provided for {eligibilityId}.");
                            Trace.Current.LogMessage("No appointment start date provided.");
                        }

                        if(projectedAppointment.site != null)
                        {
                            var site = projectedAppointment.site;
                            var projectedAddress = "";

                            if(site.address != null)
                            {
                                var addressLines = new List<string>();
                                if(site.address.addressLine != null)
                                {
                                    // Address lines are copied as given, nulls included;
                                    // string.Join writes a null line as empty.
                                    addressLines.AddRange(site.address.addressLine);
                                }

                                // The locality fields are joined with commas into one extra line;
                                // null fields are skipped, but empty strings are kept.
                                if(site.address.city != null || site.address.county != null || site.address.stateProvince != null
                                    || site.address.countryCode != null || site.address.postalCode != null)
                                {
                                    var addressCsvList = new List<string>();
                                    if(site.address.city != null)
                                    {
                                        addressCsvList.Add(site.address.city);
                                    }
                                    if (site.address.county != null)
                                    {
                                        addressCsvList.Add(site.address.county);
                                    }
                                    if (site.address.stateProvince != null)
                                    {
                                        addressCsvList.Add(site.address.stateProvince);
                                    }
                                    if (site.address.countryCode != null)
                                    {
                                        addressCsvList.Add(site.address.countryCode);
                                    }
                                    if (site.address.postalCode != null)
                                    {
                                        addressCsvList.Add(site.address.postalCode);
                                    }
                                    addressLines.Add(string.Join(", ", addressCsvList));
                                }

                                projectedAddress = string.Join("\n", addressLines);
                            }

                            // Each field goes on its own labelled line. An offset of -05:00
                            // becomes GMT-05:00, and a null offset leaves the Timezone label
                            // empty.
                            testApplication.brileren_appointmentlocation = $"Site ID: {site.siteId} \nName: {site.name} \nRegion: {site.region} \nTimezone: {(site.timeZoneOffset == null ? "" : "GMT" + site.timeZoneOffset)} \nAddress: {projectedAddress}";
                            Trace.Current.LogMessage("Appointment location captured: " + testApplication.brileren_appointmentlocation);
                            aggregateMessages.Add($"Appointment location information updated for {eligibilityId}.");
                        }
                        else
                        {
                            aggregateMessages.Add($"No site information provided for {eligibilityId}.");
                            Trace.Current.LogMessage("No site information provided for " + eligibilityId + ".");
                        }

                        // One Save covers both the scheduled date and the location, and it is
                        // called even when neither was provided.
                        testApplication.Save();

                        break;
                    case appointmentTypeTransactionType.NOSHOW:
                        // A no-show only changes state: no field is set and Save is not called.
                        testApplication.SetState(533470006);

                        aggregateMessages.Add($"Test Application {eligibilityId} marked as no show.");
                        break;
                    default:
                        // Reached for any transaction type not handled by the cases above.
                        aggregateMessages.Add($"No action performed for {eligibilityId}.");
                        break;
                }
            }

            // Messages are joined with a pipe, so two outcomes give first|second; an empty
            // appointment array gives No actions performed.
            response.message = aggregateMessages.Count > 0 ? string.Join("|", aggregateMessages) : "No actions performed.";
            response.responseCode = responseResponseCode.PASS;
            Trace.Current.LogMessage("Returning response with message: " + response.message);
            return response;
        }
    }
}
