/*
 * Runs one server process that every test in the "api" collection shares. The constructor launches
 * the repository's start script on a chosen port and waits for its first output line to say it is
 * listening; only then does it build the HttpClient. Dispose ends the process. Request builds
 * messages that carry the API security key header unless key is null, plus an optional token
 * header and an optional form body. Send turns each response into its status code and parsed JSON.
 * Login and ServiceLogin post to the login call and return the token that tests pass to Get and
 * Post.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brileren.Api.Tests
{
    /// <summary>
    /// Starts the API once per run the way the README does (./start) and talks HTTP to it.
    /// </summary>
    public class ApiHost : IDisposable
    {
        public const string Key = "sample-api-key-7f3c";
        public const string Password = "Brileren!2026";
        public const string Alex = "c0a7ac70-0000-4000-8000-000000000001";
        public const string Jamie = "c0a7ac70-0000-4000-8000-000000000002";
        public const string Sam = "c0a7ac70-0000-4000-8000-000000000003";
        public const string AlexSso = "550a1d00-0000-4000-8000-000000000001";

        private readonly Process process;
        public readonly HttpClient Http;

        public ApiHost()
        {
            // BRILEREN_TEST_PORT overrides the port; the server is told the same value through
            // BRILEREN_PORT, and the client uses it to address the server.
            var port = Environment.GetEnvironmentVariable("BRILEREN_TEST_PORT") ?? "18480";
            // Climbs five folders above the test binaries' folder to reach the folder holding the
            // start script.
            var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
            var start = new ProcessStartInfo(Path.Combine(root, "start")) { RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["BRILEREN_PORT"] = port;
            process = Process.Start(start);
            // Standard error is read asynchronously and copied to the console, so the child's
            // error pipe keeps being drained while only the first output line is awaited.
            process.ErrorDataReceived += (s, e) => Console.Error.WriteLine(e.Data);
            process.BeginErrorReadLine();
            var line = process.StandardOutput.ReadLineAsync();
            // Startup fails when no line arrives within four minutes, when output ends first
            // (null) or when the first line does not mention "listening".
            if (!line.Wait(TimeSpan.FromMinutes(4)) || line.Result == null || !line.Result.Contains("listening"))
            {
                throw new InvalidOperationException("The API did not start: " + line.Result);
            }
            Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + port + "/") };
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, so processes the start script launched stop
            // with it. WaitForExit then holds until it is gone.
            process.Kill(true);
            process.WaitForExit();
        }

        /// <summary>
        /// Pass key: null to send no security key header. A form becomes URL-encoded content. Other
        /// requests that are not GET or DELETE get an empty string body, so they still carry
        /// content.
        /// </summary>
        public HttpRequestMessage Request(HttpMethod method, string path, string token = null, string key = Key, Dictionary<string, string> form = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (key != null)
                request.Headers.Add("BelvidexSecurityKey", key);
            if (token != null)
                request.Headers.Add("token", token);
            if (form != null)
                request.Content = new FormUrlEncodedContent(form);
            else if (method != HttpMethod.Get && method != HttpMethod.Delete)
                request.Content = new StringContent("");
            return request;
        }

        public async Task<(int Status, JToken Json)> Send(HttpRequestMessage request)
        {
            var response = await Http.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            // An empty body gives a null Json; any other body must be valid JSON or parsing
            // throws.
            return ((int)response.StatusCode, text.Length == 0 ? null : JToken.Parse(text));
        }

        public Task<(int Status, JToken Json)> Get(string path, string token = null, string key = Key) => Send(Request(HttpMethod.Get, path, token, key));

        public Task<(int Status, JToken Json)> Post(string path, string token = null, string key = Key, Dictionary<string, string> form = null) =>
            Send(Request(HttpMethod.Post, path, token, key, form));

        public async Task<string> Login(string username, string password = Password)
        {
            // Ignores the status and casts the JSON body to a string, so a successful login must
            // answer a bare JSON string token.
            var (_, json) = await Post("api/v1.0/login", key: Key, form: new Dictionary<string, string> { ["username"] = username, ["password"] = password, ["devicetype"] = "test", ["appversion"] = "1.0" });
            return (string)json;
        }

        /// <summary>
        /// A service logs in with context "Service" and a service id instead of a user name and
        /// password.
        /// </summary>
        public async Task<string> ServiceLogin() =>
            (string)(await Post("api/v1.0/login", form: new Dictionary<string, string> { ["context"] = "Service", ["serviceid"] = "5e4f1ce0-0000-4000-8000-000000000001" })).Json;

        /// <summary>The texts of a ValidatorResult's messages, each as "Type: Message".</summary>
        public static List<string> Messages(JToken result)
        {
            var list = new List<string>();
            // Each message's Type and Message token is turned to text; the texts match the enum
            // name and message shown in assertions such as "Info: Contact updated successfully".
            foreach (var message in result["Messages"])
                list.Add(message["Type"] + ": " + message["Message"]);
            return list;
        }
    }

    /// <summary>
    /// The collection fixture makes xUnit create one ApiHost for all classes marked
    /// [Collection("api")] and dispose it after them. Tests in that collection do not run in
    /// parallel with each other.
    /// </summary>
    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiHost>
    {
    }
}
