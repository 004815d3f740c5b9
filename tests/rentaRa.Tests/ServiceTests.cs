/*
 * End-to-end tests of the rentaRa service. Each test builds a ServiceFolder, seeds tables with
 * SQL, runs the service until a condition on the database or on a fake server holds, and then
 * checks the rows, files and messages left behind. The fake SMTP, POP3 and HTTP servers are
 * LineServer handlers written inline. APNS output is read back from apnsNotifications.txt in the
 * office folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;
using Xunit;

namespace rentaRa.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Both tokens are 64 hex digits. TokenB mixes upper and lower case, while the 'bad' token
        /// used below is not hex at all.
        /// </summary>
        private const string TokenA = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
        private const string TokenB = "0123456789abcdef0123456789abcdef0123456789ABCDEF0123456789ABCDEF";

        [Fact]
        public void StartsRunsRoundsAndStops()
        {
            ServiceFolder office = new ServiceFolder();
            // No done condition is given, so the service runs for the full 5 seconds.
            office.Run(5);
            string log = office.Log;
            Assert.Contains("rentaRa.cfg", log);
            Assert.Contains("DEV{\"aps\":{\"badge\":0}}", log);
            // 1 is the value of EventLogEntryType.Error, so no error entry may appear in the log.
            Assert.DoesNotContain("EntryType: 1", log);
            // The month folder name is not zero-padded: March gives 3, not 03.
            Assert.True(Directory.Exists(Path.Combine(office.Folder, "data", "files", DateTime.Now.Year.ToString(), DateTime.Now.Month.ToString())));
        }

        [Fact]
        public void SendsEmailThroughTheSendersSmtpAccount()
        {
            List<string> mails = new List<string>();
            using (LineServer smtp = new LineServer(0, (reader, say) =>
            {
                // The greeting advertises no extensions, and every other command just gets 250 OK.
                // The client therefore sees no AUTH offer and does not log in.
                say("220 localhost");
                StringBuilder data = null;
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    // A line holding a single dot ends DATA. A leading dot on any other line is
                    // removed, undoing SMTP dot-stuffing.
                    if (data != null && line == ".") { mails.Add(data.ToString()); data = null; say("250 queued"); }
                    else if (data != null) data.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                    else if (line.StartsWith("DATA")) { data = new StringBuilder(); say("354 go on"); }
                    else if (line.StartsWith("QUIT")) { say("221 bye"); return; }
                    else say("250 OK");
                }
            }))
            {
                ServiceFolder office = new ServiceFolder();
                // The file sits at 2026/12/f1.txt because the link below names it as
                // 2026%5C12%5Cf1.txt, that is, with backslashes.
                Directory.CreateDirectory(Path.Combine(office.Folder, "data", "files", "2026", "12"));
                File.WriteAllText(Path.Combine(office.Folder, "data", "files", "2026", "12", "f1.txt"), "the report");
                // User five's account points at the fake server. User six's points at port 1 on
                // loopback, and the test expects that send to fail. User eight's account has no
                // outEmailSmtp.
                office.Sql("insert into userX (sid,name,stype,statusX,outEmail) values (5,'five',0,1,@p0),(6,'six',0,1,@p1),(8,'eight',0,1,@p2)",
                    "outEmailBox=five@x.test&outEmailPassword=pw&outEmailSmtp=127.0.0.1:" + smtp.Port,
                    "outEmailBox=six@x.test&outEmailPassword=pw&outEmailSmtp=127.0.0.1:1",
                    "outEmailBox=eight@x.test&outEmailPassword=pw");
                // The anchor is stored as HTML, so its query separators appear as &amp;.
                string link = "<a href=\"../view/file.aspx?attachment=1&amp;name=report.txt&amp;contentType=text/plain&amp;file=2026%5C12%5Cf1.txt\" target=_blank>report.txt</a>";
                office.Sql("insert into messageX (sid,sender,senderSource,statusX,outStatusX,priority,subject,contentX,outReceiver,outCopyTo,attachment) values " +
                    "(1,5,'five',11,0,0,'Quarterly','<p>hello</p>','a@x.test,b@x.test','c@x.test',@p0),(2,6,'six',11,0,0,'Down','x','a@x.test',NULL,NULL),(3,8,'eight',11,0,0,'Skipped','x','a@x.test',NULL,NULL)", link);
                // Both conditions are awaited because the successful send and the failed one may
                // finish in either order.
                office.Run(20, () => mails.Count > 0 && office.Rows("select outStatusX from messageX where sid=2")[0][0].Equals(-1));

                // Single requires exactly one mail, so message 3 must not have produced one.
                MimeMessage mail = MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(mails.Single())));
                Assert.Equal(new[] { "a@x.test", "b@x.test" }, mail.To.Mailboxes.Select(m => m.Address));
                Assert.Equal("c@x.test", mail.Cc.Mailboxes.Single().Address);
                Assert.Equal("Quarterly", mail.Subject);
                Assert.Equal("<p>hello</p>", mail.HtmlBody);
                MimePart attachment = mail.Attachments.OfType<MimePart>().Single();
                Assert.Equal("report.txt", attachment.FileName);
                MemoryStream content = new MemoryStream();
                attachment.Content.DecodeTo(content);
                Assert.Equal("the report", Encoding.UTF8.GetString(content.ToArray()));

                List<object[]> rows = office.Rows("select outStatusX,outErrorInfo from messageX order by sid");
                // Sent gives 1, the failed send gives -1 with error text, and the message from the
                // account without an SMTP server stays at 0.
                Assert.Equal(1, rows[0][0]);
                Assert.Equal(-1, rows[1][0]);
                Assert.NotEqual("", rows[1][1]);
                Assert.Equal(0, rows[2][0]);
                Assert.False(File.Exists(Path.Combine(office.Folder, "data", "files", "report.txt")));
            }
        }

        [Fact]
        public void ReceivesNewEmailOnceAcrossRestarts()
        {
            // The first mail is HTML only. The second has a base64 encoded-word subject, an HTML
            // part and an attachment whose file name contains angle brackets.
            List<string> mailbox = new List<string>
            {
                "From: alice@x.test\r\nTo: u@x.test\r\nSubject: first\r\nDate: Sat, 12 Dec 2026 10:00:00 +0000\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<html><body><p>first</p></body></html>\r\n",
                "From: bob@x.test\r\nTo: u@x.test\r\nCc: c@x.test\r\nSubject: =?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes("日本語")) + "?=\r\nDate: Sat, 12 Dec 2026 10:05:00 +0000\r\n" +
                "Content-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n--b1\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<html><body><p>second</p></body></html>\r\n" +
                "--b1\r\nContent-Type: text/plain; name=notes.txt\r\nContent-Disposition: attachment; filename=\"notes <v2>.txt\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes("some notes")) + "\r\n--b1--\r\n",
            };
            // removed counts the mails deleted from the front, so UIDs stay stable. Each UID is
            // position + 1 + removed: after removing two, the remaining mail at position 1 still
            // reports uid-3.
            int removed = 0, sessions = 0, failures = 0;
            // Port 110 is fixed because the account's outEmailPop names only the host.
            using (new LineServer(110, (reader, say) =>
            {
                sessions++;
                // This follows the POP3 multi-line form: +OK, each line with a leading dot
                // doubled, then a line holding one dot.
                Action<string> sayMultiline = text => { say("+OK"); foreach (string line in text.TrimEnd('\r', '\n').Split(new[] { "\r\n" }, StringSplitOptions.None)) say(line.StartsWith(".") ? "." + line : line); say("."); };
                say("+OK ready");
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    string[] words = line.Split(' ');
                    // The 1-based message number becomes a 0-based index. It is -1 when there is
                    // no numeric argument, so a bare UIDL lists every mail while UIDL 2 answers
                    // for one.
                    int index = words.Length > 1 && char.IsDigit(words[1][0]) ? int.Parse(words[1]) - 1 : -1;
                    // The lock is needed because the test thread changes mailbox inside the done
                    // callback.
                    lock (mailbox) switch (words[0].ToUpperInvariant())
                    {
                        case "CAPA": sayMultiline("USER\r\nUIDL\r\nTOP"); break;
                        case "STAT": say("+OK " + mailbox.Count + " " + mailbox.Sum(m => m.Length)); break;
                        case "LIST": sayMultiline(string.Join("\r\n", mailbox.Select((m, i) => (i + 1) + " " + m.Length))); break;
                        case "UIDL": if (index >= 0) say("+OK " + (index + 1) + " uid-" + (index + 1 + removed)); else sayMultiline(string.Join("\r\n", mailbox.Select((m, i) => (i + 1) + " uid-" + (i + 1 + removed)))); break;
                        // TOP ignores its line count and returns only the headers, up to the CRLF
                        // before the blank line.
                        case "TOP": sayMultiline(mailbox[index].Substring(0, mailbox[index].IndexOf("\r\n\r\n") + 2)); break;
                        // RETR of the mail containing fifth fails only the first time, because
                        // failures++ is 0 only once. The service must therefore fetch it again
                        // later.
                        case "RETR": if (mailbox[index].Contains("fifth") && failures++ == 0) say("-ERR busy"); else sayMultiline(mailbox[index]); break;
                        case "QUIT": say("+OK bye"); return;
                        default: say("+OK"); break;
                    }
                }
            }))
            {
                ServiceFolder office = new ServiceFolder();
                office.Sql("insert into userX (sid,name,stype,statusX,outEmail) values (7,'seven',0,1,'outEmailBox=u@x.test&outEmailPassword=pw&outEmailPop=127.0.0.1')");
                Func<int> stored = () => Convert.ToInt32(office.Rows("select count(*) from messageX")[0][0]);
                office.Run(30, () => stored() == 2);
                mailbox.Add("From: carol@x.test\r\nTo: u@x.test\r\nSubject: third\r\nDate: Sat, 12 Dec 2026 11:00:00 +0000\r\n\r\nplain\r\nthird\r\n");
                // The third mail is added between runs. Waiting for 3 rather than 5 shows that the
                // restart did not store the first two again.
                office.Run(30, () => stored() == 3);

                List<object[]> rows = office.Rows("select modello,ownerX,senderSource,subject,outReceiver,outCopyTo,contentX,subSubject,attachment from messageX order by sid");
                Assert.Equal(new[] { "uid-1", "uid-2", "uid-3" }, rows.Select(r => r[7]));
                // ownerX is the account's user, outReceiver and outCopyTo end each address with a
                // comma, the subject is decoded, contentX keeps only what is inside the body
                // element, and subSubject holds the UID.
                Assert.Equal(new object[] { "email", 7, "bob@x.test", "日本語", "u@x.test,", "c@x.test,", "<p>second</p>", "uid-2" }, rows[1].Take(8));
                // The plain body plain\r\nthird\r\n becomes plain<br>third<br>.
                Assert.Equal("plain<br>third<br>", rows[2][6]);
                // The file= value is taken from the stored anchor, and %5C is turned into / so the
                // path works under data/files.
                string file = ((string)rows[1][8]).Split(new[] { "file=" }, StringSplitOptions.None)[1].Split('"')[0].Replace("%5C", "/");
                Assert.Equal("some notes", File.ReadAllText(Path.Combine(office.Folder, "data", "files", file)));
                // The attachment name is HTML-escaped in the link text.
                Assert.Contains(">notes &lt;v2&gt;.txt</a>", (string)rows[1][8]);

                // Two mails are deleted on the server while the service runs, then two arrive, and the second fails once.
                int seen = 0;
                office.Run(40, () =>
                {
                    lock (mailbox)
                    {
                        // Once the log reports headers of 3 messages, the first two mails are
                        // deleted on the server and the current session count is saved.
                        if (removed == 0 && office.Log.Contains("Header of 3 messages got")) { mailbox.RemoveRange(0, 2); removed = 2; seen = sessions; }
                        // The two new mails arrive only after at least two more connections have
                        // opened since the deletion, so the service has seen the smaller mailbox
                        // first.
                        if (removed == 2 && mailbox.Count == 1 && sessions > seen + 1)
                            mailbox.AddRange(new[] { "From: dan@x.test\r\nSubject: fourth\r\nDate: Sat, 12 Dec 2026 12:00:00 +0000\r\n\r\nfour\r\n", "From: dan@x.test\r\nSubject: fifth\r\nDate: Sat, 12 Dec 2026 12:05:00 +0000\r\n\r\nfive\r\n" });
                    }
                    return stored() >= 5;
                });
                // The sid order matches arrival order, with nothing stored twice even though the
                // positions of the older mails shifted.
                Assert.Equal(new[] { "first", "日本語", "third", "fourth", "fifth" }, office.Rows("select subject from messageX order by sid").Select(r => r[0]));
            }
        }

        [Fact]
        public void SendsSmsThroughTheHttpGateway()
        {
            List<string> requests = new List<string>();
            using (LineServer gateway = new LineServer(0, (reader, say) =>
            {
                string request = reader.ReadLine();
                // Header lines are skipped up to the blank line that ends them.
                while (reader.ReadLine() != "") { }
                requests.Add(Uri.UnescapeDataString(request.Split(' ')[1]));
                string answer = request.Contains("to=111") ? "OK 1 sent" : "ERR 17";
                // The final CRLF here, followed by the one WriteLine adds, gives the blank line
                // after the headers. Content-Length counts the answer plus the CRLF of the next
                // WriteLine.
                say("HTTP/1.1 200 OK\r\nContent-Length: " + (answer.Length + 2) + "\r\nConnection: close\r\n");
                say(answer);
            }))
            {
                ServiceFolder office = new ServiceFolder("smsUrlTemplate=http://127.0.0.1:" + gateway.Port + "/send?to=[!receiver]&text=[!contentX]");
                // Message 1 goes to the receiver the gateway accepts, message 2 to one it rejects,
                // and message 3 has an empty receiver.
                office.Sql("insert into messageX (sid,modello,statusX,outStatusX,receiver,contentX) values (1,'sms',0,0,'111','Hello<BR>日本'),(2,'sms',0,0,'222','Hi'),(3,'sms',0,0,'','Hi')");
                office.Run(20, () => office.Rows("select count(*) from messageX where outStatusX<>0")[0][0].Equals(2L));

                // <BR> in the content is sent as CRLF, and the UTF-8 text arrives intact after
                // unescaping.
                Assert.Contains("/send?to=111&text=Hello\r\n日本", requests);
                List<object[]> rows = office.Rows("select statusX,outStatusX,outErrorInfo from messageX order by sid");
                Assert.Equal(new object[] { 0, 1 }, rows[0].Take(2));
                // With the default smsReturnSuccess=OK and smsLenCompare=2, the answer OK 1 sent
                // counts as success and ERR 17 as failure; the gateway's answer becomes
                // outErrorInfo.
                Assert.Equal(new object[] { 0, -1, "ERR 17" }, rows[1]);
                // The message with the empty receiver ends with statusX 1 while outStatusX stays
                // 0.
                Assert.Equal(new object[] { 1, 0 }, rows[2].Take(2));
            }
        }

        [Fact]
        public void RefusesAnIncompleteModemTemplate()
        {
            ServiceFolder office = new ServiceFolder("smsUrlTemplate=modem?port=1&baudRate=9600&smsp=8613800000000");
            office.Sql("insert into messageX (sid,modello,statusX,outStatusX,receiver,contentX) values (1,'sms',0,0,'111','Hi')");
            office.Run(10, () => office.Rows("select outStatusX from messageX")[0][0].Equals(-1));
            // The message fails with outStatusX -1 and this exact error text.
            Assert.Equal(new object[] { -1, "modem parameter error" }, office.Rows("select outStatusX,outErrorInfo from messageX")[0]);
        }

        [Fact]
        public void DropsTheFirstActionOfDueTasks()
        {
            DateTime alert = DateTime.Today.AddDays(3).AddHours(8);
            ServiceFolder office = new ServiceFolder();
            // Task 1 is due, with overTimeNext a minute ago, and has three actions. Task 2 is not
            // due until tomorrow. Task 3 is due and has only one action.
            office.Sql("insert into taskX (sid,alertTime,overTimeActions,overTimeNext) values (1,@p0,'[1h:call],[2d:mail],[30m:sms]',@p1),(2,@p0,'[1h:call],[2d:mail]',@p2),(3,@p0,'[30m:sms]',@p1)",
                alert, DateTime.Now.AddMinutes(-1), DateTime.Now.AddDays(1));
            office.Run(10, () => office.Rows("select count(*) from taskX where overTimeNext is NULL")[0][0].Equals(1L));

            List<object[]> rows = office.Rows("select overTimeActions,overTimeNext from taskX order by sid");
            // After [1h:call] is dropped, the next time is the alert plus the 2d of the new first
            // action [2d:mail].
            Assert.Equal(new object[] { "[2d:mail],[30m:sms]", alert.AddDays(2) }, rows[0]);
            Assert.Equal("[1h:call],[2d:mail]", rows[1][0]);
            // Dropping the only action leaves both columns NULL.
            Assert.Equal(new object[] { DBNull.Value, DBNull.Value }, rows[2]);
        }

        [Fact]
        public void PushesPendingNoticesToApns()
        {
            ServiceFolder office = new ServiceFolder();
            office.Sql("insert into messageX (sid,modello,contentX,tempA,outStatusX) values (1,'push2Apns','one',@p0,0),(2,'push2Apns','two',@p1,0),(3,'push2Apns','three',@p0,0),(4,'push2Apns','four','bad',0)", TokenA, TokenB);
            // Waiting for all four rows with tempA NULL includes the row with the bad token.
            office.Run(10, () => office.Rows("select count(*) from messageX where tempA is NULL")[0][0].Equals(4L));

            // The badge counts notices per token: TokenA's second notice gets 2. The bad token
            // gets no line.
            Assert.Equal(new[]
            {
                TokenA + " {\"aps\":{\"alert\":\"one\",\"badge\":1,\"sound\":\"default\"}}",
                TokenB + " {\"aps\":{\"alert\":\"two\",\"badge\":1,\"sound\":\"default\"}}",
                TokenA + " {\"aps\":{\"alert\":\"three\",\"badge\":2,\"sound\":\"default\"}}",
            }, File.ReadAllLines(Path.Combine(office.Folder, "apnsNotifications.txt")));
            // Only the notice with the invalid token is marked -1.
            Assert.Equal(new object[] { 1, 1, 1, -1 }, office.Rows("select outStatusX from messageX order by sid").Select(r => r[0]));
        }
    }
}
