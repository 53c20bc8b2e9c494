/*
 * Handles a form-posted login and returns either an auth token string or the literal
 * "UNAUTHORIZED". Form fields are read with empty defaults, and the context defaults to User. A
 * Service context with a parsable service id is checked against Security.ApiServices. Otherwise
 * the username and password go to the Brileren API through LoginUser, the returned person uuid is
 * resolved to a contact by GetContact, and CreateLogin writes a login-attempt record. The token is
 * built from the resolved id, the context and an expiry GetDurationMinutes ahead.
 */
namespace Belvidex.Applications.Brileren.Api.Controllers
{
  using System;
  using System.Linq;
  using System.Net.Http;
  using System.Threading.Tasks;
  using System.Web.Http;
  using Belvidex.Adapters.Platform.Core;
  using Belvidex.Components.Crm.BusinessObjects;
  using Belvidex.Components.Crm.BusinessObjects.Logging;
  using Belvidex.Components.Crm.Integration;
  using Belvidex.Components.Crm.Web.Authentication;
  using Belvidex.Components.Brileren.BusinessObjects.Administration;
  using Belvidex.Components.Brileren.BusinessObjects.Customer;
  using Belvidex.Components.Brileren.Integration;
  using Belvidex.Components.Brileren.Integration.BrilerenApiModels;
  using Newtonsoft.Json;

  public class LoginController : ApiController
    {
      // POST api/v1.0/login
      [HttpPost]
      public string AuthenticateUser()
        {
        // Blocks on the async form read through .Result; every field below is taken from this one
        // collection.
        System.Collections.Specialized.NameValueCollection data = this.Request.Content.ReadAsFormDataAsync().Result;

        string username = string.Empty;
        if (data.AllKeys.Contains("username"))
          {
          username = data["username"];
          }

        // Logs only whether the security key header is present, never its value, so requests are
        // traced even when the key check that follows rejects them.
        Trace.Current.LogMessage(String.Format("Endpoint reached. {0} | '{1}'", username, String.IsNullOrEmpty(System.Web.HttpContext.Current.Request.Headers["BelvidexSecurityKey"]) ? "NO_KEY" : "KEY_SUPPLIED"));

        Security.ValidateSecurityKey("The supplied securityKey is invalid");

        string password = string.Empty;
        if (data.AllKeys.Contains("password"))
          {
          password = data["password"];
          }

        string deviceType = string.Empty;
        if (data.AllKeys.Contains("devicetype"))
          {
          deviceType = data["devicetype"];
          }

        string appVersion = string.Empty;
        if (data.AllKeys.Contains("appversion"))
          {
          appVersion = data["appversion"];
          }

        AuthorizationHelper.TokenContext context = AuthorizationHelper.TokenContext.User;
        if (data.AllKeys.Contains("context"))
          {
          // The match is case-insensitive; an unrecognised value makes TryParse set context to the
          // enum's default (zero) value.
          Enum.TryParse<AuthorizationHelper.TokenContext>(data["context"], true, out context);
          }

        string serviceId = string.Empty;
        if (data.AllKeys.Contains("serviceid"))
          {
          serviceId = data["serviceid"];
          }

        try
          {
          ContactBusinessObject contact = null;
          Guid id = Guid.Empty;
          // Both conditions are needed, so a Service context with a missing or malformed serviceid
          // falls into the user/password branch, and its token still carries the Service context.
          if (context == AuthorizationHelper.TokenContext.Service && Guid.TryParse(serviceId, out id))
            {
            // The id is accepted only if it equals Item1 of some ApiServices value; contact stays
            // null on this path and is not needed.
            if (!Security.ApiServices.Values.Any(x => x.Item1 == id))
              {
              return "UNAUTHORIZED";
              }

            Trace.Current.LogMessage(string.Format("Service found, generating token {0}.", id));
            }
          else
            {
            // LoginUser returns null on any failure, which leaves contact null and ends in
            // "UNAUTHORIZED" below.
            BrilerenLoginResultModel result = this.LoginUser(username, password);
            if (result != null)
              {
              Trace.Current.LogMessage(string.Format("User {0} logged in.", username));
              // The SSO person uuid from the login result is matched against the contact's
              // brileren_ssouid.
              contact = GetContact(result.personuuid);
              if (contact != null)
                {
                id = contact.Id;
                }
              }

            if (contact == null)
              {
              Trace.Current.LogMessage(string.Format("Unable to locate contact {0}.", username));
              return "UNAUTHORIZED";
              }

            Trace.Current.LogMessage(string.Format("Contact found, generating token {0}.", username));

            // Parallel.Invoke waits for its single action, so the attempt record is written before
            // the token is made. CreateLogin catches its own exceptions, so a failed save never
            // blocks the login.
            Parallel.Invoke(
                    () => this.CreateLogin(contact.Id, contact.emailaddress2_displayvalue, deviceType, appVersion, true));
            }

          // Uses local time; with 10080 minutes the token expires seven days after the call.
          DateTime expiryDateTime = DateTime.Now.AddMinutes(GetDurationMinutes());
          string authToken = AuthorizationHelper.GetAuthToken(id, expiryDateTime, context);
          Trace.Current.LogMessage(string.Format("Token generated. {0} | {1}", context.ToString(), id));
          return authToken;
          }
        catch (Exception ex)
          {
          // Any exception from lookup or token generation is logged with type, message and stack
          // trace, and answered with the same "UNAUTHORIZED" string as a bad login.
          string message = "Attempting to login in through API, for user: " + username + " failed with exception: " + ex.GetType().FullName + ": " + ex.Message + Environment.NewLine + ex.StackTrace;
          Trace.Current.LogMessage(message);
          return "UNAUTHORIZED";
          }
        }

      /// <summary>
      /// Builds one login-attempt entity from the arguments and saves it. The contact lookup is set
      /// only for a non-empty contactId, and any exception is logged and swallowed.
      /// </summary>
      private void CreateLogin(Guid contactId, string username, string deviceType, string appVersion, bool success)
        {
        try
          {
          // Create login attempt record
          LoginAttemptBusinessObject login = LoginAttemptBusinessObject.Create<LoginAttemptBusinessObject>();
          login.brileren_name = username;
          login.brileren_sucess = success;
          login.brileren_timestamp = new DateTimeAttribute(DateTime.Now, TimeZoneInfo.Local);
          login.brileren_appversion = appVersion;
          login.brileren_devicetype = deviceType;

          if (contactId != Guid.Empty)
            {
            login.brileren_contactid = contactId;
            }

          login.Save();
          }
        catch (Exception ex)
          {
          string message = "Attempting to log API Authentication: " + username + " failed with exception: " + ex.GetType().FullName + ": " + ex.Message + Environment.NewLine + ex.StackTrace;
          Trace.Current.LogMessage(message);
          }
        }

      /// <summary>
      /// Returns the first active, unmerged contact whose brileren_ssouid equals ssoId, or null for
      /// a blank ssoId or no match.
      /// </summary>
      public static ContactBusinessObject GetContact(string ssoId)
        {
        if (!string.IsNullOrWhiteSpace(ssoId))
          {
          QueryWrapper query = new QueryWrapper("contact", DataRequestExecutionOption.None);
          query.AppendFilter("brileren_ssouid", ssoId);
          query.AppendFilter("merged", false);
          query.AppendFilter("statecode", "Active");

          query.Columns = new string[] { "contactid", "emailaddress2", "brileren_ssouid" };

          ContactBusinessObject contact = query.ExecuteFirstOrNull<ContactBusinessObject>();
          if (contact != null)
            {
            return contact;
            }
          }

        return null;
        }

      /// <summary>
      /// Returns null both when BrilerenApiService.Current is null and when LogInUser throws; the
      /// exception is only logged.
      /// </summary>
      private BrilerenLoginResultModel LoginUser(string username, string password)
        {
        BrilerenApiService api = Belvidex.Components.Brileren.Integration.BrilerenApiService.Current;
        if (api != null)
          {
          try
            {
            return api.LogInUser(username, password);
            }
          catch (Exception ex)
            {
            string message = "Attempting to login in through API, for user: " + username + " failed with exception: " + ex.GetType().FullName + ": " + ex.Message + Environment.NewLine + ex.StackTrace;
            Trace.Current.LogMessage(message);
            return null;
            }
          }

        return null;
        }

      /// <summary>
      /// 10080 minutes is 7 × 24 × 60, seven days.
      /// </summary>
      private int GetDurationMinutes()
        {
        return 10080;
        }

      /// <summary>
      /// True when any contact has emailaddress2 equal to username and brileren_contactlocked set;
      /// Convert.ToBoolean(1) yields true.
      /// </summary>
      private bool isUserNameLocked(string username)
        {
        QueryWrapper query = new QueryWrapper("contact", DataRequestExecutionOption.None);
        query.AppendFilter("emailaddress2", username);
        query.AppendFilter("brileren_contactlocked", Convert.ToBoolean(1));

        return query.ExecuteExists();
        }
    }
}
