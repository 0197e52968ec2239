/*
 * Checks the update check, the on-disk image cache and password reset against the shared server.
 * The update test changes the server's advertised version and Cfg.Server, both of which the other
 * tests in the collection rely on, so its finally block puts both back.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MeldeZa;
using MeldeZa.Wpf;
using PanStub;
using Xunit;

namespace LanvaRa.Tests
{
    [Collection("server")]
    public class DialogTests
    {
        private readonly ServerFixture _fx;
        public DialogTests(ServerFixture fx) { _fx = fx; }

        [Fact]
        public async Task UpdateCheckReportsNewerSameAndUnreachable()
        {
            var s = _fx.Server;
            try
            {
                s.LatestVersion = "1.2.0.0"; s.LatestNotes = "fixes"; s.LatestUrl = s.BaseUrl + "/client/setup.exe";
                var info = UpdateChecker.Check();
                Assert.True(info.Ok, info.Error);
                Assert.True(info.HasUpdate);
                Assert.Equal("1.2.0.0", info.LatestVersion);
                Assert.Equal("fixes", info.Notes);
                Assert.Equal(s.LatestUrl, info.DownloadUrl);

                // Advertising exactly the running version must give Ok with no update.
                s.LatestVersion = AppInfo.Version;
                info = UpdateChecker.Check();
                Assert.True(info.Ok && !info.HasUpdate);
                // 自动检查没有新版本时不打扰，手动检查照样给出结果
                Assert.Null(await UpdateService.CheckAsync(false));
                Assert.NotNull(await UpdateService.CheckAsync(true));

                // This second server is built but never started, so its BaseUrl has no listener.
                var gone = new PanServer(0, Path.Combine(ServerFixture.Home, "gone"));
                Cfg.Server = gone.BaseUrl;   // 没有在监听
                info = UpdateChecker.Check();
                Assert.False(info.Ok);
                Assert.False(string.IsNullOrEmpty(info.Error));
                // A failed manual check also yields null, the same as a quiet automatic check.
                Assert.Null(await UpdateService.CheckAsync(true));
            }
            finally { Cfg.Server = s.BaseUrl; s.LatestVersion = "1.0.0.3"; }
        }

        [Fact]
        public void CachesGiveBackWhatWasPutForTheSameIdAndTime()
        {
            // An entry is found by id, modification time and extension together; the same id one
            // second later is a miss.
            var t = new DateTime(2024, 5, 1, 8, 0, 0);
            ImageCache.Put("f1", t, "jpg", new byte[] { 1, 2, 3 });
            ImageCache.Put("f2", t, "pdf", new byte[] { 4 });
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(ImageCache.TryGet("f1", t, "jpg")));
            Assert.Null(ImageCache.TryGet("f1", t.AddSeconds(1), "jpg"));
            // Two entries were put, so Count is 2, and Size is 3 + 1 = 4 bytes.
            Assert.Equal(2, ImageCache.Count());
            Assert.Equal(4, ImageCache.Size());
            // Clear returns how many entries it removed, here both of them.
            Assert.Equal(2, ImageCache.Clear());
            Assert.Null(ImageCache.TryGet("f1", t, "jpg"));
        }

        [Fact]
        public void PasswordResetIsAcceptedForAKnownAccountAndRefusedForAnUnknownOne()
        {
            var api = new PanApi(30);
            // bob is one of the accounts the fixture seeds, and the server records the name it was
            // asked to reset.
            var ok = api.ForgotPassword("bob");
            Assert.True(ok.Success, ok.Message);
            Assert.Contains("bob", _fx.Server.ResetRequests);
            Assert.False(api.ForgotPassword("nobody").Success);
        }
    }
}
