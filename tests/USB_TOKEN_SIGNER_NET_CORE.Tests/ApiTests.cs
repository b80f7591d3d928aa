/*
 * Drives the running program over HTTP and checks its JSON answers. The tests cover certificate
 * listing and lookup, hash signing checked against the certificate's public key, error statuses
 * and messages, the CORS preflight, login registration and the legacy cleanup. Every request goes
 * through Send, which serializes an object body, or sends a string body as it is, and parses the
 * reply as JSON.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace USB_TOKEN_SIGNER_NET_CORE.Tests
{
    /// <summary>
    /// Through IClassFixture, xUnit creates one ProgramFixture for all tests in this class and
    /// passes it to the constructor, so every test talks to the same program.
    /// </summary>
    public class ApiTests : IClassFixture<ProgramFixture>
    {
        private readonly ProgramFixture program;

        public ApiTests(ProgramFixture program)
        {
            this.program = program;
        }

        private (HttpStatusCode, JsonElement) Send(HttpMethod method, string path, object body = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
                request.Content = new StringContent(body as string ?? JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var response = program.Client.SendAsync(request).Result;
            // Every reply is parsed as JSON, so an empty or non-JSON body would throw here before
            // any assertion runs.
            var json = JsonDocument.Parse(response.Content.ReadAsStringAsync().Result).RootElement;
            return (response.StatusCode, json);
        }

        [Fact]
        public void GetCertificates_ListsTheCertificateWithItsKey()
        {
            var (status, json) = Send(HttpMethod.Get, "api/tasks/getcertificates");

            Assert.Equal(HttpStatusCode.OK, status);
            // The fixture reads the certificate from DER, so its SerialNumber has the same form as
            // the serial the program reports from the store.
            Assert.Contains(json.EnumerateArray(), c => c.GetProperty("SerialNumber").GetString() == program.Certificate.SerialNumber);
        }

        [Fact]
        public void GetCertificate_FindsBySerialNumberInAnyCase_AndSaysWhenMissing()
        {
            // The serial is lowercased so the lookup must ignore case to find the certificate.
            var (status, json) = Send(HttpMethod.Post, "api/tasks/getcertificate", new { SerialNumber = program.Certificate.SerialNumber.ToLowerInvariant() });
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("CN=Test Signer", json.GetProperty("Data").GetProperty("Subject").GetString());
            Assert.True(json.GetProperty("Data").GetProperty("HasPrivateKey").GetBoolean());

            (status, json) = Send(HttpMethod.Post, "api/tasks/getcertificate", new { SerialNumber = "00" });
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.StartsWith("Không tìm thấy chứng thư số trên thiết bị", json.GetProperty("Errors")[0].GetString());
        }

        [Fact]
        public void Sign_SignsEachHashWithTheCertificateKey_AndStopsAtTheFirstError()
        {
            // Produces two 32-byte SHA-256 digests; the service is sent the digests, not the text
            // they came from.
            var hashes = new[] { "một", "hai" }.Select(s => SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(s))).ToArray();
            var (status, json) = Send(HttpMethod.Post, "api/tasks/sign",
                new { SerialNumber = program.Certificate.SerialNumber, HashData = hashes.Select(Convert.ToBase64String) });
            Assert.Equal(HttpStatusCode.OK, status);
            // The signatures return as base64 strings in the same order as the hashes, and the
            // verification loop pairs them by index.
            var signatures = json.GetProperty("Data").EnumerateArray().Select(s => Convert.FromBase64String(s.GetString())).ToArray();
            Assert.Equal(2, signatures.Length);
            using var rsa = program.Certificate.GetRSAPublicKey();
            // Verifying with SHA-256 and PKCS#1 padding shows that each digest was signed as given
            // with that scheme.
            for (var i = 0; i < hashes.Length; i++)
                Assert.True(rsa.VerifyHash(hashes[i], signatures[i], HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            (status, json) = Send(HttpMethod.Post, "api/tasks/sign",
                new { SerialNumber = program.Certificate.SerialNumber, HashData = new[] { Convert.ToBase64String(hashes[0]), "không phải base64", Convert.ToBase64String(hashes[1]) } });
            // The second entry is not base64. One signature (for the first hash) and one error
            // prove that signing stopped there and the third hash was never signed.
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.Equal(1, json.GetProperty("Data").GetArrayLength());
            Assert.Equal(1, json.GetProperty("Errors").GetArrayLength());

            (status, json) = Send(HttpMethod.Post, "api/tasks/sign", new { SerialNumber = "00", HashData = new string[0] });
            // With an unknown serial and an empty hash list, the request fails at certificate
            // lookup, with a different message from the one getcertificate gives.
            Assert.Equal(HttpStatusCode.BadRequest, status);
            Assert.StartsWith("Không tìm thấy chứng thư số đã đăng ký!", json.GetProperty("Errors")[0].GetString());

            // a body that is no JSON, or has no hash list, is a bad request and the program goes on serving
            foreach (var body in new object[] { "không phải json", new { SerialNumber = program.Certificate.SerialNumber } })
            {
                (status, json) = Send(HttpMethod.Post, "api/tasks/sign", body);
                Assert.Equal(HttpStatusCode.BadRequest, status);
                Assert.NotEmpty(json.GetProperty("Errors").EnumerateArray());
            }
            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Get, "api/tasks/getcertificates").Item1);
        }

        [Fact]
        public void UnknownPathIsNotFound_AndOptionsAnswersWithCorsHeaders()
        {
            using var notFound = program.Client.GetAsync("api/tasks/unknown").Result;
            Assert.Equal(HttpStatusCode.NotFound, notFound.StatusCode);

            // An OPTIONS request with no body stands in for a browser preflight, which must get
            // 200 with a wildcard origin and POST among the allowed methods.
            using var options = program.Client.SendAsync(new HttpRequestMessage(HttpMethod.Options, "api/tasks/sign")).Result;
            Assert.Equal(HttpStatusCode.OK, options.StatusCode);
            Assert.Equal("*", options.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Contains("POST", options.Headers.GetValues("Access-Control-Allow-Methods").Single());
        }

        [Fact]
        public void RegistersItselfToStartAtLogin()
        {
            // Under Mono the registry is kept as files under HOME, and the current user's Run key
            // is stored in this values.xml.
            var run = Path.Combine(program.Home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml");
            // Polls up to 100 times at 100 ms, roughly 10 seconds in all.
            for (var i = 0; i < 100 && !File.Exists(run); i++)
                Thread.Sleep(100); // Mono writes its registry a few seconds after a change
            Assert.Contains("name=\"USB_TOKEN_SIGNER_NET_CORE\"", File.ReadAllText(run));
        }

        [Fact]
        public void LegacyCleanup_LeavesAnotherProductOfTheSameInstaller()
        {
            // the fixture made the legacy folder and another product's installer key; msiexec.exe would write "uninstalled"
            Assert.False(File.Exists(Path.Combine(program.Home, "uninstalled")));
        }
    }
}
