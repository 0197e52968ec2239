/*
 * Collects the current password and a new one typed twice, checks them locally, then calls the
 * API's change-password method off the UI thread. Success closes the window with DialogResult
 * true, and any failure shows its message in the inline error text.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MeldeZa.Wpf
{
    // "修改密码"弹窗。
    public partial class PasswordDialog : Window
    {
        private readonly PanApi _api;

        public PasswordDialog(PanApi api)
        {
            InitializeComponent();
            _api = api;
            this.Loaded += (s, e) => OldBox.Focus();
        }

        private async void Ok_Click(object sender, RoutedEventArgs e)
        {
            // The checks run in order and stop at the first miss, so only one message shows; for
            // example, a 5-character new password is rejected before the confirm field is
            // compared.
            string oldPwd = OldBox.Password ?? "", newPwd = NewBox.Password ?? "", confirm = ConfirmBox.Password ?? "";
            if (oldPwd.Length == 0) { Fail("请输入当前密码"); return; }
            if (newPwd.Length < 6) { Fail("新密码至少 6 位"); return; }
            if (newPwd != confirm) { Fail("两次输入的新密码不一致"); return; }
            if (newPwd == oldPwd) { Fail("新密码不能和当前密码相同"); return; }

            ErrorText.Visibility = Visibility.Collapsed;
            // The button stays disabled while the call runs, so repeated clicks cannot start a
            // second change.
            OkButton.IsEnabled = false;
            OkButton.Content = "修改中…";
            try
            {
                var r = await Task.Run(delegate () { return _api.ChangePassword(oldPwd, newPwd); });
                if (r.Success) { DialogResult = true; Close(); }
                else Fail(r.Message);
            }
            catch (Exception ex) { Fail(ex.Message); }
            finally { OkButton.IsEnabled = true; OkButton.Content = "确定修改"; }
        }

        private void Fail(string msg)
        {
            ErrorText.Text = msg;
            ErrorText.Visibility = Visibility.Visible;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
