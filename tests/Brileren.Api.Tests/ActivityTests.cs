/*
 * Tests the activity search endpoint in the shared server. Each query goes through Search, which
 * expects status 200 and returns the JSON array. The tests compare the ActivityId values it
 * returns as one space-separated string. Numbers keeps the order the server returned, so order and
 * paging tests depend on it. The filter test sorts the ids first, so only which activities came
 * back matters there.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brileren.Api.Tests
{
    /// <summary>
    /// Activity search. The active, non-adhoc sample classes: 100101 (Chicago, Classroom), 100102 (Toronto, Webinar),
    /// 100103 (Dallas, Conference) and 100106 (Chicago, Classroom); 100104 is adhoc and 100105 inactive.
    /// </summary>
    [Collection("api")]
    public class ActivityTests
    {
        private readonly ApiHost api;

        public ActivityTests(ApiHost api)
        {
            this.api = api;
        }

        /// <summary>
        /// The method is a string so one test can send the same query as GET or POST; the request
        /// gets no login token, only the default security key header that ApiHost.Request adds.
        /// </summary>
        private async Task<JToken> Search(string method, string query)
        {
            var (status, json) = await api.Send(api.Request(new HttpMethod(method), "api/v1.0/activity?" + query));
            Assert.Equal(200, status);
            return json;
        }

        /// <summary>
        /// Keeps the server's order; an item without ActivityId contributes an empty entry between
        /// spaces rather than failing.
        /// </summary>
        private static string Numbers(JToken activities) => string.Join(" ", activities.Select(x => (string)x["ActivityId"]));

        [Fact]
        public async Task SearchListsActiveNonAdhocClassesWithProviderPlaceAndCredits()
        {
            var activities = await Search("GET", "");
            // Fixes the server's default order for an unsorted, unpaged search. That order is not
            // ascending by id, and the paging cases below rely on it.
            Assert.Equal("100106 100103 100102 100101", Numbers(activities));
            var webinar = activities.Single(x => (string)x["ActivityId"] == "100102");
            // Reads eight properties of the one webinar and joins them with "|".
            // LocationDescription holds the address lines separated by "\n", so a change in
            // address formatting shows up here.
            Assert.Equal("Leading Through Change Webinar|Midwest HR Institute|6.5|Webinar|Priya Natarajan|Ontario|Canada|255 Front St W\nToronto, Ontario M5V 2W6\nCanada",
                string.Join("|", new[] { "ActivityName", "Provider", "Pdc", "ActivityFormat", "Speaker", "StateLocation", "CountryLocation", "LocationDescription" }.Select(x => (string)webinar[x])));

            // A POST with the same empty query must give the same ids in the same order as the
            // GET.
            Assert.Equal(Numbers(activities), Numbers(await Search("POST", "")));
        }

        [Theory]
        [InlineData("GET", "activityBeginDate=2025-06-01", "100102 100103 100106")]
        [InlineData("GET", "activityEndDate=2025-06-30", "100101 100102")]
        [InlineData("GET", "functionalArea=d0a1a000-0000-4000-8000-000000000003", "100103")]
        [InlineData("GET", "compentency=410920001", "100102 100106")]
        [InlineData("POST", "competency=c0e7e000-0000-4000-8000-000000000001", "100101 100103")]
        [InlineData("GET", "activityFormat=410920000", "100101 100106")]
        [InlineData("GET", "country=c0c0c0c0-0000-4000-8000-000000000002", "100102")]
        [InlineData("GET", "state=57a7e000-0000-4000-8000-000000000001", "100101 100106")]
        [InlineData("GET", "provider=9a0f1de0-0000-4000-8000-000000000002", "100102 100106")]
        [InlineData("GET", "keyword=whitfield", "100101 100106")]
        public async Task EachFilterNarrowsTheSearch(string method, string filter, string expected)
        {
            var activities = await Search(method, filter);
            // Sorting the ids before joining makes this check only which activities match each
            // filter, not their order.
            Assert.Equal(expected, string.Join(" ", activities.Select(x => (string)x["ActivityId"]).OrderBy(x => x)));
        }

        /// <summary>
        /// The first case shows that pageIndex counts from zero. With the default order 100106
        /// 100103 100102 100101, page 1 of size 3 skips three items and leaves only 100101. The
        /// second case sorts by StartDate descending and takes page 1 of size 2, the third and
        /// fourth items.
        /// </summary>
        [Theory]
        [InlineData("GET", "pageSize=3&pageIndex=1", "100101")]
        [InlineData("GET", "sortAttribute=StartDate&sortDirection=Descending&pageSize=2&pageIndex=1", "100102 100101")]
        [InlineData("POST", "sortAttribute=EndDate", "100101 100102 100103 100106")]
        public async Task SearchSortsByAnyActivityPropertyAndPages(string method, string query, string expected)
        {
            Assert.Equal(expected, Numbers(await Search(method, query)));
        }

        [Fact]
        public async Task OneActivityByItsClassNumberWithTheThreeLineAddress()
        {
            // Single also asserts that exactly one activity comes back for the class number.
            var activity = (await Search("GET", "activityId=100101")).Single();
            Assert.Equal("Strategic Workforce Planning - Spring", (string)activity["ActivityName"]);
            Assert.Equal("200 W Adams St\nFloor 3\nChicago, Illinois 60606\nUnited States", (string)activity["LocationDescription"]);

            // An unknown number and an adhoc class both give an empty array with status 200 rather
            // than an error status, since Search has already asserted 200.
            Assert.Empty(await Search("GET", "activityId=999999"));
            Assert.Empty(await Search("GET", "activityId=100104"));
        }
    }
}
