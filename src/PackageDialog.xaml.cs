using System;
using System.Threading.Tasks;
using System.Windows;

namespace MeldeZa.Wpf
{
    // 「我的套餐」：服务器报告的等级、到期时间与空间用量。api 为 null（演示模式）时不联网。
    public partial class PackageDialog : Window
    {
        public PackageDialog(PanApi api)
        {
            InitializeComponent();
            // Returns before the Loaded handler is attached, so demo mode never calls the server.
            if (api == null) { Fail(Lang.T("Pkg.Demo", "演示模式没有账号信息")); return; }
            Loaded += async delegate
            {
                ApiResult info = null, overview = null;
                // Both requests run in sequence off the UI thread; the code after await resumes on
                // the UI thread to set controls.
                await Task.Run(delegate { info = api.UserInfo(); overview = api.AccountOverview(); });
                if (!info.Success) { Fail(info.Message); return; }
                LevelValue.Text = PanApi.Str(info.Data, "label");
                string expiry = PanApi.Str(overview.Data, "paidExpiryDate");
                // A failed overview shows a dash; a successful one with no expiry date means a
                // plan that does not expire.
                ExpiryValue.Text = !overview.Success ? "—" : expiry.Length > 0 ? expiry : Lang.T("Pkg.NoExpiry", "长期有效");
                long used, max;
                // Missing or unparsable sizes stay 0.
                long.TryParse(PanApi.Str(info.Data, "storage_used"), out used);
                long.TryParse(PanApi.Str(info.Data, "storage_max"), out max);
                QuotaValue.Text = Human(used) + " / " + Human(max);
                // A max of 0 shows an empty bar and usage over quota caps at 100; 3 GB of 10 GB
                // gives 30.
                QuotaBar.Value = max > 0 ? Math.Min(100.0, used * 100.0 / max) : 0;
            };
        }

        private void Fail(string msg)
        {
            ErrorText.Text = msg;
            ErrorText.Visibility = Visibility.Visible;
        }

        private static string Human(long bytes)
        {
            string[] u = { "B", "KB", "MB", "GB", "TB" };
            double v = bytes;
            int i = 0;
            // Divides by 1024 up to TB; 1536 gives "1.5 KB", and anything larger than that stays
            // in TB.
            while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
            return v.ToString("0.##") + " " + u[i];
        }
    }
}
