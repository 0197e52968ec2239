/*
 * Keeps the login session and the remembered username and password as string settings through
 * ThemeManager.Read and Write. Load, Save and Clear use the session keys, and the credential
 * methods use a separate pair of keys. The password is stored as Base64 text of a DPAPI blob tied
 * to the current Windows user, so only that account can read it back.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace MeldeZa.Wpf
{
    public class SessionData
    {
        public string Token { get; set; }
        public string AccountId { get; set; }
        public string Username { get; set; }
    }

    // 登录会话与「记住密码」：和其他设置一样存在 ui-settings.json，密码用 DPAPI 按当前用户加密
    internal static class SessionStore
    {
        public static SessionData Load()
        {
            string token = ThemeManager.Read("session_token");
            // An empty token means there is no session. Because Clear blanks the token, Load
            // returns null after logout.
            if (token.Length == 0) return null;
            return new SessionData
            {
                Token = token,
                AccountId = ThemeManager.Read("session_account_id"),
                Username = ThemeManager.Read("session_username")
            };
        }

        public static void Save(SessionData s)
        {
            ThemeManager.Write("session_token", s.Token ?? "");
            ThemeManager.Write("session_account_id", s.AccountId ?? "");
            ThemeManager.Write("session_username", s.Username ?? "");
            // Clear never touches last_username, so LastUsername still returns the name after
            // logout.
            if (!string.IsNullOrEmpty(s.Username)) ThemeManager.Write("last_username", s.Username);
        }

        /// <summary>退出登录：清掉会话，保留上次的账号名。</summary>
        public static void Clear()
        {
            ThemeManager.Write("session_token", "");
            ThemeManager.Write("session_account_id", "");
            ThemeManager.Write("session_username", "");
        }

        public static string LastUsername()
        {
            return ThemeManager.Read("last_username");
        }

        public static KeyValuePair<string, string> LoadCredentials()
        {
            string user = ThemeManager.Read("cred_user");
            string pass = "";
            string enc = ThemeManager.Read("cred_pass");
            if (enc.Length > 0)
            {
                // This reverses SaveCredentials: Base64, then DPAPI unprotect, then UTF-8. Any
                // failure, such as bad Base64 or a blob from another user, leaves the password
                // empty.
                try { pass = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(enc), null, DataProtectionScope.CurrentUser)); }
                catch { pass = ""; }
            }
            return new KeyValuePair<string, string>(user, pass);
        }

        public static void SaveCredentials(string user, string pass)
        {
            ThemeManager.Write("cred_user", user ?? "");
            // A null password is stored as the protected form of an empty string, so cred_pass is
            // still non-empty.
            ThemeManager.Write("cred_pass", Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(pass ?? ""), null, DataProtectionScope.CurrentUser)));
        }

        public static void ClearCredentials()
        {
            ThemeManager.Write("cred_user", "");
            ThemeManager.Write("cred_pass", "");
        }
    }
}
