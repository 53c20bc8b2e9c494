/*
 * Web API actions that list, page, delete, claim, insert and upsert a contact's
 * continuing-education participation records (PDCs), list the accepted type names, and attach
 * uploaded files to an activity. Each action runs Security.ValidateSecurityKey and
 * AuthorizationHelper.ValidateAuthToken, either itself or, for UpsertAdhocPdc, through UpsertPdc.
 * A user token must carry the same id as the contact in the request. For a service token, the
 * incoming id is treated as an SSOUID and mapped to a contact, either through
 * RetrieveContactIdFromSsouid or through a contact link in the query. Input problems are collected
 * in a ValidatorResult that is returned to the caller, while token failures are thrown as 403
 * responses. The listing reads certifications, classes, registrations and activities; the inserts
 * create activity records in a pending status; and UpsertPdc creates or rewrites adhoc provider,
 * course and class records through the helpers at the end of the class.
 */
using Belvidex.Adapters.Platform.Core;
using Belvidex.Adapters.Platform.Core.Metadata;
using Belvidex.Applications.Brileren.Api.Model;
using Belvidex.Applications.Brileren.Shared.Certification;
using ValidatorResults = Belvidex.Components.Common.Validation.ValidatorResults;
using Belvidex.Components.Crm.BusinessObjects;
using Belvidex.Components.Crm.BusinessObjects.Education;
using Belvidex.Components.Crm.BusinessObjects.Model;
using Belvidex.Components.Crm.Integration;
using Belvidex.Components.Brileren.BusinessObjects.Certification;
using Belvidex.Components.Brileren.BusinessObjects.Customer;
using Belvidex.Components.Brileren.BusinessObjects.Education;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace Belvidex.Applications.Brileren.Api.Controllers
{
    /// <summary>
    /// Holds no instance state besides its constants. Every action reads the auth token from
    /// Request, so the actions depend on the Web API pipeline having set the request.
    /// </summary>
    public class PdcController : ApiController
    {
        /// <summary>
        /// Message handed to Security.ValidateSecurityKey at the start of each action.
        /// </summary>
        private const string InvalidSecurityKeyMessage = "The supplied securityKey is invalid";
        /// <summary>
        /// Has two roles. It is the registration state set by DeletePdc and by a denial in
        /// ClaimPdc, and it is the status excluded with NotEqual in every registration lookup here.
        /// So once a registration is deleted or denied, later deletes, claims, upserts and
        /// duplicate checks no longer find it.
        /// </summary>
        private const int InactiveStatusCode = 2;
        /// <summary>
        /// Applied as the state of registrations created by UpsertPdc or claimed through ClaimPdc.
        /// RetrievePdcImpl compares each activity's statuscode with this value to decide its
        /// Claimed flag.
        /// </summary>
        private const int PdcPendingRegistrationStatusCode = 533470002;

        #region RetrievePdc
        /// <summary>
        /// Retrieves participation in Continuing Education Activities (PDCs)
        /// </summary>
        /// <param name="contactId"></param>
        /// <param name="sortAttribute"></param>
        /// <param name="sortDirection"></param>
        /// <returns></returns>
        [HttpGet]
        public PdcInformation[] RetrievePdcs(Guid contactId, string sortAttribute = null, SortDirection sortDirection = SortDirection.Ascending)
        {
            // The key check comes first, so a bad key fails before any token or data work is done.
            Security.ValidateSecurityKey(InvalidSecurityKeyMessage);
            AuthorizationHelper.ApiId apiId;
            // A service token passes this check whatever contactId holds. A user token passes only
            // when its own id equals contactId.
            if (!AuthorizationHelper.ValidateAuthToken(Request, out apiId) || (apiId.Context == AuthorizationHelper.TokenContext.User && apiId.Id != contactId))
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }
            // For service callers, the route Guid is really an SSOUID. Its string form is looked
            // up, and when no contact matches, Guid.Empty is passed on, which finds nothing to
            // list.
            if (apiId.Context == AuthorizationHelper.TokenContext.Service)
            {
                contactId = RetrieveContactIdFromSsouid(contactId.ToString());
            }

            // Sort arguments are forwarded unchanged. When no sort argument is given,
            // RetrievePdcImpl uses its default ordering.
            return RetrievePdcImpl(contactId, apiId.Context, sortAttribute, sortDirection);
        }

        /// <summary>
        /// RetrievePdc Implementation based on the contact id
        /// </summary>
        /// <param name="contactId"></param>
        /// <param name="context"></param>
        /// <param name="sortAttribute"></param>
        /// <param name="sortDirection"></param>
        /// <returns></returns>
        private PdcInformation[] RetrievePdcImpl(Guid contactId, AuthorizationHelper.TokenContext context, string sortAttribute = null, SortDirection sortDirection = SortDirection.Ascending)
        {
            // Loads the contact's certifications ordered by expiration date. The chosen
            // certification's start and expiration dates bound the cycle whose PDCs are listed.
            var certificationQuery = new QueryWrapper(Certification.EntityLogicalName);
            certificationQuery.AppendFilter(Certification.Fields.belvidex_contactid, contactId);
            certificationQuery.AppendOrder(Certification.Fields.belvidex_expirationdate);
            var certifications = certificationQuery.Execute<CertificationBusinessObject>();

            // Narrows to active certifications only when at least one exists. A contact with only
            // inactive certifications still gets a cycle, taken from the first inactive one in
            // expiration-date order.
            if (certifications.Count(x => x.statecode == Certification.Model.belvidex_certification.statecode_Option.Active) > 0)
            {
                certifications = certifications.Where(x => x.statecode == Certification.Model.belvidex_certification.statecode_Option.Active).ToArray();
            }

            // The first certification in the ordered list defines the cycle. With none at all, the
            // method falls through to the empty array at the end.
            var certification = certifications.FirstOrDefault();

            if (certification != null)
            {
                // A cycle needs both a start date and an expiration date. If either is missing,
                // nothing is listed, even when activities exist.
                if (certification.brileren_startdate != null)
                {
                    if (certification.belvidex_expirationdate != null)
                    {
                        // Classes the contact attended within the cycle. They are used only to
                        // enrich PDC rows below and never add rows of their own.
                        var classes = ClassBusinessObject.GetAttendedClassesWithinCycle(contactId, certification.brileren_startdate.Value,
                            certification.belvidex_expirationdate.Value);

                        // Activities within the cycle. Their count sets the size and content of
                        // the result, with one row per activity.
                        var ces = ContinuingEducationActivityBusinessObject.GetPdcsWithinCycle(contactId,
                            certification.brileren_startdate.Value, certification.belvidex_expirationdate.Value);

                        // Attended classes with no matching activity produce no output, so zero
                        // activities returns the empty array even if classes were attended.
                        if (ces.Count > 0)
                        {
                            // Finds the contact's attended registrations for the cycle's classes.
                            // This lets each activity's brileren_classregistrationid be traced to
                            // a registration and then to its class.
                            var queryWrapper = new QueryWrapper(ClassRegistration.EntityLogicalName);
                            queryWrapper.AppendFilter(ClassRegistration.Fields.belvidex_contactid, contactId);
                            queryWrapper.AppendFilters(ClassRegistration.Fields.belvidex_classid,
                            classes.Where(x => x.Id != null).Select(x => x.Id).ToList());
                            // The attended filter is a boolean made from the Yes option's integer
                            // with Convert.ToBoolean, which yields true for any nonzero value.
                            queryWrapper.AppendFilter(ClassRegistration.Fields.belvidex_attended,
                                Convert.ToBoolean((int)Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_classregistration.belvidex_attended_value.Yes));
                            var registrations = queryWrapper.Execute<ClassRegistrationBusinessObject>();

                            // The array keeps the activity order returned by GetPdcsWithinCycle
                            // until the sort below reorders it.
                            var informationObj = new PdcInformation[ces.Count];

                            for (int i = 0; i < ces.Count; i++)
                            {
                                var ce = ces.ElementAt(i);
                                // Null when the activity has no registration id, or when its
                                // registration is not among the attended cycle registrations
                                // loaded above.
                                var reg = registrations.FirstOrDefault(registrationObj => ce.brileren_classregistrationid != null && ce.brileren_classregistrationid.Value == registrationObj.Id);

                                // The class is reached only through the matched registration. With
                                // no registration the row falls back to the activity's own values.
                                var @class =
                                    classes.FirstOrDefault(
                                        classObj => reg != null && reg.belvidex_classid != null && classObj.Id == reg.belvidex_classid.Value);

                                // Provider lookup happens only when a class was found. Otherwise
                                // the Provider field below becomes an empty string.
                                var provider = @class?.GetProvider();

                                // The course is loaded separately for each row that has a class
                                // with a course id. Its credits take precedence over the
                                // activity's units.
                                var course = @class != null && @class.belvidex_courseid != null
                                    ? DynamicEntityBusinessObject.Create<CourseBusinessObject>(@class.belvidex_courseid.Value)
                                    : null;

                                // Class values win over activity values for the activity number,
                                // name, speaker and format. Activity dates win over class dates.
                                // Claimed is false only when the activity has a statuscode equal
                                // to the pending code: a null statuscode gives true, and 533470002
                                // gives false. The row's contact id is the resolved contact, not
                                // the SSOUID.
                                informationObj[i] = new PdcInformation
                                {
                                    ActivityId = @class != null && !string.IsNullOrEmpty(@class.brileren_classnumber) ? @class.brileren_classnumber_displayvalue : string.Empty,
                                    PdcId = ce != null && ce.belvidex_continuingeducationactivityid != null ? ce.Id : Guid.Empty,
                                    EndDate = ce != null && ce.belvidex_date != null ? ce.belvidex_date.Value.ToShortDateString() : @class?.belvidex_classenddate_displayvalue,
                                    StartDate = ce != null && ce.brileren_activitystartdate != null ? ce.brileren_activitystartdate.Value.ToShortDateString() : @class?.belvidex_classbegindate_displayvalue,
                                    ActivityName = @class != null && !string.IsNullOrEmpty(@class.belvidex_name) ? @class.belvidex_name_displayvalue : ce.belvidex_name_displayvalue,
                                    EarnedPdc = course != null && !string.IsNullOrEmpty(course.belvidex_cecredits) ? course.belvidex_cecredits_displayvalue : ce.brileren_units_displayvalue,
                                    Speaker = @class != null && !string.IsNullOrEmpty(@class.brileren_speaker) ? @class.brileren_speaker_displayvalue : string.Empty,
                                    ActivityFormat = @class != null && @class.brileren_programtype != null ? @class.brileren_programtype_displayvalue : string.Empty,
                                    Provider = provider == null ? string.Empty : provider.belvidex_name_displayvalue,
                                    ContactId = contactId,
                                    Claimed = !(ce != null && ce.statuscode != null) || ce.statuscode.Value != PdcPendingRegistrationStatusCode,
                                    IsImported = ce != null && ce.brileren_imported != null && ce.brileren_imported.Value,
                                    Type = ce.brileren_category_displayvalue,
                                };

                            }

                            // Sorting is applied lazily through LINQ and is materialised only by
                            // the ToArray call below.
                            IEnumerable<PdcInformation> orderedInfo = informationObj;

                            // string.Compare with ignoreCase true, so "STARTDATE" also matches. A
                            // null sortAttribute matches none of the names and takes the default
                            // branch.
                            if (string.Compare(sortAttribute, "startDate", true) == 0)
                            {
                                // Dates are parsed back from display strings with the current
                                // culture. A row whose StartDate is null or unparseable makes
                                // DateTime.Parse throw while the array is built.
                                orderedInfo = sortDirection == SortDirection.Ascending ? orderedInfo.OrderBy(info => DateTime.Parse(info.StartDate)) : orderedInfo.OrderByDescending(info => DateTime.Parse(info.StartDate));
                            }
                            else if (string.Compare(sortAttribute, "endDate", true) == 0)
                            {
                                // EndDate comes from the activity's date or the class end-date
                                // display value, and it must parse the same way as StartDate does.
                                orderedInfo = sortDirection == SortDirection.Ascending ? orderedInfo.OrderBy(info => DateTime.Parse(info.EndDate)) : orderedInfo.OrderByDescending(info => DateTime.Parse(info.EndDate));
                            }
                            else if (string.Compare(sortAttribute, "ActivityName", true) == 0)
                            {
                                // Uses the default string comparer for names. Null names sort
                                // first in ascending order.
                                orderedInfo = sortDirection == SortDirection.Ascending ? orderedInfo.OrderBy(info => info.ActivityName) : orderedInfo.OrderByDescending(info => info.ActivityName);
                            }
                            else
                            {
                                //Default sorting to match ESP / ASP PDC list 
                                orderedInfo = orderedInfo.OrderBy(info => DateTime.Parse(info.StartDate));

                            }

                            // ToArray runs the deferred ordering, so parse failures surface here.
                            return orderedInfo.ToArray();
                        }
                    }
                }
            }

            // An empty array, never null, is returned when there is no certification, the cycle
            // dates are incomplete, or there are no activities in the cycle.
            return new PdcInformation[0];
        }
        #endregion

        #region RetrievePDCPaged

        /// <summary>
        /// Retrieves a paged list of PDC information for the supplied contactId.
        /// </summary>
        /// <param name="contactId"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageIndex"></param>
        /// <returns></returns>
        [HttpGet]
        public PdcInformation[] RetrivePdcsPaged(Guid contactId, int pageSize, int pageIndex)
        {
            // Authorization here is identical to RetrievePdcs, including the SSOUID mapping for
            // service tokens.
            Security.ValidateSecurityKey(InvalidSecurityKeyMessage);
            AuthorizationHelper.ApiId apiId;
            if (!AuthorizationHelper.ValidateAuthToken(Request, out apiId) || (apiId.Context == AuthorizationHelper.TokenContext.User && apiId.Id != contactId))
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }
            if (apiId.Context == AuthorizationHelper.TokenContext.Service)
            {
                contactId = RetrieveContactIdFromSsouid(contactId.ToString());
            }
            // No sort arguments are passed, so pages always follow the default ascending
            // start-date order.
            PdcInformation[] info = RetrievePdcImpl(contactId, apiId.Context);

            // pageIndex is zero-based. With pageSize 10 and pageIndex 2, Skip(20).Take(10) returns
            // rows 20 to 29, and a page past the end is empty. LINQ treats a negative Skip as zero
            // and returns nothing for a Take of zero or less.
            return info.Skip(pageSize * pageIndex).Take(pageSize).ToArray();

        }
        #endregion

        #region DeletePdc
        /// <summary>
        /// Deletes a Participation record (PDC) identified by the activityId for the supplied contact.
        /// </summary>
        /// <param name="activityId"></param>
        /// <param name="contactId"></param>
        /// <returns></returns>
        [HttpDelete]
        public ValidatorResults.ValidatorResult DeletePdc(string activityId, Guid contactId)
        {
            // Key check, then token check, before any input is examined.
            Security.ValidateSecurityKey(InvalidSecurityKeyMessage);

            AuthorizationHelper.ApiId apiId;
            // A service token is not converted to a contact id here. Instead, the service branch
            // below matches contactId against contact SSOUIDs through a link.
            if (!AuthorizationHelper.ValidateAuthToken(Request, out apiId) || (apiId.Context == AuthorizationHelper.TokenContext.User && apiId.Id != contactId))
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }
            // Errors accumulate here and are returned as a result instead of being thrown.
            var result = new ValidatorResults.ValidatorResult();

            // activityId is a class number, not an activity Guid. Without it there is nothing to
            // match.
            if (string.IsNullOrEmpty(activityId))
            {
                result.AddErrorMessage("Activity ID is a required for this operation.");
            }

            if (!result.IsValid)
            {
                return result;
            }

            // Finds the registration to delete by combining the contact condition, the status
            // exclusion and the class-number link below.
            var registrationQuery = new QueryWrapper(Belvidex.Components.Crm.BusinessObjects.Education.Model.belvidex_classregistration.EntityLogicalName);

            if (apiId.Context == AuthorizationHelper.TokenContext.User)
            {
                // For user tokens, the filter is on the registration's contact id, which the token
                // check already tied to the caller.
                registrationQuery.AppendFilter(Belvidex.Components.Crm.BusinessObjects.Education.Model.belvidex_classregistration.Fields.belvidex_contactid, contactId);
            }
            else //Service
            {
                // For service tokens, the registration is joined to its contact and the contact's
                // SSOUID is compared with the supplied id.
                var contactLinkWrapper = new LinkWrapper(Belvidex.Components.Crm.BusinessObjects.Education.Model.belvidex_classregistration.EntityLogicalName,
                    Belvidex.Components.Crm.BusinessObjects.Education.Model.belvidex_classregistration.Fields.belvidex_contactid, Contact.EntityLogicalName,
                    Contact.Fields.ContactId);
                contactLinkWrapper.AppendFilter(Contact.Fields.brileren_ssouid, contactId);

                registrationQuery.AppendLink(contactLinkWrapper);
            }
            // Registrations already at the inactive code are skipped. A second delete of the same
            // PDC therefore reports that no registration was found.
            registrationQuery.AppendFilter(Belvidex.Components.Crm.BusinessObjects.Education.Model.belvidex_classregistration.Fields.statuscode,
                InactiveStatusCode,
                ConditionOperator.NotEqual);


            // Joins the registration to its class so the class number supplied as activityId can
            // be matched.
            var classLinkWrapper = new LinkWrapper(Belvidex.Components.Crm.BusinessObjects.Education.Model.belvidex_classregistration.EntityLogicalName,
                Belvidex.Components.Crm.BusinessObjects.Education.Model.belvidex_classregistration.Fields.belvidex_classid, Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_class.EntityLogicalName,
                Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_class.Fields.belvidex_classId);

            classLinkWrapper.AppendFilter(Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_class.Fields.brileren_classnumber, activityId);
            registrationQuery.AppendLink(classLinkWrapper);

            // Only the first match is changed if several registrations qualify.
            var registrationObj = registrationQuery.ExecuteFirstOrNull<ClassRegistrationBusinessObject>();

            // A missing registration is reported as an error in the result, and the HTTP call
            // itself still succeeds.
            if (registrationObj == null)
            {
                result.AddErrorMessage("Unable to locate registration with given parameters.");
                return result;
            }

            // The registration is not removed. Its state is set to the inactive code and saved,
            // then refreshed so the object reflects the stored values.
            registrationObj.SetState(InactiveStatusCode);
            registrationObj.Save();
            registrationObj.Refresh();
            result.AddInfoMessage("Pdc deletion successful!");

            return result;
        }
        #endregion

        #region UpsertPdc
        /// <summary>
        /// Updates, inserts, or claims a PDC. The supplied information should be derived from the Retrieve Pdc Web Service.
        /// </summary>
        /// <param name="activityId"></param>
        /// <param name="contactId"></param>
        /// <param name="endDate"></param>
        /// <param name="startDate"></param>
        /// <param name="activityName"></param>
        /// <param name="providerName"></param>
        /// <param name="earnedPdc"></param>
        /// <param name="programType"></param>
        /// <param name="speaker"></param>
        /// <returns></returns>
        [HttpPost]
        public ValidatorResults.ValidatorResult UpsertPdc(string activityId, string contactId, string endDate, string startDate, string activityName, string providerName, string earnedPdc, string programType, string speaker)
        {
            // The key check runs before parsing, and UpsertAdhocPdc relies on this call for its
            // own key check.
            Security.ValidateSecurityKey(InvalidSecurityKeyMessage);

            var result = new ValidatorResults.ValidatorResult();

            Guid id;
            // DateTime.MinValue stands for "no date supplied" throughout this method, and TryParse
            // also leaves MinValue when parsing fails.
            var parsedEndDate = DateTime.MinValue;
            var parsedStartDate = DateTime.MinValue;

            // A parse failure is recorded but does not stop the method. For service tokens, id is
            // re-derived below from the raw string.
            if (!Guid.TryParse(contactId, out id))
            {
                result.AddErrorMessage("Unable to parse ContactID as a Guid.");
            }

            decimal earned;

            AuthorizationHelper.ApiId apiId;
            // With a user token, the parsed id must match the token's id. When the string could
            // not be parsed, id is Guid.Empty at this check.
            if (!AuthorizationHelper.ValidateAuthToken(Request, out apiId) || (apiId.Context == AuthorizationHelper.TokenContext.User && apiId.Id != id))
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }
            // For service tokens, the string is an SSOUID. An unknown SSOUID returns straight away
            // with only that error, dropping any parse error recorded above.
            if (apiId.Context == AuthorizationHelper.TokenContext.Service)
            {
                id = RetrieveContactIdFromSsouid(contactId);
                if (id == Guid.Empty)
                {
                    result.AddErrorMessage("Could not find contact with SSOUID {0}", contactId);
                    return result;
                }
            }

            // Rejects a submission when the contact already has an attended, non-inactive
            // registration for a class with this number whose course is not adhoc. Adhoc classes
            // pass on to be updated.
            if (HasContactAttendedClass(id, activityId))
            {
                result.AddErrorMessage("That PDC already exists in the system");
                return result;
            }

            // Find Registration and Validate
            var classRegistration = retrieveClassRegistration(id, activityId);

            ClassBusinessObject @class = null;

            // The class is looked up by number alone, independent of the contact. An empty
            // activityId leaves it null, so every field becomes mandatory below.
            if (!string.IsNullOrEmpty(activityId))
            {
                var queryClass = new QueryWrapper(Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_class.EntityLogicalName);
                queryClass.AppendFilter(Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_class.Fields.brileren_classnumber, activityId);

                @class = queryClass.ExecuteFirstOrNull<ClassBusinessObject>();
            }

            // The course is loaded only when the class has a course reference.
            var course = @class != null && @class.belvidex_courseid != null
                    ? DynamicEntityBusinessObject.Create<CourseBusinessObject>(@class.belvidex_courseid.Value)
                    : null;

            // The provider is loaded only when both a class and a course with a provider reference
            // exist.
            var provider = @class != null && course != null && @course.belvidex_courseproviderid != null
                ? DynamicEntityBusinessObject.Create<CourseProviderBusinessObject>(@course.belvidex_courseproviderid.Value)
                : null;

            // An adhoc class belongs to the registration it was created for; without one, start a new adhoc entry
            if (classRegistration == null && course != null && course.brileren_adhocentry != null && course.brileren_adhocentry.Value)
            {
                // Clearing all three makes the later creation branch build new adhoc provider,
                // course and class records instead of rewriting the existing ones. It also makes
                // the name, provider, date and credit checks below mandatory.
                @class = null;
                course = null;
                provider = null;
            }

            // True only for classes whose program type is Conference or Webinar. Those get
            // class-date bounds instead of the "not after today" end-date rule.
            bool isExpectedProgramType =
                        @class != null && @class.brileren_programtype != null &&
                            (@class.brileren_programtype.Value == (int)Class.brileren_programtype_OptionSet.Conference_410920006 ||
                             @class.brileren_programtype.Value == (int)Class.brileren_programtype_OptionSet.Webinar_410920007);

            // An unparseable or missing start date is an error only without a class. With a class,
            // the class begin date is used later instead.
            if (!DateTime.TryParse(startDate, out parsedStartDate))
            {
                if (@class == null)
                {
                    result.AddErrorMessage("Unable to parse Start Date as a DateTime.");
                }
            }
            else if (parsedStartDate != DateTime.MinValue)
            {
                // Compared with the current local time, so a start date later today passes only if
                // its time is not yet reached. A date with no time part is midnight.
                if (parsedStartDate > DateTime.Now.ToLocalTime())
                {
                    result.AddErrorMessage("The Start Date can not occur after today.");
                }
                // For conference and webinar classes, the start may not fall before the class's
                // begin day. The time of day in the class begin date is ignored.
                if (@class != null && isExpectedProgramType)
                {
                    if (@class.belvidex_classbegindate != null && @class.belvidex_classbegindate.Value.Date > parsedStartDate)
                    {
                        result.AddErrorMessage("The Start Date can not occur before the start of the class.");
                    }
                }
            }

            // The end date follows the same rule as the start date: a parse failure matters only
            // when there is no class.
            if (!DateTime.TryParse(endDate, out parsedEndDate))
            {
                if (@class == null)
                {
                    result.AddErrorMessage("Unable to parse End Date as a DateTime.");
                }
            }
            else if (parsedEndDate != DateTime.MinValue)
            {
                // The "not after today" rule applies only to classes that are not conference or
                // webinar, so those two types may record an end date in the future.
                if (!isExpectedProgramType)
                {
                    if (parsedEndDate > DateTime.Now.ToLocalTime())
                    {
                        result.AddErrorMessage("The End Date can not occur after today.");
                    }
                }

                if (@class != null && isExpectedProgramType)
                {
                    // Compares the full end value with the class end day at midnight. If the class
                    // ends on 10 March, an end of "10 March 14:00" is rejected while "10 March"
                    // passes.
                    if (@class.belvidex_classenddate != null && parsedEndDate > @class.belvidex_classenddate.Value.Date)
                    {
                        result.AddErrorMessage("The End Date can not occur after the end of the class.");
                    }
                }
            }

            // Same certification choice as RetrievePdcImpl: active ones are preferred, and the
            // first in expiration-date order is used.
            var certificationQuery = new QueryWrapper(Certification.EntityLogicalName);
            certificationQuery.AppendFilter(Certification.Fields.belvidex_contactid, id);
            certificationQuery.AppendOrder(Certification.Fields.belvidex_expirationdate);
            var certifications = certificationQuery.Execute<CertificationBusinessObject>();

            if (certifications.Count(x => x.statecode == Certification.Model.belvidex_certification.statecode_Option.Active) > 0)
            {
                certifications = certifications.Where(x => x.statecode == Certification.Model.belvidex_certification.statecode_Option.Active).ToArray();
            }

            var certification = certifications.FirstOrDefault();

            DateTime startDateToValidate = DateTime.MinValue;
            DateTime endDateToValidate = DateTime.MinValue;

            // The effective start is the submitted date if there is one, otherwise the class begin
            // date, otherwise MinValue, which skips the certification checks.
            if (parsedStartDate != DateTime.MinValue)
            {
                startDateToValidate = parsedStartDate;
            }
            else if (@class != null && @class.belvidex_classbegindate != null)
            {
                startDateToValidate = @class.belvidex_classbegindate.Value;
            }

            // The effective end is chosen the same way, from the submitted end date or the class
            // end date.
            if (parsedEndDate != DateTime.MinValue)
            {
                endDateToValidate = parsedEndDate;
            }
            else if (@class != null && @class.belvidex_classenddate != null)
            {
                endDateToValidate = @class.belvidex_classenddate.Value;
            }

            // Without any certification, no cycle checks run and only the earlier date rules
            // apply.
            if (certification != null)
            {
                if (endDateToValidate != DateTime.MinValue)
                {
                    // The check uses less-than-or-equal, so an end date on the certification start
                    // day itself is rejected. With a start of 1 May, an end of 1 May fails and 2
                    // May passes.
                    if (certification.brileren_startdate != null && endDateToValidate <= certification.brileren_startdate.Value.Date)
                    {
                        result.AddErrorMessage("The End Date can not occur before your certification start date.");
                    }

                    // Anything after the expiration day at midnight fails, so an end date with a
                    // time on the expiration day is rejected.
                    if (certification.belvidex_expirationdate != null && endDateToValidate > certification.belvidex_expirationdate.Value.Date)
                    {
                        result.AddErrorMessage("The End Date can not occur after your certification expiration date.");
                    }
                }

                if (startDateToValidate != DateTime.MinValue)
                {
                    // A start date on the certification start day is also rejected, because the
                    // comparison is inclusive.
                    if (certification.brileren_startdate != null && startDateToValidate <= certification.brileren_startdate.Value.Date)
                    {
                        result.AddErrorMessage("The Start Date can not occur before your certification start date.");
                    }

                    if (certification.belvidex_expirationdate != null && startDateToValidate > certification.belvidex_expirationdate.Value.Date)
                    {
                        result.AddErrorMessage("The Start Date can not occur after your certification expiration date.");
                    }

                    // Adds a separate lower bound from the initial certification date, checked
                    // with the same inclusive comparison.
                    if (certification.brileren_initialcertificationdate != null && startDateToValidate <= certification.brileren_initialcertificationdate.Value.Date)
                    {
                        result.AddErrorMessage("The Start Date can not occur before your initial certification date.");
                    }
                }
            }

            // The parsed value is only a format check. createAdhocCourse stores the original
            // string as the course credits.
            if (!decimal.TryParse(earnedPdc, out earned))
            {
                if (@class == null)
                {
                    result.AddErrorMessage("Unable to parse earned PDCs as a decmial.");
                }
            }

            // The provider name is required only when no class was found, because only then is a
            // new provider built from it.
            if (string.IsNullOrEmpty(providerName))
            {
                if (@class == null)
                {
                    result.AddErrorMessage("No provider was indicated.");
                }
            }

            // The activity name is required in the same case, because it becomes both the course
            // name and the class name.
            if (string.IsNullOrEmpty(activityName))
            {
                if (@class == null)
                {
                    result.AddErrorMessage("No activity name was indicated.");
                }
            }

            int programTypeValue;
            // A program type is checked only when it is non-empty, non-numeric, and the class is
            // null or adhoc. It passes if any option label of the class program-type picklist
            // contains it, ignoring case, so a fragment such as "conf" can match. Numeric strings
            // skip this check and are stored as option values by createAdhocClass.
            if (!string.IsNullOrEmpty(programType) && !int.TryParse(programType, out programTypeValue)
                && (@class == null || (course != null && course.brileren_adhocentry != null && course.brileren_adhocentry.Value))
                && !((PicklistAttributeMetadata)PlatformContext.Current.MetadataRequestHandler.RetrieveAttributeMetadata("belvidex_class", Class.Fields.brileren_programtype)).Options.Any(x => x.Label.UserLocLabel.Label.IndexOf(programType, StringComparison.CurrentCultureIgnoreCase) >= 0))
            {
                result.AddErrorMessage("'" + programType + "' is not a recognized Program Type.");
            }

            // Every validation error is returned together, and nothing has been written up to this
            // point.
            if (!result.IsValid)
            {
                return result;
            }

            //Create Special NonLearning-Event Registration if no existing registration exists
            if (classRegistration == null)
            {
                //Retrieve or Creat NonLearning Event
                classRegistration = DynamicEntityBusinessObject.Create<ClassRegistrationBusinessObject>();

                // With no class, a full adhoc chain is built. The chain is saved provider first,
                // then course, then class, because the course refers to the provider's id and the
                // class to the course's id.
                if (@class == null)
                {
                    provider = createAdhocCourseProvider(provider, providerName);
                    course = createAdhocCourse(course, activityName, provider.Id, earnedPdc);
                    @class = createAdhocClass(@class, activityName, programType, speaker, course.Id, parsedStartDate, parsedEndDate);

                    provider.Save();
                    course.Save();
                    @class.Save();
                }

                // The registration is marked attended and carries the submitted dates. These dates
                // can be MinValue when an existing class supplied the dates instead.
                classRegistration.belvidex_classid = @class.Id;
                classRegistration.belvidex_attended = true;
                classRegistration.belvidex_contactid = id;
                classRegistration.brileren_adhocenddate = parsedEndDate;
                classRegistration.brileren_adhocstartdate = parsedStartDate;

                // The pending status is applied only after the registration has been saved and
                // reloaded.
                classRegistration.Save();
                classRegistration.Refresh();
                classRegistration.SetState(PdcPendingRegistrationStatusCode);
            }
            else //Registered Class Based Event
            {

                //Validate this is a Special Non-Learning Event
                if (course != null && course.brileren_adhocentry != null && course.brileren_adhocentry.Value)
                {
                    // An existing registration can be edited only when its course is adhoc. The
                    // provider, course and class are rewritten in place with the submitted values,
                    // and the registration itself is left as it is.
                    provider = createAdhocCourseProvider(provider, providerName);
                    course = createAdhocCourse(course, activityName, provider.Id, earnedPdc);
                    @class = createAdhocClass(@class, activityName, programType, speaker, course.Id, parsedStartDate, parsedEndDate);

                    provider.Save();
                    course.Save();
                    @class.Save();
                }
                else
                {
                    // A registration for a regular class is left untouched. The result stays valid
                    // and carries only this informational message.
                    result.AddInfoMessage("No updates made.");
                    return result;
                }
            }

            // Only informational messages are added after the validity return above, so this check
            // passes whenever this line is reached.
            if (result.IsValid)
            {
                result.AddInfoMessage("Pdc upsert successful!");
            }

            return result;
        }
        #endregion

        #region InsertOrganizationPDC
        /// <summary>
        /// Inserts a Pdc of type 'Organization Activity'
        /// </summary>
        /// <param name="contactId"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <param name="workProject"></param>
        /// <param name="supervisorName"></param>
        /// <param name="supervisorContact"></param>
        /// <param name="competencyList"></param>
        /// <param name="description"></param>
        /// <param name="earnedPdc"></param>
        /// <returns></returns>
        public ValidatorResults.ValidatorResult InsertOrganizationPDC(string contactId, string startDate, string endDate, string workProject, string supervisorName, string supervisorContact, string competencyList, string description, string earnedPdc)
        {
            // Input is validated before the token is checked, but errors do not skip the token
            // check, so a bad token still throws 403.
            Security.ValidateSecurityKey(InvalidSecurityKeyMessage);

            var result = new ValidatorResults.ValidatorResult();

            Guid id;
            var parsedStartDate = DateTime.MinValue;
            var parsedEndDate = DateTime.MinValue;

            // An empty default keeps the description text join below working even when no list was
            // supplied.
            var competencyTypes = new string[] { };



            // The id parse error is recorded but does not stop validation. For service tokens, the
            // id is re-derived from the raw string below.
            if (!Guid.TryParse(contactId, out id))
            {
                result.AddErrorMessage("Unable to parse ContactID as a Guid.");
            }

            decimal earned;

            // Each free-text field is mandatory, and a whitespace-only value counts as missing.
            if (string.IsNullOrWhiteSpace(workProject))
                result.AddErrorMessage("Work Project is a required field.");

            if (string.IsNullOrWhiteSpace(supervisorName))
                result.AddErrorMessage("Supervisor Name is a required field.");

            if (string.IsNullOrWhiteSpace(supervisorContact))
                result.AddErrorMessage("Supervisor Contact is a required field.");

            if (string.IsNullOrWhiteSpace(description))
                result.AddErrorMessage("Description is a required field.");

            var competencyValidators = new List<PdcValidatorBusinessObject>();
            if (string.IsNullOrWhiteSpace(competencyList))
            {
                result.AddErrorMessage("Competency Type List is a required field.");
            }
            else
            {
                // Splits on commas. "A, B" yields "A" and " B", and the leading space of the
                // second entry is removed before matching.
                competencyTypes = competencyList.Split(new char[] { ',' });
                if (competencyList.Length < 1)
                {
                    result.AddErrorMessage("Competency Type List is a required field.");
                }

                // Allowed competencies are the active validators under active Organization
                // Activity PDC types. Each entry must equal a validator's display name, ignoring
                // case.
                var allCompetencyValidators = GetPdcValidatorsOfSubtype((int)Belvidex.Components.Brileren.BusinessObjects.Education.Model.brileren_pdctype.Subtype_OptionSet.Organization_Activity_410920003);
                foreach (var type in competencyTypes)
                {
                    var formattedType = RemoveLeadingSpace(type);
                    var recognizedValidator = allCompetencyValidators.FirstOrDefault(x => string.Equals(x.brileren_name_displayvalue.ToLower(), formattedType.ToLower()));

                    if (recognizedValidator == null)
                    {
                        result.AddErrorMessage("'" + formattedType + "' is not a recognized Competency Type.");
                    }
                    else
                    {
                        // Matched validators are kept because their per-entry unit limits set the
                        // bounds that ActivityValidator checks.
                        competencyValidators.Add(recognizedValidator);
                    }
                }
            }

            if (!DateTime.TryParse(startDate, out parsedStartDate))
            {
                result.AddErrorMessage("Unable to parse Start Date as a DateTime.");
            }

            if (!DateTime.TryParse(endDate, out parsedEndDate))
            {
                result.AddErrorMessage("Unable to parse End Date as a DateTime.");
            }

            AuthorizationHelper.ApiId apiId;
            // Same token rule as the other inserts. A user token must carry the parsed contact id.
            if (!AuthorizationHelper.ValidateAuthToken(Request, out apiId) || (apiId.Context == AuthorizationHelper.TokenContext.User && apiId.Id != id))
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }
            // For service tokens, the SSOUID is resolved here, after all other input checks have
            // already run.
            if (apiId.Context == AuthorizationHelper.TokenContext.Service)
            {
                id = RetrieveContactIdFromSsouid(contactId);
                if (id == Guid.Empty)
                {
                    result.AddErrorMessage("Could not find contact with SSOUID {0}", contactId);
                    return result;
                }
            }

            // Try to parse hours to decimal for validation
            if (!decimal.TryParse(earnedPdc, out earned))
            {
                result.AddErrorMessage("Unable to parse earned PDCs as a decmial.");
            }

            // Format and presence errors are returned before the contact is loaded or any
            // certification rules run.
            if (!result.IsValid)
            {
                return result;
            }

            //Check for Certification

            var contact = DynamicEntityBusinessObject.Create<ContactBusinessObject>(id);

            var validator = new ActivityValidator(contact);

            // This replaces the accumulated result, which is valid at this point. It passes the
            // lowest and highest unit bounds across the chosen competencies, along with the
            // description length limit and its message.
            result = validator.ValidateOrganization(parsedStartDate, parsedEndDate, earnedPdc, description, ActivityValidator.GetOverallMinimumUnitsPerEntry(competencyValidators), ActivityValidator.GetOverallMaximumUnitsPerEntry(competencyValidators), "2000", "The description field may not exceed 2000 characters. ");

            if (!result.IsValid)
            {
                return result;
            }

            // The submitted details are kept only as multi-line text in the activity description.
            // Competencies are written one per line exactly as submitted, leading spaces included.
            var text = "Work Project: " + workProject + "\n";
            text += "Supervisor Name: " + supervisorName + "\n";
            text += "Supervisor Contact: " + supervisorContact + "\n";
            text += "Start Date: " + parsedStartDate.ToShortDateString() + "\n";
            text += "End Date: " + parsedEndDate.ToShortDateString() + "\n";
            text += "Description:\n" + description + "\n";
            text += "Selected Competency Items:\n" + string.Join("\n", competencyTypes);

            // Unlike the other inserts, the pending status is set as a field before the first Save
            // rather than through SetState afterwards.
            var createdActivity = DynamicEntityBusinessObject.Create<ContinuingEducationActivityBusinessObject>();
            createdActivity.belvidex_name = "Organization Activity - " + contact.fullname_displayvalue + " : " + workProject;
            createdActivity.belvidex_contactid = contact.Id;
            createdActivity.brileren_category = (int)Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_continuingeducationactivity.brileren_activitytype_OptionSet.Organization_Activity_410920001;
            // This string already passed decimal.TryParse above, so decimal.Parse reads it under
            // the same culture rules.
            createdActivity.brileren_units = decimal.Parse(earnedPdc);
            createdActivity.brileren_activitystartdate = parsedStartDate;
            createdActivity.belvidex_date = parsedEndDate;
            createdActivity.belvidex_description = text;
            createdActivity.statuscode = Belvidex.Components.Ccms.BusinessObjects.Education.Model.belvidex_continuingeducationactivity.statuscode_Option.PDCPending_410920004.Value;

            createdActivity.Save();

            result.AddInfoMessage("Pdc insert successful.");

            return result;
        }

        #endregion

        #region InsertWritingProfessionPDC
        /// <summary>
        /// Inserts a Pdc of type 'Writing Activity' 
        /// </summary>
        /// <param name="contactId"></param>
        /// <param name="publishDate"></param>
        /// <param name="workTitle"></param>
        /// <param name="involvementTypeList"></param>
        /// <param name="contributionTypeList"></param>
        /// <param name="typeOfPublicationList"></param>
        /// <param name="earnedPdc"></param>
        /// <param name="startDate"></param>
        /// <returns></returns>
        [HttpPost]
        public ValidatorResults.ValidatorResult InsertWritingProfessionPDC(string contactId, string publishDate, string workTitle, string involvementTypeList, string contributionTypeList, string typeOfPublicationList, string earnedPdc, string startDate = "")
        {
            // startDate is optional and defaults to an empty string, so callers that send only a
            // publish date keep working.
            Security.ValidateSecurityKey(InvalidSecurityKeyMessage);

            var result = new ValidatorResults.ValidatorResult();

            Guid id;
            DateTime parsedStartDate = DateTime.MinValue;
            DateTime parsedEndDate = DateTime.MinValue;

            // Empty defaults keep the text joins below working when a list is missing.
            var involvementTypes = new string[] { };
            var contributionTypes = new string[] { };
            var publicationTypes = new string[] { };



            if (!Guid.TryParse(contactId, out id))
            {
                result.AddErrorMessage("Unable to parse ContactID as a Guid.");
            }

            decimal earned;

            // The title is the only free-text field, and whitespace alone is rejected.
            if (string.IsNullOrWhiteSpace(workTitle))
                result.AddErrorMessage("Work Title is a required field.");


            var involvementValidators = new List<PdcValidatorBusinessObject>();
            if (string.IsNullOrWhiteSpace(involvementTypeList))
            {
                result.AddErrorMessage("Involvement Type List is a required field.");
            }
            else
            {
                // Involvement entries are matched by name against Writing Activity validators,
                // which also set the unit bounds.
                involvementTypes = involvementTypeList.Split(new char[] { ',' });
                if (involvementTypes.Length < 1)
                {
                    result.AddErrorMessage("Involvement Type List is a required field.");
                }

                var allInvolvementValidators = GetPdcValidatorsOfSubtype((int)Belvidex.Components.Brileren.BusinessObjects.Education.Model.brileren_pdctype.Subtype_OptionSet.Writing_Activity_410920001);
                foreach (var type in involvementTypes)
                {
                    var formattedType = RemoveLeadingSpace(type);
                    var recognizedValidator = allInvolvementValidators.FirstOrDefault(x => string.Equals(x.brileren_name_displayvalue.ToLower(), formattedType.ToLower()));
                    if (recognizedValidator == null)
                    {
                        result.AddErrorMessage("'" + formattedType + "' is not a recognized Writing Activity Involvement Type.");
                    }
                    else
                    {
                        involvementValidators.Add(recognizedValidator);
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(contributionTypeList))
            {
                result.AddErrorMessage("Contribution Type List is a required field.");
            }
            else
            {
                // Contribution entries are not looked up as records. Each one must be an exact,
                // case-sensitive name of WritingActivityContributionType, and numeric strings are
                // not accepted because Enum.IsDefined with a string checks names only.
                contributionTypes = contributionTypeList.Split(new char[] { ',' });
                if (contributionTypes.Length < 1)
                {
                    result.AddErrorMessage("Contribution Type List is a required field.");
                }

                foreach (var type in contributionTypes)
                {
                    if (!Enum.IsDefined(typeof(ActivityValidator.WritingActivityContributionType), RemoveLeadingSpace(type)))
                    {
                        result.AddErrorMessage("'" + RemoveLeadingSpace(type) + "' is not a recognized Writing Activity Contribution Type.");
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(typeOfPublicationList))
            {
                result.AddErrorMessage("Type of Publication List is a required field.");
            }
            else
            {
                // Publication entries follow the same exact-name rule against
                // WritingActivityPublicationType.
                publicationTypes = typeOfPublicationList.Split(new char[] { ',' });
                if (publicationTypes.Length < 1)
                {
                    result.AddErrorMessage("Type of Publication List is a required field.");
                }

                foreach (var type in publicationTypes)
                {
                    if (!Enum.IsDefined(typeof(ActivityValidator.WritingActivityPublicationType), RemoveLeadingSpace(type)))
                    {
                        result.AddErrorMessage("'" + RemoveLeadingSpace(type) + "' is not a recognized Writing Activity Publication Type.");
                    }
                }
            }

            // The token check runs only after all list validation, and errors found so far do not
            // skip it.
            AuthorizationHelper.ApiId apiId;
            if (!AuthorizationHelper.ValidateAuthToken(Request, out apiId) || (apiId.Context == AuthorizationHelper.TokenContext.User && apiId.Id != id))
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }
            if (apiId.Context == AuthorizationHelper.TokenContext.Service)
            {
                id = RetrieveContactIdFromSsouid(contactId);
                if (id == Guid.Empty)
                {
                    result.AddErrorMessage("Could not find contact with SSOUID {0}", contactId);
                    return result;
                }
            }

            // A start date is parsed only when one is supplied. Otherwise it stays MinValue, and
            // the publish date alone defines the window.
            if (!string.IsNullOrEmpty(startDate))
            {
                if (!DateTime.TryParse(startDate, out parsedStartDate))
                {
                    result.AddErrorMessage("Unable to parse Start Date as a DateTime.");
                }
            }

            // The publish date acts as the activity's end date in validation, storage and the
            // description text.
            if (!DateTime.TryParse(publishDate, out parsedEndDate))
            {
                result.AddErrorMessage("Unable to parse Publish Date as a DateTime.");
            }

            // Try to parse hours to decimal for validation
            if (!decimal.TryParse(earnedPdc, out earned))
            {
                result.AddErrorMessage("Unable to parse earned PDCs as a decmial.");
            }

            if (!result.IsValid)
            {
                return result;
            }
            //Check for Certification

            var contact = DynamicEntityBusinessObject.Create<ContactBusinessObject>(id);

            var validator = new ActivityValidator(contact);

            var overallMinimumUnits = ActivityValidator.GetOverallMinimumUnitsPerEntry(involvementValidators);
            var overallMaximumUnits = ActivityValidator.GetOverallMaximumUnitsPerEntry(involvementValidators);

            // Without a start date, a one-day window ending on the publish date is validated. A
            // publish date of 15 March is checked as 14 to 15 March.
            if (string.IsNullOrEmpty(startDate))
            {
                result = validator.ValidateWriting(parsedEndDate.AddDays(-1), parsedEndDate, earnedPdc, overallMinimumUnits, overallMaximumUnits);
            }
            else
            {
                result = validator.ValidateWriting(parsedStartDate, parsedEndDate, earnedPdc, overallMinimumUnits, overallMaximumUnits);
            }

            if (!result.IsValid)
            {
                return result;
            }

            var text = "Title of Published Work: " + workTitle + "\n";
            // Involvement is written using the matched validators' display names, not the raw
            // submitted text.
            text += "Type of Involvement: " + string.Join(", ", involvementValidators.Select(t => t.brileren_name_displayvalue));
            text += "\n";
            // Each submitted contribution name is mapped through
            // WritingActivityContributionTypeNames to its display label.
            text += "Type of Written Contribution: " + string.Join(", ", contributionTypes.Select(t => ActivityValidator.WritingActivityContributionTypeNames[(ActivityValidator.WritingActivityContributionType)Enum.Parse(typeof(ActivityValidator.WritingActivityContributionType), t)]));
            text += "\n";
            // Publication names are mapped to display labels the same way, through
            // WritingActivityPublicationTypeNames.
            text += "Type of Publication: " + string.Join(", ", publicationTypes.Select(t => ActivityValidator.WritingActivityPublicationTypeNames[(ActivityValidator.WritingActivityPublicationType)Enum.Parse(typeof(ActivityValidator.WritingActivityPublicationType), t)]));
            text += "\n";
            text += "Publish Date: " + parsedEndDate.ToShortDateString() + "\n";


            // Builds the activity record, named with the contact's full name and the work title.
            var createdActivity = DynamicEntityBusinessObject.Create<ContinuingEducationActivityBusinessObject>();
            createdActivity.belvidex_name = "Profession Activity | Writing Activity - " + contact.fullname_displayvalue + " : " + workTitle;
            createdActivity.belvidex_contactid = contact.Id;
            createdActivity.brileren_category = (int)Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_continuingeducationactivity.brileren_activitytype_OptionSet.Writing_Activity_410920002;
            // The same string already passed decimal.TryParse, so decimal.Parse succeeds here.
            createdActivity.brileren_units = decimal.Parse(earnedPdc);
            createdActivity.belvidex_date = parsedEndDate;
            createdActivity.belvidex_description = text;

            //Conditionally set attribute: enables backwards compatability
            if (!string.IsNullOrEmpty(startDate))
            {
                // The start date is stored only when one was supplied, so records without it keep
                // an empty start field.
                createdActivity.brileren_activitystartdate = parsedStartDate;
            }


            // The record is saved and refreshed before its state is set to pending.
            createdActivity.Save();
            createdActivity.Refresh();
            createdActivity.SetState(
                    Belvidex.Components.Ccms.BusinessObjects.Education.Model.belvidex_continuingeducationactivity.statuscode_Option.PDCPending_410920004
                        .Value);

            result.AddInfoMessage("Pdc insert successful.");

            return result;
        }
        #endregion

        #region RemoveLeadingSpace
        /// <summary>
        /// helper method for optionset item validation
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private string RemoveLeadingSpace(string type)
        {
            // Removes at most one leading space. "  A" becomes " A", and tabs and trailing spaces
            // are kept. It is called on entries produced by Split, which are never null.
            if (type.StartsWith(" "))
            {
                type = type.Substring(1, type.Length - 1);
            }
            return type;
        }
        #endregion

        #region GetPdcValidatorsOfSubtype

        /// <summary>
        /// helper method for optionset item validation
        /// </summary>
        /// <param name="subtype"></param>
        /// <returns></returns>
        private List<PdcValidatorBusinessObject> GetPdcValidatorsOfSubtype(int subtype)
        {
            // Returns active validators whose linked PDC type is active and has the given subtype.
            // The result may be empty, in which case every submitted name is reported as
            // unrecognized.
            var query = new QueryWrapper(PdcValidator.EntityLogicalName);
            query.AppendFilter(PdcValidator.Fields.statecode, PdcValidator.Model.brileren_pdcvalidator.statecode_Option.Active);
            var typeLink = new LinkWrapper(PdcValidator.EntityLogicalName, PdcValidator.Fields.brileren_pdctypeid, Belvidex.Components.Brileren.BusinessObjects.Education.Model.brileren_pdctype.EntityLogicalName, Belvidex.Components.Brileren.BusinessObjects.Education.Model.brileren_pdctype.Fields.brileren_pdctypeid);
            typeLink.AppendFilter(Belvidex.Components.Brileren.BusinessObjects.Education.Model.brileren_pdctype.Fields.brileren_subtype, subtype);
            typeLink.AppendFilter(Belvidex.Components.Brileren.BusinessObjects.Education.Model.brileren_pdctype.Fields.statecode, Belvidex.Components.Brileren.BusinessObjects.Education.Model.brileren_pdctype.statecode_Option.Active);
            query.AppendLink(typeLink);
            return query.Execute<PdcValidatorBusinessObject>().ToList();
        }
        #endregion

        #region InsertPresentingProfessionPDC
        /// <summary>
        /// Inserts a Pdc of type 'Presenting Activity' 
        /// </summary>
        /// <param name="contactId"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <param name="programTitle"></param>
        /// <param name="programTypeList"></param>
        /// <param name="presentationLength"></param>
        /// <param name="earnedPdc"></param>
        /// <returns> </returns>
        [HttpPost]
        public ValidatorResults.ValidatorResult InsertPresentingProfessionPDC(string contactId, string startDate, string endDate, string programTitle, string programTypeList, string presentationLength, string earnedPdc)
        {
            // Same sequence as the other inserts: key, list and date checks, then the token check.
            Security.ValidateSecurityKey(InvalidSecurityKeyMessage);

            var result = new ValidatorResults.ValidatorResult();

            Guid id;
            DateTime parsedStartDate = DateTime.MinValue;
            DateTime parsedEndDate = DateTime.MinValue;

            // An empty default keeps later code working when the list is missing.
            var programTypes = new string[] { };



            if (!Guid.TryParse(contactId, out id))
            {
                result.AddErrorMessage("Unable to parse ContactID as a Guid.");
            }

            decimal earned;

            if (string.IsNullOrWhiteSpace(programTitle))
                result.AddErrorMessage("Program Title is a required field.");


            var programValidators = new List<PdcValidatorBusinessObject>();
            if (string.IsNullOrWhiteSpace(programTypeList))
            {
                result.AddErrorMessage("Program Type List is a required field.");
            }
            else
            {
                // Entries are matched by display name, ignoring case, against Presenting Activity
                // validators.
                programTypes = programTypeList.Split(new char[] { ',' });
                if (programTypeList.Length < 1)
                {
                    result.AddErrorMessage("Program Type List is a required field.");
                }

                var allProgramValidators = GetPdcValidatorsOfSubtype((int)Belvidex.Components.Brileren.BusinessObjects.Education.Model.brileren_pdctype.Subtype_OptionSet.Presentating_Activity_410920000);
                foreach (var type in programTypes)
                {
                    var formattedType = RemoveLeadingSpace(type);
                    var recognizedValidator = allProgramValidators.FirstOrDefault(x => string.Equals(x.brileren_name_displayvalue.ToLower(), formattedType.ToLower()));
                    if (recognizedValidator == null)
                    {
                        // The message quotes the entry as submitted, including any leading space.
                        result.AddErrorMessage("'" + type + "' is not a recognized Presenting Activity Program Type.");
                    }
                    else
                    {
                        programValidators.Add(recognizedValidator);
                    }
                }
            }

            if (!DateTime.TryParse(startDate, out parsedStartDate))
            {
                result.AddErrorMessage("Unable to parse Start Date as a DateTime.");
            }

            if (!DateTime.TryParse(endDate, out parsedEndDate))
            {
                result.AddErrorMessage("Unable to parse End Date as a DateTime.");
            }

            AuthorizationHelper.ApiId apiId;
            // Same token rule as the other inserts.
            if (!AuthorizationHelper.ValidateAuthToken(Request, out apiId) || (apiId.Context == AuthorizationHelper.TokenContext.User && apiId.Id != id))
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }
            if (apiId.Context == AuthorizationHelper.TokenContext.Service)
            {
                // The SSOUID is resolved for service tokens, and an unknown SSOUID returns only
                // that error.
                id = RetrieveContactIdFromSsouid(contactId);
                if (id == Guid.Empty)
                {
                    result.AddErrorMessage("Could not find contact with SSOUID {0}", contactId);
                    return result;
                }
            }

            // Try to parse hours to decimal for validation
            if (!decimal.TryParse(earnedPdc, out earned))
            {
                result.AddErrorMessage("Unable to parse earned PDCs as a decmial.");
            }

            // The presentation length is only checked for format. It reuses the earned variable,
            // and the stored text keeps the original string.
            if (!decimal.TryParse(presentationLength, out earned))
            {
                result.AddErrorMessage("Unable to parse presentation length as a decmial.");
            }

            if (!result.IsValid)
            {
                return result;
            }
            //Check for Certification

            var contact = DynamicEntityBusinessObject.Create<ContactBusinessObject>(id);

            var validator = new ActivityValidator(contact);

            // ActivityValidator receives both strings along with the unit bounds taken from the
            // chosen program types.
            result = validator.ValidatePresenting(parsedStartDate, parsedEndDate, earnedPdc, presentationLength, ActivityValidator.GetOverallMinimumUnitsPerEntry(programValidators), ActivityValidator.GetOverallMaximumUnitsPerEntry(programValidators));

            if (!result.IsValid)
            {
                return result;
            }

            // The description records the title, the matched program type names, both dates and
            // the raw length in hours.
            var text = "Program Title: " + programTitle + "\n";
            text += "Program Type: " + string.Join(", ", programValidators.Select(t => t.brileren_name_displayvalue)) + "\n";
            text += "Start Date: " + parsedStartDate.ToShortDateString() + "\n";
            text += "End Date: " + parsedEndDate.ToShortDateString() + "\n";
            text += "Length of Presentation: " + presentationLength + " Hours\n";

            var createdActivity = DynamicEntityBusinessObject.Create<ContinuingEducationActivityBusinessObject>();
            createdActivity.belvidex_name = "Profession Activity | Presenting Activity - " + contact.fullname_displayvalue + " : " + programTitle;
            createdActivity.belvidex_contactid = contact.Id;
            createdActivity.brileren_category = (int)Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_continuingeducationactivity.brileren_activitytype_OptionSet.Writing_Activity_410920002;
            // The same string already passed decimal.TryParse, so this parse succeeds.
            createdActivity.brileren_units = decimal.Parse(earnedPdc);
            createdActivity.brileren_activitystartdate = parsedStartDate;
            createdActivity.belvidex_date = parsedEndDate;
            createdActivity.belvidex_description = text;

            // The record is saved, then set to pending, then refreshed so it reflects the new
            // state.
            createdActivity.Save();
            createdActivity.SetState(
                    Belvidex.Components.Ccms.BusinessObjects.Education.Model.belvidex_continuingeducationactivity.statuscode_Option.PDCPending_410920004
                        .Value);
            createdActivity.Refresh();
            result.AddInfoMessage("Pdc insert successful.");

            return result;
        }
        #endregion

        #region InsertMembershipProfessionPDC
        /// <summary>
        /// Inserts a Pdc of type 'Membership Activity' 
        /// </summary>
        /// <param name="contactId"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <param name="membershipSubType"></param>
        /// <param name="otherInfo"></param>
        /// <returns></returns>
        [HttpPost]
        public ValidatorResults.ValidatorResult InsertMembershipProfessionPDC(string contactId, string startDate, string endDate, string membershipSubType, string otherInfo)
        {
            // Key check first, followed by field checks, the token check and date parsing.
            Security.ValidateSecurityKey(InvalidSecurityKeyMessage);

            var result = new ValidatorResults.ValidatorResult();

            Guid id;
            DateTime parsedStartDate = DateTime.MinValue;
            DateTime parsedEndDate = DateTime.MinValue;

            if (!Guid.TryParse(contactId, out id))
            {
                result.AddErrorMessage("Unable to parse ContactID as a Guid.");
            }

            // A missing subtype returns at once. Unlike the list-based inserts, this happens
            // before the token check and before any other field is examined.
            if (string.IsNullOrWhiteSpace(membershipSubType))
            {
                result.AddErrorMessage("Membership Sub Type is a required field.");
                return result;
            }

            var validatorTypes = GetPdcValidatorsOfSubtype((int)Belvidex.Components.Brileren.BusinessObjects.Education.Model.brileren_pdctype.Subtype_OptionSet.Membership_Activity_410920004);

            // The subtype must equal the name of one Membership Activity validator, ignoring case.
            // An unknown name also returns before the token check.
            var recognizedValidator = validatorTypes.FirstOrDefault(a => string.Equals(a.brileren_name_displayvalue.ToLower(), membershipSubType.ToLower()));
            if (recognizedValidator == null)
            {
                result.AddErrorMessage("'" + membershipSubType + "' is not a recognized Membership Sub Type.");
                return result;
            }
            // The validator flagged as "other" makes otherInfo mandatory.
            if (ActivityValidator.IsOther(recognizedValidator))
            {
                if (string.IsNullOrWhiteSpace(otherInfo))
                {
                    result.AddErrorMessage("When Membership Sub Type is '" + ActivityValidator.Other_String + "', Other Info is a required parameter.");
                }
            }

            AuthorizationHelper.ApiId apiId;
            // The token is checked only after the subtype lookup has succeeded.
            if (!AuthorizationHelper.ValidateAuthToken(Request, out apiId) || (apiId.Context == AuthorizationHelper.TokenContext.User && apiId.Id != id))
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }
            if (apiId.Context == AuthorizationHelper.TokenContext.Service)
            {
                id = RetrieveContactIdFromSsouid(contactId);
                if (id == Guid.Empty)
                {
                    result.AddErrorMessage("Could not find contact with SSOUID {0}", contactId);
                    return result;
                }
            }

            // Both dates are required for membership, and either parse failure is reported.
            if (!DateTime.TryParse(startDate, out parsedStartDate))
            {
                result.AddErrorMessage("Unable to parse Start Date as a DateTime.");
            }

            if (!DateTime.TryParse(endDate, out parsedEndDate))
            {
                result.AddErrorMessage("Unable to parse End Date as a DateTime.");
            }

            if (!result.IsValid)
            {
                return result;
            }
            //Check for Certification

            var contact = DynamicEntityBusinessObject.Create<ContactBusinessObject>(id);

            var validator = new ActivityValidator(contact);

            // ValidateMembership receives the raw subtype and otherInfo along with both dates.
            result = validator.ValidateMembership(parsedStartDate, parsedEndDate, membershipSubType, otherInfo);

            if (!result.IsValid) return result;
            var durationTime = parsedEndDate - parsedStartDate;

            // Counts whole years by adding the span to year 1 and reading back the year. From 1
            // Jan 2020 to 1 Jan 2022 is 731 days, giving 2 Jan 0003, so (3 - 1) * 3 = 6 units.
            var overallValue = ((DateTime.MinValue + durationTime).Year - 1) * 3;

            var text = "Start Date: " + parsedStartDate.ToShortDateString() + "\n";
            text += "End Date: " + parsedEndDate.ToShortDateString() + "\n";
            text += "Membership SubType: " + membershipSubType + "\n";
            // For the "other" subtype, the free text follows the subtype line after ": ".
            if (ActivityValidator.IsOther(recognizedValidator))
            {
                text += ": " + otherInfo;
            }
            var createdActivity = DynamicEntityBusinessObject.Create<ContinuingEducationActivityBusinessObject>();
            createdActivity.belvidex_name = "Profession Activity | Membership Activity - " + contact.fullname_displayvalue;
            createdActivity.belvidex_contactid = contact.Id;
            createdActivity.brileren_category = (int)Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_continuingeducationactivity.brileren_activitytype_OptionSet.Writing_Activity_410920002;
            // Units are capped at 9, so a four-year membership (12) is stored as 9.
            createdActivity.brileren_units = overallValue > 9 ? 9 : overallValue;
            createdActivity.brileren_activitystartdate = parsedStartDate;
            createdActivity.belvidex_date = parsedEndDate;
            createdActivity.belvidex_description = text;
            createdActivity.brileren_imported = false;
            // The subtype is compared with "BRILEREN" ignoring case, and only that subtype sets
            // the brileren_shrmmemberpdc flag.
            if (string.Equals(membershipSubType.ToLower(), "BRILEREN".ToLower()))
            {
                createdActivity.brileren_shrmmemberpdc = true;
            }
            createdActivity.Save();
            // The record is saved, set to pending, then refreshed.
            createdActivity.SetState(
                    Belvidex.Components.Ccms.BusinessObjects.Education.Model.belvidex_continuingeducationactivity.statuscode_Option.PDCPending_410920004
                        .Value);
            createdActivity.Refresh();
            result.AddInfoMessage("Pdc insert successful.");

            return result;
        }
        #endregion

        #region InsertVolunteeringProfessionPDC
        /// <summary>
        /// Inserts a Pdc of type 'Volunteering Activity'
        /// </summary>
        /// <param name="contactId"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <param name="projectName"></param>
        /// <param name="volunteeringType"></param>
        /// <param name="otherInfo"></param>
        /// <param name="earnedPdc"></param>
        /// <returns></returns>
        [HttpPost]
        public ValidatorResults.ValidatorResult InsertVolunteeringProfessionPDC(string contactId, string startDate, string endDate, string projectName, string volunteeringType, string otherInfo, string earnedPdc)
        {
            // Key check first, then the volunteering type lookup, which can return before the
            // token is checked.
            Security.ValidateSecurityKey(InvalidSecurityKeyMessage);

            var result = new ValidatorResults.ValidatorResult();

            Guid id;
            DateTime parsedStartDate = DateTime.MinValue;
            DateTime parsedEndDate = DateTime.MinValue;

            if (!Guid.TryParse(contactId, out id))
            {
                result.AddErrorMessage("Unable to parse ContactID as a Guid.");
            }

            // A missing type returns immediately, so later errors are not reported in the same
            // response.
            if (string.IsNullOrWhiteSpace(volunteeringType))
            {
                result.AddErrorMessage("Volunteering Type is a required field.");
                return result;
            }

            var validatorTypes = GetPdcValidatorsOfSubtype((int)Belvidex.Components.Brileren.BusinessObjects.Education.Model.brileren_pdctype.Subtype_OptionSet.Volunteering_Activity_410920002);

            // The type must equal the name of one Volunteering Activity validator, ignoring case.
            var recognizedValidator = validatorTypes.FirstOrDefault(a => string.Equals(a.brileren_name_displayvalue.ToLower(), volunteeringType.ToLower()));
            if (recognizedValidator == null)
            {
                result.AddErrorMessage("'" + volunteeringType + "' is not a recognized Volunteering Activity Program Type.");
                return result;
            }

            // Which extra field is required depends on the validator: otherInfo for "other",
            // projectName for exam item development, and neither for the rest.
            if (ActivityValidator.IsOther(recognizedValidator))
            {
                if (string.IsNullOrWhiteSpace(otherInfo))
                {
                    result.AddErrorMessage("When Volunteering Activity Program Type is '" + ActivityValidator.Other_String + "', Other Info is a required parameter.");
                }
            }
            else if (ActivityValidator.IsActiveParticipationInExamItemDevelopment(recognizedValidator))
            {
                if (string.IsNullOrWhiteSpace(projectName))
                {
                    result.AddErrorMessage("When Volunteering Activity Program Type is '" + ActivityValidator.Active_Participation_in_ExamItem_Development_String + "', Project Name is a required parameter.");
                }
            }

            AuthorizationHelper.ApiId apiId;
            // Same token rule as the other inserts, checked after the type-specific field checks.
            if (!AuthorizationHelper.ValidateAuthToken(Request, out apiId) || (apiId.Context == AuthorizationHelper.TokenContext.User && apiId.Id != id))
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }
            if (apiId.Context == AuthorizationHelper.TokenContext.Service)
            {
                id = RetrieveContactIdFromSsouid(contactId);
                if (id == Guid.Empty)
                {
                    result.AddErrorMessage("Could not find contact with SSOUID {0}", contactId);
                    return result;
                }
            }

            // Both dates must parse, and both errors are reported together.
            if (!DateTime.TryParse(startDate, out parsedStartDate))
            {
                result.AddErrorMessage("Unable to parse Start Date as a DateTime.");
            }

            if (!DateTime.TryParse(endDate, out parsedEndDate))
            {
                result.AddErrorMessage("Unable to parse End Date as a DateTime.");
            }

            if (!result.IsValid)
            {
                return result;
            }
            //Check for Certification

            var contact = DynamicEntityBusinessObject.Create<ContactBusinessObject>(id);

            var validator = new ActivityValidator(contact);

            // The validator gets the matched display name and the validator's id as a string.
            // earnedPdc is passed in two argument positions.
            result = validator.ValidateVolunteering(parsedStartDate, parsedEndDate, recognizedValidator.brileren_name_displayvalue, otherInfo, earnedPdc, earnedPdc, recognizedValidator.Id.ToString());

            if (!result.IsValid) return result;
            var durationTime = parsedEndDate - parsedStartDate;

            // The description lists the type and both dates, plus the "other" text when that type
            // was chosen.
            var text = string.Format("Type of Volunteer Activity: {0}\nStart Date: {1}\nEnd Date: {2}", recognizedValidator.brileren_name_displayvalue, parsedStartDate.ToShortDateString(), parsedEndDate.ToShortDateString());

            if (ActivityValidator.IsOther(recognizedValidator))
            {
                text += "\nDescription of 'other': " + otherInfo;
            }

            var createdActivity = DynamicEntityBusinessObject.Create<ContinuingEducationActivityBusinessObject>();
            createdActivity.belvidex_name = "Profession Activity | Volunteering Activity - " + contact.fullname_displayvalue;
            createdActivity.belvidex_contactid = contact.Id;
            createdActivity.brileren_category = (int)Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_continuingeducationactivity.brileren_activitytype_OptionSet.Writing_Activity_410920002;
            // Units depend on the validator. For aggregate option 410920002, except exam item
            // development, whole years of the span are multiplied by the validator's per-year
            // maximum, so two whole years at 5 per year gives 10. "Other" and exam item
            // development store the submitted earnedPdc when it parses. Every other type gets the
            // validator's base value.
            if (recognizedValidator.brileren_validationaggregate.Value == 410920002 && !ActivityValidator.IsActiveParticipationInExamItemDevelopment(recognizedValidator))
            {
                createdActivity.brileren_units = ((DateTime.MinValue + durationTime).Year - 1) * recognizedValidator.brileren_maxpdcentryperyear.Value;
            }
            else if (ActivityValidator.IsOther(recognizedValidator))
            {
                decimal earnedOut;
                // If earnedPdc does not parse as a decimal, the units field is simply left unset.
                if (decimal.TryParse(earnedPdc, out earnedOut))
                {
                    createdActivity.brileren_units = earnedOut;
                }
            }
            else if (ActivityValidator.IsActiveParticipationInExamItemDevelopment(recognizedValidator))
            {
                decimal earnedOut;
                if (decimal.TryParse(earnedPdc, out earnedOut))
                {
                    createdActivity.brileren_units = earnedOut;
                }
            }
            else
            {
                // Fixed-value types ignore any submitted units and use the validator's base value.
                createdActivity.brileren_units = recognizedValidator.brileren_basepdcvalue;
            }
            createdActivity.brileren_activitystartdate = parsedStartDate;
            createdActivity.belvidex_date = parsedEndDate;
            createdActivity.belvidex_description = text;

            // The record is saved, set to pending, then refreshed.
            createdActivity.Save();
            createdActivity.SetState(
                    Belvidex.Components.Ccms.BusinessObjects.Education.Model.belvidex_continuingeducationactivity.statuscode_Option.PDCPending_410920004
                        .Value);
            createdActivity.Refresh();
            result.AddInfoMessage("Pdc insert successful.");

            return result;
        }
        #endregion

        #region GetRecognizedTypes
        /// <summary>
        /// Used to retrieve valid picklist entries for list fields located throughout insert web services.
        /// </summary>
        /// <param name="type"> 0-> Types of Volunteering Activities Accepted
        ///                     1-> Membership Types Accepted
        ///                     2-> Writing Activity Involvement
        ///                     3-> Types of Written Contribution
        ///                     4-> Type of Publication
        ///                     5-> Types of Program Types (Presenting Activity)
        ///                     6-> Organization Activity Competencies</param>
        /// <returns></returns>
        [ActionName("GetRecognizedTypes")]
        [HttpGet]
        public string[] GetRecognizedTypes(int type)
        {
            // Needs a valid key and token but no contact match, so any authenticated user or
            // service can read the lists.
            Security.ValidateSecurityKey(InvalidSecurityKeyMessage);

            AuthorizationHelper.ApiId apiId;
            if (!AuthorizationHelper.ValidateAuthToken(Request, out apiId))
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }

            var types = new string[] { };

            // An unknown type number falls through every case and returns the empty array created
            // above.
            switch (type)
            {
                case 0:
                    // Returns validator display names. The insert actions match these names
                    // without regard to case.
                    types = GetPdcValidatorsOfSubtype((int)Belvidex.Components.Brileren.BusinessObjects.Education.Model.brileren_pdctype.Subtype_OptionSet.Volunteering_Activity_410920002).Select(x => x.brileren_name_displayvalue).ToArray();
                    break;
                case 1:
                    types = GetPdcValidatorsOfSubtype((int)Belvidex.Components.Brileren.BusinessObjects.Education.Model.brileren_pdctype.Subtype_OptionSet.Membership_Activity_410920004).Select(x => x.brileren_name_displayvalue).ToArray();
                    break;
                case 2:
                    types = GetPdcValidatorsOfSubtype((int)Belvidex.Components.Brileren.BusinessObjects.Education.Model.brileren_pdctype.Subtype_OptionSet.Writing_Activity_410920001).Select(x => x.brileren_name_displayvalue).ToArray();
                    break;
                case 3:
                    // Returns enum member names, the keys of the name map. These are exactly the
                    // strings InsertWritingProfessionPDC accepts, since its check is
                    // case-sensitive.
                    types = ActivityValidator.WritingActivityContributionTypeNames.Select(p => p.Key.ToString()).ToArray();
                    break;
                case 4:
                    // The same applies to publication types, which are also returned as enum
                    // names.
                    types = ActivityValidator.WritingActivityPublicationTypeNames.Select(p => p.Key.ToString()).ToArray();
                    break;
                case 5:
                    types = GetPdcValidatorsOfSubtype((int)Belvidex.Components.Brileren.BusinessObjects.Education.Model.brileren_pdctype.Subtype_OptionSet.Presentating_Activity_410920000).Select(x => x.brileren_name_displayvalue).ToArray();
                    break;
                case 6:
                    types = GetPdcValidatorsOfSubtype((int)Belvidex.Components.Brileren.BusinessObjects.Education.Model.brileren_pdctype.Subtype_OptionSet.Organization_Activity_410920003).Select(x => x.brileren_name_displayvalue).ToArray();
                    break;
            }



            return types;

        }

        #endregion

        #region UpsertAdhocPdc
        /// <summary>
        /// Updates, or Inserts an adhoc PDC (a PDC with no class registration). 
        /// </summary>
        /// <param name="contactId"></param>
        /// <param name="endDate"></param>
        /// <param name="startDate"></param>
        /// <param name="activityName"></param>
        /// <param name="providerName"></param>
        /// <param name="earnedPdc"></param>
        /// <param name="programType"></param>
        /// <param name="speaker"></param>
        /// <returns></returns>
        [HttpPost]
        public ValidatorResults.ValidatorResult UpsertAdhocPdc(string contactId, string endDate, string startDate, string activityName, string providerName, string earnedPdc, string programType = null, string speaker = null)
        {
            // activityId is taken directly from the raw query string rather than from a bound
            // parameter. When it is absent it stays null, and UpsertPdc then treats the call as a
            // new adhoc entry.
            string activityId = null;

            const string parameterName = "activityId";
            // Uses the unescaped query, so encoded characters in the value arrive decoded.
            var query = this.Request.RequestUri.GetComponents(UriComponents.Query, UriFormat.Unescaped);

            // Contains is a plain substring test, so the first occurrence of the text anywhere in
            // the query is used.
            if (query.Contains(parameterName))
            {
                int indexOfParameter = query.IndexOf(parameterName);
                int indexOfAmpersand = query.IndexOf('&', indexOfParameter);
                if (indexOfAmpersand < 0)
                {
                    indexOfAmpersand = query.Length;
                }
                // The value ends just before the next "&", or runs to the end of the query when it
                // is the last parameter.
                int indexOfEndOfParameter = indexOfAmpersand - 1;
                int paramLength = (parameterName + "=").Length;


                int matchIndex = indexOfParameter + paramLength;

                // For "activityId=AB12&x=1": the parameter starts at 0 and the prefix is 11
                // characters long, so matchIndex is 11. The "&" is at 15, so the length is 14 - 11
                // + 1 = 4 and the value is "AB12". An empty value yields an empty string.
                int matchLength = indexOfEndOfParameter - matchIndex + 1;

                activityId = query.Substring(matchIndex, matchLength);
            }

            // The key and token checks happen inside UpsertPdc.
            return UpsertPdc(activityId, contactId, endDate, startDate, activityName, providerName, earnedPdc, programType, speaker);
        }
        #endregion

        #region ClaimPdc
        /// <summary>
        /// The Claim and Deny button functionality replacement.
        /// </summary>
        /// <param name="activityId"></param>
        /// <param name="contactId"></param>
        /// <param name="claiming"></param>
        /// <returns></returns>
        [HttpPost]
        public ValidatorResults.ValidatorResult ClaimPdc(string activityId, Guid contactId, bool claiming)
        {
            // Key check, then the same token rule as DeletePdc.
            Security.ValidateSecurityKey(InvalidSecurityKeyMessage);

            AuthorizationHelper.ApiId apiId;
            if (!AuthorizationHelper.ValidateAuthToken(Request, out apiId) || (apiId.Context == AuthorizationHelper.TokenContext.User && apiId.Id != contactId))
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }
            var result = new ValidatorResults.ValidatorResult();

            // activityId is a class number and is required.
            if (string.IsNullOrEmpty(activityId))
            {
                result.AddErrorMessage("Activity ID is a required for this operation.");
            }

            if (!result.IsValid)
            {
                return result;
            }

            // The registration lookup is the same as in DeletePdc: the contact or SSOUID
            // condition, the status exclusion and the class-number link.
            var registrationQuery = new QueryWrapper(Belvidex.Components.Crm.BusinessObjects.Education.Model.belvidex_classregistration.EntityLogicalName);

            if (apiId.Context == AuthorizationHelper.TokenContext.User)
            {
                registrationQuery.AppendFilter(Belvidex.Components.Crm.BusinessObjects.Education.Model.belvidex_classregistration.Fields.belvidex_contactid, contactId);
            }
            else //Service
            {
                var contactLinkWrapper = new LinkWrapper(Belvidex.Components.Crm.BusinessObjects.Education.Model.belvidex_classregistration.EntityLogicalName,
                    Belvidex.Components.Crm.BusinessObjects.Education.Model.belvidex_classregistration.Fields.belvidex_contactid, Contact.EntityLogicalName,
                    Contact.Fields.ContactId);
                contactLinkWrapper.AppendFilter(Contact.Fields.brileren_ssouid, contactId);

                registrationQuery.AppendLink(contactLinkWrapper);
            }
            // Inactive registrations are skipped, so a denied PDC can no longer be found and
            // reclaimed through this action.
            registrationQuery.AppendFilter(Belvidex.Components.Crm.BusinessObjects.Education.Model.belvidex_classregistration.Fields.statuscode,
                InactiveStatusCode,
                ConditionOperator.NotEqual);

            var classLinkWrapper = new LinkWrapper(Belvidex.Components.Crm.BusinessObjects.Education.Model.belvidex_classregistration.EntityLogicalName,
                Belvidex.Components.Crm.BusinessObjects.Education.Model.belvidex_classregistration.Fields.belvidex_classid, Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_class.EntityLogicalName,
                Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_class.Fields.belvidex_classId);

            classLinkWrapper.AppendFilter(Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_class.Fields.brileren_classnumber, activityId);
            registrationQuery.AppendLink(classLinkWrapper);

            // Only the first qualifying registration is changed.
            var registrationObj = registrationQuery.ExecuteFirstOrNull<ClassRegistrationBusinessObject>();

            if (registrationObj == null)
            {
                result.AddErrorMessage("Unable to locate registration with given parameters.");
                return result;
            }


            // Claiming moves the registration to the pending code. Denying moves it to the same
            // inactive state that DeletePdc uses.
            if (claiming)
            {
                registrationObj.SetState(PdcPendingRegistrationStatusCode);
                result.AddInfoMessage("Pdc sucessfully claimed!");
            }
            else
            {
                registrationObj.SetState(InactiveStatusCode);
                result.AddInfoMessage("Pdc sucessfully denied!");
            }

            return result;
        }
        #endregion

        #region UploadPDCFile
        /// <summary>
        /// Attaches the uploaded files (pdf, jpeg or png) as notes to the contact's PDC.
        /// </summary>
        /// <param name="activityId"></param>
        /// <param name="contactId"></param>
        /// <returns></returns>
        [ActionName("UploadPDCFile")]
        [HttpPut]
        public async Task<ValidatorResults.ValidatorResult> UploadPDCFile(string activityId, string contactId)
        {
            // Key check first. This action also requires a user token.
            Security.ValidateSecurityKey(InvalidSecurityKeyMessage);

            var result = new ValidatorResults.ValidatorResult();
            Guid parsedContactGuid;
            // The TryParse result is ignored. An unparseable id leaves Guid.Empty, which a user
            // token's id will then have to equal.
            Guid.TryParse(contactId, out parsedContactGuid);

            AuthorizationHelper.ApiId apiId;
            if (!AuthorizationHelper.ValidateAuthToken(Request, out apiId) || (apiId.Context == AuthorizationHelper.TokenContext.User && apiId.Id != parsedContactGuid))
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }
            // Service tokens are refused outright, unlike in the other actions.
            if (apiId.Context == AuthorizationHelper.TokenContext.Service)
            {
                throw new HttpResponseException(HttpStatusCode.Forbidden);
            }

            // The whole multipart body is buffered in memory before any file is examined.
            var provider = new MultipartMemoryStreamProvider();
            await Request.Content.ReadAsMultipartAsync(provider);

            var fileCollection = new List<Tuple<string, string, byte[]>>();
            var acceptedFileTypes = new string[] { ".jpeg", ".jpg", ".png", ".pdf" };

            // Each part is read on its own. A part that throws, for example one with no
            // Content-Disposition, adds error messages and the remaining parts continue.
            foreach (var file in provider.Contents)
            {
                try
                {
                    // Quotes are trimmed from the file name. Path.GetExtension returns an
                    // extension with its dot, or an empty string when there is none.
                    var contentFileName = file.Headers.ContentDisposition.FileName.Trim(new char[] { '"' });
                    var buffer = await file.ReadAsByteArrayAsync();
                    var fileType = Path.GetExtension(contentFileName);
                    fileCollection.Add(new Tuple<string, string, byte[]>(contentFileName, fileType, buffer));
                }
                catch (Exception ex)
                {
                    result.AddErrorMessage("Exception thrown: " + ex.Message);
                    result.AddErrorMessage("Stack trace: " + ex.StackTrace);
                }
            }

            // The activity must have the given id and belong to the given contact. Both filters
            // use the raw strings, and only the listed columns are loaded.
            var pdcWrapper = new QueryWrapper(Belvidex.Components.Ccms.BusinessObjects.Education.Model.belvidex_continuingeducationactivity.EntityLogicalName);
            pdcWrapper.AppendFilter("belvidex_continuingeducationactivityid", activityId);
            pdcWrapper.AppendFilter("belvidex_contactid", contactId);
            pdcWrapper.Columns = new string[] { "belvidex_continuingeducationactivityid", "belvidex_contactid", "brileren_classnumber", "belvidex_name" };
            var activity = pdcWrapper.ExecuteFirstOrNull<ContinuingEducationActivityBusinessObject>();

            // If no activity is found, no file is attached at all, even the ones that were read
            // successfully.
            if (activity != null)
            {
                foreach (var fileData in fileCollection)
                {
                    // The extension is lowercased before the check, so "Scan.PDF" passes. A file
                    // without an extension gives an empty string and is rejected.
                    if (!acceptedFileTypes.Contains(fileData.Item2.ToLower()))
                    {
                        result.AddErrorMessage("Unsupported file type. " + fileData.Item2 + ". Please only upload pdf, jpeg, or png");
                    }
                    else
                    {
                        try
                        {
                            // Each accepted file becomes a note linked to the activity. The body
                            // is stored as base64, and the MIME type is derived from the file
                            // name.
                            var annotation = DynamicEntityBusinessObject.Create<AnnotationBusinessObject>();
                            annotation.filename = fileData.Item1;
                            annotation.documentbody = Convert.ToBase64String(fileData.Item3);
                            annotation.mimetype = System.Web.MimeMapping.GetMimeMapping(fileData.Item1);
                            annotation.subject = fileData.Item1;
                            annotation.objectid = activity.Id;
                            annotation.objecttypecode = "belvidex_continuingeducationactivity";
                            annotation.Save();
                            result.AddConfirmMessage("Successfully uploaded " + fileData.Item1 + ".");
                        }
                        catch (Exception ex)
                        {
                            // A failure on one file is recorded, and later files are still
                            // attempted.
                            result.AddErrorMessage("Exception thrown: " + ex.Message);
                            result.AddErrorMessage("Stack trace: " + ex.StackTrace);
                        }
                    }
                }
            }
            else
            {
                result.AddErrorMessage("PDC with Activity Id " + activityId + " was not found for contact with Id " + contactId + ".");
            }

            // The overall confirmation appears only when no error was recorded. One rejected file
            // suppresses it, even though the other files were saved.
            if (result.IsValid)
            {
                result.AddConfirmMessage("File was succesfully uploaded and attached to PDC " + activityId + ".");
            }

            return result;
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Creates, or fills in, an adhoc CourseProvider Object with the provider name
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="providerName"></param>
        /// <returns></returns>
        private CourseProviderBusinessObject createAdhocCourseProvider(CourseProviderBusinessObject provider, string providerName)
        {
            // Reuses the given provider or creates a new one. It sets the adhoc flag and the name,
            // but does not save; the caller saves.
            if (provider == null)
            {
                provider = DynamicEntityBusinessObject.Create<CourseProviderBusinessObject>();
            }
            provider.brileren_adhocentry = Convert.ToBoolean((int)CourseProvider.brileren_adhocentry_OptionSet.Yes_1);
            provider.belvidex_name = providerName;

            return provider;
        }

        /// <summary>
        /// Creates, or fills in, an adhoc Course Object with the course name
        /// </summary>
        /// <param name="course"></param>
        /// <param name="courseName"></param>
        /// <param name="providerId"></param>
        /// <param name="hours"></param>
        /// <returns></returns>
        private CourseBusinessObject createAdhocCourse(CourseBusinessObject course, string courseName, Guid providerId, string hours)
        {
            // Reuses or creates a course and stores the hours string as its credits. It sets a
            // fixed competency option value, links the provider by id, and marks the course adhoc.
            // The caller must save.
            if (course == null)
            {
                course = DynamicEntityBusinessObject.Create<CourseBusinessObject>();
            }
            course.belvidex_cecredits = hours;
            course.brileren_competency = 410920000;
            course.belvidex_name = courseName;
            course.belvidex_courseproviderid = providerId;
            course.brileren_adhocentry = Convert.ToBoolean((int)CourseProvider.brileren_adhocentry_OptionSet.Yes_1);

            return course;
        }

        /// <summary>
        /// Creates Class Object
        /// </summary>
        /// <param name="class"></param>
        /// <param name="className"></param>
        /// <param name="programType"></param>
        /// <param name="speaker"></param>
        /// <param name="courseId"></param>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        private ClassBusinessObject createAdhocClass(ClassBusinessObject @class, string className, string programType, string speaker, Guid courseId, DateTime startDate, DateTime endDate)
        {
            // Reuses or creates a class and fills it in from the submitted values. Nothing is
            // saved here.
            if (@class == null)
            {
                @class = DynamicEntityBusinessObject.Create<ClassBusinessObject>();
            }

            if (!string.IsNullOrEmpty(programType))
            {
                // The program type is first matched by label substring, ignoring case. Only when
                // no label contains it is the text parsed as an integer option value. UpsertPdc's
                // validation passes only numeric text or a matching label for the classes built
                // here, so int.Parse receives digits.
                var picklist = (PicklistAttributeMetadata)PlatformContext.Current.MetadataRequestHandler.RetrieveAttributeMetadata("belvidex_class", Class.Fields.brileren_programtype);
                var programObj = picklist.Options.FirstOrDefault(x => x.Label.UserLocLabel.Label.IndexOf(programType, StringComparison.CurrentCultureIgnoreCase) >= 0);
                if (programObj != null)
                {
                    @class.brileren_programtype = programObj.Value.Value;
                }
                else
                {
                    @class.brileren_programtype = int.Parse(programType);
                }
            }
            else
            {
                // An empty program type clears any existing value instead of leaving it in place.
                @class.brileren_programtype = null;
            }

            // A class number is generated only when the class has none, so an adhoc class keeps
            // its number across updates. This matters because later calls find the class by that
            // number.
            if (@class.brileren_classnumber == null)
            {
                @class.brileren_classnumber = @class.GenerateClassNumber();
            }

            @class.belvidex_name = className;
            // Dates are copied as given and may be MinValue when the caller had no submitted date.
            @class.belvidex_classbegindate = startDate;
            @class.belvidex_classenddate = endDate;
            @class.belvidex_courseid = courseId;
            @class.brileren_speaker = speaker;

            return @class;
        }

        /// <summary>
        /// Retrieves contact ID from SSOUID.
        /// </summary>
        /// <param name="ssouid"></param>
        /// <returns></returns>
        private Guid RetrieveContactIdFromSsouid(string ssouid)
        {
            // Looks up a contact by SSOUID and takes the first match. When no contact exists, it
            // returns Guid.Empty, which callers test for or pass on.
            var query = new QueryWrapper(Contact.EntityLogicalName);
            query.AppendFilter(Contact.Fields.brileren_ssouid, ssouid);
            var contact = query.ExecuteFirstOrNull<ContactBusinessObject>();
            return contact?.contactid.Value ?? Guid.Empty;
        }

        /// <summary>
        /// Checks if the contact has an attended, active registration for the class, unless the class is an adhoc entry (those are updated).
        /// </summary>
        /// <param name="contactId"></param>
        /// <param name="classNumber"></param>
        /// <returns></returns>
        private bool HasContactAttendedClass(Guid contactId, string classNumber)
        {
            // An empty class number counts as "not attended", so UpsertPdc moves on to create a
            // new adhoc entry.
            if (!string.IsNullOrEmpty(classNumber))
            {
                var queryWrapper = new QueryWrapper(ClassRegistration.EntityLogicalName);
                queryWrapper.AppendFilter(ClassRegistration.Fields.belvidex_contactid, contactId);
                queryWrapper.AppendFilter(ClassRegistration.Fields.belvidex_attended,
                    Convert.ToBoolean((int)Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_classregistration.belvidex_attended_value.Yes));
                queryWrapper.AppendFilter(ClassRegistration.Fields.statuscode,
                    InactiveStatusCode,
                    ConditionOperator.NotEqual);
                var linkWrapper = new LinkWrapper(ClassRegistration.EntityLogicalName,
                    ClassRegistration.Fields.belvidex_classid, Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_class.EntityLogicalName,
                    Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_class.Fields.belvidex_classId);
                linkWrapper
                    .AppendFilter(Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_class
                        .Fields.brileren_classnumber, classNumber);
                // The class's course is joined with a "not adhoc" condition, so attended
                // registrations for adhoc classes do not block UpsertPdc, which can then update
                // them.
                var courseLink = new LinkWrapper(ClassBusinessObject.EntityLogicalName, "belvidex_courseid", CourseBusinessObject.EntityLogicalName, "belvidex_courseid");
                courseLink.AppendFilter("brileren_adhocentry", true, ConditionOperator.NotEqual);
                linkWrapper.AppendLink(courseLink);
                queryWrapper.AppendLink(linkWrapper);
                // Only whether a match exists is needed, not the registration itself.
                return queryWrapper.ExecuteExists();
            }
            return false;
        }

        /// <summary>
        /// Checks if registration exists for contact and class.
        /// </summary>
        /// <param name="contactId"></param>
        /// <param name="activityId"></param>
        /// <returns></returns>
        private ClassRegistrationBusinessObject retrieveClassRegistration(Guid contactId, string activityId)
        {
            // Unlike HasContactAttendedClass, this lookup ignores the attended flag and the
            // course's adhoc flag. It returns the first non-inactive registration of the contact
            // for the class number, or null.
            if (!string.IsNullOrEmpty(activityId))
            {
                var queryWrapper = new QueryWrapper(ClassRegistration.EntityLogicalName);
                queryWrapper.AppendFilter(ClassRegistration.Fields.belvidex_contactid, contactId);
                queryWrapper.AppendFilter(ClassRegistration.Fields.statuscode,
                    InactiveStatusCode,
                    ConditionOperator.NotEqual);
                var linkWrapper = new LinkWrapper(ClassRegistration.EntityLogicalName,
                    ClassRegistration.Fields.belvidex_classid, Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_class.EntityLogicalName,
                    Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_class.Fields.belvidex_classId);
                linkWrapper
                    .AppendFilter(Belvidex.Components.Brileren.BusinessObjects.Education.Model.belvidex_class
                        .Fields.brileren_classnumber, activityId);
                queryWrapper.AppendLink(linkWrapper);
                return queryWrapper.ExecuteFirstOrNull<ClassRegistrationBusinessObject>();
            }
            return null;


        }

        #endregion
    }
}
