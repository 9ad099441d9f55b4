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
            fixture.LogIn();
        }

        [Fact]
        public void AWrongPasswordGivesNoClientAndThe401()
        {
            Assert.Equal(HttpStatusCode.Unauthorized, MiveviaAPIClient.Login("analyst", "wrong"));
            APICredentials.StoredUserName = "analyst";
            APICredentials.storedPassword = "wrong";
            Assert.Null(MiveviaAPIClient.GetLoggedInClient(false));
            fixture.LogIn();
        }

        [Fact]
        public void WithNoStoredCredentialsGetLoggedInClientFalseGivesNullWithoutPrompting()
        {
            MiveviaAPIClient.Login("analyst", "wrong");
            APICredentials.StoredUserName = "";
            APICredentials.storedPassword = "";
            Assert.Null(MiveviaAPIClient.GetLoggedInClient(false));
            fixture.LogIn();
        }
    }
}
