// Stand-in for the Brileren sign-in (SSO) service: checks a username and password against the
// "accounts" of the CRM data file and answers the account's person id (a contact's brileren_ssouid).
using System;
using System.Linq;
using Belvidex.Adapters.Platform.Core;
using Belvidex.Components.Brileren.Integration.BrilerenApiModels;

namespace Belvidex.Components.Brileren.Integration.BrilerenApiModels
{
    public class BrilerenLoginResultModel
    {
        public string personuuid { get; set; }
    }
}

namespace Belvidex.Components.Brileren.Integration
{
    public class BrilerenApiService
    {
        private static readonly BrilerenApiService current = new BrilerenApiService();

        public static BrilerenApiService Current
        {
            get { return current; }
        }

        public BrilerenLoginResultModel LogInUser(string username, string password)
        {
            var account = CrmStore.Current.Accounts.FirstOrDefault(a => string.Equals((string)a["username"], username, StringComparison.OrdinalIgnoreCase)
                                                                        && (string)a["password"] == password);
            return account == null ? null : new BrilerenLoginResultModel { personuuid = (string)account["personuuid"] };
        }
    }
}
