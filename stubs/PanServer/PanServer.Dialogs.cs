// STAND-IN (part of the storage server's stand-in, see PanServer.cs): password-reset requests,
// checked against the stored accounts and recorded (no mail is sent), and the client's update manifest.
using System.Collections.Generic;
using System.Text;

namespace PanStub
{
    public partial class PanServer
    {
        /// <summary>Usernames whose password reset was requested, in order (the mail is not sent).</summary>
        public readonly List<string> ResetRequests = new List<string>();

        /// <summary>What /client/latest.json announces.</summary>
        public string LatestVersion = "1.0.0.3", LatestNotes = "", LatestUrl = "";

        partial void RegisterDialogOps()
        {
            Op("forgot_password", (acc, a) =>
            {
                string user = Arg(a, "username");
                if (user.Length == 0) throw new ApiError("Please provide the username.");
                if (!Accounts.ContainsKey(user)) throw new ApiError("No account with that username.", 404);
                ResetRequests.Add(user);
                return null;
            }, open: true);

            Route("/client/latest.json", ctx =>
            {
                string json;
                lock (Gate)
                    json = Json().Serialize(new Dictionary<string, object> { { "version", LatestVersion }, { "notes", LatestNotes }, { "url", LatestUrl } });
                byte[] b = Encoding.UTF8.GetBytes(json);
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = b.Length;
                ctx.Response.OutputStream.Write(b, 0, b.Length);
            });
        }
    }
}
