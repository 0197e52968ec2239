/*
 * Asks the server, through the PanApi it is given, to send a password-reset mail for the typed
 * account. The request runs on a worker thread through Task.Run and the send button stays disabled
 * meanwhile. Every outcome is shown in ResultText: green for success, red for a server message or
 * an exception.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace MeldeZa.Wpf
{
    // 「忘记密码」：经传入的 PanApi 请服务器给该账号发送重置密码邮件
    public partial class ForgotPasswordDialog : Window
    {
        private readonly PanApi _api;

        public ForgotPasswordDialog(PanApi api, string username)
        {
            InitializeComponent();
            _api = api;
            UserBox.Text = (username ?? "").Trim();
            Loaded += (s, e) => UserBox.Focus();
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            string user = (UserBox.Text ?? "").Trim();
            if (user.Length == 0) { Report("请输入账号", false); return; }
            // The button is disabled during the request so repeated clicks cannot send several
            // mails; finally re-enables it even when the call throws.
            SendButton.IsEnabled = false;
            try
            {
                var r = await Task.Run(delegate () { return _api.ForgotPassword(user); });
                if (r.Success) Report("已发送，请查收邮件并按其中的链接重置密码。", true);
                else Report(r.Message, false);
            }
            catch (Exception ex) { Report(ex.Message, false); }
            finally { SendButton.IsEnabled = true; }
        }

        private void Report(string msg, bool ok)
        {
            ResultText.Text = msg;
            ResultText.Foreground = ok ? Brushes.Green : Brushes.Red;
            ResultText.Visibility = Visibility.Visible;
        }
    }
}
