// Tests for the vendor web API stand-in (stubs/VendorApiServer): licence refusals, update check, support ticket, in the clients' request shapes.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace Nordetia.Tests.Servers
{
    public class VendorApiServerTests
    {
        static StringContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

        [Fact]
        public async Task Licence_onboarding_activation_and_installation_are_refused()
        {
            using var server = StandInServer.Start("VendorApiServer");
            // The clients name https://tus-api.vendor.example/... and https://installs.vendor-backend.example/...;
            // the handler sends those requests to the stand-in.
            using var client = new HttpClient(new LoopbackRedirectHandler(server.Url));

            // OnboardingApi.GetAnonymousEvaluationLicense: EvalLicenseRequest, action Issue (0), type Standard (0).
            var eval = await client.PutAsync("https://tus-api.vendor.example/tus/getEvalLicense",
                Json("{\"action\":0,\"license-type\":0,\"email-address\":null,\"subscription-id\":null,\"campaign\":null,\"campaign-source\":null,\"campaign-pubid\":null,\"campaign-templateid\":null}"));
            Assert.Equal(HttpStatusCode.OK, eval.StatusCode);
            var evalBody = JsonNode.Parse(await eval.Content.ReadAsStringAsync());
            Assert.NotEqual(100, (int)evalBody["response-code"]); // LicenseIssuedSuccessfully() is false
            Assert.Null(evalBody["file-content-base-64"]);

            var file = JsonNode.Parse(await (await client.PutAsync("https://tus-api.vendor.example/tus/getLicenseFile",
                Json("{\"email-address\":\"a@b.c\",\"registration-code\":\"ABCD-1234\"}"))).Content.ReadAsStringAsync());
            Assert.False((bool)file["request-is-valid"]);
            Assert.False((bool)file["code-is-valid"]);

            // LicenseActivationApi / InstallationRecordApi: PUT with the hardware ids; no activation id comes back.
            var activation = await client.PutAsync("https://installs.vendor-backend.example/tus/licenseActivation",
                Json("{\"subscriptionId\":\"s\",\"licenseId\":\"l\",\"cpuId\":\"c\",\"biosId\":null,\"discId\":null,\"motherboardId\":null,\"graphicsCardId\":null,\"macId\":null,\"operatingSystemVersion\":null}"));
            Assert.Equal(HttpStatusCode.Forbidden, activation.StatusCode);
            Assert.Null(JsonNode.Parse(await activation.Content.ReadAsStringAsync())["activationId"]);
            var install = await client.PutAsync("https://installs.vendor-backend.example/tus/recordInstallation", Json("{\"version\":\"1450\"}"));
            Assert.Equal(HttpStatusCode.Forbidden, install.StatusCode);
        }

        [Fact]
        public async Task Update_check_compares_the_published_version_with_the_one_the_client_carries()
        {
            using var server = StandInServer.Start("VendorApiServer", "--latest", "3.1.1450");
            using var client = new HttpClient(new LoopbackRedirectHandler(server.Url));
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("amx", "key:signature");

            async Task<JsonNode> Check(string clientVersion)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, "https://installs.vendor-backend.example/tus/latestClientVersion?");
                request.Headers.Add("tnt-api-client-version", clientVersion);
                var response = await client.SendAsync(request);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                return JsonNode.Parse(await response.Content.ReadAsStringAsync());
            }

            var older = await Check("3.0.1400");
            Assert.Equal("3.1.1450", (string)older["latestVersion"]);
            Assert.Equal(1450, (int)older["latestVersionId"]);
            Assert.False(string.IsNullOrEmpty((string)older["url"]));
            Assert.True((bool)older["newerThanClient"]);
            Assert.False((bool)(await Check("3.2.1500"))["newerThanClient"]);
        }

        [Fact]
        public async Task Support_ticket_takes_an_attachment_and_answers_ids_made_from_them()
        {
            using var server = StandInServer.Start("VendorApiServer");
            using var client = new HttpClient(new LoopbackRedirectHandler(server.Url));
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("amx", "key:signature");
            const string api = "https://tus-api.vendor.example/tus/support/tickets";
            const string ticketJson = "{\"subject\":\"Crash\",\"description\":\"It stopped\",\"customerEmail\":\"a@b.c\",\"applicationVersion\":\"1450\",\"includeLogs\":true,\"includeCatalog\":false}";

            var ticketId = (string)JsonNode.Parse(await (await client.PostAsync(api, Json(ticketJson))).Content.ReadAsStringAsync())["ticketId"];
            var expected = "T" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ticketJson))).Substring(0, 16).ToLowerInvariant();
            Assert.Equal(expected, ticketId);

            var data = Encoding.UTF8.GetBytes("log line 1\nlog line 2\n");
            var attachment = JsonNode.Parse(await (await client.PostAsync($"{api}/{ticketId}/attachments",
                Json($"{{\"filename\":\"logs.zip\",\"size\":{data.Length},\"contentType\":\"application/zip\",\"diagnosticType\":\"LOGS\"}}"))).Content.ReadAsStringAsync());
            var attachmentId = (string)attachment["attachmentId"];

            // SupportTicketApi PUTs the file to uploadUrl with a plain HttpClient: the URL is the stand-in's own.
            using (var plain = new HttpClient())
            {
                var content = new ByteArrayContent(data);
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
                Assert.True((await plain.PutAsync((string)attachment["uploadUrl"], content)).IsSuccessStatusCode);
            }
            var sha = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
            var wrong = await client.PostAsync($"{api}/{ticketId}/attachments/{attachmentId}/complete", Json($"{{\"sha256\":\"{new string('0', 64)}\",\"size\":{data.Length}}}"));
            Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
            Assert.True((await client.PostAsync($"{api}/{ticketId}/attachments/{attachmentId}/complete", Json($"{{\"sha256\":\"{sha}\",\"size\":{data.Length}}}"))).IsSuccessStatusCode);

            var finalized = JsonNode.Parse(await (await client.PostAsync($"{api}/{ticketId}/finalize", Json("{}"))).Content.ReadAsStringAsync());
            Assert.Equal(ticketId, (string)finalized["ticketId"]);
            Assert.False((bool)finalized["alreadyFinalized"]);
            Assert.True((bool)JsonNode.Parse(await (await client.PostAsync($"{api}/{ticketId}/finalize", Json("{}"))).Content.ReadAsStringAsync())["alreadyFinalized"]);
        }
    }
}
