/*
 * Sends a verification code by email over authenticated SMTP and reports the outcome as a boolean
 * rather than throwing.
 */
using System.Net;
using System.Net.Mail;

namespace QrXpress
{
    public class EmailHelper
    {
        public static async Task<bool> SendVerificationCode(string email, string code)
        {
            // Host, sender address and password come from the loader; "smtp." is prefixed to the
            // host, so a host of example.com yields the server smtp.example.com.
            string host = Internal.Assets.Loader.Git.GetHString();
            string mail = Internal.Assets.Loader.Git.GetSString();
            string pass = Internal.Assets.Loader.Git.GetFString();
            try
            {
                using MailMessage message = new MailMessage();
                using SmtpClient smtp = new SmtpClient("smtp." + host);
                message.From = new MailAddress(mail, "QrXpress");
                message.To.Add(email);
                message.Subject = "Your Verification Code";
                message.Body = "Your verification code is: " + code;

                smtp.Port = 587;
                smtp.Credentials = new NetworkCredential(mail, pass);
                smtp.EnableSsl = true;

                await smtp.SendMailAsync(message);
                return true;
            }
            catch (Exception e)
            {
                // Any failure is logged and returns false, including a malformed recipient address
                // or a rejected login.
                Log.Info("Error sending email: " + e.Message);
                return false;
            }
        }
    }
}
