using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using EMCBDataHandler.Util;
using Xunit;

namespace EMCBDataHandler.Tests
{
    public class AdminSiteTests
    {
        [Fact]
        public async Task SettingsUpdateChangesOnlyExistingSettings()
        {
            using TestDatabase database = new();
            using AdminSite site = new(database);
            // Only a setting already stored can be updated, so it is added before the post.
            await site.Settings.AddAsync(Configurator.ReceiverMaxMessageCount, "100");

            // "Not A Setting" has no stored row, and the update must not create one.
            HttpResponseMessage response = await site.PostFormAsync("/Settings", "UpdateSettings",
                (Configurator.ReceiverMaxMessageCount, "250"), ("Not A Setting", "x"));

            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal("250", await site.Settings.GetAsync(Configurator.ReceiverMaxMessageCount));
            Assert.Null(await site.Settings.GetAsync("Not A Setting"));
            // The page shows the stored value, which proves the update is read back as well as
            // written.
            Assert.Contains("value=\"250\"", await site.Client.GetStringAsync("/Settings"));
        }

        [Fact]
        public async Task AddedCredentialIsStoredAsTypedAndAnEmptyFieldIsRefused()
        {
            using TestDatabase database = new();
            using AdminSite site = new(database);

            // An empty data set is answered with 422 and stores nothing, so only the second post
            // leaves a credential.
            HttpResponseMessage refused = await site.PostFormAsync("/Credentials", "AddCredential",
                ("description", "Site A"), ("dataSet", ""), ("username", "user@example.com"), ("password", "pw"));
            HttpResponseMessage added = await site.PostFormAsync("/Credentials", "AddCredential",
                ("description", "Site A"), ("dataSet", "42"), ("username", "user@example.com"), ("password", "pw"));

            Assert.Equal((HttpStatusCode)422, refused.StatusCode);
            Assert.Equal(HttpStatusCode.Redirect, added.StatusCode);
            CredentialStore.Credential credential = Assert.Single(await site.Credentials.GetAllAsync().ToListAsync());
            // The form fields map as description to Name, dataSet to DataSetID and username to
            // UserID, each stored exactly as typed.
            Assert.Equal(("Site A", "42", "user@example.com", "pw"), (credential.Name, credential.DataSetID, credential.UserID, credential.Password));
            Assert.Contains("value=\"user@example.com\"", await site.Client.GetStringAsync("/Credentials"));
        }

        [Fact]
        public async Task UpdateWithAsterisksKeepsThePasswordAndDeleteRemoves()
        {
            using TestDatabase database = new();
            using AdminSite site = new(database);
            long id = await site.Credentials.AddAsync("Site A", "user@example.com", "42", "pw");

            // Eight asterisks in the password field keep the stored password, while the other
            // fields change.
            await site.PostFormAsync("/Credentials", "UpdateCredential",
                ("key", id.ToString()), ("description", "Site B"), ("dataSet", "43"), ("username", "other@example.com"), ("password", "********"));
            CredentialStore.Credential updated = await site.Credentials.GetAsync(id);

            Assert.Equal(("Site B", "43", "other@example.com", "pw"), (updated.Name, updated.DataSetID, updated.UserID, updated.Password));

            await site.PostFormAsync("/Credentials", "DeleteCredential", ("key", id.ToString()));

            Assert.Null(await site.Credentials.GetAsync(id));
        }

        [Fact]
        public async Task AuthorizeRedirectsToSignInWithTheLoginHint()
        {
            using TestDatabase database = new();
            using AdminSite site = new(database);
            await site.Settings.AddAsync(Configurator.AzureTenantID, "tenant-1");

            // No credential is stored, so the redirect is built from the tenant setting and the
            // posted username alone.
            HttpResponseMessage response = await site.PostFormAsync("/Credentials", "AuthorizeCredential", ("key", "1"), ("username", "user@example.com"));

            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.StartsWith("https://login.microsoft.com/tenant-1/oauth2/v2.0/authorize?", response.Headers.Location.ToString());
            // The username is URL-encoded ("@" becomes "%40") and the login hint is the last query
            // parameter.
            Assert.EndsWith("&login_hint=user%40example.com", response.Headers.Location.ToString());
        }

        [Fact]
        public async Task SignInReturnGoesOnToAuthorizeWhichAnswersByTheError()
        {
            using TestDatabase database = new();
            using AdminSite site = new(database);

            // These posts bypass PostFormAsync and carry no antiforgery token, and the endpoints
            // still answer them.
            HttpResponseMessage signInReturn = await site.Client.PostAsync("/auth/openid/return", Form("id_token", "t"));
            HttpResponseMessage failed = await site.Client.PostAsync("/Authorize", Form("error", "access_denied"));
            HttpResponseMessage succeeded = await site.Client.PostAsync("/Authorize", Form("id_token", "t"));

            // A 307 keeps the method and form body, so the id_token is posted on to /Authorize.
            Assert.Equal(HttpStatusCode.TemporaryRedirect, signInReturn.StatusCode);
            Assert.Equal("/Authorize", signInReturn.Headers.Location.ToString());
            Assert.Equal(HttpStatusCode.BadRequest, failed.StatusCode);
            Assert.Contains("access_denied", await failed.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.Redirect, succeeded.StatusCode);
            Assert.Equal("/Credentials", succeeded.Headers.Location.ToString());
        }

        [Fact]
        public async Task DevicesPageListsTheDevicesOfEveryCredentialThatSignsIn()
        {
            using TestDatabase database = new();
            using AdminSite site = new(database);
            await using PlatformStandIn platform = await PlatformStandIn.StartAsync(database, site.Settings);
            await site.Credentials.AddAsync("SiteA", "a@example.com", "DS-A", "pw-a");
            // "Wrong" shares its user and data set with SiteB but fails to sign in, so the page
            // must not depend on every credential succeeding.
            await site.Credentials.AddAsync("Wrong", "b@example.com", "DS-B", "not-pw-b");
            await site.Credentials.AddAsync("SiteB", "b@example.com", "DS-B", "pw-b");

            string page = await site.Client.GetStringAsync("/Devices");

            Assert.Contains("<td>device-of-agent-1</td><td>agent-1</td><td>EMCB</td><td>SKU-1</td>", page);
            Assert.Contains("<td>device-of-agent-2</td>", page);
            // Splitting on the cell and dropping the first piece leaves one piece per occurrence.
            // Single therefore means agent-3 is listed once, although two credentials name its
            // user.
            Assert.Single(page.Split("<td>device-of-agent-3</td>")[1..]);
        }

        [Fact]
        public async Task StylesheetIsServedFromTheEmbeddedResources()
        {
            using TestDatabase database = new();
            using AdminSite site = new(database);

            HttpResponseMessage response = await site.Client.GetAsync("/css/site.css");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("text/css", response.Content.Headers.ContentType.MediaType);
            Assert.Contains("body", await response.Content.ReadAsStringAsync());
            // An unknown file under /css gives 404.
            Assert.Equal(HttpStatusCode.NotFound, (await site.Client.GetAsync("/css/none.css")).StatusCode);
        }

        private static FormUrlEncodedContent Form(string name, string value) => new(new Dictionary<string, string> { [name] = value });
    }
}
