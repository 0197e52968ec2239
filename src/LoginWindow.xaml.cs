/*
 * Collects an account and password, authenticates through PanApi on a background task and, on
 * success, exposes the new session in Session and closes with a true DialogResult. The constructor
 * pre-fills the form from stored credentials or from the last username. Login_Click saves the
 * session, then saves or clears the remembered credentials according to the checkbox. Every error
 * shown passes through Translate via ShowError.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace MeldeZa.Wpf
{
    /// <summary>
    /// Login window for the Windows client: authenticates via PanApi and stores the session.
    /// </summary>
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Set only after a successful login; callers read it once the dialog returns true.
        /// </summary>
        public SessionData Session;

        public LoginWindow()
        {
            InitializeComponent();
            this.Loaded += (s, e) => UserBox.Focus();
            // Any failure reading stored values is swallowed, so the form still opens, just empty.
            try
            {
                var creds = SessionStore.LoadCredentials();
                if (!string.IsNullOrEmpty(creds.Key))
                {
                    UserBox.Text = creds.Key;
                    // A stored username without a password fills only the username and leaves the
                    // checkbox as it is.
                    if (!string.IsNullOrEmpty(creds.Value))
                    {
                        PassBox.Password = creds.Value;
                        RememberBox.IsChecked = true;
                    }
                }
                else
                {
                    var last = SessionStore.LastUsername();
                    if (!string.IsNullOrEmpty(last)) UserBox.Text = last;
                }
            }
            catch { }
        }

        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            string user = (UserBox.Text ?? "").Trim();
            string pass = PassBox.Password ?? "";
            if (user.Length == 0) { ShowError("请输入账号"); return; }
            if (pass.Length == 0) { ShowError("请输入密码"); return; }

            // The button stays disabled while the request runs, so a second click cannot start a
            // parallel login; each failure path turns it back on.
            LoginButton.IsEnabled = false;
            ErrorText.Visibility = Visibility.Collapsed;
            StatusText.Text = "正在登录...";
            try
            {
                var api = new PanApi(60);
                // Authorize runs on the thread pool so the window stays responsive, and await
                // resumes on the UI thread before any controls are touched.
                var result = await Task.Run(() => api.Authorize(user, pass, null, null));
                if (!result.Success || result.Data == null)
                {
                    ShowError(result.Message);
                    StatusText.Text = "";
                    LoginButton.IsEnabled = true;
                    return;
                }
                Session = new SessionData
                {
                    Token = PanApi.Str(result.Data, "access_token"),
                    AccountId = PanApi.Str(result.Data, "account_id"),
                    Username = user
                };
                // A failed save is only logged, so the login still completes.
                try { SessionStore.Save(Session); }
                catch (Exception ex) { Log.Write("save session failed: " + ex); }
                // The login form's "记住密码" checkbox: save the account credentials
                // so next time the form is pre-filled.
                if (RememberBox.IsChecked == true)
                    SessionStore.SaveCredentials(user, pass);
                else
                    SessionStore.ClearCredentials();
                DialogResult = true;
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
                StatusText.Text = "";
                LoginButton.IsEnabled = true;
            }
        }

        // Turn raw exception/API messages (which may be English) into friendly
        // Chinese text, so the login form never shows an untranslated error.
        private static string Translate(string msg)
        {
            // Checks run in order and the first match wins; for example, a message containing
            // "Could not authenticate user" gets that text even if it also contains "account may
            // be locked".
            if (string.IsNullOrEmpty(msg)) return "登录失败，请稍后重试";
            if (msg.IndexOf("Could not authenticate user", StringComparison.OrdinalIgnoreCase) >= 0)
                return "账号或密码不正确。若连续输错多次，账号可能被临时锁定，请稍后重试。";
            if (msg.IndexOf("Two-factor authentication", StringComparison.OrdinalIgnoreCase) >= 0)
                return "该账号启用了两步验证，请先在网页端登录。";
            if (msg.IndexOf("Invalid two-factor", StringComparison.OrdinalIgnoreCase) >= 0)
                return "两步验证码不正确。";
            if (msg.IndexOf("account may be locked", StringComparison.OrdinalIgnoreCase) >= 0)
                return "账号被临时锁定，请稍后重试。";
            if (msg.IndexOf("access_token", StringComparison.OrdinalIgnoreCase) >= 0)
                return "登录凭证已失效，请重新登录。";
            if (msg.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("超时", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("任务已取消", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("已取消一个任务", StringComparison.OrdinalIgnoreCase) >= 0)
                return "连接服务器超时，请检查网络后重试。";
            if (msg.IndexOf("Name or service not known", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("无法解析", StringComparison.OrdinalIgnoreCase) >= 0
                || msg.IndexOf("No such host", StringComparison.OrdinalIgnoreCase) >= 0)
                return "无法连接服务器，请检查网络。";
            if (msg.IndexOf("Please provide", StringComparison.OrdinalIgnoreCase) >= 0)
                return "账号或密码不能为空。";
            // Messages with any character in U+4E00–U+9FFF pass through unchanged; all others,
            // such as "Bad gateway", get the failure prefix.
            foreach (char c in msg)
                if (c >= 0x4E00 && c <= 0x9FFF) return msg;   // already Chinese
            return "登录失败：" + msg;
        }

        private void ShowError(string msg)
        {
            ErrorText.Text = Translate(msg);
            ErrorText.Visibility = Visibility.Visible;
        }

        private void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // No session exists yet, so the API is built with an empty token and account id,
                // and the current username text is handed to the dialog.
                var api = new PanApi(timeoutSec: 1800)
                {
                    AccessToken = "",
                    AccountId = ""
                };
                var dlg = new ForgotPasswordDialog(api, UserBox.Text) { Owner = this };
                dlg.ShowDialog();
            }
            catch (Exception ex) { Log.Write("open forgot dialog failed: " + ex.Message); }
        }
    }
}
