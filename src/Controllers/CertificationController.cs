/*
 * Returns one contact's certification details over Web API. RetrieveCertification checks the
 * security key and the auth token, then queries certification records for the contact. It keeps
 * only active records when there are any, and passes the first one, in expiration-date order, to
 * BuildCertInfo together with its certification type. BuildCertInfo copies dates, status and the
 * type's limits into the response and builds four PDC category rows, each capping earned PDCs at
 * the type's maximum. When no certification matches, an empty CertificationInformation is
 * returned, not an error.
 */
using System;
using System.Linq;
using System.Net;
using System.Web.Http;
using Belvidex.Applications.Brileren.Api.Model;
using Belvidex.Components.Crm.BusinessObjects;
using Belvidex.Components.Brileren.BusinessObjects.Certification;

namespace Belvidex.Applications.Brileren.Api.Controllers
{
    public class CertificationController : ApiController
    {
        /// <summary>
        /// This service gets the certification details
        /// </summary>
        /// <param name="contactId">The belvidex_contactId of the contact or brileren_ssouid of the contact (if context is service)</param>
        public CertificationInformation RetrieveCertification(Guid contactId)
        {
            // The key check runs before any token work, so a bad key is rejected before the token
            // is read.
            Security.ValidateSecurityKey("The supplied securityKey is invalid");

            AuthorizationHelper.ApiId tokenId;
            // Because && binds tighter than ||, the request is refused when the token is invalid,
            // or when it is a user-context token whose Id differs from contactId. Service-context
            // tokens may read any contact.
            if (!AuthorizationHelper.ValidateAuthToken(Request, out tokenId) ||
                tokenId.Context == AuthorizationHelper.TokenContext.User && tokenId.Id != contactId)
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }

            try
            {
                // The filter depends on the token context: for a user, contactId matches
                // belvidex_contactid directly; for a service, it is matched against the contact's
                // brileren_ssouid through a link join.
                var query = new QueryWrapper("belvidex_certification");
                if (tokenId.Context == AuthorizationHelper.TokenContext.User)
                {
                    query.AppendFilter("belvidex_contactid", contactId);
                }
                else
                {
                    var linkedContact = new LinkWrapper("belvidex_certification",
                        "belvidex_contactid", "contact",
                        "contactid");
                    linkedContact.AppendFilter("brileren_ssouid", contactId);
                    query.AppendLink(linkedContact);
                }
                // Only the first record left after filtering is used, so the sort direction
                // applied by AppendOrder decides which certification is returned.
                query.AppendOrder("belvidex_expirationdate");

                var certifications = query.Execute<CertificationBusinessObject>();
                // If any record is Active, every non-active one is dropped; otherwise all records
                // stay. For example, Inactive plus Active leaves only the Active one, while two
                // Inactive records both remain and the first is taken.
                if (certifications.Count(x => x.statecode == "Active") > 0)
                    certifications = certifications.Where(x => x.statecode == "Active").ToArray();
                var mostRecentCert = certifications.FirstOrDefault();

                if (mostRecentCert != null)
                {
                    // This needs a certification type id; an exception here or while building is
                    // caught below and becomes a 500.
                    var certType = DynamicEntityBusinessObject.Create<CertificationTypeBusinessObject>(mostRecentCert.belvidex_certificationtypeid.Value);

                    return BuildCertInfo(mostRecentCert, certType);
                }

            }

            catch
            {
                // Every failure in the query, the type load or BuildCertInfo is reported as a bare
                // 500, and the exception details are dropped.
                throw new HttpResponseException(HttpStatusCode.InternalServerError);
            }
            // Reached only when no certification matched: the caller gets an empty object with a
            // success status.
            return new CertificationInformation();

        }

        

        /// <summary>
        /// Maps a certification and its type onto the response model. Limits come from the type
        /// record and earned amounts from the certification record.
        /// </summary>
        private static CertificationInformation BuildCertInfo(CertificationBusinessObject mostRecentCert,
            CertificationTypeBusinessObject certType)
        {
            var certInfo = new CertificationInformation();
            var certDetails = new CertificationModelCertDetails();

            certDetails.CertificationType = mostRecentCert.belvidex_certificationtypeid_displayvalue;
            // Each date is read with .Value, so a missing expiration, initial or start date
            // throws, and the caller turns that into a 500.
            certDetails.EndDate = mostRecentCert.belvidex_expirationdate.Value;
            certDetails.InitialDate = mostRecentCert.brileren_initialcertificationdate.Value;
            certDetails.StartDate = mostRecentCert.brileren_startdate.Value;
            certDetails.Status = mostRecentCert.statuscode_displayvalue;
            // The limit fields carry the types' display strings, while the eligible amounts below
            // are computed from the raw numeric values.
            certDetails.MaximumAllowedInstructorLedEducationalPdcs =
                certType.brileren_maximuminstructorledpdcs_displayvalue;
            certDetails.MaximumAllowedEducationalSelfDirectedPdcs =
                certType.brileren_maximumselfdirectedpdcs_displayvalue;
            certDetails.MaximumAllowedOrganizationalPdcs =
                certType.brileren_maximumorganizationallowedce_displayvalue;
            certDetails.MaximumAllowedProfessionalPdcs =
                certType.brileren_maximumprofessionallowedce_displayvalue;
            certDetails.OverallMinimumNumberOfRequiredPdcs =
                certType.brileren_minimumoverallcerequired_displayvalue;
            certInfo.certificationDetails = certDetails;

            // Eligible PDCs are the earned amount capped at the type maximum. With a maximum of 10
            // and 12.5 earned this gives "10.00"; with 4 earned, "4.00". If either value is
            // missing the row shows an empty string.
            decimal? educationInstructorLed = null;
            if (certType.brileren_maximuminstructorledpdcs != null && mostRecentCert.brileren_advanceyoureducationinstructorled != null)
            {
                educationInstructorLed =
                    Math.Min(certType.brileren_maximuminstructorledpdcs.Value,
                        mostRecentCert.brileren_advanceyoureducationinstructorled.Value);
            }

            // The rows are added in a fixed order, and that order is the order of the returned
            // array.
            var pdcItems = new System.Collections.Generic.List<CertificationModelPdcItem>();
            pdcItems.Add(new CertificationModelPdcItem
            {
                type = "Advance Your Education - Instructor Led",
                maximumAllowed = certType.brileren_maximuminstructorledpdcs_displayvalue,
                pdcsEarned = mostRecentCert.brileren_advanceyoureducationinstructorled_displayvalue,
                eligiblePdcsEarned = educationInstructorLed == null
                                        ? ""
                                        : educationInstructorLed.Value.ToString("F2")
            });

            // Same cap rule as the instructor-led row, using the self-directed maximum and earned
            // amount.
            decimal? selfDirected = null;
            if (certType.brileren_maximumselfdirectedpdcs != null && mostRecentCert.brileren_advanceyoureducationselfdirected != null)
            {
                selfDirected =
                    Math.Min(certType.brileren_maximumselfdirectedpdcs.Value,
                        mostRecentCert.brileren_advanceyoureducationselfdirected.Value);
            }

            pdcItems.Add(new CertificationModelPdcItem
            {
                type = "Advance Your Education - Self-Directed",
                maximumAllowed = certType.brileren_maximumselfdirectedpdcs_displayvalue,
                pdcsEarned = mostRecentCert.brileren_advanceyoureducationselfdirected_displayvalue,
                eligiblePdcsEarned = selfDirected == null
                                        ? ""
                                        : selfDirected.Value.ToString("F2")
            });

            // The organization row's limit comes from the type's maximumorganizationallowedce
            // field, not a pdcs field.
            decimal? advanceYourOrg = null;
            if (certType.brileren_maximumorganizationallowedce != null && mostRecentCert.brileren_advanceyourorganization != null)
            {
                advanceYourOrg =
                    Math.Min(certType.brileren_maximumorganizationallowedce.Value,
                        mostRecentCert.brileren_advanceyourorganization.Value);
            }

            pdcItems.Add(new CertificationModelPdcItem
            {
                type = "Advance Your Organization",
                maximumAllowed = certType.brileren_maximumorganizationallowedce_displayvalue,
                pdcsEarned = mostRecentCert.brileren_advanceyourorganization_displayvalue,
                eligiblePdcsEarned = advanceYourOrg == null
                                        ? ""
                                        : advanceYourOrg.Value.ToString("F2")
            });

            // The profession row likewise uses maximumprofessionallowedce as its cap.
            decimal? advanceYourProfession = null;
            if (certType.brileren_maximumprofessionallowedce != null && mostRecentCert.brileren_advanceyourprofession != null)
            {
                advanceYourProfession =
                    Math.Min(certType.brileren_maximumprofessionallowedce.Value,
                        mostRecentCert.brileren_advanceyourprofession.Value);
            }

            pdcItems.Add(new CertificationModelPdcItem
            {
                type = "Advance Your Profession",
                maximumAllowed = certType.brileren_maximumprofessionallowedce_displayvalue,
                pdcsEarned = mostRecentCert.brileren_advanceyourprofession_displayvalue,
                eligiblePdcsEarned = advanceYourProfession == null
                                        ? ""
                                        : advanceYourProfession.Value.ToString("F2")
            });

            // The result always holds exactly four rows, even when their values are empty.
            certInfo.pdcs = pdcItems.ToArray();

            return certInfo;
        }
    }
}
