/*
 * Sends the forgot-password call with the username, passing an empty string when it is null.
 */
namespace MeldeZa
{
    public partial class PanApi
    {
        /// <summary>忘记密码：请服务器给该账号发送重置密码邮件（无需登录）。</summary>
        public ApiResult ForgotPassword(string username)
        {
            return Call("forgot_password", "username", username ?? "");
        }
    }
}
