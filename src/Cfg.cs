/*
 * Typed accessors over string settings stored through ThemeManager.Read and Write. Each getter
 * reads the raw text and falls back to a default; each setter formats the value and writes it
 * immediately. MigrateDefaults pulls out-of-range numbers back to their defaults and clears a
 * download folder that no longer exists.
 */
using System;
using System.Globalization;
using System.IO;

namespace MeldeZa.Wpf
{
    // 用户设置：与主题一样存在 ui-settings.json，每次赋值立即保存
    internal static class Cfg
    {
        /// <summary>
        /// An empty stored value counts as unset, so it reads back as the default.
        /// </summary>
        private static string S(string key, string def)
        {
            string v = ThemeManager.Read(key);
            return v.Length == 0 ? def : v;
        }
        /// <summary>
        /// Anything that is not an invariant integer, including an empty value, gives the default;
        /// a stored "abc" for connections reads as 4.
        /// </summary>
        private static int I(string key, int def)
        {
            int v;
            return int.TryParse(ThemeManager.Read(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : def;
        }
        /// <summary>
        /// Only the exact text "true" is true; any other non-empty value, such as "True" or "1",
        /// reads as false rather than the default.
        /// </summary>
        private static bool B(string key, bool def)
        {
            string v = ThemeManager.Read(key);
            return v.Length == 0 ? def : v == "true";
        }
        private static void Set(string key, object value)
        {
            // Booleans are written as lowercase "true" or "false" so B can read them back; numbers
            // use invariant culture, so 4 is stored as "4" on any locale.
            string v = value is bool ? ((bool)value ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
            ThemeManager.Write(key, v ?? "");
        }

        /// <summary>存储服务器地址；空 = 内置地址。</summary>
        public static string Server { get { return S("server", ""); } set { Set("server", (value ?? "").Trim()); } }

        public static string Language { get { return S("language", "auto"); } set { Set("language", value); } }
        /// <summary>
        /// Auto sync is off by default; SyncSeconds defaults to 5, which is also the floor
        /// MigrateDefaults enforces.
        /// </summary>
        public static bool AutoSync { get { return B("auto_sync", false); } set { Set("auto_sync", value); } }
        public static int SyncSeconds { get { return I("sync_seconds", 5); } set { Set("sync_seconds", value); } }
        public static int Connections { get { return I("connections", 4); } set { Set("connections", value); } }
        public static int DownloadLimitKB { get { return I("download_limit_kb", 0); } set { Set("download_limit_kb", value); } }
        public static int UploadLimitKB { get { return I("upload_limit_kb", 0); } set { Set("upload_limit_kb", value); } }
        /// <summary>
        /// A null assignment stores the default text, so it reads back exactly as if nothing had
        /// been set.
        /// </summary>
        public static string AfterDone { get { return S("after_done", "none"); } set { Set("after_done", value ?? "none"); } }
        public static bool AutoExtract { get { return B("auto_extract", false); } set { Set("auto_extract", value); } }
        public static bool AutoExtractDelete { get { return B("auto_extract_delete", false); } set { Set("auto_extract_delete", value); } }
        public static bool ZipFolderUpload { get { return B("zip_folder_upload", false); } set { Set("zip_folder_upload", value); } }
        public static bool ThumbCacheEnabled { get { return B("thumb_cache", true); } set { Set("thumb_cache", value); } }
        public static bool CloseToTray { get { return B("close_to_tray", true); } set { Set("close_to_tray", value); } }
        public static bool PlaybackResume { get { return B("playback_resume", true); } set { Set("playback_resume", value); } }
        public static int TileSize { get { return I("tile_size", 1); } set { Set("tile_size", value); } }
        public static int ListFontSize { get { return I("list_font_size", 13); } set { Set("list_font_size", value); } }
        public static int FolderStyle { get { return I("folder_style", 0); } set { Set("folder_style", value); } }
        public static string PlayerPath { get { return S("player_path", ""); } set { Set("player_path", value ?? ""); } }
        public static int ConcurrentDownloads { get { return I("concurrent_downloads", 2); } set { Set("concurrent_downloads", value); } }
        public static int ConcurrentUploads { get { return I("concurrent_uploads", 2); } set { Set("concurrent_uploads", value); } }
        public static int UploadChunkMB { get { return I("upload_chunk_mb", 16); } set { Set("upload_chunk_mb", value); } }
        public static string Proxy { get { return S("proxy", ""); } set { Set("proxy", (value ?? "").Trim()); } }
        public static string DownloadDir { get { return S("download_dir", ""); } set { Set("download_dir", value ?? ""); } }
        public static bool GridView { get { return B("grid_view", true); } set { Set("grid_view", value); } }
        public static string TransferTab { get { return S("transfer_tab", "download"); } set { Set("transfer_tab", value ?? "download"); } }
        public static string ColumnWidths { get { return S("column_widths", ""); } set { Set("column_widths", value ?? ""); } }
        public static string SortKey { get { return S("sort_key", ""); } set { Set("sort_key", value ?? ""); } }
        public static bool SortAsc { get { return B("sort_asc", true); } set { Set("sort_asc", value); } }
        public static bool TrayTipShown { get { return B("tray_tip_shown", false); } set { Set("tray_tip_shown", value); } }

        /// <summary>选过的下载目录记为默认目录，之后下载不再弹框。</summary>
        public static void RememberDownloadDir(string dir)
        {
            // Null or empty input leaves the stored folder unchanged; clearing it goes through
            // DownloadDir directly, as MigrateDefaults does.
            if (!string.IsNullOrEmpty(dir)) DownloadDir = dir;
        }

        /// <summary>
        /// 修正旧版本或手工改坏的取值：超出设置界面可选范围的数字回到默认值，
        /// 已不存在的下载目录清空（HasDefaultDir 会再弹框）。
        /// </summary>
        public static void MigrateDefaults()
        {
            // Each check reads the stored setting and each reset writes it back at once. A stored
            // connections value of 12 is outside 1 to 8 and becomes 4; an unparsable value already
            // reads as 4 and is left unchanged.
            if (Connections < 1 || Connections > 8) Connections = 4;
            if (ConcurrentDownloads < 1 || ConcurrentDownloads > 5) ConcurrentDownloads = 2;
            if (ConcurrentUploads < 1 || ConcurrentUploads > 5) ConcurrentUploads = 2;
            if (UploadChunkMB < 1 || UploadChunkMB > 64) UploadChunkMB = 16;
            // SyncSeconds has only a lower bound: 3 becomes 5, but any larger value is kept.
            if (SyncSeconds < 5) SyncSeconds = 5;
            if (TileSize < 0 || TileSize > 2) TileSize = 1;
            if (FolderStyle < 0 || FolderStyle > 2) FolderStyle = 0;
            if (ListFontSize < 12 || ListFontSize > 16) ListFontSize = 13;
            if (DownloadLimitKB < 0) DownloadLimitKB = 0;
            if (UploadLimitKB < 0) UploadLimitKB = 0;
            // A remembered download folder that has since been removed or cannot be reached is
            // cleared to empty.
            if (DownloadDir.Length > 0 && !Directory.Exists(DownloadDir)) DownloadDir = "";
        }
    }
}
