using System;
using System.IO;
using MeldeZa;
using MeldeZa.Wpf;
using PanStub;
using Xunit;

namespace LanvaRa.Tests
{
    /// <summary>
    /// One storage-server stand-in on loopback for the whole run; the client's settings live in a
    /// temporary folder and point it at the stand-in.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "lanvara-tests-" + Guid.NewGuid().ToString("N"));
        public readonly PanServer Server;

        static ServerFixture()
        {
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
            Environment.SetEnvironmentVariable("APPDATA", Home);
        }

        public ServerFixture()
        {
            Server = new PanServer(0, Path.Combine(Home, "server"), "alice:secret1", "bob:secret2");
            Server.Start();
            Cfg.Server = Server.BaseUrl;
        }

        /// <summary>A logged-in client for a fresh account of its own.</summary>
        public PanApi Login(string user)
        {
            Server.AddAccount(user, "pw-" + user);
            var api = new PanApi(30);
            var r = api.Authorize(user, "pw-" + user, null, null);
            Assert.True(r.Success, r.Message);
            return api;
        }

        public void Dispose()
        {
            Server.Dispose();
            try { Directory.Delete(Home, true); } catch { }
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
