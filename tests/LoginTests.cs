/*
 * Exercises logging in with users known to the server, and what the client and the ribbon do with
 * good, wrong and empty stored credentials. Each test restores the default login at its end so the
 * shared fixture stays usable.
 */
using System.Net;
using Xunit;

namespace SyneDex.Tests
{
    [Collection("host")]
    public class LoginTests
    {
        private readonly HostFixture fixture;

        public LoginTests(HostFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void LoggingInWithAUserOfTheDataFileGivesTheClient()
        {
            fixture.LogIn("viewer", "viewer-pass");
            var client = MiveviaAPIClient.GetLoggedInClient(false);
            Assert.NotNull(client);
            Assert.False(client.IsPremiumUserExcludingFreeTrials);
            // the user settings file keeps the password encrypted, not as typed
            Assert.Equal("viewer-pass", APICredentials.storedPassword);
            Assert.DoesNotContain("viewer-pass", Properties.Settings.Default.StoredPassword);
            fixture.LogIn();
        }

        [Fact]
        public void AWrongPasswordGivesNoClientAndThe401()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, MiveviaAPIClient.Login("analyst", "wrong"));
            // The credentials are stored as a login would store them, but with the wrong password,
            // so GetLoggedInClient cannot log in with them.
            APICredentials.StoredUserName = "analyst";
            APICredentials.storedPassword = "wrong";
            Assert.Null(MiveviaAPIClient.GetLoggedInClient(false));
            fixture.LogIn();
        }

        [Fact]
        public void WithNoStoredCredentialsGetLoggedInClientFalseGivesNullWithoutPrompting()
        {
            MiveviaAPIClient.Login("analyst", "wrong");
            // Empty credentials follow a failed login, so neither a stored user nor a working
            // session is left to use.
            APICredentials.StoredUserName = "";
            APICredentials.storedPassword = "";
            Assert.Null(MiveviaAPIClient.GetLoggedInClient(false));
            // the controls that show the site's pages do nothing until the user logs in
            fixture.NewSheet();
            fixture.Enter("A1", "=MiveviaData(\"revenue\",\"GOOG\",2024,\"Y\")");
            // With A1 selected, each control's click must return "<id> done" even though no user
            // is logged in.
            foreach (var id in new[] { "OpenFootnotePage", "ShowTemplateMenu", "TraceDatapoint", "SECfiling" })
                Assert.Equal(id + " done", fixture.Run(() => { fixture.Host.Select("A1"); return fixture.Ribbon.Click(id); }));
            fixture.LogIn();
        }
    }
}
