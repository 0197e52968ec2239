/*
 * Exercises the client's account calls against the shared loopback PanServer: login, refused
 * credentials, logout, password change, and SessionStore, which keeps a session and remembered
 * credentials between reads. Tests that alter an account's state log in a fresh user through
 * ServerFixture.Login, so the seeded alice and bob stay usable by every test in the collection.
 */
using MeldeZa;
using MeldeZa.Wpf;
using Xunit;

namespace LanvaRa.Tests
{
    /// <summary>
    /// Joining the "server" collection gives this class the one shared ServerFixture, and xUnit
    /// does not run it in parallel with the other classes in that collection.
    /// </summary>
    [Collection("server")]
    public class AccountTests
    {
        private readonly ServerFixture _fx;
        public AccountTests(ServerFixture fx) { _fx = fx; }

        [Fact]
        public void LoginGivesTokenThatLaterCallsAccept()
        {
            var api = new PanApi(30);
            var r = api.Authorize("alice", "secret1", null, null);
            Assert.True(r.Success, r.Message);
            // Authorize keeps the token on the client itself, and it must be the same string the
            // server returned as access_token.
            Assert.Equal(api.AccessToken, PanApi.Str(r.Data, "access_token"));
            Assert.NotEqual("", api.AccountId);
            var info = api.UserInfo();
            Assert.True(info.Success, info.Message);
            // The seeded account alice is expected to be at the "free" level.
            Assert.Equal("free", PanApi.Str(info.Data, "level_type"));
        }

        [Fact]
        public void WrongPasswordAndEmptyFieldGiveTheMessagesLoginShows()
        {
            // A separate client for each attempt keeps the two refusals independent of each other.
            var wrong = new PanApi(30).Authorize("alice", "nope", null, null);
            Assert.False(wrong.Success);
            Assert.Contains("Could not authenticate user", wrong.Message);
            // An empty password is refused with a "Please provide" message instead of an
            // authentication failure.
            var empty = new PanApi(30).Authorize("alice", "", null, null);
            Assert.False(empty.Success);
            Assert.Contains("Please provide", empty.Message);
        }

        [Fact]
        public void LogoutMakesTheTokenRefusedWithAccessTokenMessage()
        {
            // A fresh account is logged out here, so no other test's token is invalidated.
            var api = _fx.Login("carol");
            Assert.True(api.Logout().Success);
            var r = api.UserInfo();
            Assert.False(r.Success);
            // After logout the server refuses the old token, and the message names access_token.
            Assert.Contains("access_token", r.Message);
        }

        [Fact]
        public void PasswordChangeTakesEffectAtNextLogin()
        {
            var api = _fx.Login("erin");
            // The wrong old password is refused and changes nothing, so the next call still needs
            // pw-erin.
            Assert.False(api.ChangePassword("wrong", "newpw").Success);
            Assert.True(api.ChangePassword("pw-erin", "newpw").Success);
            // Fresh clients prove the change is on the server: the old password fails and the new
            // one works.
            Assert.False(new PanApi(30).Authorize("erin", "pw-erin", null, null).Success);
            Assert.True(new PanApi(30).Authorize("erin", "newpw", null, null).Success);
        }

        [Fact]
        public void SessionAndRememberedCredentialsSurviveANewRead()
        {
            SessionStore.Save(new SessionData { Token = "t1", AccountId = "42", Username = "alice" });
            SessionStore.SaveCredentials("alice", "secret1");
            var s = SessionStore.Load();
            Assert.Equal("t1", s.Token);
            Assert.Equal("42", s.AccountId);
            var c = SessionStore.LoadCredentials();
            Assert.Equal("alice", c.Key);
            Assert.Equal("secret1", c.Value);
            // Clearing drops the saved session and the remembered password, yet LastUsername still
            // returns "alice", so the last user name outlives both clears.
            SessionStore.Clear();
            SessionStore.ClearCredentials();
            Assert.Null(SessionStore.Load());
            Assert.Equal("", SessionStore.LoadCredentials().Key);
            Assert.Equal("alice", SessionStore.LastUsername());
        }
    }
}
