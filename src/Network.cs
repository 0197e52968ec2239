using System;
using System.Net;

namespace MeldeZa.Wpf
{
    // 网络代理：把设置里的 Cfg.Proxy 装到 WebRequest.DefaultWebProxy，
    // PanApi 的 HttpWebRequest 和各处 new HttpClient() 都走它。
    internal static class Network
    {
        // 程序启动时的默认代理（系统设置），代理清空后恢复它
        private static readonly IWebProxy SystemProxy = WebRequest.DefaultWebProxy;

        /// <summary>启动时与设置保存后调用；空 = 系统默认；"host:port" 由 WebProxy 当作 http 代理。</summary>
        public static void ApplyProxy()
        {
            string p = Cfg.Proxy;
            try
            {
                WebRequest.DefaultWebProxy = p.Length == 0 ? SystemProxy : new WebProxy(p);
            }
            catch (Exception ex) { Log.Write("apply proxy failed: " + ex.Message); }
        }
    }
}
