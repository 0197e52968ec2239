using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using MeldeZa.Wpf;

namespace MeldeZa
{
    /// <summary>
    /// 存储服务器的客户端。每个调用都是同步的 POST {server}/api/{action}，
    /// 请求体与应答都是 JSON；应答为 {"_status", "response", "data"}，由 ApiResult 解读。
    /// </summary>
    public partial class PanApi
    {
        /// <summary>日志出口（App 接到统一日志）。</summary>
        public static Action<string> LogHook;

        /// <summary>上传限速 KB/s，0 = 不限速；所有上传经 UploadThrottle 按此节流。</summary>
        public static int UploadLimitKB
        {
            // Stored as bytes per second; 512 KB/s becomes 524288, and negative values clamp to 0,
            // meaning unlimited.
            get { return (int)(UploadThrottle.BytesPerSecond / 1024); }
            set { UploadThrottle.BytesPerSecond = Math.Max(0, value) * 1024L; }
        }

        /// <summary>分享链接的站点前缀。</summary>
        public static string ShareBase { get { return ApiConfig.Server; } }

        public string AccessToken { get; set; } = "";
        public string AccountId { get; set; } = "";

        private readonly int _timeoutMs;

        public PanApi(int timeoutSec)
        {
            // At least one second; 0 or a negative value gives 1000 ms. Used for both the connect
            // and the read/write timeout.
            _timeoutMs = Math.Max(1, timeoutSec) * 1000;
        }

        private static void Log(string msg)
        {
            // Copied to a local so a hook cleared concurrently is not invoked as null; hook
            // exceptions are swallowed so logging never fails a call.
            var h = LogHook;
            if (h != null) try { h("[api] " + msg); } catch { }
        }

        private static JavaScriptSerializer Json()
        {
            // The default length limit would reject large replies, so it is raised to the maximum.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };
        }

        /// <summary>参数按 名, 值, 名, 值 … 传入；令牌与账号 id 自动附上。</summary>
        internal ApiResult Call(string action, params object[] kv)
        {
            var args = new Dictionary<string, object>();
            // Names must be strings or the cast throws before any request is made; an odd trailing
            // value is ignored and a repeated name keeps its last value.
            for (int i = 0; i + 1 < kv.Length; i += 2) args[(string)kv[i]] = kv[i + 1];
            // Set after the caller's pairs, so these always override a caller-supplied
            // access_token or account_id.
            args["access_token"] = AccessToken ?? "";
            args["account_id"] = AccountId ?? "";
            var r = new ApiResult();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(ApiConfig.Server + "/api/" + action);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = _timeoutMs;
                req.ReadWriteTimeout = _timeoutMs;
                byte[] body = Encoding.UTF8.GetBytes(Json().Serialize(args));
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                ReadReply(req, r);
            }
            catch (Exception ex)
            {
                // Transport failures such as DNS errors, timeouts or no response end here with Raw
                // set to the exception text.
                r.Raw = ex.Message;
            }
            if (!r.Success) Log(action + " failed: " + r.Message);
            return r;
        }

        /// <summary>读应答：非 2xx 的应答体照样解析（服务器的错误信息在里面）。</summary>
        private static void ReadReply(HttpWebRequest req, ApiResult r)
        {
            HttpWebResponse resp;
            // A WebException carrying an HTTP response is read like a normal reply; one without a
            // response propagates to the caller's catch.
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException wex) when (wex.Response is HttpWebResponse) { resp = (HttpWebResponse)wex.Response; }
            using (resp)
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                r.HttpStatus = (int)resp.StatusCode;
                r.Raw = sr.ReadToEnd();
            }
            // A body that is not a JSON object, including an array or empty text, leaves Json
            // null.
            try { r.Json = Json().DeserializeObject(r.Raw) as Dictionary<string, object>; }
            catch { r.Json = null; }
        }

        // ---- 应答取值 ----

        /// <summary>取字符串：缺失为 ""，数字按不变区域格式，布尔为 "true"/"false"。</summary>
        public static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || key == null || !d.TryGetValue(key, out v) || v == null) return "";
            if (v is string) return (string)v;
            if (v is bool) return (bool)v ? "true" : "false";
            // Objects and arrays have no string form here and give "".
            if (v is IDictionary || v is object[] || v is ArrayList) return "";
            // Invariant culture keeps decimals as "1.5" whatever the user's locale, so values
            // parse back reliably.
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static Dictionary<string, object> Dict(Dictionary<string, object> d, string key)
        {
            object v;
            // Missing keys and non-object values both give null.
            if (d == null || key == null || !d.TryGetValue(key, out v)) return null;
            return v as Dictionary<string, object>;
        }

        /// <summary>JSON 数组（序列化器给出 object[]/ArrayList）转成 List&lt;object&gt;；缺失为 null。</summary>
        public static List<object> List(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || key == null || !d.TryGetValue(key, out v) || v == null) return null;
            if (v is List<object>) return (List<object>)v;
            var e = v as IEnumerable;
            // Strings enumerate as characters and dictionaries as pairs, so both are excluded
            // instead of being turned into lists.
            if (e == null || v is string || v is IDictionary) return null;
            var list = new List<object>();
            foreach (var o in e) list.Add(o);
            return list;
        }

        // ---- 账号 ----

        /// <summary>
        /// 登录。成功时 data 带 access_token、account_id，并同时写入本实例的 AccessToken/AccountId。
        /// 后两个参数是两步验证码与其令牌，没有时传 null。
        /// </summary>
        public ApiResult Authorize(string username, string password, string twoFactorCode, string twoFactorToken)
        {
            var r = Call("authorize", "username", username ?? "", "password", password ?? "",
                "two_factor_code", twoFactorCode ?? "", "two_factor_token", twoFactorToken ?? "");
            // Credentials are replaced only on success; a failed login keeps the previous token.
            if (r.Success && r.Data != null)
            {
                AccessToken = Str(r.Data, "access_token");
                AccountId = Str(r.Data, "account_id");
            }
            return r;
        }

        /// <summary>注销当前令牌，之后服务器拒绝它。</summary>
        public ApiResult Logout()
        {
            return Call("logout");
        }

        /// <summary>账号信息：label、level_type、storage_used、storage_max。</summary>
        public ApiResult UserInfo()
        {
            return Call("user_info");
        }

        /// <summary>账号概况：等级与到期日 paidExpiryDate。</summary>
        public ApiResult AccountOverview()
        {
            return Call("account_overview");
        }

        public ApiResult ChangePassword(string oldPassword, string newPassword)
        {
            return Call("change_password", "old_password", oldPassword ?? "", "new_password", newPassword ?? "");
        }
    }
}
