using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Peltafen.Compliance.Tests
{
    /// <summary>
    /// The program's own host, started in-process on a database file of its own. It runs alone,
    /// after the other tests: starting it empties ABP's static conventional interceptor selectors,
    /// which would leave a module graph booted later without its unit of work.
    /// </summary>
    [CollectionDefinition(nameof(HostTests), DisableParallelization = true), Collection(nameof(HostTests))]
    public class HostTests
    {
        [Fact]
        public async Task Job_answers_a_signed_in_caller_and_refuses_an_anonymous_one()
        {
            var database = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".db");
            using (var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("ConnectionStrings:Default", $"Data Source={database};Pooling=False")))
            {
                var client = factory.CreateClient();
                const string url = "/api/services/app/RoControles/GetControlesForList";

                var anonymous = await client.PostAsync(url, Json("{}"));
                Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);

                client.DefaultRequestHeaders.Add("X-Tenant-Id", "1");
                client.DefaultRequestHeaders.Add("X-User-Id", "1");
                var create = await client.PostAsync("/api/services/app/RoControles/CreateOrUpdateControl", Json("{\"code\":\"C-1\",\"nombre\":\"Backups\",\"organizaciones\":[1]}"));
                Assert.Equal(HttpStatusCode.OK, create.StatusCode);

                var body = await (await client.PostAsync(url, Json("{\"maxResultCount\":10}"))).Content.ReadAsStringAsync();
                Assert.Contains("\"totalCount\":1", body);
                Assert.Contains("\"name\":\"Backups\"", body);
            }
            File.Delete(database);
        }

        private static StringContent Json(string json)
        {
            return new StringContent(json, Encoding.UTF8, "application/json");
        }
    }
}
