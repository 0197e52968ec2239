/*
 * Fetches the server's latest.json and turns it into an UpdateInfo. UpdateChecker.Check does the
 * blocking request and the version comparison. UpdateService.CheckAsync runs it on the thread pool
 * and filters the result, and UpdateBanner renders a result as a status-bar line. Failures travel
 * in Ok and Error instead of being thrown, and only CheckAsync turns them into null.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MeldeZa.Wpf
{
    public class UpdateInfo
    {
        public bool Ok;
        public string Error;
        public bool HasUpdate;
        public string LatestVersion;
        public string Notes;
        public string DownloadUrl;
    }

    // 检查更新：服务器上的 client/latest.json = {"version", "notes", "url"}
    internal static class UpdateChecker
    {
        public static string LatestUrl { get { return ApiConfig.Server + "/client/latest.json"; } }

        /// <summary>同步执行（调用方放在 Task.Run 里）；不抛异常、不返回 null，失败时 Ok=false 并带 Error。</summary>
        public static UpdateInfo Check()
        {
            var info = new UpdateInfo();
            try
            {
                string json;
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                using (var resp = http.GetAsync(LatestUrl).GetAwaiter().GetResult())
                {
                    if (!resp.IsSuccessStatusCode) { info.Error = "HTTP " + (int)resp.StatusCode; return info; }
                    json = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
                var d = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                // System.Version compares each component as a number, so "1.0.10" is newer than
                // "1.0.9". If AppInfo.Version does not parse, this throws and the catch below
                // reports it.
                Version latest, current = new Version(AppInfo.Version);
                if (!Version.TryParse(PanApi.Str(d, "version"), out latest)) { info.Error = "更新信息无效"; return info; }
                info.Ok = true;
                info.LatestVersion = latest.ToString();
                // An equal or older server version gives HasUpdate false while Ok stays true.
                info.HasUpdate = latest > current;
                info.Notes = PanApi.Str(d, "notes");
                info.DownloadUrl = PanApi.Str(d, "url");
            }
            catch (Exception ex)
            {
                info.Ok = false;
                // GetBaseException gives the innermost message, which is more telling than a
                // wrapping exception's text.
                info.Error = ex.GetBaseException().Message;
            }
            return info;
        }
    }

    // 主窗口用的检查入口
    internal static class UpdateService
    {
        /// <summary>
        /// 检查失败返回 null；自动检查（manual=false）没有新版本时也返回 null，启动时就不打扰。
        /// </summary>
        public static async Task<UpdateInfo> CheckAsync(bool manual)
        {
            UpdateInfo info = await Task.Run(delegate { return UpdateChecker.Check(); });
            if (!info.Ok) { Log.Write("update check failed: " + info.Error); return null; }
            // An automatic check that finds the same version returns null. A manual check returns
            // the info so the banner can say it is up to date.
            return manual || info.HasUpdate ? info : null;
        }
    }

    // 检查结果显示在主窗口状态栏
    internal static class UpdateBanner
    {
        public static void Show(UpdateInfo info, Action<string> setStatus)
        {
            if (info == null || setStatus == null) return;
            // With a URL this shows the version text, "  ·  " and the URL; without one, only the
            // version text.
            setStatus(info.HasUpdate
                ? string.Format(Lang.T("About.NewVersion", "发现新版本 {0}"), info.LatestVersion) + (string.IsNullOrEmpty(info.DownloadUrl) ? "" : "  ·  " + info.DownloadUrl)
                : Lang.T("About.UpToDate", "已是最新版本"));
        }
    }
}
