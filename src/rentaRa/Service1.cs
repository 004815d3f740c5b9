/*
 * Runs as a Windows service whose background thread polls the messageX and taskX tables every few
 * seconds and carries out queued work. That work is sending outgoing email with each sender's own
 * SMTP settings, downloading new POP3 mail into messageX, sending SMS through a GSM modem or an
 * HTTP URL template, advancing overdue task action queues, and pushing notifications. OnStart
 * loads the application from rentaRa.cfg, takes the database, utility, form and session objects
 * from it and seeds the push cursor before it starts runX, so the worker never sees them unset.
 * OnStop clears the running flag that runX polls, then releases those objects. Per-user POP3
 * progress lives only in an array created and owned by runX.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.IO;
using System.Threading;
using ADODB;
using codataLib;
using melrovelLib;
using cosvrLib;
using comsLib;
using couserLib;
using jmail;

namespace rentaRa
{
    /// <summary>
    /// Service host whose fields are filled once in OnStart and then read by the worker thread
    /// until OnStop releases them.
    /// </summary>
    public class Service1 : ServiceBase
    {
        /// <summary>
        /// Caps both the number of users read per mail-receive round and the number of per-user
        /// POP3 progress slots runX keeps.
        /// </summary>
        private const int nMaxUsersOfOutEmail = 256;

        private String sRentaRaName = "rentaRa";

        private Thread tRunXThread;
        /// <summary>
        /// Set true by OnStart just before the worker starts, and false by OnStop; runX checks it
        /// once per full cycle of rounds.
        /// </summary>
        private bool bServiceRunning;

        private Icolloa_application oApp;
        private Icolloa_dbs oDbs;
        private Icolloa_utility oUtil;
        private Icolloa_form oForm;
        private Icolloa_sessions oSession;

        private System.ComponentModel.IContainer components;

        public Service1()
        {
            InitializeComponent();
        }

        private apnsPush oApnsPush = null;
        /// <summary>
        /// Highest messageX sid already handled by pushToApns; only rows with a larger sid are
        /// pushed.
        /// </summary>
        public int iLastMessageSidOfApns = 0;
        public string sDingTalkConfiguration;

        /// <summary>
        /// Does all setup only while oApp is still null, so a second call after a successful start
        /// does nothing; any exception is logged and leaves the service without a worker thread.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            EventLog.WriteEntry(sRentaRaName, "OnStart");
            try
            {
                if (oApp == null)
                {
                    // Looks for rentaRa.cfg in the working directory first, because a service's
                    // working directory is often not its install folder.
                    String sCurrentFolder = System.Environment.CurrentDirectory;
                    String sFileName = sCurrentFolder + "\\rentaRa.cfg";
                    if (!File.Exists(sFileName))
                    {
                        // Fallback when the working directory has no config: the base directory
                        // loses any bin\Debug or bin\Release part and its trailing backslash, and
                        // the config is taken from its parent folder. For example,
                        // X:\a\b\bin\Debug\ becomes X:\a\b, which gives X:\a\rentaRa.cfg.
                        sFileName = System.AppDomain.CurrentDomain.BaseDirectory;
                        sFileName = sFileName.Replace("\\bin\\Debug", "");
                        sFileName = sFileName.Replace("\\bin\\Release", "");
                        sFileName = sFileName.EndsWith("\\") ? sFileName.Substring(0, sFileName.Length - 1) : sFileName;
                        sFileName = sFileName.Substring(0, sFileName.LastIndexOf("\\")) + "\\rentaRa.cfg";
                    }
                    EventLog.WriteEntry(sRentaRaName, sFileName);

                    oApp = new melrovelLib.melrovel_application();
                    oApp.setOption("iSvrType", 1);
                    oApp.setOption("svrConfigFileName", sFileName);
                    // Passes the service itself to the application as its script object.
                    oApp.setOption("oScript", this);
                    oApp.load("");

                    // All database, utility, form and session work in the rounds below goes
                    // through these factory objects, so they must be set before the worker thread
                    // starts.
                    oDbs = oApp.getFactory("melrovel_dbs") as Icolloa_dbs;
                    oUtil = oApp.getFactory("melrovel_utility") as Icolloa_utility;
                    oForm = oApp.getFactory("melrovel_form") as Icolloa_form;
                    oSession = oApp.getFactory("melrovel_session") as Icolloa_sessions;

                    this.sDingTalkConfiguration = oApp.configuration.sDingTalkConfiguration;

                    oApnsPush = new apnsPush();
                    EventLog.WriteEntry(sRentaRaName, "DEV" + oApnsPush.generatePushBadgeNotification(0, null, 0));
                    // The push cursor is seeded only when sendNotif returns true; otherwise it
                    // stays 0 and every pending push2Apns row qualifies.
                    if (oApnsPush.sendNotif())
                    {
                        // Scans the pending push rows (tempA still set) for their smallest and
                        // largest sid; 999999999 marks that no row was seen.
                        int iMin = 999999999;
                        int iMax = 0;
                        Recordset rsMessageXApns = oDbs.executeReader("select sid from messageX where modello='push2Apns' and tempA is not NULL order by sid");
                        if (!(rsMessageXApns.EOF))
                        {
                            do
                            {
                                if (iMax < rsMessageXApns.Fields["sid"].Value)
                                    iMax = rsMessageXApns.Fields["sid"].Value;
                                if (iMin > rsMessageXApns.Fields["sid"].Value)
                                    iMin = rsMessageXApns.Fields["sid"].Value;
                                rsMessageXApns.MoveNext();
                            }
                            while (!(rsMessageXApns.EOF));
                        }
                        rsMessageXApns.Close();
                        rsMessageXApns = null;
                        // With pending rows the cursor becomes the smallest sid minus one, so
                        // every pending row is pushed on the first round. For sids 40 and 45 it
                        // becomes 39. With no rows iMax is still 0, so the cursor is 0.
                        if (iMin != 999999999)
                            iLastMessageSidOfApns = iMin - 1;
                        else
                            iLastMessageSidOfApns = iMax;
                    }
                    // The flag is set before the thread starts so runX's loop condition is already
                    // true on its first check.
                    bServiceRunning = true;
                    tRunXThread = new Thread(new ThreadStart(runX));
                    tRunXThread.Start();

                    if (this.sDingTalkConfiguration.Length > 0)
                        dingTalkPush();
                }
            }
            catch (System.Exception ex)
            {
                EventLog.WriteEntry(sRentaRaName, ex.Message, EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Shuts down in the reverse order of OnStart: first the worker, then the session, then the
        /// application.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                if (bServiceRunning)
                {
                    // Clearing the flag lets runX finish its current cycle of rounds and leave its
                    // loop; the 10-second wait gives it time to do so before the thread is
                    // aborted.
                    bServiceRunning = false;
                    Thread.Sleep(10000);
                    if (tRunXThread.IsAlive)
                    {
                        tRunXThread.Abort();
                    }
                    oDbs = null;
                    oUtil = null;
                    oForm = null;
                }
                if (oSession != null)
                {
                    // Closes the session with -1 before unloading the application that created it.
                    oSession.close(-1);
                    oSession = null;
                }
                if (oApp != null)
                {
                    oApp.unload("");
                    oApp = null;
                }
            }
            catch (System.Exception ex)
            {
                EventLog.WriteEntry(sRentaRaName, ex.Message, EventLogEntryType.Error);
            }
        }

        //?sName=\"value\"[;$|')|'"'... '"']
        private string getValueByName(string sSource,string sName,string sSeperator="&")
        {
            // Returns the value after the first "sName=" in sSource. A value opening with a double
            // or single quote runs to the matching quote. Any other value runs to sSeperator, or
            // to the end when no separator follows. For "a=1&b='x&y'", name b gives x&y and name a
            // gives 1. A missing name, or an "=" at the very end, gives "".
            int iPos = sSource.IndexOf(sName + "=");
            if(iPos>=0)
            {
                iPos+=(sName.Length+1);
                if(iPos>=sSource.Length)
                {
                    return "";
                }
                String sCharSeperator=sSource.Substring(iPos,1);
                if(sCharSeperator.Equals("\"")|| sCharSeperator.Equals("'"))
                {
                    iPos++;
                    int iPos2 = sSource.IndexOf( sCharSeperator, iPos);
                    if(iPos2>=iPos)
                        return sSource.Substring(iPos,iPos2-iPos);
                    else
                        return sSource.Substring(iPos);
                }
                else
                {
                    int iPos2 = sSource.IndexOf( sSeperator, iPos);
                    if(iPos2>=iPos)
                        return sSource.Substring(iPos,iPos2-iPos);
                    else
                        return sSource.Substring(iPos);
                }
            }
            return "";
        }

        /// <summary>
        /// Sends every messageX row with statusX 11, outStatusX 0 and at least one external
        /// address, through the sender's own SMTP account. Success sets outStatusX to 1; any
        /// failure sets it to -1 and stores the time and error text in outErrorInfo.
        /// </summary>
        private void sendEmail()
        {
            int iSender = 0;
            int iLastSender = 0;
            String sUserEmailbox="";
            String sUserPassword="";
            String sUserEmailSmtp="";
            String sOutReceiver="";
            String sOutCopyTo="";

            // Rows are ordered by sender so each sender's credentials are looked up once per run
            // of consecutive rows instead of once per row.
            Recordset rsMessageX= oDbs.executeReader("select sid,sender,senderSource,outReceiver,outCopyTo,subject,priority,contentX,attachment from messageX where (outReceiver is not NULL or outCopyTo is not NULL) and statusX=11 and outStatusX=0 order by sender");
            while(!(rsMessageX.EOF))
            {                    
                if (rsMessageX.Fields["outReceiver"].ActualSize > 0)
                    sOutReceiver = rsMessageX.Fields["outReceiver"].Value;
                else
                    sOutReceiver = "";
                if (rsMessageX.Fields["outCopyTo"].ActualSize > 0)
                    sOutCopyTo = rsMessageX.Fields["outCopyTo"].Value;
                else
                    sOutCopyTo = "";

                iSender = rsMessageX.Fields["sender"].Value;
                // iLastSender starts at 0, so rows whose sender is 0 at the start of the list
                // never trigger a lookup and are skipped with empty credentials.
                if (iSender != iLastSender)
                {
                    iLastSender = iSender;
                    // userX.outEmail holds a key=value string joined by "&"; its outEmailBox,
                    // outEmailPassword and outEmailSmtp values are all needed, and a row is sent
                    // only when none of them is empty.
                    dynamic oReturn = oDbs.executeScalar("select outEmail from userX where sid = " + iSender);
                    if (oReturn is System.DBNull)
                    {
                        sUserEmailbox = "";
                        sUserPassword = "";
                        sUserEmailSmtp = "";
                    }
                    else
                    {
                        sUserEmailbox = getValueByName(oReturn, "outEmailBox");
                        sUserPassword = getValueByName(oReturn, "outEmailPassword");
                        sUserEmailSmtp = getValueByName(oReturn, "outEmailSmtp");
                    }
                }
                if (sUserEmailbox != "" && sUserPassword != "" && sUserEmailSmtp != "")
                {
                    Message oJMessage = new jmail.Message();
                    try
                    {
                        oJMessage.Charset = "gb2312";
                        oJMessage.Encoding = "base64";
                        oJMessage.ISOEncodeHeaders = false;
                        oJMessage.Silent = false;
                        oJMessage.MailServerUserName = sUserEmailbox;
                        oJMessage.MailServerPassWord = sUserPassword;
                        oJMessage.From = sUserEmailbox;

                        oJMessage.Subject = rsMessageX.Fields["subject"].Value;
                        // Maps the stored priority to a mail priority: a negative value gives 5,
                        // zero gives 3, and a positive value gives 1.
                        oJMessage.Priority = (byte)(rsMessageX.Fields["priority"].Value < 0 ? 5 : (rsMessageX.Fields["priority"].Value == 0 ? 3 : 1));
                        // RFC2821-specified email priorities are as follows:
                        // 1 - highest
                        // 2 - high
                        // 3 - normal (default if not specified)
                        // 4 - low
                        // 5 - lowest
                        oJMessage.HTMLBody = (rsMessageX.Fields["contentX"].ActualSize > 0 ? rsMessageX.Fields["contentX"].Value : "");

                        string[] sReceivers;
                        int iLoop;
                        if (sOutReceiver != "")
                        {
                            // Each comma-separated address becomes a To recipient, and the
                            // addresses in outCopyTo below become CC recipients.
                            sReceivers = sOutReceiver.Split(',');
                            for (iLoop = 0; iLoop < sReceivers.Length; iLoop++) { oJMessage.AddRecipient(sReceivers[iLoop], null, null); }
                        }
                        if (sOutCopyTo != "")
                        {
                            sReceivers = sOutCopyTo.Split(',');
                            for (iLoop = 0; iLoop < sReceivers.Length; iLoop++) { oJMessage.AddRecipientCC(sReceivers[iLoop], null, null); }
                        }
                        // The attachment column holds the HTML link list built by receiveEmailOne.
                        // Each href is cut out in turn, its file parameter gives the stored path
                        // and its name parameter gives the original file name.
                        if (rsMessageX.Fields["attachment"].ActualSize > 0)
                        {
                            string sAttachment = rsMessageX.Fields["attachment"].Value;
                            int iAttachementPos = sAttachment.IndexOf("href=");
                            // The loop continues only while "href=" is found past position 0;
                            // stored links begin with "<a href", so a match is at position 3 or
                            // later.
                            while (iAttachementPos > 0)
                            {
                                // Everything up to and including "href=" is dropped, so the next
                                // search only sees later links.
                                sAttachment = sAttachment.Substring(iAttachementPos + 5);
                                // The file value ends at the closing quote of the href; HtmlDecode
                                // turns "&amp;" back, and %5C is turned back into a backslash,
                                // giving a relative path such as year\month\guid.ext under
                                // data\files.
                                String sFileFrom = oApp.path + "data\\files\\" + System.Web.HttpUtility.HtmlDecode(getValueByName(sAttachment, "file", "\"")).Replace("%5c", "\\").Replace("%5C", "\\");
                                // The name value is cut at "&" because the link writes "&amp;"
                                // after it; UrlDecode restores the original file name, which is
                                // used for the copy so the mail shows that name.
                                String sFileAttach = oApp.path + "data\\files\\" + System.Web.HttpUtility.UrlDecode( getValueByName(sAttachment, "name", "&"));
                                // isInsideFolder rejects either path when it resolves outside
                                // data\files, for example through ".." segments; the exception
                                // lands in the catch below and marks the row as failed.
                                if (!isInsideFolder(sFileFrom, oApp.path + "data\\files\\") || !isInsideFolder(sFileAttach, oApp.path + "data\\files\\"))
                                    throw new UnauthorizedAccessException("Attachment path is outside of the files folder.");
                                // File.Copy throws if a file with the original name already
                                // exists, which also fails the row. The finally block deletes the
                                // copy even when AddAttachment throws.
                                File.Copy(sFileFrom, sFileAttach);
                                try
                                {
                                    oJMessage.AddAttachment(sFileAttach, false, null);
                                }
                                finally
                                {
                                    File.Delete(sFileAttach);
                                }
                                iAttachementPos = sAttachment.IndexOf("href=");
                            }
                        }
                        oJMessage.Send(sUserEmailSmtp, false);
                        oDbs.executeNonQuery("update messageX set outStatusX=1,outErrorInfo=NULL where sid = " + rsMessageX.Fields["sid"].Value);
                        System.Diagnostics.EventLog.WriteEntry(sRentaRaName, "[" + rsMessageX.Fields["senderSource"].Value + "] sent an email of " + rsMessageX.Fields["subject"].Value, EventLogEntryType.Information);
                    }
                    catch (System.Exception e)
                    {
                        // Double quotes in the error text are doubled so they stay inside the
                        // quoted SQL string.
                        oDbs.executeNonQuery("update messageX set outStatusX=-1,outErrorInfo=\"" + (DateTime.Now + " " + e.Message).Replace("\"", "\"\"") + "\" where sid = " + rsMessageX.Fields["sid"].Value);
                        System.Diagnostics.EventLog.WriteEntry(sRentaRaName, "[" + rsMessageX.Fields["senderSource"].Value + "] email#" + rsMessageX.Fields["sid"].Value + " failed to send. " + e.Message + e.StackTrace, EventLogEntryType.Error);
                    }
                    // Runs after both the success and the failure path, so the mail object is
                    // closed for every row that had credentials.
                    oJMessage.Close();
                    oJMessage = null;
                }
                rsMessageX.MoveNext();
            }
            rsMessageX.Close();
            rsMessageX = null;
        }

        /// <summary>
        /// Resolves both paths (including any ".." segments) and checks that the path lies strictly
        /// below the folder. The trailing separator keeps a sibling such as files2 from matching
        /// files, and the length check rejects the folder itself. For folder X:\d\files, the path
        /// X:\d\files\..\x resolves to X:\d\x and gives false.
        /// </summary>
        private static bool isInsideFolder(string sPath, string sFolder)
        {
            string sFull = Path.GetFullPath(sPath);
            string sBase = Path.GetFullPath(sFolder);
            if (!sBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                sBase += Path.DirectorySeparatorChar;
            return sFull.StartsWith(sBase, StringComparison.OrdinalIgnoreCase) && sFull.Length > sBase.Length;
        }

        /// <summary>
        /// Reads the raw Date header so the stored time keeps the zone offset it was sent with,
        /// then converts it to the server's local time.
        /// </summary>
        private DateTime getEmailDateByHeader(ref Message oJMessage)
        {
            try
            {
                String sJMessageDate = oJMessage.Headers.GetHeader("Date");
                // A trailing " (zone name)" comment is removed because the exact format below
                // accepts only the numeric offset.
                if (sJMessageDate.IndexOf(" (") > 0)
                    sJMessageDate = sJMessageDate.Substring(0, sJMessageDate.IndexOf(" ("));
                DateTime oDtWithZone = DateTime.ParseExact(sJMessageDate, "ddd, d MMM yyyy HH':'mm':'ss zzz", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal);
                return oDtWithZone.ToLocalTime();
            }
            catch
            { 
                // If the header is missing or in another layout, jmail's own parsed Date is used.
                return oJMessage.Date;
            }
        }

        /// <summary>
        /// Turns one downloaded message into a new messageX row owned by iReceiverUid. The row's
        /// subSubject holds the POP3 UID, and receiveEmail later uses that UID with createdTime to
        /// find where to resume. Attachments are saved under data\files\sYearNow\sMonthNow, which
        /// the caller has already created.
        /// </summary>
        private void receiveEmailOne(ref Message oJMessage, String sMessageId, ref Recordset rsMessageX, int iReceiverUid, String sYearNow, String sMonthNow)
        {
            String sSubject = oJMessage.Headers.GetHeader("Subject");
            if (sSubject != null)
            {
                try
                {
                    // Decodes an encoded-word subject of the form =?charset?B?text?=. Splitting on
                    // '?' gives the charset at index 1 and the base64 text at index 3. A plain
                    // subject, or text that is not valid base64, throws and falls back to jmail's
                    // Subject.
                    String[] sSoBase64Code = sSubject.Split('?');
                    Byte[] bytesBase64 = Convert.FromBase64String(sSoBase64Code[3]);
                    sSubject = Encoding.GetEncoding(sSoBase64Code[1]).GetString(bytesBase64);
                }
                catch (System.Exception)
                {
                    sSubject = oJMessage.Subject;
                }
            }
            else
            {
                sSubject = "(no subject)";
            }

            oJMessage.Charset = "gb2312";
            oJMessage.Encoding = "base64";
            oJMessage.ContentTransferEncoding = "base64";
            oJMessage.ISOEncodeHeaders = false;

            // rsMessageX was opened on a query that matches no row, so it serves only as a
            // template for AddNew.
            rsMessageX.AddNew();
            rsMessageX.Fields["sid"].Value = oForm.getUniqueId("messageX", "sid");
            // statusX 1 with outStatusX 1 keeps received mail out of sendEmail's selection, which
            // needs statusX 11 and outStatusX 0. sender 0 with a non-null senderSource is what
            // receiveEmail's resume query looks for.
            rsMessageX.Fields["statusX"].Value = 1;
            rsMessageX.Fields["modello"].Value = "email";
            rsMessageX.Fields["sender"].Value = 0;
            rsMessageX.Fields["senderSource"].Value = oJMessage.From;

            Recipients oRecipients = oJMessage.Recipients;
            String sReceiver = "";
            String sReceiverCC = "";
            for (int iLoop = 0; iLoop < oRecipients.Count; iLoop++)
            {
                Recipient oRecipient = oRecipients[iLoop];
                // A positive ReType puts the address in the CC list, anything else in the To list;
                // each address is followed by a comma, so both strings end with one when not
                // empty.
                if (oRecipient.ReType > 0)
                {
                    sReceiverCC += oRecipient.EMail + ",";
                }
                else
                {
                    sReceiver += oRecipient.EMail + ",";
                }
            }
            rsMessageX.Fields["outReceiver"].Value = sReceiver;
            rsMessageX.Fields["outCopyTo"].Value = sReceiverCC;

            rsMessageX.Fields["ownerX"].Value = iReceiverUid;
            rsMessageX.Fields["createdTime"].Value = getEmailDateByHeader(ref oJMessage);
            rsMessageX.Fields["subject"].Value = sSubject;
            rsMessageX.Fields["subSubject"].Value = sMessageId;
            rsMessageX.Fields["priority"].Value = (oJMessage.Priority > 3 ? -1 : (oJMessage.Priority == 3 ? 0 : 1));
            // RFC2821-specified email priorities are as follows:
            // 1 - highest
            // 2 - high
            // 3 - normal (default if not specified)
            // 4 - low
            // 5 - lowest

            String sHtmlContent = oJMessage.HTMLBody;
            if(sHtmlContent != null)
            {
                // Only the inner part of the body tag is kept. For "<html><body
                // x=1>Hi</body></html>" the text after the first '>' from the tag up to "</body>"
                // gives "Hi". A match at position 0 counts as no match and keeps the whole text,
                // and a missing closing tag keeps everything to the end.
                int iHtmlStart = sHtmlContent.IndexOf("<body");
                if (iHtmlStart < 0)
                    iHtmlStart = sHtmlContent.IndexOf("<BODY");
                if (iHtmlStart > 0)
                {
                    iHtmlStart = sHtmlContent.IndexOf('>', iHtmlStart);
                    iHtmlStart++;
                    int iHtmlEnd = sHtmlContent.IndexOf("</body>");
                    if (iHtmlEnd < 0)
                        iHtmlEnd = sHtmlContent.IndexOf("</BODY>");
                    rsMessageX.Fields["contentX"].Value = (iHtmlEnd > iHtmlStart ? sHtmlContent.Substring(iHtmlStart, iHtmlEnd - iHtmlStart) : sHtmlContent.Substring(iHtmlStart));
                }
                else
                {
                    rsMessageX.Fields["contentX"].Value = sHtmlContent;
                }
            }
            else if(oJMessage.Body != null)
            {
                // A plain-text body is stored with line breaks turned into <br> so it shows in the
                // same HTML field.
                rsMessageX.Fields["contentX"].Value = oJMessage.Body.Replace("\r\n", "<br>");
            }

            String sAttachmentHref = "";
            String sAttachmentName;
            Attachments oAttachments = oJMessage.Attachments;
            for (int iLoop = 0; iLoop < oAttachments.Count; iLoop++)
            {
                Attachment oAttachment = oAttachments[iLoop];
                sAttachmentName = oAttachment.Name;
                // Each attachment is stored under a new GUID name with its original extension, or
                // "dat" if the name has no dot, so equal names never overwrite each other.
                String sAttachmentExt = (sAttachmentName.LastIndexOf(".") >= 0 ? sAttachmentName.Substring(sAttachmentName.LastIndexOf(".") + 1) : "dat");
                String sAttachmentPath = sYearNow + "\\" + sMonthNow + "\\" + System.Guid.NewGuid().ToString() + "." + sAttachmentExt;
                oAttachment.SaveToFile(oApp.path + "data\\files\\" + sAttachmentPath);
                // Builds the link that sendEmail later parses. The name is URL-encoded,
                // backslashes in the path become %5C before HTML encoding, and parameters are
                // joined with "&amp;". The size is shown as whole kilobytes plus one, so 2048
                // bytes show as 3k and 0 bytes as 1k.
                sAttachmentHref = sAttachmentHref + "<a href=\"../view/file.aspx?attachment=1&amp;name=" + System.Web.HttpUtility.UrlEncode(sAttachmentName) + "&amp;contentType=" + oAttachment.ContentType + "&amp;file=" + System.Web.HttpUtility.HtmlEncode(sAttachmentPath.Replace("\\", "%5C")) + "\" target=_blank><IMG border=0 src=\"../images/fileExt/" + System.Web.HttpUtility.HtmlEncode(sAttachmentExt) + ".gif\">" + System.Web.HttpUtility.HtmlEncode(sAttachmentName) + "</a> (" + (oAttachment.Size / 1024 + 1) + "k)";
            }
            rsMessageX.Fields["attachment"].Value = sAttachmentHref;
            rsMessageX.Fields["outStatusX"].Value = 1;
            oDbs.updateRecordset(rsMessageX, 1);
        }

        /// <summary>
        /// Polls the POP3 mailbox of each active user (stype 0, statusX above 0) that has outEmail
        /// settings, at most nMaxUsersOfOutEmail users. New messages are stored through
        /// receiveEmailOne, and each user's position in the mailbox is tracked in aEmailLastOfUser
        /// across rounds.
        /// </summary>
        private void receiveEmail(ref cEmailLastOfUser[] aEmailLastOfUser)
        {
            DateTime dtNow = System.DateTime.Now;
            String sYearNow = dtNow.Year.ToString();
            String sMonthNow = dtNow.Month.ToString();
            // The year and month folders are created here once per round, because receiveEmailOne
            // saves attachments straight into them.
            if (!Directory.Exists(oApp.path + "data\\files\\" + sYearNow))
                Directory.CreateDirectory(oApp.path + "data\\files\\" + sYearNow);
            if (!Directory.Exists(oApp.path + "data\\files\\" + sYearNow + "\\" + sMonthNow))
                Directory.CreateDirectory(oApp.path + "data\\files\\" + sYearNow + "\\" + sMonthNow);

            // Opens an empty updatable recordset used only for inserting rows in receiveEmailOne.
            Recordset rsMessageX = oDbs.executeQuery("select * from messageX where sid=-10000");
            Recordset rsUserEmail = oDbs.executeReader("select TOP " + nMaxUsersOfOutEmail +  " sid,outEmail,name from userX where stype=0 and statusX>0 and outEmail is not NULL");
            if (!(rsUserEmail.EOF))
            {
                do
                {
                    String sUserDescription = rsUserEmail.Fields["outEmail"].Value;
                    String sUserEmailBox = getValueByName(sUserDescription, "outEmailBox");
                    String sUserEmailPassword = getValueByName(sUserDescription, "outEmailPassword");
                    String sUserEmailPop = getValueByName(sUserDescription, "outEmailPop");

                    if (sUserEmailBox != "" && sUserEmailPassword != "" && sUserEmailPop != "")
                    {
                        int iReceiverUid = rsUserEmail.Fields["sid"].Value;
                        String sReceiverName = rsUserEmail.Fields["name"].Value;
                        int iLoop = 0;
                        // Finds this user's slot, or claims the first free one (iUserSid 0). A new
                        // slot starts with iLastCount -1 and the createdTime and UID of the user's
                        // latest stored email, so the next step can find that mail on the server.
                        // When all slots belong to other users, iLoop reaches the limit and the
                        // user is skipped.
                        for (; iLoop < nMaxUsersOfOutEmail; iLoop++)
                        {
                            if (aEmailLastOfUser[iLoop].iUserSid == iReceiverUid)
                                break;//The user has been connected.
                            if (aEmailLastOfUser[iLoop].iUserSid == 0)//It hasn't connect yet.
                            {
                                aEmailLastOfUser[iLoop].iUserSid = iReceiverUid;
                                aEmailLastOfUser[iLoop].iLastCount = -1;
                                Recordset rsLastMessageX = oDbs.executeReader("select TOP 1 createdTime,subSubject from messageX where modello='email' and sender=0 and senderSource is not NULL and ownerX=" + iReceiverUid + " order by sid desc");
                                if (!rsLastMessageX.EOF)
                                {
                                    aEmailLastOfUser[iLoop].tLastTime = rsLastMessageX.Fields[0].Value;
                                    aEmailLastOfUser[iLoop].sLastMid = rsLastMessageX.Fields[1].Value;
                                }
                                else
                                {
                                    aEmailLastOfUser[iLoop].tLastTime = null;
                                    aEmailLastOfUser[iLoop].sLastMid = null;
                                }
                                rsLastMessageX.Close();
                                rsLastMessageX = null;
                                break;
                            }
                        }
                        if (iLoop < nMaxUsersOfOutEmail)//Can't exceed 256 mailboxes per service.
                        {
                            POP3 oJPop = new jmail.POP3();
                            try
                            {
                                oJPop.Connect(sUserEmailBox, sUserEmailPassword,sUserEmailPop,110);
                                oJPop.Timeout = 3600;

                                int iCount;
                                // On the first connection no message is downloaded. Headers are
                                // scanned for the message whose date equals the last stored
                                // createdTime and, when a UID was stored, whose UID also matches.
                                // Its index becomes iLastCount. For a mailbox of 10 where message
                                // 7 matches, iLastCount is 7 and the next round starts at 8.
                                if (aEmailLastOfUser[iLoop].iLastCount < 0)
                                {
                                    iCount = 0;
                                    if (!(aEmailLastOfUser[iLoop].tLastTime == null || aEmailLastOfUser[iLoop].tLastTime is System.DBNull))
                                    {
                                        oJPop.DownloadHeaders();
                                        iCount = 1;
                                        for (; iCount <= oJPop.Count; iCount++)
                                        {
                                            Message oJMessage = oJPop.Messages[iCount];
                                            DateTime tMessageTime = this.getEmailDateByHeader(ref oJMessage);
                                            if (System.DateTime.Compare(tMessageTime, (DateTime)aEmailLastOfUser[iLoop].tLastTime) == 0)
                                            {
                                                // With no stored UID, a match on the date alone is
                                                // accepted.
                                                if (aEmailLastOfUser[iLoop].sLastMid == null || aEmailLastOfUser[iLoop].sLastMid is System.DBNull)
                                                {
                                                    break;
                                                }
                                                if (oJPop.GetMessageUID(iCount).Equals(aEmailLastOfUser[iLoop].sLastMid))
                                                {
                                                    break;//to equal.
                                                }
                                            }
                                        }
                                        // When nothing matches, the loop leaves iCount at Count
                                        // plus one, and it is reset to 0 so the next round starts
                                        // from message 1. A user with no stored email also starts
                                        // at 0.
                                        if (iCount > oJPop.Count)
                                            iCount = 0;
                                    }
                                    EventLog.WriteEntry(sRentaRaName, "[" + sReceiverName + "] Header of " + iCount + " messages got", EventLogEntryType.Information);
                                    aEmailLastOfUser[iLoop].iLastCount = iCount;
                                }
                                else
                                {
                                    // Later rounds fetch only when the message count changed, at
                                    // most 16 messages per round. With iLastCount 7 and Count 30,
                                    // messages 8 to 23 are stored and iLastCount becomes 23. If
                                    // Count drops to 5, the start is min(7,5)+1 = 6, nothing is
                                    // fetched and iLastCount becomes 5.
                                    if (aEmailLastOfUser[iLoop].iLastCount != oJPop.Count)
                                    {
                                        iCount = 0;
                                        int i = Math.Min(aEmailLastOfUser[iLoop].iLastCount, oJPop.Count) + 1;
                                        for (; i <= oJPop.Count && iCount < 16; iCount++, i++)
                                        {
                                            Message oJMessage = oJPop.Messages[i];
                                            this.receiveEmailOne(ref oJMessage, oJPop.GetMessageUID(i), ref rsMessageX, iReceiverUid, sYearNow, sMonthNow);
                                            // Progress is recorded after each stored message, so
                                            // an exception midway keeps the messages already
                                            // stored and retries the failing one next round.
                                            aEmailLastOfUser[iLoop].iLastCount = i;
                                            System.Diagnostics.EventLog.WriteEntry(sRentaRaName, "[" + sReceiverName + "] received an email of " + rsMessageX.Fields["subject"].Value, EventLogEntryType.Information);
                                        }
                                        aEmailLastOfUser[iLoop].iLastCount = i - 1;
                                    }
                                }
                            }
                            catch (System.Exception e)
                            {
                                EventLog.WriteEntry(sRentaRaName, "[" + sReceiverName + "] " + e.Message + e.StackTrace, EventLogEntryType.Warning);
                            }
                            // Clean-up has its own try so a failed disconnect neither hides the
                            // logged error above nor stops the next user.
                            try
                            {
                                oJPop.Messages.Clear();
                                oJPop.Disconnect();
                            }
                            catch
                            { }
                            oJPop = null;
                        }
                    }
                    rsUserEmail.MoveNext();
                }
                while (!(rsUserEmail.EOF));
            }
            rsUserEmail.Close();
            rsUserEmail = null;
            rsMessageX.Close();
            rsMessageX = null;
        }

        /// <summary>
        /// Sends each messageX row of modello 'sms' with outStatusX 0. A template starting with
        /// "modem" sends through a GSM modem; any other template is an HTTP URL whose response is
        /// compared with sReturnSuccess.
        /// </summary>
        private void sendSms(String sUrlTemplate, String sReturnSuccess, int iLenCompare)
        {
            Recordset rsMessageX = oDbs.executeReader("select sid,receiver,contentX from messageX where modello='sms' and outStatusX=0");
            while (!(rsMessageX.EOF))
            {
                // A row with an empty receiver or content is not sent; it only gets statusX 1.
                if (rsMessageX.Fields["receiver"].ActualSize == 0 || rsMessageX.Fields["contentX"].ActualSize == 0)
                {
                    oDbs.executeNonQuery("update messageX set statusX=1 where sid = " + rsMessageX.Fields["sid"].Value);
                }
                else if(sUrlTemplate.Trim().Substring(0,5).Equals("modem"))
                {
                    fenviBex.gsmModem oGsmModem=new fenviBex.gsmModem();
                    try
                    {
                        // Port, baud rate, smsp and delay time are read from the template itself
                        // as key=value pairs joined by "&". A false result sets outStatusX to 0
                        // again, so the row is retried next round, while an exception such as a
                        // non-numeric parameter marks it -1.
                        if (oGsmModem.sendMessage(Convert.ToInt32(getValueByName(sUrlTemplate.Trim(), "port", "&")), Convert.ToInt32(getValueByName(sUrlTemplate.Trim(), "baudRate", "&")), getValueByName(sUrlTemplate.Trim(), "smsp", "&"), Convert.ToString(rsMessageX.Fields["receiver"].Value), Convert.ToString(rsMessageX.Fields["contentX"].Value) , Convert.ToInt32(getValueByName(sUrlTemplate.Trim(), "delayTime", "&"))))
                        {
                            oDbs.executeNonQuery("update messageX set outStatusX=1 where sid = " + rsMessageX.Fields["sid"].Value);
                        }
                        else
                        {
                            oDbs.executeNonQuery("update messageX set outStatusX=0 where sid = " + rsMessageX.Fields["sid"].Value);
                        }
                    }
                    catch (System.Exception)
                    {
                        oDbs.executeNonQuery("update messageX set outStatusX=-1,outErrorInfo=\"modem parameter error\" where sid = " + rsMessageX.Fields["sid"].Value);
                    }
                }
                else
                {
                    // [!receiver] is inserted as it is, and [!contentX] is URL-encoded after <BR>
                    // is turned back into a line break.
                    String sUrl = sUrlTemplate.Replace("[!receiver]", Convert.ToString(rsMessageX.Fields["receiver"].Value));
                    sUrl = sUrl.Replace("[!contentX]", System.Web.HttpUtility.UrlEncode(Convert.ToString(rsMessageX.Fields["contentX"].Value).Replace("<BR>", "\r\n")));
                    try
                    {
                        System.Net.WebRequest request = System.Net.WebRequest.Create(sUrl);
                        System.Net.WebResponse response = request.GetResponse();
                        String sResult;
                        try
                        {
                            System.IO.Stream receiveStream = response.GetResponseStream( );
                            System.IO.StreamReader myReader = new System.IO.StreamReader( receiveStream, Encoding.Default );
                            // The response is read in the system default encoding, with line
                            // breaks removed and leading spaces trimmed, before it is compared.
                            sResult = myReader.ReadToEnd( ).Replace("\r\n","").TrimStart(' ');
                        }
                        finally
                        {
                            response.Close( );
                        }
                        // When iLenCompare is positive and the response is at least that long,
                        // only its first iLenCompare characters are compared. For sReturnSuccess
                        // "0", iLenCompare 1 and the response "0,123", the prefix "0" matches and
                        // the row is marked sent. Any other response is stored as the error text.
                        if ((iLenCompare>0 && sResult.Length>=iLenCompare?sResult.Substring(0, iLenCompare):sResult) == sReturnSuccess)
                        {
                            oDbs.executeNonQuery("update messageX set outStatusX=1 where sid = " + rsMessageX.Fields["sid"].Value);
                        }
                        else
                        {
                            oDbs.executeNonQuery("update messageX set outStatusX=-1,outErrorInfo=\"" + sResult.Replace("\"", "\"\"") + "\" where sid = " + rsMessageX.Fields["sid"].Value);
                        }
                    }
                    catch (System.Exception e)
                    {
                        // A network failure is only logged; outStatusX stays 0, so the row is
                        // selected again next round.
                        System.Diagnostics.EventLog.WriteEntry(sRentaRaName, "sms#" + rsMessageX.Fields["sid"].Value + " failed to send. " + e.Message, EventLogEntryType.Warning);
                    }
                }
                rsMessageX.MoveNext();
            }
            rsMessageX.Close();
            rsMessageX = null;
        }

        /// <summary>
        /// Drops the first action from a task's overtime queue and schedules the next one. aActions
        /// holds overTimeActions split on "],[", so "[a],[b],[c]" arrives as "[a", "b", "c]".
        /// sSqlPlus is placed at the start of the SET list.
        /// </summary>
        private void removeActionForOvertime(ref String[] aActions, ref Recordset rsTaskX, String sSqlPlus)
        {
            if (aActions.Length > 1)
            {
                String sSql = "update taskX set " + sSqlPlus + "overTimeNext=";

                // The next action must have the form "amount+unit:rest". The unit d adds days and
                // h adds hours; any other last character counts as minutes. For example, "2h:x"
                // gives alertTime plus 2 hours. The new time is measured from alertTime, not from
                // now.
                String[] aTimeSegment = aActions[1].Split(':');
                if (aTimeSegment.Length == 2)
                {
                    DateTime tOrigin = rsTaskX.Fields["alertTime"].Value;
                    String sIncrease = aTimeSegment[0].Replace("[", "");
                    String sTimeFlag = sIncrease.Substring(sIncrease.Length - 1);
                    try
                    {
                        if (sTimeFlag == "d")
                            tOrigin = tOrigin.AddDays(Convert.ToDouble(sIncrease.Substring(0, sIncrease.Length - 1)));
                        else if (sTimeFlag == "h")
                            tOrigin = tOrigin.AddHours(Convert.ToDouble(sIncrease.Substring(0, sIncrease.Length - 1)));
                        else
                            tOrigin = tOrigin.AddMinutes(Convert.ToDouble(sIncrease.Substring(0, sIncrease.Length - 1)));

                        // The time is written as a #year/month/day h:m:s# date literal. A number
                        // that will not parse, or an action without exactly one colon, gives
                        // overTimeNext null instead.
                        sSql = sSql + "#" + tOrigin.Year + "/" + tOrigin.Month + "/" + tOrigin.Day + " " + tOrigin.Hour + ":" + tOrigin.Minute + ":" + tOrigin.Second + "#,";
                    }
                    catch (System.Exception)
                    {
                        sSql = sSql + "null,";
                    }
                }
                else
                {
                    sSql = sSql + "null,";
                }

                // The remaining actions are joined again with "],[" inside a leading "["; the last
                // one keeps the "]" it had after the split, so "[a],[b],[c]" is stored as
                // "[b],[c]".
                sSql = sSql + "overTimeActions=\"[";

                int iLoop2;
                for (iLoop2 = 1; iLoop2 < aActions.Length - 1; iLoop2++)
                {
                    sSql = sSql + aActions[iLoop2].Replace("\"", "\"\"") + "],[";
                }
                sSql = sSql + aActions[aActions.Length - 1].Replace("\"", "\"\"");
                oDbs.executeNonQuery(sSql + "\" where sid=" + rsTaskX.Fields["sid"].Value);
            }
            else
            {
                // With only the one fired action left, both columns are cleared, so the task drops
                // out of removeActionsForOvertime's query.
                oDbs.executeNonQuery("update taskX set " + sSqlPlus + "overTimeActions=null,overTimeNext=null where sid=" + rsTaskX.Fields["sid"].Value);
            }
        }

        private void runX()
        {
            // The POP3 progress slots live only on this thread and survive across rounds. Each
            // init call prepares a slot that receiveEmail can claim.
            cEmailLastOfUser[] aEmailLastOfUser = new cEmailLastOfUser[nMaxUsersOfOutEmail];
            for (int iLoop = 0; iLoop < nMaxUsersOfOutEmail; iLoop++)
            {
                aEmailLastOfUser[iLoop] = new cEmailLastOfUser();
                aEmailLastOfUser[iLoop].init();
            }
            // The rounds run in this order each cycle. The SMS round reads its settings from oUtil
            // every time, so template changes take effect without a restart. An empty
            // smsUrlTemplate skips SMS.
            Action[] aRounds = new Action[] {
                sendEmail,
                () => receiveEmail(ref aEmailLastOfUser),
                () => { if (oUtil["smsUrlTemplate"].Length > 0) sendSms(oUtil["smsUrlTemplate"], oUtil["smsReturnSuccess"], Convert.ToInt32(oUtil["smsLenCompare"])); },
                removeActionsForOvertime,
                pushToApns };
            while (bServiceRunning)
            {
                foreach (Action aRound in aRounds)
                {
                    // Each round has its own try so one failing round is logged and the later
                    // rounds in the cycle still run.
                    try
                    {
                        aRound();
                    }
                    catch (System.Exception ex)
                    {
                        EventLog.WriteEntry(sRentaRaName, ex.Message + ex.StackTrace, EventLogEntryType.Error);
                    }
                }
                // Waits 3 seconds between cycles; bServiceRunning is checked only after a full
                // cycle and this pause.
                Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// For each task with queued overtime actions whose overTimeNext is at or before
        /// oUtil.now(), removes the fired action and schedules the next one through
        /// removeActionForOvertime.
        /// </summary>
        private void removeActionsForOvertime()
        {
            Recordset rsTaskX = oDbs.executeQuery("select sid,alertTime,overTimeActions,overTimeNext from taskX where overTimeActions is not NULL and overTimeNext is not NULL");
            while (!(rsTaskX.EOF))
            {
                if (rsTaskX.Fields["overTimeNext"].Value <= oUtil.now())
                {
                    String[] aActions = Convert.ToString(rsTaskX.Fields["overTimeActions"].Value).Split(new String[] { "],[" }, StringSplitOptions.None);
                    removeActionForOvertime(ref aActions, ref rsTaskX, "");
                }
                rsTaskX.MoveNext();
            }
            rsTaskX.Close();
            rsTaskX = null;
        }

        /// <summary>
        /// Pushes each pending push2Apns row newer than the cursor, in sid order. Badge numbers
        /// count up per device token within one call: the first pending message for a token gets
        /// badge 1 and the second gets 2.
        /// </summary>
        private void pushToApns()
        {
            System.Collections.Generic.Dictionary<String, int> aBadges = new System.Collections.Generic.Dictionary<String, int>();
            Recordset rsMessageX = oDbs.executeQuery("select sid,contentX,tempA,outStatusX from messageX where modello='push2Apns' and tempA is not NULL order by sid");
            while (!(rsMessageX.EOF))
            {
                int iSid = rsMessageX.Fields["sid"].Value;
                if (iSid > iLastMessageSidOfApns)
                {
                    String sToken = rsMessageX.Fields["tempA"].Value;
                    int iBadge;
                    // TryGetValue leaves iBadge at 0 for a token not yet seen, so the increment
                    // makes its first badge 1.
                    aBadges.TryGetValue(sToken, out iBadge);
                    aBadges[sToken] = ++iBadge;
                    String sResult = oApnsPush.sendNotice(sToken, Convert.ToString(rsMessageX.Fields["contentX"].Value), iBadge);
                    // Clearing tempA removes the row from this query and from the OnStart scan.
                    // outStatusX records 1 only when sendNotice returns "succeeded", otherwise -1.
                    rsMessageX.Fields["tempA"].Value = null;
                    rsMessageX.Fields["outStatusX"].Value = (sResult == "succeeded" ? 1 : -1);
                    oDbs.updateRecordset(rsMessageX, 1);
                    // Moving the cursor to each handled sid keeps a later round from pushing the
                    // same row again, even if the update above did not clear tempA.
                    iLastMessageSidOfApns = iSid;
                }
                rsMessageX.MoveNext();
            }
            rsMessageX.Close();
            rsMessageX = null;
        }

        private void dingTalkPush()
        {
        }

        /// <summary>
        /// Disposes the component container created in InitializeComponent, then lets the base
        /// service release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the service name that the service control manager uses for this service.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "rentaRa";
        }
    }
}
