using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

namespace MeldeZa.Wpf
{
    /// <summary>续播位置（秒），按键保存在 %APPDATA%\MeldeZa\play-state.json。</summary>
    internal static class PlayState
    {
        private static readonly object _gate = new object();
        private static Dictionary<string, object> _map;

        private static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MeldeZa", "play-state.json"); }
        }

        /// <summary>上次记下的位置；没有记录时为 0。</summary>
        public static double Get(string key)
        {
            lock (_gate)
            {
                object v;
                if (string.IsNullOrEmpty(key) || !Load().TryGetValue(key, out v)) return 0;
                try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return 0; }
            }
        }

        public static void Set(string key, double seconds)
        {
            if (string.IsNullOrEmpty(key)) return;
            lock (_gate)
            {
                Load()[key] = Math.Round(Math.Max(0, seconds), 1);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                    File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(_map));
                }
                catch (Exception ex) { Log.Write("play state save failed: " + ex.Message); }
            }
        }

        private static Dictionary<string, object> Load()
        {
            if (_map != null) return _map;
            try
            {
                if (File.Exists(FilePath)) _map = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(FilePath)) as Dictionary<string, object>;
            }
            catch (Exception ex) { Log.Write("play state load failed: " + ex.Message); }
            if (_map == null) _map = new Dictionary<string, object>();
            return _map;
        }
    }
}
