// Stand-in for JMail (outside code, a COM component that does not exist here): jmail.Message, POP3
// and the types IMessage returns, over MailKit's SMTP and POP3 clients and MimeKit's messages.
namespace jmail
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using MailKit.Net.Pop3;
    using MailKit.Net.Smtp;
    using MimeKit;

    public class Message : IMessage
    {
        private readonly MimeMessage oReceived;

        public Message()
        {
            oReceived = new MimeMessage();
            Recipients = new Recipients();
            Attachments = new Attachments();
            Priority = 3;
            Charset = "utf-8";
        }

        /// <summary>
        /// A message read from a POP3 mailbox, whole or its headers only.
        /// </summary>
        public Message(MimeMessage received)
        {
            oReceived = received;
            Recipients = new Recipients();
            foreach (MailboxAddress oTo in received.To.Mailboxes)
                Recipients.Add(oTo.Name, oTo.Address, 0);
            foreach (MailboxAddress oCc in received.Cc.Mailboxes)
                Recipients.Add(oCc.Name, oCc.Address, 1);
            Attachments = new Attachments();
            foreach (MimePart oPart in received.Attachments.OfType<MimePart>())
                Attachments.Add(new Attachment(oPart));
            Subject = received.Subject;
            From = received.From.Mailboxes.Select(oFrom => oFrom.Address).FirstOrDefault();
            // MimeKit hands text over with the platform's line breaks; a mail's are CRLF.
            Body = received.TextBody == null ? null : Regex.Replace(received.TextBody, "\r?\n", "\r\n");
            HTMLBody = received.HtmlBody;
            Priority = (byte)received.XPriority;
            ContentType = received.Body == null ? null : received.Body.ContentType.MimeType;
        }

        public DateTime Date { get { return oReceived.Date.LocalDateTime; } }
        public Headers Headers { get { return new Headers(oReceived.Headers); } }
        public Recipients Recipients { get; private set; }
        public Attachments Attachments { get; private set; }
        public string Subject { get; set; }
        public string From { get; set; }
        public string Body { get; set; }
        public byte Priority { get; set; }
        public string ContentType { get; set; }
        public string Charset { get; set; }
        public string ContentTransferEncoding { get; set; }
        public string Encoding { get; set; }
        /// <summary>
        /// Logging is only stored, and Log throws in this stub; JMail returns its session log here.
        /// </summary>
        public string Log { get { throw new NotImplementedException(); } }
        public bool Logging { get; set; }
        public string HTMLBody { get; set; }
        public bool ISOEncodeHeaders { get; set; }
        public bool Silent { get; set; }
        public string MailServerUserName { get; set; }
        public string MailServerPassWord { get; set; }

        /// <summary>
        /// PGPKey is ignored in this stub, while JMail uses the key to encrypt the mail for that
        /// recipient.
        /// </summary>
        public void AddRecipient(string emailAddress, string recipientName, string PGPKey)
        {
            Recipients.Add(recipientName, emailAddress, 0);
        }

        public void AddRecipientCC(string emailAddress, string recipientName, string PGPKey)
        {
            Recipients.Add(recipientName, emailAddress, 1);
        }

        /// <summary>
        /// Reads the file at once, so it may be deleted before Send.
        /// </summary>
        public string AddAttachment(string FileName, bool isInline, string ContentType)
        {
            MimePart oPart = new MimePart(ContentType ?? MimeTypes.GetMimeType(FileName))
            {
                Content = new MimeContent(new MemoryStream(File.ReadAllBytes(FileName))),
                ContentDisposition = new ContentDisposition(isInline ? ContentDisposition.Inline : ContentDisposition.Attachment),
                ContentTransferEncoding = ContentEncoding.Base64,
                FileName = FileName.Substring(FileName.LastIndexOfAny(new[] { '/', '\\' }) + 1)
            };
            Attachments.Add(new Attachment(oPart));
            return oPart.FileName;
        }

        /// <summary>
        /// Sends through mailServer ("host[:port]", port 25 by default), logging in when the server
        /// offers it. A failure throws, or returns false when Silent is set.
        /// </summary>
        public bool Send(string mailServer, bool enque)
        {
            // enque is ignored in this stub: the mail always goes straight out over SMTP, while
            // JMail with enque set hands it to a local mail queue.
            try
            {
                MimeMessage oMessage = new MimeMessage();
                oMessage.From.Add(MailboxAddress.Parse(From));
                for (int iLoop = 0; iLoop < Recipients.Count; iLoop++)
                    (Recipients[iLoop].ReType == 0 ? oMessage.To : oMessage.Cc).Add(new MailboxAddress(Recipients[iLoop].Name, Recipients[iLoop].EMail.Trim()));
                oMessage.Subject = Subject;
                oMessage.XPriority = (XMessagePriority)Priority;
                TextPart oText = new TextPart(HTMLBody != null ? "html" : "plain");
                oText.SetText(Charset, HTMLBody ?? Body ?? "");
                ContentEncoding eEncoding;
                if (Enum.TryParse((Encoding ?? "").Replace("-", ""), true, out eEncoding))
                    oText.ContentTransferEncoding = eEncoding;
                Multipart oMixed = new Multipart("mixed") { oText };
                for (int iLoop = 0; iLoop < Attachments.Count; iLoop++)
                    oMixed.Add(Attachments[iLoop].Part);
                oMessage.Body = Attachments.Count > 0 ? (MimeEntity)oMixed : oText;

                string[] aServer = mailServer.Split(':');
                using (SmtpClient oClient = new SmtpClient())
                {
                    oClient.Connect(aServer[0], aServer.Length > 1 ? int.Parse(aServer[1]) : 25);
                    if (oClient.Capabilities.HasFlag(SmtpCapabilities.Authentication))
                        oClient.Authenticate(MailServerUserName, MailServerPassWord);
                    oClient.Send(oMessage);
                    oClient.Disconnect(true);
                }
                return true;
            }
            catch (Exception) when (Silent)
            {
                return false;
            }
        }

        public void Close()
        {
        }
    }

    public class Headers
    {
        private readonly HeaderList oHeaders;

        public Headers(HeaderList headers)
        {
            oHeaders = headers;
        }

        /// <summary>
        /// The header's raw text, unfolded and not decoded; null when the message lacks it.
        /// </summary>
        public string GetHeader(string name)
        {
            int iIndex = oHeaders.IndexOf(name);
            return iIndex < 0 ? null : Regex.Replace(System.Text.Encoding.UTF8.GetString(oHeaders[iIndex].RawValue), @"\r?\n", "").Trim();
        }
    }

    public class Recipient
    {
        public string Name;
        public string EMail;
        /// <summary>
        /// 0 for To, 1 for CC.
        /// </summary>
        public int ReType;
    }

    public class Recipients : List<Recipient>
    {
        public void Add(string name, string email, int reType)
        {
            Add(new Recipient { Name = name, EMail = email, ReType = reType });
        }
    }

    public class Attachment
    {
        public readonly MimePart Part;

        public Attachment(MimePart part)
        {
            Part = part;
        }

        public string Name { get { return Part.FileName; } }

        public string ContentType { get { return Part.ContentType.MimeType; } }

        public int Size
        {
            get
            {
                using (MemoryStream oStream = new MemoryStream())
                {
                    Part.Content.DecodeTo(oStream);
                    return (int)oStream.Length;
                }
            }
        }

        public void SaveToFile(string FileName)
        {
            using (FileStream oStream = File.Create(FileName))
                Part.Content.DecodeTo(oStream);
        }
    }

    public class Attachments : List<Attachment>
    {
    }

    public class POP3
    {
        private readonly Pop3Client oClient = new Pop3Client();

        public POP3()
        {
            Messages = new Messages(oClient);
        }

        /// <summary>
        /// Messages[1] to Messages[Count], each downloaded when first read.
        /// </summary>
        public Messages Messages { get; private set; }

        public int Count { get { return oClient.Count; } }

        /// <summary>
        /// In seconds.
        /// </summary>
        public int Timeout { get { return oClient.Timeout / 1000; } set { oClient.Timeout = value * 1000; } }

        public void Connect(string Username, string Password, string Server, int Port)
        {
            oClient.Connect(Server, Port);
            oClient.Authenticate(Username, Password);
        }

        public void DownloadHeaders()
        {
            for (int iIndex = 1; iIndex <= Count; iIndex++)
                Messages[iIndex] = new Message(new MimeMessage(oClient.GetMessageHeaders(iIndex - 1)));
        }

        public string GetMessageUID(int index)
        {
            return oClient.GetMessageUid(index - 1);
        }

        public void Disconnect()
        {
            oClient.Disconnect(true);
        }
    }

    public class Messages : Dictionary<int, Message>
    {
        private readonly Pop3Client oClient;

        public Messages(Pop3Client client)
        {
            oClient = client;
        }

        public new Message this[int index]
        {
            get
            {
                Message oMessage;
                if (!TryGetValue(index, out oMessage))
                    base[index] = oMessage = new Message(oClient.GetMessage(index - 1));
                return oMessage;
            }
            set { base[index] = value; }
        }
    }
}
