/*
 * Tests the certification summary and the PDC endpoint, which lists, upserts, claims, denies,
 * deletes, inserts and uploads against contacts' registrations, all through the shared ApiHost.
 * The Pdc helper sends a request to api/v1.0/pdc with a hand-built query and reduces the JSON
 * answer to ApiHost's message strings, which most assertions compare exactly, so message order and
 * wording matter. Upsert and Entry build those queries: Upsert for class registrations and adhoc
 * entries, Entry from a valid per-kind template with a few fields overridden. Results of inserts
 * are found by activity name and start date rather than by list position.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brileren.Api.Tests
{
    /// <summary>
    /// Certification and PDC jobs. Alex's PDC list is only read; changes go to Jamie (cycle 2025-01-01 to 2028-01-01).
    /// </summary>
    [Collection("api")]
    public class PdcTests
    {
        /// <summary>
        /// Jamie's SSO id, used where a service login must name Jamie instead of her contact id.
        /// </summary>
        private const string JamieSso = "550a1d00-0000-4000-8000-000000000002";
        /// <summary>
        /// Id of Alex's organization PDC, read in the list test and used as the upload target.
        /// </summary>
        private const string AlexOrganizationPdc = "cea00000-0000-4000-8000-000000000003";
        // Robin has a certification without a type, one organization PDC and no attended class.
        private const string RobinSso = "550a1d00-0000-4000-8000-000000000004";
        private readonly ApiHost api;

        public PdcTests(ApiHost api)
        {
            this.api = api;
        }

        /// <summary>
        /// Defaults to POST, the verb used here for upserts, claims, denials and inserts; DELETE is
        /// passed for deletions. The status is dropped, so a failure shows up only as a different
        /// message list.
        /// </summary>
        private async Task<List<string>> Pdc(string query, string token, HttpMethod method = null) =>
            ApiHost.Messages((await api.Send(api.Request(method ?? HttpMethod.Post, "api/v1.0/pdc?" + query, token))).Json);

        /// <summary>
        /// Every field is always sent, empty when not given, in this fixed order, and speaker is
        /// always empty.
        /// </summary>
        private static string Upsert(string contactId, string startDate, string endDate, string activityName = "", string providerName = "", string earnedPdc = "", string programType = "") =>
            "contactId=" + contactId + "&startDate=" + startDate + "&endDate=" + endDate + "&activityName=" + activityName + "&providerName=" + providerName +
            "&earnedPdc=" + earnedPdc + "&programType=" + programType + "&speaker=";

        /// <summary>
        /// Parses StartDate with the invariant culture so comparisons with dates from Entry don't
        /// depend on the machine's locale.
        /// </summary>
        private static DateTime Start(JToken pdc) => DateTime.Parse((string)pdc["StartDate"], CultureInfo.InvariantCulture);

        [Fact]
        public async Task CertificationSummaryShowsTheActiveCertificationWithEligiblePdcsCappedByTheTypeMaximums()
        {
            var token = await api.Login("alex.morgan@example.com");
            var (status, summary) = await api.Post("api/v1.0/certification?contactId=" + ApiHost.Alex, token);
            Assert.Equal(200, status);
            // Alex's 2021-2024 certification expires first but is inactive: the active one is shown.
            Assert.Equal(new DateTime(2024, 3, 1), (DateTime)summary["certificationDetails"]["StartDate"]);
            Assert.Equal("Brileren Certified Professional Active", summary["certificationDetails"]["CertificationType"] + " " + summary["certificationDetails"]["Status"]);
            // Each pair is earned over eligible; the second type's 35.00 earned is capped at 30.00
            // eligible, while the others equal their earned amounts.
            Assert.Equal(new[] { "42.50/42.50", "35.00/30.00", "10.00/10.00", "5.00/5.00" }, summary["pdcs"].Select(x => x["pdcsEarned"] + "/" + x["eligiblePdcsEarned"]));

            // A service token naming Alex by SSO id gets the same active certification.
            var (_, byService) = await api.Post("api/v1.0/certification?contactId=" + ApiHost.AlexSso, await api.ServiceLogin());
            Assert.Equal(new DateTime(2024, 3, 1), (DateTime)byService["certificationDetails"]["StartDate"]);
            // Sam has no certification, so certificationDetails is present as JSON null rather
            // than an error.
            Assert.Equal(JTokenType.Null, (await api.Post("api/v1.0/certification?contactId=" + ApiHost.Sam, await api.Login("sam.rivera@example.com"))).Json["certificationDetails"].Type);
            // Robin's certification has no type, and the summary fails with 500 instead of
            // returning partial data.
            Assert.Equal(500, (await api.Post("api/v1.0/certification?contactId=" + RobinSso, await api.ServiceLogin())).Status);
            // Alex's token cannot read Jamie's certification.
            Assert.Equal(403, (await api.Post("api/v1.0/certification?contactId=" + ApiHost.Jamie, token)).Status);
        }

        [Fact]
        public async Task PdcListShowsTheCycleForTheContactOrAServiceAndNoOneElse()
        {
            var token = await api.Login("alex.morgan@example.com");
            var (status, list) = await api.Get("api/v1.0/pdc?contactId=" + ApiHost.Alex, token);
            Assert.Equal(200, status);
            // Alex's list holds three PDCs, two class registrations and one organization PDC, each
            // checked below.
            Assert.Equal(3, list.Count());
            var spring = list.Single(x => (string)x["ActivityId"] == "100101");
            // Fields are joined with '|' so one string compares activity, provider, speaker,
            // format, earned PDC and claimed state at once.
            Assert.Equal("Strategic Workforce Planning - Spring|Brileren Learning|Dana Whitfield|Classroom|3.0|True",
                string.Join("|", new[] { "ActivityName", "Provider", "Speaker", "ActivityFormat", "EarnedPdc", "Claimed" }.Select(x => (string)spring[x])));
            var webinar = list.Single(x => (string)x["ActivityId"] == "100102");
            Assert.False((bool)webinar["Claimed"]);
            Assert.True((bool)webinar["IsImported"]);
            var organization = list.Single(x => (string)x["PdcId"] == AlexOrganizationPdc);
            Assert.Equal("Advance Your Organization 5.00", organization["Type"] + " " + organization["EarnedPdc"]);

            var (_, byService) = await api.Get("api/v1.0/pdc?contactId=" + ApiHost.AlexSso, await api.ServiceLogin());
            // Comparing the PdcId sequences also checks that the service sees them in the same
            // order.
            Assert.Equal(list.Select(x => (string)x["PdcId"]), byService.Select(x => (string)x["PdcId"]));
            var (_, robins) = await api.Get("api/v1.0/pdc?contactId=" + RobinSso, await api.ServiceLogin());
            // Robin's only PDC is the organization one, since Robin attended no class.
            Assert.Equal("cea00000-0000-4000-8000-000000000005", (string)Assert.Single(robins)["PdcId"]);
            // Jamie's token is refused on Alex's list.
            Assert.Equal(403, (await api.Get("api/v1.0/pdc?contactId=" + ApiHost.Alex, await api.Login("jamie.lee@example.com"))).Status);
        }

        /// <summary>
        /// Each row's expected text is the first word of each activity name in the order returned:
        /// by start date when no sort is given, otherwise by the named attribute. With pageSize=2
        /// and pageIndex=1 the first two of the three are skipped, leaving only "Leading".
        /// </summary>
        [Theory]
        [InlineData("", "Organization Strategic Leading")]
        [InlineData("&sortAttribute=ActivityName&sortDirection=Descending", "Strategic Organization Leading")]
        [InlineData("&sortAttribute=endDate&sortDirection=Descending", "Leading Strategic Organization")]
        [InlineData("&pageSize=2&pageIndex=1", "Leading")]
        public async Task PdcListSortsByStartDateOrTheGivenAttributeAndPages(string query, string firstWords)
        {
            var (_, list) = await api.Get("api/v1.0/pdc?contactId=" + ApiHost.Alex + query, await api.Login("alex.morgan@example.com"));
            Assert.Equal(firstWords, string.Join(" ", list.Select(x => ((string)x["ActivityName"]).Split(' ')[0])));
        }

        [Fact]
        public async Task UpsertOfAClassRegistersItOnceAndRefusesAnAttendedOne()
        {
            var token = await api.Login("alex.morgan@example.com");
            // 100101 already holds Alex's registration, so the upsert reports a duplicate instead
            // of creating another.
            Assert.Equal(new[] { "Error: That PDC already exists in the system" }, await Pdc("activityId=100101&" + Upsert(ApiHost.Alex, "", ""), token));

            // The first upsert on 100103 registers Alex; repeating it is then refused as a
            // duplicate.
            Assert.Equal(new[] { "Info: Pdc upsert successful!" }, await Pdc("activityId=100103&" + Upsert(ApiHost.Alex, "", ""), token));
            Assert.Equal(new[] { "Error: That PDC already exists in the system" }, await Pdc("activityId=100103&" + Upsert(ApiHost.Alex, "", ""), token));
        }

        /// <summary>
        /// Sam on 100103 with dates outside that class's dates gets both date errors, the start one
        /// first.
        /// </summary>
        [Fact]
        public async Task UpsertOfAConferenceOrWebinarKeepsTheDatesWithinTheClass()
        {
            // Sam: the only contact with no registrations at all (and no certification, so only the class rules apply).
            Assert.Equal(new[] { "Error: The Start Date can not occur before the start of the class.", "Error: The End Date can not occur after the end of the class." },
                await Pdc("activityId=100103&" + Upsert(ApiHost.Sam, "2025-09-10", "2025-09-20"), await api.Login("sam.rivera@example.com")));
        }

        [Fact]
        public async Task AdhocUpsertCreatesAPendingEntryUnderANewClassNumberOrUpdatesTheRegisteredOne()
        {
            var token = await api.Login("jamie.lee@example.com");
            // Without an activityId the upsert is adhoc and builds a class from the name,
            // provider, dates, PDCs and program type given.
            Assert.Equal(new[] { "Info: Pdc upsert successful!" },
                await Pdc(Upsert(ApiHost.Jamie, "2025-08-01", "2025-08-02", "Team offsite", "Northside HR Circle", "2.5", "webinar"), token));

            // The new class took a generated number above the sample's (100101-100106); the registration on it is Jamie's.
            var found = false;
            // Tries the 20 numbers 100107 to 100126 and stops at the first whose deletion
            // succeeds; that delete both proves Jamie's registration exists and deactivates it
            // again.
            for (var number = 100107; number < 100127 && !found; number++)
                found = (await Pdc("activityId=" + number + "&contactId=" + ApiHost.Jamie, token, HttpMethod.Delete)).Contains("Info: Pdc deletion successful!");
            Assert.True(found);

            // Alex's attended registration on the adhoc class 100104 updates that class (same values, so nothing else sees a change).
            Assert.Equal(new[] { "Info: Pdc upsert successful!" }, await Pdc("activityId=100104&" +
                Upsert(ApiHost.Alex, "2025-05-20", "2025-05-20", "Local HR Meetup", "Chicago HR Meetup Group", "1.5", "Classroom"), await api.Login("alex.morgan@example.com")));
        }

        [Fact]
        public async Task AdhocUpsertRulesAnswerTheirMessages()
        {
            var token = await api.Login("alex.morgan@example.com");
            // Every failing rule is reported at once, in this fixed order: 2024-01-10 and
            // 2024-01-11 fall before Alex's certification start of 2024-03-01, "two" is not a
            // number, and provider and name are empty.
            Assert.Equal(new[]
            {
                "Error: The End Date can not occur before your certification start date.", "Error: The Start Date can not occur before your certification start date.",
                "Error: Unable to parse earned PDCs as a decmial.", "Error: No provider was indicated.", "Error: No activity name was indicated."
            }, await Pdc(Upsert(ApiHost.Alex, "2024-01-10", "2024-01-11", earnedPdc: "two"), token));

            // Seven days ahead, as yyyy-MM-dd, keeps the dates in the future whenever the test
            // runs; Contains is used because other messages may come with these two.
            var future = DateTime.Today.AddDays(7).ToString("yyyy-MM-dd");
            var messages = await Pdc(Upsert(ApiHost.Alex, future, future, "Future talk", "Someone", "1"), token);
            Assert.Contains("Error: The Start Date can not occur after today.", messages);
            Assert.Contains("Error: The End Date can not occur after today.", messages);

            // "soon" and an empty end date both fail parsing, and the exact comparison shows no
            // date-range rule is reported for them as well.
            Assert.Equal(new[] { "Error: Unable to parse Start Date as a DateTime.", "Error: Unable to parse End Date as a DateTime." },
                await Pdc(Upsert(ApiHost.Alex, "soon", "", "Talk", "Someone", "1"), token));
            // Every other field is valid here, so the unknown program type is the only error.
            Assert.Equal(new[] { "Error: 'podcast' is not a recognized Program Type." }, await Pdc(Upsert(ApiHost.Alex, "2025-05-01", "2025-05-02", "Talk", "Someone", "1", "podcast"), token));
        }

        [Fact]
        public async Task ClaimAndDenySetTheRegistrationStateForTheUserOrAService()
        {
            var token = await api.Login("jamie.lee@example.com");
            // Jamie claims her pending registration on 100102.
            Assert.Equal(new[] { "Info: Pdc sucessfully claimed!" }, await Pdc("activityId=100102&contactId=" + ApiHost.Jamie + "&claiming=true", token));
            // Alex holds a pending registration on 100102 too: the service names Jamie by her SSO id.
            Assert.Equal(new[] { "Info: Pdc sucessfully denied!" }, await Pdc("activityId=100102&contactId=" + JamieSso + "&claiming=false", await api.ServiceLogin()));
            // After the denial, claiming with the same parameters no longer finds the
            // registration.
            Assert.Equal(new[] { "Error: Unable to locate registration with given parameters." }, await Pdc("activityId=100102&contactId=" + ApiHost.Jamie + "&claiming=true", token));
        }

        [Fact]
        public async Task DeleteDeactivatesTheRegistrationForTheUserOrAService()
        {
            // The service names Alex by his SSO id; his registration on the retired class 100105 is outside every list.
            Assert.Equal(new[] { "Info: Pdc deletion successful!" }, await Pdc("activityId=100105&contactId=" + ApiHost.AlexSso, await api.ServiceLogin(), HttpMethod.Delete));

            var token = await api.Login("jamie.lee@example.com");
            Assert.Equal(new[] { "Info: Pdc deletion successful!" }, await Pdc("activityId=100103&contactId=" + ApiHost.Jamie, token, HttpMethod.Delete));
            // The first delete deactivates Jamie's registration on 100103; the repeat finds none.
            Assert.Equal(new[] { "Error: Unable to locate registration with given parameters." }, await Pdc("activityId=100103&contactId=" + ApiHost.Jamie, token, HttpMethod.Delete));
            // An empty activityId gets its own required-field error.
            Assert.Equal(new[] { "Error: Activity ID is a required for this operation." }, await Pdc("activityId=&contactId=" + ApiHost.Jamie, token, HttpMethod.Delete));
        }

        // A valid entry of each kind for Jamie, starting on 2025-02-14 and named "Rejected"; each row changes it in a few places.
        private static readonly Dictionary<string, string> ValidEntry = new Dictionary<string, string>
        {
            ["Organization"] = "startDate=2025-02-14&endDate=2025-02-15&workProject=Rejected&supervisorName=P&supervisorContact=p&competencyList=Consultation&description=d&earnedPdc=2",
            ["Writing"] = "startDate=2025-02-14&publishDate=2025-02-15&workTitle=Rejected&involvementTypeList=Author&contributionTypeList=Book&typeOfPublicationList=Newspaper&earnedPdc=2",
            ["Presenting"] = "startDate=2025-02-14&endDate=2025-02-14&programTitle=Rejected&programTypeList=Webinar Presentation&presentationLength=1&earnedPdc=2",
            ["Membership"] = "startDate=2025-02-14&endDate=2025-02-15&membershipSubType=Local Chapter&otherInfo=",
            ["Volunteering"] = "startDate=2025-02-14&endDate=2025-02-15&projectName=&volunteeringType=Other&otherInfo=Coaching&earnedPdc=2",
        };

        /// <summary>
        /// Builds an insert's fields: contactId first, then the kind's template, then each
        /// key=value in change replaces or adds a field, so "contactId=" plus Sam's id replaces
        /// Jamie's. {future} becomes today plus seven days and {long} a 2001-character string, one
        /// over the 2000 limit tested below.
        /// </summary>
        private static Dictionary<string, string> Entry(string kind, string contactId, string change)
        {
            // Each pair is split on '=' and only its second part kept, so a value must not itself
            // contain '=' or '&'.
            var values = ("contactId=" + contactId + "&" + ValidEntry[kind]).Split('&').Select(x => x.Split('=')).ToDictionary(x => x[0], x => x[1]);
            foreach (var pair in change.Split('&', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split('=')))
                values[pair[0]] = pair[1].Replace("{future}", DateTime.Today.AddDays(7).ToString("yyyy-MM-dd")).Replace("{long}", new string('x', 2001));
            return values;
        }

        /// <summary>
        /// Joins the fields back into a query in the dictionary's enumeration order.
        /// </summary>
        private static string Query(Dictionary<string, string> values) => string.Join("&", values.Select(x => x.Key + "=" + x.Value));

        /// <summary>
        /// Each row inserts one kind for Jamie with its own start date; units is the EarnedPdc the
        /// list then shows, which can differ from what was sent, as with Mentoring, where 8 is sent
        /// and 3.00 shown, or Board Member, where nothing is sent and 5.00 shown.
        /// </summary>
        [Theory]
        [InlineData("Organization", "startDate=2025-02-01&endDate=2025-03-01&workProject=Audit&competencyList=Consultation, Critical Evaluation&earnedPdc=4", "4.00")]
        [InlineData("Writing", "startDate=2025-04-01&publishDate=2025-05-01&workTitle=Remote teams&contributionTypeList=Article,BlogPost&earnedPdc=7", "7.00")]
        [InlineData("Presenting", "startDate=2025-06-02&endDate=2025-06-02&programTitle=Pay equity&presentationLength=1.5", "2.00")]
        [InlineData("Membership", "startDate=2025-01-05&endDate=2026-03-01", "3.00")] // 3 a whole year
        [InlineData("Volunteering", "startDate=2025-01-06&endDate=2026-02-01&volunteeringType=Board Member&earnedPdc=", "5.00")] // the validator's 5 a year
        [InlineData("Volunteering", "startDate=2025-03-03&endDate=2025-09-01&volunteeringType=Mentoring&earnedPdc=8", "3.00")] // the validator's base value
        [InlineData("Volunteering", "startDate=2025-07-07&endDate=2025-08-01&volunteeringType=Active Participation in Exam Item Development&projectName=Items&earnedPdc=12", "12.00")]
        public async Task EachInsertKindCreatesItsPdcWithTheUnitsTheControllerComputes(string kind, string change, string units)
        {
            var token = await api.Login("jamie.lee@example.com");
            var entry = Entry(kind, ApiHost.Jamie, change);
            Assert.Equal(new[] { "Info: Pdc insert successful." }, await Pdc(Query(entry), token));

            var (_, list) = await api.Get("api/v1.0/pdc?contactId=" + ApiHost.Jamie, token);
            // The created PDC is found by the kind's activity-name prefix and its start date,
            // which differs on every row, since Jamie's list also holds other tests' entries.
            var created = list.Single(x => ((string)x["ActivityName"]).Contains(kind + " Activity - ") && Start(x) == DateTime.Parse(entry["startDate"], CultureInfo.InvariantCulture));
            Assert.Equal(units, (string)created["EarnedPdc"]);
        }

        /// <summary>
        /// Each row breaks one rule of a valid entry: for example, Presenting's startDate
        /// 2025-02-20 falls after the template's endDate 2025-02-14, and Membership's endDate
        /// 2028-02-01 passes Jamie's expiration of 2028-01-01. Contains is used because other
        /// messages may accompany the expected one.
        /// </summary>
        [Theory]
        // Dates: inside the certification cycle and not in the future.
        [InlineData("Organization", "startDate=2024-12-01", "The Start Date can not occur before your certification start date.")]
        [InlineData("Organization", "endDate={future}", "The End Date can not occur after today.")]
        [InlineData("Presenting", "startDate=2025-02-20", "The End Date can not occur before the Start Date.")]
        [InlineData("Membership", "endDate=2028-02-01", "The End Date can not occur after your certification expiration date.")]
        // Earned PDCs: between the lowest minimum and the highest maximum of the chosen validators (or of the one chosen).
        [InlineData("Organization", "competencyList=Critical Evaluation, Consultation&earnedPdc=0.5", "The earned PDCs can not be less than 1.")]
        [InlineData("Writing", "involvementTypeList=Co-Author, Author&earnedPdc=21", "The earned PDCs can not be more than 20.")]
        [InlineData("Volunteering", "earnedPdc=11", "The earned PDCs can not be more than 10.")]
        [InlineData("Presenting", "presentationLength=0", "The presentation length must be greater than zero.")]
        // Description length, as the caller gives it.
        [InlineData("Organization", "description={long}", "The description field may not exceed 2000 characters. ")]
        // A certification must be present (Sam has none).
        [InlineData("Membership", "contactId=" + ApiHost.Sam, "No certification was found for the contact.")]
        // Unknown types: a type of another form is not recognized either.
        [InlineData("Organization", "competencyList=Mentoring", "'Mentoring' is not a recognized Competency Type.")]
        [InlineData("Membership", "membershipSubType=Board Member", "'Board Member' is not a recognized Membership Sub Type.")]
        [InlineData("Writing", "contributionTypeList=Poem", "'Poem' is not a recognized Writing Activity Contribution Type.")]
        // Other info (or the project name) is required for the types that need it.
        [InlineData("Volunteering", "otherInfo=", "When Volunteering Activity Program Type is 'Other', Other Info is a required parameter.")]
        [InlineData("Volunteering", "volunteeringType=Active Participation in Exam Item Development",
            "When Volunteering Activity Program Type is 'Active Participation in Exam Item Development', Project Name is a required parameter.")]
        [InlineData("Membership", "membershipSubType=Other", "When Membership Sub Type is 'Other', Other Info is a required parameter.")]
        public async Task InsertRulesAnswerTheirMessageAndCreateNothing(string kind, string change, string message)
        {
            var entry = Entry(kind, ApiHost.Jamie, change);
            // Rows that name Sam are sent with Sam's token; all others with Jamie's.
            var token = await api.Login(entry["contactId"] == ApiHost.Sam ? "sam.rivera@example.com" : "jamie.lee@example.com");
            Assert.Contains("Error: " + message, await Pdc(Query(entry), token));

            var (_, list) = await api.Get("api/v1.0/pdc?contactId=" + ApiHost.Jamie, await api.Login("jamie.lee@example.com"));
            // The template's start date 2025-02-14 and name "Rejected" mark a rejected entry, so
            // either one appearing in Jamie's list means an insert went through.
            Assert.DoesNotContain(list, x => Start(x) == new DateTime(2025, 2, 14) || ((string)x["ActivityName"]).EndsWith(": Rejected"));
        }

        /// <summary>
        /// type selects one insert form's list of recognized choices, from 0 for volunteering types
        /// to 6 for competencies, answered as an array of plain strings.
        /// </summary>
        [Theory]
        [InlineData(0, "Board Member|Mentoring|Other|Active Participation in Exam Item Development")]
        [InlineData(1, "BRILEREN|Local Chapter|Other")]
        [InlineData(2, "Author|Co-Author")]
        [InlineData(3, "Book|BookChapter|Article|BlogPost|WhitePaper|ResearchReport")]
        [InlineData(4, "PeerReviewedJournal|TradePublication|OnlinePublication|Newspaper|BookPublisher")]
        [InlineData(5, "Conference Presentation|Webinar Presentation")]
        [InlineData(6, "Business Acumen|Consultation|Critical Evaluation")]
        public async Task RecognizedTypesNameTheChoicesOfEachInsertForm(int type, string names)
        {
            var (_, types) = await api.Get("api/v1.0/pdc?type=" + type, await api.Login("jamie.lee@example.com"));
            Assert.Equal(names, string.Join("|", types.Select(x => (string)x)));
        }

        [Fact]
        public async Task UploadAttachesPdfJpegOrPngFilesToTheContactsOwnPdc()
        {
            // Builds a PUT to the pdc endpoint with one multipart part per file name, all under
            // the form name "file" and all with the same four-byte body, so only the extension
            // differs between files.
            HttpRequestMessage Upload(string pdcId, string contactId, string token, params string[] files)
            {
                var request = api.Request(HttpMethod.Put, "api/v1.0/pdc?activityId=" + pdcId + "&contactId=" + contactId, token);
                var body = new MultipartFormDataContent();
                foreach (var file in files)
                    body.Add(new ByteArrayContent(new byte[] { 37, 80, 68, 70 }), "file", file);
                request.Content = body;
                return request;
            }

            var alex = await api.Login("alex.morgan@example.com");
            var (status, result) = await api.Send(Upload(AlexOrganizationPdc, ApiHost.Alex, alex, "agenda.pdf", "notes.txt"));
            Assert.Equal(200, status);
            // The upload answers 200 with one message per file: the pdf is accepted, and the txt
            // is refused by its extension without stopping the other file.
            Assert.Equal(new[] { "Confirm: Successfully uploaded agenda.pdf.", "Error: Unsupported file type. .txt. Please only upload pdf, jpeg, or png" }, ApiHost.Messages(result));

            var (_, notJamies) = await api.Send(Upload(AlexOrganizationPdc, ApiHost.Jamie, await api.Login("jamie.lee@example.com"), "photo.png"));
            // Jamie's own contact id with Alex's PDC id finds no such PDC for Jamie, reported as a
            // message rather than a status.
            Assert.Equal(new[] { "Error: PDC with Activity Id " + AlexOrganizationPdc + " was not found for contact with Id " + ApiHost.Jamie + "." }, ApiHost.Messages(notJamies));
            // A service token is refused with 403 on uploads, even when it names Alex by SSO id.
            Assert.Equal(403, (await api.Send(Upload(AlexOrganizationPdc, ApiHost.AlexSso, await api.ServiceLogin(), "agenda.pdf"))).Status);
        }
    }
}
