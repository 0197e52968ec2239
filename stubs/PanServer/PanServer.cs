// STAND-IN for the storage server that the LanvaRa client talks to. The real server can't be had
// here, so this small HttpListener program on 127.0.0.1 answers the client's PanApi calls from
// what it really stores: accounts and tokens in memory, a tree of folders and files per account,
// file bytes in a data folder. It is not the real service and implements only what PanApi calls.
//
//   mono PanServer.exe --port 8080 --user demo:demo123 [--user name:pass ...] [--data DIR]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace PanStub
{
    /// <summary>A failure answered as {"_status":"error","response":Message}.</summary>
    public class ApiError : Exception
    {
        public int Status;
        public ApiError(string message, int status = 400) : base(message) { Status = status; }
    }

    public class Folder
    {
        public string Id, Name, ParentId;
        public bool Trashed;
        public DateTime Created = DateTime.Now;
    }

    public class StoredFile
    {
        public string Id, Name, FolderId;
        public long Size;
        public bool Trashed;
        public long Downloads;
        public DateTime Created = DateTime.Now;
    }

    public class Share
    {
        public string Id, Url;
        public List<string> FileIds = new List<string>(), FolderIds = new List<string>();
        public DateTime Created = DateTime.Now;
    }

    public class Account
    {
        public string Id, Username, Password;
        public string LevelType = "free", Label = "免费用户", PaidExpiryDate = "";
        public long StorageMax = 10L * 1024 * 1024 * 1024;
        public Dictionary<string, Folder> Folders = new Dictionary<string, Folder>();
        public Dictionary<string, StoredFile> Files = new Dictionary<string, StoredFile>();
        public List<Share> Shares = new List<Share>();
    }

    public partial class PanServer : IDisposable
    {
        public const string Root = "0";

        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Func<Account, Dictionary<string, object>, object>> _ops =
            new Dictionary<string, Func<Account, Dictionary<string, object>, object>>();
        /// <summary>Actions that need no token.</summary>
        private readonly HashSet<string> _open = new HashSet<string>();
        /// <summary>Other routes (downloads, upload bodies): path prefix → handler.</summary>
        private readonly Dictionary<string, Action<HttpListenerContext>> _raw = new Dictionary<string, Action<HttpListenerContext>>();

        protected readonly object Gate = new object();
        public readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
        private readonly Dictionary<string, Account> _tokens = new Dictionary<string, Account>();
        private long _nextId = 100;

        public int Port { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port; } }
        public string DataDir { get; private set; }

        /// <param name="port">0 picks a free port.</param>
        /// <param name="users">"name:password" each.</param>
        public PanServer(int port, string dataDir, params string[] users)
        {
            Port = port == 0 ? FreePort() : port;
            DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "panstub-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataDir);
            foreach (var u in users) AddAccount(u.Substring(0, u.IndexOf(':')), u.Substring(u.IndexOf(':') + 1));
            RegisterAccountOps();
            RegisterFileOps();
            RegisterTransferOps();
            RegisterDialogOps();
        }

        partial void RegisterFileOps();
        partial void RegisterTransferOps();
        partial void RegisterDialogOps();

        public Account AddAccount(string user, string password)
        {
            lock (Gate)
            {
                var a = new Account { Id = NewId(), Username = user, Password = password };
                Accounts[user] = a;
                return a;
            }
        }

        protected string NewId() { return Interlocked.Increment(ref _nextId).ToString(CultureInfo.InvariantCulture); }

        protected string FilePath(string fileId) { return Path.Combine(DataDir, fileId + ".bin"); }

        protected void Op(string action, Func<Account, Dictionary<string, object>, object> handler, bool open = false)
        {
            _ops[action] = handler;
            if (open) _open.Add(action);
        }

        protected void Route(string prefix, Action<HttpListenerContext> handler) { _raw[prefix] = handler; }

        public void Start()
        {
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            new Thread(Loop) { IsBackground = true, Name = "panstub" }.Start();
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }

        private static int FreePort()
        {
            var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                if (path.StartsWith("/api/", StringComparison.Ordinal)) HandleApi(ctx, path.Substring(5));
                else
                {
                    var raw = _raw.Where(kv => path.StartsWith(kv.Key, StringComparison.Ordinal))
                                  .OrderByDescending(kv => kv.Key.Length).Select(kv => kv.Value).FirstOrDefault();
                    if (raw == null) { ctx.Response.StatusCode = 404; }
                    else raw(ctx);
                }
            }
            catch (Exception ex)
            {
                try { Reply(ctx, 500, "error", ex.Message, null); } catch { }
            }
            finally
            {
                try { ctx.Response.Close(); } catch { }
            }
        }

        private void HandleApi(HttpListenerContext ctx, string action)
        {
            Dictionary<string, object> args;
            using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            {
                string body = sr.ReadToEnd();
                args = (body.Length == 0 ? null : Json().DeserializeObject(body) as Dictionary<string, object>)
                       ?? new Dictionary<string, object>();
            }
            Func<Account, Dictionary<string, object>, object> op;
            if (!_ops.TryGetValue(action, out op)) { Reply(ctx, 404, "error", "Unknown action: " + action, null); return; }
            try
            {
                object data;
                lock (Gate)
                {
                    Account acc = null;
                    if (!_open.Contains(action))
                    {
                        acc = AccountOf(Arg(args, "access_token"));
                        if (acc == null) throw new ApiError("Invalid or expired access_token.", 401);
                    }
                    data = op(acc, args);
                }
                Reply(ctx, 200, "success", "OK", data);
            }
            catch (ApiError e) { Reply(ctx, e.Status, "error", e.Message, null); }
        }

        protected Account AccountOf(string token)
        {
            Account a;
            return token != null && _tokens.TryGetValue(token, out a) ? a : null;
        }

        protected static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };
        }

        protected static void Reply(HttpListenerContext ctx, int status, string s, string message, object data)
        {
            var body = new Dictionary<string, object> { { "_status", s }, { "response", message } };
            if (data != null) body["data"] = data;
            byte[] b = Encoding.UTF8.GetBytes(Json().Serialize(body));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
        }

        protected static string Arg(Dictionary<string, object> a, string key)
        {
            object v;
            return a.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }

        // ---- account ----

        private void RegisterAccountOps()
        {
            Op("authorize", (acc, a) =>
            {
                string user = Arg(a, "username"), pass = Arg(a, "password");
                if (user.Length == 0 || pass.Length == 0) throw new ApiError("Please provide both the username and password.");
                Account found;
                if (!Accounts.TryGetValue(user, out found) || found.Password != pass)
                    throw new ApiError("Could not authenticate user.", 401);
                string token = Guid.NewGuid().ToString("N");
                _tokens[token] = found;
                return new Dictionary<string, object> { { "access_token", token }, { "account_id", found.Id } };
            }, open: true);

            Op("logout", (acc, a) => { _tokens.Remove(Arg(a, "access_token")); return null; });

            Op("user_info", (acc, a) => new Dictionary<string, object>
            {
                { "id", acc.Id }, { "username", acc.Username }, { "label", acc.Label }, { "level_type", acc.LevelType },
                { "storage_used", StorageUsed(acc).ToString(CultureInfo.InvariantCulture) },
                { "storage_max", acc.StorageMax.ToString(CultureInfo.InvariantCulture) }
            });

            Op("account_overview", (acc, a) => new Dictionary<string, object>
            {
                { "level_type", acc.LevelType }, { "label", acc.Label }, { "paidExpiryDate", acc.PaidExpiryDate }
            });

            Op("change_password", (acc, a) =>
            {
                if (Arg(a, "old_password") != acc.Password) throw new ApiError("The current password is not correct.");
                if (Arg(a, "new_password").Length == 0) throw new ApiError("Please provide a new password.");
                acc.Password = Arg(a, "new_password");
                return null;
            });
        }

        /// <summary>Bytes of every stored file of the account, trash included, as they lie on disk.</summary>
        protected long StorageUsed(Account acc)
        {
            long n = 0;
            foreach (var f in acc.Files.Values)
                if (File.Exists(FilePath(f.Id))) n += new FileInfo(FilePath(f.Id)).Length;
            return n;
        }

        public static void Main(string[] args)
        {
            int port = 8080;
            string data = null;
            var users = new List<string>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                else if (args[i] == "--user") users.Add(args[i + 1]);
                else if (args[i] == "--data") data = args[i + 1];
            }
            if (users.Count == 0) users.Add("demo:demo123");
            using (var s = new PanServer(port, data, users.ToArray()))
            {
                s.Start();
                Console.WriteLine("storage server stand-in on " + s.BaseUrl + " (Ctrl+C stops)");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
