/*
 * Switches the WPF application between light and dark colour dictionaries, saves the choice in a
 * small JSON settings file, and sets the native title bar through the Desktop Window Manager. Load
 * applies the saved theme at start-up, while Apply and Toggle swap the resources and update
 * IsDark. ApplyWindowChrome reads IsDark, so a window's title bar follows a theme change only when
 * it is called for that window after Apply.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Web.Script.Serialization;

namespace MeldeZa.Wpf
{
    internal static class ThemeManager
    {
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        /// <summary>
        /// Starts false and only Apply changes it, so the light theme is assumed until then.
        /// </summary>
        public static bool IsDark { get; private set; } = false;

        /// <summary>
        /// Computed on each access; Read and Write share this one file under the roaming
        /// application data folder.
        /// </summary>
        private static string SettingsPath
        {
            get
            {
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "MeldeZa", "ui-settings.json");
            }
        }

        public static void Load()
        {
            var saved = ThemeManager.Read("theme");
            // Any other value, including the empty result for a missing or unreadable file, keeps
            // the light default and leaves the file untouched.
            if (saved == "dark") ThemeManager.Apply(true); // 默认浅色，只有用户保存过 dark 才开深色
        }

        /// <summary>
        /// 给指定窗口标题栏套暗色/亮色。
        /// </summary>
        public static void ApplyWindowChrome(Window w)
        {
            if (w == null) return;   // 先检查空
            try
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
                // The handle is zero until the window's native handle exists; then nothing
                // happens, so call again once the window is created.
                if (hwnd == IntPtr.Zero) return;
                int dark = IsDark ? 1 : 0;
                // Attribute 20 is tried first; if that call returns nonzero, the same value is
                // retried with attribute 19, and any exception is swallowed.
                if (DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int)) != 0)
                    DwmSetWindowAttribute(hwnd, 19, ref dark, sizeof(int));
            }
            catch { }
        }

        /// <summary>强制深色标题栏（无视全局主题）。</summary>
        public static void ForceDarkTitleBar(Window w)
        {
            if (w == null) return;   // 先检查空
            try
            {
                var hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
                if (hwnd == IntPtr.Zero) return;
                // Unlike ApplyWindowChrome, the value is always 1, whatever IsDark holds.
                int dark = 1;
                if (DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int)) != 0)
                    DwmSetWindowAttribute(hwnd, 19, ref dark, sizeof(int));
            }
            catch { }
        }

        public static void Toggle()
        {
            Apply(!IsDark);
        }

        public static void Apply(bool dark, bool save = true)
        {
            var app = Application.Current;
            if (app == null) return;
            // A new dictionary is loaded on each call.
            var rd = new ResourceDictionary { Source = new Uri(dark ? "Colors.Dark.xaml" : "Colors.Light.xaml", UriKind.Relative) };
            // 替换第一个合并字典（颜色资源）
            var md = app.Resources.MergedDictionaries;
            // Only slot 0 is replaced, so the colour dictionary has to stay first among the merged
            // dictionaries; with none present, it is added.
            if (md.Count > 0) md[0] = rd;
            else md.Add(rd);

            IsDark = dark;
            // Saves unless told not to (--dark is for one run), so Load also rewrites the file
            // with the same value.
            if (save) ThemeManager.Write("theme", dark ? "dark" : "light");
        }

        // ---- 设置读写 ----
        internal static string Read(string key)
        {
            try
            {
                // A missing file, unparsable JSON, a non-object root, a missing key or a stored
                // null all give an empty string.
                if (!File.Exists(SettingsPath)) return "";
                var ser = new JavaScriptSerializer();
                var d = ser.DeserializeObject(File.ReadAllText(SettingsPath)) as System.Collections.Generic.Dictionary<string, object>;
                return d != null && d.ContainsKey(key) ? (d[key] ?? "").ToString() : "";
            }
            catch { return ""; }
        }
        internal static void Write(string key, string value)
        {
            try
            {
                System.Collections.Generic.Dictionary<string, object> d = null;
                // Read-modify-write keeps other keys; an unparsable existing file is replaced by
                // an object holding only this key.
                if (File.Exists(SettingsPath))
                {
                    var ser0 = new JavaScriptSerializer();
                    try { d = ser0.DeserializeObject(File.ReadAllText(SettingsPath)) as System.Collections.Generic.Dictionary<string, object>; } catch { }
                }
                if (d == null) d = new System.Collections.Generic.Dictionary<string, object>();
                d[key] = value;
                // The folder is created on first write; any I/O error is swallowed and the setting
                // is simply not saved.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SettingsPath));
                var ser = new JavaScriptSerializer();
                File.WriteAllText(SettingsPath, ser.Serialize(d));
            }
            catch { }
        }
    }
}
