/*
 * Checks the generated help pages. The index must list the paged Country POST call with its
 * summary, and that call's own page must describe both paging parameters. An unknown help page
 * answers 404.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace Brileren.Api.Tests
{
    [Collection("api")]
    public class HelpPageTests
    {
        private readonly ApiHost api;

        public HelpPageTests(ApiHost api)
        {
            this.api = api;
        }

        [Fact]
        public async Task HelpListsTheDocumentedCallsAndEachCallPageShowsItsParameters()
        {
            var index = await api.Http.GetStringAsync("Help");
            // The route appears HTML-escaped in the index, so the ampersand is matched as &amp;.
            // The capture groups take the row's link and the summary cell that follows it.
            var row = Regex.Match(index, "<a href=\"(?<link>[^\"]+)\">POST api/v1.0/Country\\?pageSize=\\{pageSize\\}&amp;pageIndex=\\{pageIndex\\}</a></td>\\s*<td>(?<summary>[^<]*)</td>");
            Assert.True(row.Success);
            // The summary is compared as the page shows it, including its double space.
            Assert.Equal("This service gets an Country  data set", row.Groups["summary"].Value);

            var call = await api.Http.GetStringAsync(row.Groups["link"].Value);
            Assert.Contains("The number of records to retrieve per page", call);
            Assert.Contains("The page to retrieve", call);

            Assert.Equal(404, (int)(await api.Http.GetAsync("Help/Api/nonsense")).StatusCode);
        }
    }
}
