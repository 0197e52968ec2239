/*
 * Resolves the base server address: the configured Cfg.Server with trailing slashes trimmed, or
 * the built-in default when that setting is empty, and AvatarBase appends the avatar path to the
 * result.
 */
namespace MeldeZa.Wpf
{
    // 存储服务器地址：默认内置地址，设置 "server"（ui-settings.json）可改指别的服务器
    internal static class ApiConfig
    {
        public const string DefaultServer = "https://pan.example";

        public static string Server
        {
            get
            {
                string s = Cfg.Server;
                return string.IsNullOrEmpty(s) ? DefaultServer : s.TrimEnd('/');
            }
        }

        public static string AvatarBase { get { return Server + "/account/avatar"; } }
    }
}
