/*
 * Exercises the API's authentication and reference-data endpoints end to end through a shared
 * ApiHost, which logs users or a service in, sends GET and POST requests and returns each
 * response's status code with its parsed JSON. A token from Login or ServiceLogin is passed to
 * later calls through the helper's token argument, the query string or a form field. Security-key
 * checks, paged reference lists and picklist metadata are tested with calls that pass no token.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Brileren.Api.Tests
{
    /// <summary>
    /// The xUnit "api" collection supplies the ApiHost instance through the constructor and keeps
    /// these tests from running in parallel with the other classes in that collection.
    /// </summary>
    [Collection("api")]
    public class LoginAndReferenceTests
    {
        private readonly ApiHost api;

        public LoginAndReferenceTests(ApiHost api)
        {
            this.api = api;
        }

        [Fact]
        public async Task UserLoginGivesATokenThatALaterCallAccepts()
        {
            // A failed login answers the literal string "UNAUTHORIZED" instead of a token, so the
            // check is on that value rather than on a status code.
            var token = await api.Login("alex.morgan@example.com");
            Assert.NotEqual("UNAUTHORIZED", token);

            var (status, contact) = await api.Get("api/v1.0/contactinfo?contactId=" + ApiHost.Alex, token);
            Assert.Equal(200, status);
            Assert.Equal("Morgan", (string)contact["LastName"]);

            // A wrong password and an unknown address must both give the same refusal.
            Assert.Equal("UNAUTHORIZED", await api.Login("alex.morgan@example.com", "wrong"));
            Assert.Equal("UNAUTHORIZED", await api.Login("nobody@example.com"));
        }

        [Fact]
        public async Task TokenInTheQueryStringOrTheFormIsAcceptedAndAGarbledOneRefused()
        {
            var token = await api.Login("alex.morgan@example.com");
            // EscapeDataString keeps any reserved characters in the token from changing the
            // meaning of the query string.
            var (status, _) = await api.Get("api/v1.0/contactinfo?contactId=" + ApiHost.Alex + "&token=" + System.Uri.EscapeDataString(token));
            Assert.Equal(200, status);

            var (formStatus, certification) = await api.Post("api/v1.0/certification?contactId=" + ApiHost.Alex, form: new Dictionary<string, string> { ["token"] = token });
            Assert.Equal(200, formStatus);
            Assert.NotNull(certification["certificationDetails"]);

            // Keeping the first 20 characters and appending "x" gives a token of similar form that
            // is no longer valid; both it and a missing token give 403, not the 500 used for
            // security-key failures.
            Assert.Equal(403, (await api.Get("api/v1.0/contactinfo?contactId=" + ApiHost.Alex, token.Substring(0, 20) + "x")).Status);
            Assert.Equal(403, (await api.Get("api/v1.0/contactinfo?contactId=" + ApiHost.Alex)).Status);
        }

        [Fact]
        public async Task ServiceLoginReachesContactsByTheirSsoId()
        {
            var token = await api.ServiceLogin();

            var (status, contact) = await api.Get("api/v1.0/contactinfo?contactId=" + ApiHost.AlexSso, token);
            Assert.Equal(200, status);
            Assert.Equal(ApiHost.Alex, (string)contact["contactId"]);

            // A service id that is not registered gets the same "UNAUTHORIZED" body as a failed
            // user login, read here from the POST's JSON.
            var (_, unknown) = await api.Post("api/v1.0/login", form: new Dictionary<string, string> { ["context"] = "Service", ["serviceid"] = "5e4f1ce0-0000-4000-8000-0000000000ff" });
            Assert.Equal("UNAUTHORIZED", (string)unknown);
        }

        [Fact]
        public async Task MissingWrongOrTooNarrowSecurityKeyIsRefused()
        {
            // key: null sends no security key; the API answers 500 with an ExceptionMessage rather
            // than 401 or 403, and a malformed key fares the same.
            var (missing, json) = await api.Post("api/v1.0/country?pageSize=10&pageIndex=0", key: null);
            Assert.Equal(500, missing);
            Assert.Equal("The supplied securityKey is invalid", (string)json["ExceptionMessage"]);
            Assert.Equal(500, (await api.Post("api/v1.0/country?pageSize=10&pageIndex=0", key: "not-a-key")).Status);

            // This key's access paths cover the country list only.
            Assert.Equal(200, (await api.Post("api/v1.0/country?pageSize=10&pageIndex=0", key: "sample-country-key-1a2b")).Status);
            Assert.Equal(500, (await api.Post("api/v1.0/state?pageSize=10&pageIndex=0", key: "sample-country-key-1a2b")).Status);
        }

        [Fact]
        public async Task ReferenceListsAnswerActiveRecordsPaged()
        {
            var (_, countries) = await api.Post("api/v1.0/country?pageSize=10&pageIndex=0");
            Assert.Equal(new[] { "United States", "Canada" }, countries.Select(x => (string)x["Name"]));
            // With pageSize=1 and pageIndex=1 one record is skipped and the second is returned;
            // United States comes first, so the single result is the Canada entry's id.
            var (_, secondPage) = await api.Post("api/v1.0/country?pageSize=1&pageIndex=1");
            Assert.Equal("c0c0c0c0-0000-4000-8000-000000000002", (string)secondPage.Single()["Id"]);

            Assert.Equal(3, (await api.Get("api/v1.0/competency?pageSize=10&pageIndex=0")).Json.Count());
            Assert.Contains("Illinois", (await api.Post("api/v1.0/state?pageSize=10&pageIndex=0")).Json.Select(x => (string)x["Name"]));
            Assert.Contains("Brileren Learning", (await api.Post("api/v1.0/provider?pageSize=10&pageIndex=0")).Json.Select(x => (string)x["Name"]));
            Assert.Contains("Workplace", (await api.Post("api/v1.0/pdcfuntionalarea?pageSize=10&pageIndex=0")).Json.Select(x => (string)x["Name"]));
        }

        [Fact]
        public async Task MetadataAnswersPicklistOptionsPaged()
        {
            // pageIndex=1 with pageSize=2 skips the first two options and returns the third and
            // fourth.
            var (_, options) = await api.Post("api/v1.0/metadata?entityName=belvidex_class&fieldName=belvidex_programtype&pageSize=2&pageIndex=1");
            Assert.Equal(new[] { "Conference", "Webinar" }, options.Select(x => (string)x["Name"]));
            Assert.Equal(410920006, (int)options[0]["Value"]);

            // A field with no options yields an empty array rather than an error.
            Assert.Empty((await api.Post("api/v1.0/metadata?entityName=belvidex_class&fieldName=belvidex_name&pageSize=10&pageIndex=0")).Json);
        }
    }
}
