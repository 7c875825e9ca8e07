/*
 * Builds and sends HTML mail over SMTP using sender, host and port values taken from
 * configuration. The two shorter overloads both end in the full overload with no attachments. That
 * overload builds a "mixed" multipart, adding each uploaded file as a base64 attachment and then
 * the HTML body. It then opens a fresh SMTP connection for each call, authenticates as the default
 * sender, sends and disconnects.
 */
using Allelor.Core.Ioc;
using Allelor.Core.Support;
using MailKit.Net.Smtp;
using Microsoft.AspNetCore.Http;
using MimeKit;
using MimeKit.Encodings;
using MimeKit.Text;
using System.Collections.Generic;

namespace Allelor.Mod.Bms.Services
{
    [AllelorComponent]
    public class EmailService
    {
        /// <summary>
        /// These settings are filled in by property injection when the component is built, so they
        /// are unset on an instance created any other way.
        /// </summary>
        [AllelorSettingValue("allelor:email:defaultSenderName")]
        public string defaultSenderName { get; set; }
        [AllelorSettingValue("allelor:email:defaultSenderAddress")]
        public string defaultSenderAddress { get; set; }
        [AllelorSettingValue("allelor:email:defaultSenderPassword")]
        public string defaultSenderPassword { get; set; }
        [AllelorSettingValue("allelor:email:port")]
        public int port { get; set; }
        [AllelorSettingValue("allelor:email:host")]
        public string host { get; set; }

        /// <summary>
        /// 发送邮件
        /// </summary>
        /// <param name="targetEmails"></param>
        /// <param name="title"></param>
        /// <param name="content"></param>
        /// <param name="attachFiles"></param>
        public void send(List<string> targetEmails,string title,string content,List<IFormFile>? attachFiles)
        {
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress(defaultSenderName, defaultSenderAddress));
            // Each recipient's address is also used as its display name, so "a@x" is shown as
            // "a@x".
            targetEmails.ForEach(address => message.To.Add(new MailboxAddress(address, address)));
            message.Subject = title;
            Multipart multipart = new Multipart("mixed");

            // A null list means no attachments; an empty list behaves the same way.
            if(attachFiles != null)
            {
                attachFiles.ForEach(file =>
                {
                    // Each file's stream is opened here and read only when the message is sent, so
                    // the uploaded files must still be readable at that point.
                    multipart.Add(new MimePart
                    {
                        Content = new MimeContent(file.OpenReadStream(), ContentEncoding.Default),
                        ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                        ContentTransferEncoding = ContentEncoding.Base64,
                        FileName = file.FileName
                    });
                });
            }
            // The HTML text part is added after every attachment, so it is the last part of the
            // multipart.
            multipart.Add(new TextPart(TextFormat.Html) { Text = content });
            message.Body = multipart;

            // 设置服务器地址
            using (SmtpClient smtp = new SmtpClient())
            {
                // Timeout is in milliseconds, so any single SMTP operation that takes longer than
                // 5 seconds fails with an exception.
                smtp.Timeout = 5000;
                // The third argument requests an SSL connection from the start, so the configured
                // port has to accept implicit TLS.
                smtp.Connect(host, port, true);
                smtp.Authenticate(defaultSenderAddress, defaultSenderPassword);// 发件人账和密码
                smtp.Send(message);
                // Passing true sends QUIT before closing; the using block then disposes the client
                // even if an earlier step throws.
                smtp.Disconnect(true);

            }

        }
        /// <summary>
        /// 发送无附件邮件
        /// </summary>
        /// <param name="targetEmails"></param>
        /// <param name="title"></param>
        /// <param name="content"></param>
        public void send(List<string> targetEmails, string title, string content)
        {
            send(targetEmails,title,content,null);
        }
        /// <summary>
        /// 发送单一邮件
        /// </summary>
        /// <param name="targetEmail"></param>
        /// <param name="title"></param>
        /// <param name="content"></param>
        public void send(string targetEmail, string title, string content)
        {
            send(new List<string>() { targetEmail }, title, content, null);
        }
    }
}
