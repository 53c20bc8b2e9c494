/*
 * Reads and upserts microcredential records for a contact. Both actions check the security key and
 * an auth token. A User token may act only on its own contact id, while a Service token passes an
 * SSO unique id in contactId. Retrieve filters active records by contact, directly or through a
 * contact link, and returns an empty array on any error. Upsert resolves the contact and validates
 * the type and dates. It then updates the matching record or creates one, reporting every outcome
 * in a ValidatorResult rather than throwing.
 */
namespace Belvidex.Applications.Brileren.Api.Controllers
{
  using System;
  using System.Linq;
  using System.Net;
  using System.Web.Http;
  using Belvidex.Adapters.Platform.Core;
  using Belvidex.Applications.Brileren.Api.Model;
  using Belvidex.Components.Common.Validation;
  using Belvidex.Components.Common.Validation.ValidatorResults;
  using Belvidex.Components.Crm.BusinessObjects;
  using Belvidex.Components.Brileren.BusinessObjects.Certification;
  using Belvidex.Components.Brileren.BusinessObjects.Customer;
  using Belvidex.Components.Brileren.BusinessObjects.Microcredential;

  public class SpecialtyCredentialController : ApiController
  {
    [HttpGet]
    public SpecialtyCredentalInformation[] RetrieveSpecialtyCredential(Guid contactId)
    {
      Security.ValidateSecurityKey("The supplied securityKey is invalid");

      AuthorizationHelper.ApiId apiId;
      // A User token must match contactId; a Service token passes for any contactId.
      if (!AuthorizationHelper.ValidateAuthToken(this.Request, out apiId) || (apiId.Context == AuthorizationHelper.TokenContext.User && apiId.Id != contactId))
      {
        throw new HttpResponseException(HttpStatusCode.Forbidden);
      }

      try
      {
        // Microcredentials from SSDA Data are linked to contactId (the SSO unique id)
        QueryWrapper microcredentialQuery = new QueryWrapper(MicrocredentialBusinessObject.EntityLogicalName, DataRequestExecutionOption.None);
        microcredentialQuery.AppendFilter("statuscode", 1);

        // For User tokens contactId is the contact's own id and filters brileren_contact directly.
        if (apiId.Context == AuthorizationHelper.TokenContext.User)
        {
          microcredentialQuery.AppendFilter("brileren_contact", contactId);
        }
        else
        {
          // For Service tokens contactId carries an SSO uid, so the filter joins to contact and
          // compares brileren_ssouid.
          LinkWrapper contactLookup = new LinkWrapper("brileren_microcredential", "brileren_contact", "contact", "contactid");
          contactLookup.AppendFilter("brileren_ssouid", contactId);
          microcredentialQuery.AppendLink(contactLookup);          
        }

        MicrocredentialBusinessObject[] microcredentials = microcredentialQuery.Execute<MicrocredentialBusinessObject>();

        return microcredentials.Select(x => new SpecialtyCredentalInformation(x)).ToArray();
      }
      catch
      {
        // Ignore errors as the data may not exist as per the integration rules.
      }

      // Reached only when the query or the mapping threw.
      return new SpecialtyCredentalInformation[] { };
    }

    [HttpPost]
    public ValidatorResult UpsertSpecialtyCredential(Guid contactId, string specialtyCredentialType, string startDate, string endDate)
    {
      Security.ValidateSecurityKey("The supplied securityKey is invalid");

      AuthorizationHelper.ApiId apiId;
      if (!AuthorizationHelper.ValidateAuthToken(this.Request, out apiId) || (apiId.Context == AuthorizationHelper.TokenContext.User && apiId.Id != contactId))
      {
        throw new HttpResponseException(HttpStatusCode.Forbidden);
      }

      ValidatorResult result = new ValidatorResult();
      // Stays true unless a new record is created below, and chooses the wording of the success
      // message.
      bool update = true;

      try
      {
        // Microcredentials from SSDA Data are linked to contactId (the SSO unique id)
        if (apiId.Context == AuthorizationHelper.TokenContext.Service)
        {
          // After this, contactId is a real contact id in both contexts; Guid.Empty means no
          // contact has that SSO uid.
          contactId = RetrieveContactIdFromSsouid(contactId.ToString());
          if (contactId == Guid.Empty)
          {
            result.AddErrorMessage("Could not find contact with the given SSOUID.");
            return result;
          }
        }

        // Just using DateTime methods will return the minumum datetime if it encounters a problem.
        DateTime end = DateTime.MinValue;
        DateTime start = DateTime.MinValue;

        MicrocredentialTypeBusinessObject microcredentialTypeBO = null;
        CertificationBusinessObject[] certifications = null;
        QueryWrapper certificationQuery = new QueryWrapper(CertificationBusinessObject.EntityLogicalName, DataRequestExecutionOption.None);
        // Certifications are ordered by expiration date, and the first in this order is used if a
        // new record is created.
        certificationQuery.AppendFilter("belvidex_contactid", contactId);
        certificationQuery.AppendOrder("belvidex_expirationdate");
        certifications = certificationQuery.Execute<CertificationBusinessObject>();

        if (!string.IsNullOrEmpty(specialtyCredentialType))
        {
          QueryWrapper query = new QueryWrapper("brileren_microcredentialtype", DataRequestExecutionOption.None);
          query.AppendFilter("statecode", "Active");

          // Loads every active type and takes the first whose API name equals
          // specialtyCredentialType ignoring case; an empty name skips the query and leaves the
          // type null.
          microcredentialTypeBO = query.Execute<MicrocredentialTypeBusinessObject>().FirstOrDefault(x => string.Compare(x.brileren_apiname_displayvalue, specialtyCredentialType, true) == 0);
        }
        
        if (microcredentialTypeBO == null)
        {
          result.AddErrorMessage(string.Format("Unable to locate appropriate microcredential type - {0} .", specialtyCredentialType));
        }

        // The type and date checks all run before the IsValid check, so one response can list
        // several errors.
        if (!DateTime.TryParse(startDate, out start))
        {
          result.AddErrorMessage("Unable to parse Start Date as a DateTime.");
        }

        // End dates are compared by date only, so an end date of today is accepted and yesterday
        // is rejected. The end must also be strictly after the start: start and end at the same
        // instant fail.
        if (!DateTime.TryParse(endDate, out end))
        {
          result.AddErrorMessage("Unable to parse End Date as a DateTime.");
        }
        else if (end.Date < DateTime.Now.Date)
        {
          result.AddErrorMessage("Unable to create microcredental with an end date in the past.");
        }
        else if (start != DateTime.MinValue && end != DateTime.MaxValue && end <= start)
          {
          result.AddErrorMessage("Unable to create microcredental where the end date is equal to or before the start date.");
          }

        if (!result.IsValid)
        {
          return result;
        }

        QueryWrapper microcredentialQuery = new QueryWrapper(MicrocredentialBusinessObject.EntityLogicalName, DataRequestExecutionOption.None);
        microcredentialQuery.AppendFilter("statuscode", 1);
        // microcredentialTypeBO is non-null here, since a missing type added an error and returned
        // above.
        microcredentialQuery.AppendFilter("brileren_microcredentialtype", microcredentialTypeBO.Id);
        if (apiId.Context == AuthorizationHelper.TokenContext.User)
        {
          microcredentialQuery.AppendFilter("brileren_contact", contactId);
        }
        else
        {
          LinkWrapper contactLookup = new LinkWrapper("brileren_microcredential", "brileren_contact", "contact", "contactid");
          // contactId is already a resolved contact id, so this join compares contactid rather
          // than brileren_ssouid.
          contactLookup.AppendFilter("contactid", contactId);
          microcredentialQuery.AppendLink(contactLookup);
        }
        // Descending end date makes the record that ends last the one to update when several
        // match.
        microcredentialQuery.AppendOrder("brileren_enddate", OrderType.Descending);
        
        MicrocredentialBusinessObject microcredentialBO = microcredentialQuery.ExecuteFirstOrNull<MicrocredentialBusinessObject>();
        
        if (microcredentialBO == null)
        {
          // Nothing is created for a contact without any certification.
          if (certifications.Length == 0)
          {
            result.AddErrorMessage("Unable to create microcredental for a contact without a certification.");
            return result;
          }
          microcredentialBO = MicrocredentialBusinessObject.Create<MicrocredentialBusinessObject>();
          microcredentialBO.brileren_contact = contactId;
          microcredentialBO.brileren_certification = certifications.First().Id;
          microcredentialBO.brileren_microcredentialtype = microcredentialTypeBO.Id;
          update = false;
        }

        // Both dates are overwritten on update as well as on create.
        microcredentialBO.brileren_startdate = new DateTimeAttribute(start, TimeZoneInfo.Local);
        microcredentialBO.brileren_enddate = new DateTimeAttribute(end, TimeZoneInfo.Local);

        microcredentialBO.Save();
      }
      catch (Exception ex)
      {
        // Any exception, including from Save, becomes an error message, so the success message
        // below is not added.
        result.AddErrorMessage("Unable to upsert microcredental: {0}", ex.Message);
      }

      if (result.IsValid)
      {
        result.AddInfoMessage(string.Format("Microcredental {0} successful!", update ? "update" : "creation"));
      }

      return result;
    }

    private Guid RetrieveContactIdFromSsouid(string ssouid)
    {
      QueryWrapper query = new QueryWrapper("contact", DataRequestExecutionOption.None);
      query.AppendFilter("brileren_ssouid", ssouid);
      ContactBusinessObject contact = query.ExecuteFirstOrNull<ContactBusinessObject>();

      // Returns Guid.Empty when no contact has that SSO uid.
      return contact?.contactid.Value ?? Guid.Empty;
    }
  }
}
