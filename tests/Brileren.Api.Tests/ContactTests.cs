/*
 * Tests the contact-facing calls: contact details, membership users, password reset, badges and
 * specialty credentials. Most tests log in as a sample user through ApiHost.Login and send the
 * token. A user may read or change only their own contact; asking for another user's gives 403. A
 * service token may name a contact by its SSO id instead of its contact id. Every test runs
 * against the one shared server, so changes one test makes are seen by the others. Expected values
 * are chosen to hold whichever test runs first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brileren.Api.Tests
{
    [Collection("api")]
    public class ContactTests
    {
        private const string Jamie = "jamie.lee@example.com";
        private const string JamieSso = "550a1d00-0000-4000-8000-000000000002";
        private readonly ApiHost api;

        public ContactTests(ApiHost api)
        {
            this.api = api;
        }

        /// <summary>
        /// Joins the named properties with " | ". A missing property casts to null and leaves an
        /// empty slot, keeping the positions of the others.
        /// </summary>
        private static string Fields(JToken item, params string[] names) => string.Join(" | ", names.Select(x => (string)item[x]));

        #region contactinfo

        // Another test blanks Alex's addresses: Jamie's are read, and only Jamie is updated.
        [Fact]
        public async Task ContactDetailsCarryTheMailingAddressWithItsLookups()
        {
            // The token comes from logging in as the same contact whose details are read, which
            // the server requires.
            var (status, contact) = await api.Get("api/v1.0/contactinfo?contactId=" + ApiHost.Jamie, await api.Login(Jamie));
            Assert.Equal(200, status);
            Assert.Equal("Lee | 1500 Marilla St | Dallas | 75201 | 57a7e000-0000-4000-8000-000000000003 | c0c0c0c0-0000-4000-8000-000000000001",
                Fields(contact, "LastName", "MailingLine1", "MailingCity", "MailingZip", "MailingStateProvinceId", "MailingCountryId"));
        }

        [Fact]
        public async Task UpdatedContactDetailsShowInALaterRead()
        {
            var token = await api.Login(Jamie);
            // The mailing fields equal the values the previous test reads, so rewriting them here
            // keeps that test passing in either order; only the phone and billing fields change.
            var form = new Dictionary<string, string>
            {
                ["contactId"] = ApiHost.Jamie, ["Email"] = Jamie, ["CellPhone"] = "469-555-0199",
                ["MailingLine1"] = "1500 Marilla St", ["MailingCity"] = "Dallas", ["MailingZip"] = "75201",
                ["MailingStateProvinceId"] = "57a7e000-0000-4000-8000-000000000003", ["MailingCountryId"] = "c0c0c0c0-0000-4000-8000-000000000001",
                ["BillingLine1"] = "55 Bloor St W", ["BillingCity"] = "Toronto", ["BillingZip"] = "M4W 1A5",
                ["BillingStateProvinceId"] = "57a7e000-0000-4000-8000-000000000002", ["BillingCountryId"] = "c0c0c0c0-0000-4000-8000-000000000002",
            };
            // A successful update answers a validation result with a single Info message and no
            // error.
            Assert.Equal(new[] { "Info: Contact updated successfully" }, ApiHost.Messages((await api.Post("api/v1.0/contactinfo", token, form: form)).Json));

            var (_, contact) = await api.Get("api/v1.0/contactinfo?contactId=" + ApiHost.Jamie, token);
            // Reading the contact again shows the new phone and billing values, so the update was
            // stored and not only acknowledged.
            Assert.Equal("469-555-0199 | 55 Bloor St W | Toronto | M4W 1A5 | 57a7e000-0000-4000-8000-000000000002 | c0c0c0c0-0000-4000-8000-000000000002",
                Fields(contact, "CellPhone", "BillingLine1", "BillingCity", "BillingZip", "BillingStateProvinceId", "BillingCountryId"));
        }

        [Fact]
        public async Task ContactInfoRefusesAnUnparseableIdAndAnotherUsersContact()
        {
            var token = await api.Login(Jamie);
            // An id that is not a GUID is rejected in the body as a validation error message.
            var (_, result) = await api.Post("api/v1.0/contactinfo", token, form: new Dictionary<string, string> { ["contactId"] = "not-a-guid" });
            Assert.Equal(new[] { "Error: Could not parse contact id." }, ApiHost.Messages(result));

            // Another user's contact is refused with 403 for both reading and updating, even with
            // a valid token.
            Assert.Equal(403, (await api.Get("api/v1.0/contactinfo?contactId=" + ApiHost.Alex, token)).Status);
            Assert.Equal(403, (await api.Post("api/v1.0/contactinfo", token, form: new Dictionary<string, string> { ["contactId"] = ApiHost.Alex })).Status);
        }

        #endregion

        #region membershipuser

        [Fact]
        public async Task MembershipUserByNameOrIdCarriesGroupsAndWebRoles()
        {
            // A user can be looked up by user name in the query, as here, or by id in the path, as
            // below. The result carries the user's groups and web roles, each with its name and
            // type.
            var (status, alex) = await api.Get("api/v1.0/membershipuser?userName=alex.morgan@example.com", await api.Login("alex.morgan@example.com"));
            Assert.Equal(200, status);
            Assert.Equal(ApiHost.Alex + " | Alex Morgan | alex.morgan@example.com", Fields(alex, "Id", "FriendlyName", "UserName"));
            Assert.Equal(new[] { "Members | User Group" }, alex["UserGroups"].Select(x => Fields(x, "Name", "Type")));
            Assert.Equal(new[] { "Portal User | Web Role" }, alex["UserRoles"].Select(x => Fields(x, "Name", "Type")));

            var (_, jamie) = await api.Get("api/v1.0/membershipuser/" + ApiHost.Jamie, await api.Login(Jamie));
            Assert.Equal(Jamie, (string)jamie["UserName"]);
            Assert.Equal(new[] { "Certified Professionals" }, jamie["UserGroups"].Select(x => (string)x["Name"]));
            // A user with no web roles gets an empty array rather than a missing property.
            Assert.Empty(jamie["UserRoles"]);
        }

        [Fact]
        public async Task MembershipUserRefusesAnotherUserAServiceAndThePagedAndChangedCalls()
        {
            var token = await api.Login("alex.morgan@example.com");
            // Each refusal is a 403. The first two ask for another user by name and by id. The
            // third sends a service token, which is refused even for a user that exists. The last
            // two use the paged listing and the updated-since listing, which a user token cannot
            // call.
            Assert.Equal(403, (await api.Get("api/v1.0/membershipuser?userName=" + Jamie, token)).Status);
            Assert.Equal(403, (await api.Get("api/v1.0/membershipuser/" + ApiHost.Jamie, token)).Status);
            Assert.Equal(403, (await api.Get("api/v1.0/membershipuser?userName=alex.morgan@example.com", await api.ServiceLogin())).Status);
            Assert.Equal(403, (await api.Get("api/v1.0/membershipuser?pageSize=10&pageIndex=0", token)).Status);
            Assert.Equal(403, (await api.Get("api/v1.0/membershipuser?updatedSince=2020-01-01&pageSize=10&pageIndex=0", token)).Status);
        }

        #endregion

        #region resetpassword

        // The mail folder outlives runs: only new files addressed to the address count.
        private async Task<List<string>> ResetAndCollectMail(string address)
        {
            // The server writes outgoing mail as files in this fixed folder. Files that existed
            // before the call are remembered so that only mail produced by this reset is
            // collected.
            const string folder = "/tmp/brileren-api/mail";
            var before = new HashSet<string>(Directory.GetFiles(folder));
            // The address is escaped because it goes in the query string.
            var (status, answer) = await api.Post("api/v1.0/resetpassword?emailAddress=" + Uri.EscapeDataString(address));
            Assert.Equal(200, status);
            // The answer is the same sentence whether or not the address belongs to an account.
            Assert.Equal("If the provided address corresponded with an account, instructions for resetting the password have been emailed.", (string)answer);
            // A file counts only if one of its lines is exactly a To: header for this address.
            // Multiline mode and the optional \r let this match files with LF or CRLF line ends.
            return Directory.GetFiles(folder).Where(f => !before.Contains(f)).Select(File.ReadAllText)
                .Where(text => Regex.IsMatch(text, "^To: " + Regex.Escape(address) + "\r?$", RegexOptions.Multiline)).ToList();
        }

        [Fact]
        public async Task ResetPasswordMailsTheResetLinkAndKeepsTheUserName()
        {
            var mail = Assert.Single(await ResetAndCollectMail("sam.rivera@example.com"));
            // The mail must contain a password reset link with both an id and a temp query value.
            Assert.Matches(@"https://portal\.brileren\.example/Profile/PasswordReset/PasswordReset\.aspx\?id=[^&\s]+&temp=\S+", mail);
            var (_, sam) = await api.Get("api/v1.0/membershipuser?userName=sam.rivera@example.com", await api.Login("sam.rivera@example.com"));
            // The reset leaves the account's user name unchanged.
            Assert.Equal("sam.rivera@example.com", (string)sam["UserName"]);
        }

        [Fact]
        public async Task ResetPasswordForAnUnknownAddressAnswersTheSameAndMailsNothing()
        {
            // A fresh random address matches no account and no earlier mail file, so the call must
            // produce no mail at all.
            Assert.Empty(await ResetAndCollectMail("nobody-" + Guid.NewGuid().ToString("N") + "@example.com"));
        }

        #endregion

        #region badge

        [Fact]
        public async Task BadgesOfTheContactForUserAndServiceTokensButNotAnotherUser()
        {
            // A user token may read the badges of its own contact; the credential name and the
            // certification and end dates come back on the one badge.
            var (status, badges) = await api.Get("api/v1.0/badge?contactId=" + ApiHost.Alex, await api.Login("alex.morgan@example.com"));
            Assert.Equal(200, status);
            Assert.Equal("Alex | Morgan | alex.morgan@example.com | Brileren Certified Professional Badge",
                Fields(Assert.Single(badges), "FirstName", "LastName", "EmailAddress", "Credential"));
            Assert.Equal(new DateTime(2024, 3, 1), (DateTime)badges[0]["InitialCertificationDate"]);
            Assert.Equal(new DateTime(2027, 2, 28), (DateTime)badges[0]["EndDate"]);

            var service = await api.ServiceLogin();
            // With a service token the contact is named by its SSO id. A GUID that matches no
            // contact gives an empty list, not an error.
            var (_, byService) = await api.Get("api/v1.0/badge?contactId=" + ApiHost.AlexSso, service);
            Assert.Equal("Brileren Certified Professional Badge", (string)Assert.Single(byService)["Credential"]);
            Assert.Empty((await api.Get("api/v1.0/badge?contactId=" + Guid.NewGuid(), service)).Json);

            var jamie = await api.Login(Jamie);
            // A contact without badges gets an empty list, while asking for another user's badges
            // gives 403.
            Assert.Empty((await api.Get("api/v1.0/badge?contactId=" + ApiHost.Jamie, jamie)).Json);
            Assert.Equal(403, (await api.Get("api/v1.0/badge?contactId=" + ApiHost.Alex, jamie)).Status);
        }

        #endregion

        #region specialtycredential

        /// <summary>
        /// Every argument goes in the query string, with dates written as year-month-day. The POST
        /// itself has an empty body because ApiHost.Request adds one when no form is given.
        /// </summary>
        private Task<(int Status, JToken Json)> Upsert(string token, string contactId, string type, DateTime start, DateTime end) =>
            api.Post($"api/v1.0/specialtycredential?contactId={contactId}&specialtyCredentialType={type}&startDate={start:yyyy-MM-dd}&endDate={end:yyyy-MM-dd}", token);

        [Fact]
        public async Task SpecialtyCredentialsListTheContactsActiveOnes()
        {
            var (status, list) = await api.Get("api/v1.0/specialtycredential?contactId=" + ApiHost.Alex, await api.Login("alex.morgan@example.com"));
            Assert.Equal(200, status);
            // MicrocredentalType and Status are the property names the server uses.
            Assert.Equal("People Analytics | Active", Fields(Assert.Single(list), "MicrocredentalType", "Status"));
            Assert.Equal(new DateTime(2025, 1, 1), (DateTime)list[0]["StartDate"]);
            Assert.Equal(new DateTime(2027, 1, 1), (DateTime)list[0]["EndDate"]);
        }

        [Fact]
        public async Task SpecialtyCredentialUpsertCreatesANewTypeThenUpdatesTheNewest()
        {
            var (token, today) = (await api.Login(Jamie), DateTime.Today);
            // The first upsert for a type the contact lacks creates a credential.
            Assert.Equal(new[] { "Info: Microcredental creation successful!" },
                ApiHost.Messages((await Upsert(token, ApiHost.Jamie, "InclusionDiversity", today, today.AddYears(2))).Json));
            // A service names the contact by its ssouid and updates the same credential.
            var service = await api.ServiceLogin();
            // The second upsert for the same type, sent by a service and naming the contact by SSO
            // id, updates that credential instead of adding one.
            Assert.Equal(new[] { "Info: Microcredental update successful!" },
                ApiHost.Messages((await Upsert(service, JamieSso, "InclusionDiversity", today.AddMonths(1), today.AddYears(3))).Json));

            var (_, list) = await api.Get("api/v1.0/specialtycredential?contactId=" + JamieSso, service);
            // The type sent as InclusionDiversity is listed under its display name. Single with
            // the predicate asserts that exactly one credential of that type exists after both
            // calls.
            var credential = Assert.Single(list, x => (string)x["MicrocredentalType"] == "Inclusion & Diversity");
            // Only the date part is compared, since the returned value may carry a time of day.
            Assert.Equal(today.AddMonths(1), ((DateTime)credential["StartDate"]).Date);
            Assert.Equal(today.AddYears(3), ((DateTime)credential["EndDate"]).Date);
        }

        [Fact]
        public async Task SpecialtyCredentialRulesAnswerTheirMessagesAndAnotherUserIsRefused()
        {
            var (token, today) = (await api.Login(Jamie), DateTime.Today);
            // Each rule answers its own error message with no Info, as the three cases show. The
            // cases are an unknown type name, an end date of yesterday, and an end date equal to
            // the start date.
            Assert.Equal(new[] { "Error: Unable to locate appropriate microcredential type - NoSuchType ." },
                ApiHost.Messages((await Upsert(token, ApiHost.Jamie, "NoSuchType", today, today.AddYears(1))).Json));
            Assert.Equal(new[] { "Error: Unable to create microcredental with an end date in the past." },
                ApiHost.Messages((await Upsert(token, ApiHost.Jamie, "PeopleAnalytics", today.AddYears(-2), today.AddDays(-1))).Json));
            Assert.Equal(new[] { "Error: Unable to create microcredental where the end date is equal to or before the start date." },
                ApiHost.Messages((await Upsert(token, ApiHost.Jamie, "PeopleAnalytics", today.AddYears(1), today.AddYears(1))).Json));

            // Creating or listing credentials for another user's contact is refused with 403
            // before any rule is checked.
            Assert.Equal(403, (await Upsert(token, ApiHost.Alex, "PeopleAnalytics", today, today.AddYears(1))).Status);
            Assert.Equal(403, (await api.Get("api/v1.0/specialtycredential?contactId=" + ApiHost.Alex, token)).Status);
        }

        #endregion
    }
}
