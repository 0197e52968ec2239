/*
 * Switches the UI language by swapping one language resource dictionary in the application's
 * merged dictionaries, then raises Changed. Load applies the stored setting at startup without
 * saving it back. Apply resolves a setting to one of three codes. T reads a translated string from
 * resources, with a fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Windows;

namespace MeldeZa.Wpf
{
    // 界面多语言：装载 Lang.<code>.xaml 后替换 Application.Resources.MergedDictionaries 里的
    // 语言字典，所有 {DynamicResource Lang.*} 引用会自动刷新。
    public static class Lang
    {
        /// <summary>
        /// Starts at zh-CN, but _current is null until the first Apply, so the first call always
        /// loads a dictionary even for zh-CN.
        /// </summary>
        private static string _code = "zh-CN";      // 当前生效码（默认简体中文）
        private static ResourceDictionary _current;

        public static string Code { get { return _code; } }
        public static event Action Changed;

        // 启动时（App.OnStartup）调用一次
        public static void Load()
        {
            Apply(Cfg.Language, persist: false);
        }

        // 'auto' 跟随系统；否则返回 zh-CN / zh-TW / en-US
        public static string Resolve(string setting)
        {
            // The three exact codes pass through. Any other value, including null, "auto" or an
            // unknown code, follows the current UI culture. For example zh-HK or zh-Hant-TW gives
            // zh-TW, zh-Hans-CN gives zh-CN, and ja-JP gives en-US.
            string s = (setting ?? "auto").Trim();
            if (s == "zh-CN" || s == "zh-TW" || s == "en-US") return s;
            try
            {
                string name = System.Globalization.CultureInfo.CurrentUICulture.Name;
                if (name.IndexOf("TW", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("HK", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Hant", StringComparison.OrdinalIgnoreCase) >= 0)
                    return "zh-TW";
                if (name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
                    return "zh-CN";
                return "en-US";
            }
            catch { return "zh-CN"; }
        }

        // 设置并应用界面语言（立即刷新所有已绑定的界面文本）
        public static void Apply(string setting, bool persist = true)
        {
            string code = Resolve(setting);
            // The raw setting is saved, so "auto" stays "auto" and is resolved again on later
            // runs. Saving happens before the early return, so it is stored even when the code
            // doesn't change.
            if (persist) Cfg.Language = setting ?? "auto";
            if (code == _code && _current != null) return;
            try
            {
                var rd = new ResourceDictionary { Source = new Uri(code == "en-US" ? "Lang.en-US.xaml" : (code == "zh-TW" ? "Lang.zh-TW.xaml" : "Lang.zh-CN.xaml"), UriKind.Relative) };
                var app = Application.Current;
                if (app != null)
                {
                    var merged = app.Resources.MergedDictionaries;
                    // Removing the previous dictionary first keeps only one language dictionary
                    // merged, so lookups aren't served by a stale language.
                    if (_current != null) merged.Remove(_current);
                    merged.Add(rd);
                }
                // State is updated only after the dictionary loads. A failure such as a missing
                // resource is logged and leaves the previous language in effect.
                _current = rd;
                _code = code;
                var h = Changed;
                if (h != null) h();
            }
            catch (Exception ex) { Log.Write("apply language failed: " + ex.Message); }
        }

        // 取翻译（代码里给出 fallback，方便简体中文等默认语言直接显示）
        public static string T(string key, string fallback = null)
        {
            try
            {
                var app = Application.Current;
                if (app != null)
                {
                    object v = app.TryFindResource(key);
                    string s = v as string;
                    // A missing key, a non-string resource or an empty string all fall through.
                    // T("Lang.X") with no resource and no fallback returns "Lang.X" itself.
                    if (!string.IsNullOrEmpty(s)) return s;
                }
            }
            catch { }
            return fallback ?? key;
        }
    }
}
