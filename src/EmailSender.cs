/*
 * Sends lab report emails for today's pending rows in email_record. load starts a timer whose
 * interval comes from SyncInterval and runs the background worker once at once. Each tick restarts
 * the worker only if the previous run has finished, so runs never overlap. A run pings PingHost
 * first and sends nothing if the ping fails. sendmailnow groups pending rows, and sendnow builds
 * and sends one message per group, then marks the rows sent (1) or failed (-1); failed rows match
 * the query again and are retried by later runs that day.
 */
using System;
using System.Text;
using System.Data;
using System.ComponentModel;
using System.Timers;
using System.IO;
using System.Net;
using System.Net.Mail;
using MySql.Data.MySqlClient;

public class EmailSender
{
    DBmanager db = new DBmanager();
    BackgroundWorker bwWork = new BackgroundWorker();
    /// <summary>
    /// A System.Timers timer, so Elapsed fires on a thread-pool thread, not on the thread that
    /// called load.
    /// </summary>
    Timer timer1 = new Timer();

    public void load()
    {
        // The timer treats the value as milliseconds and rejects zero or less, in which case load
        // throws before the worker starts.
        timer1.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        timer1.Elapsed += new ElapsedEventHandler(time_Elapsed);
        timer1.Enabled = true;
        timer1.Start();

        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        // Starts the first run at once instead of waiting a full interval.
        bwWork.RunWorkerAsync();
    }

    public bool checkInternetConnection()
    {
        try
        {
            string host = Util.getApp("PingHost");
            System.Net.NetworkInformation.Ping p = new System.Net.NetworkInformation.Ping();
            // Allows only 10 ms for the reply, so a slower answer counts as no connection.
            // Exceptions, such as an unresolvable host, are logged under "Internet" and also give
            // false.
            System.Net.NetworkInformation.PingReply reply = p.Send(host, 10);
            return reply.Status == System.Net.NetworkInformation.IPStatus.Success;
        }
        catch (Exception exception)
        {
            DataLog d = new DataLog();
            d.strPrefix = "Internet";
            d.GeneralLog(DateTime.Now + "  " + exception.GetBaseException().ToString());
            return false;
        }
    }

    private void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        if (checkInternetConnection())
        {
            sendmailnow();
        }
    }


    private void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        // RunWorkerAsync throws while the worker is busy, so a tick that arrives during a run is
        // dropped, not queued.
        if (!bwWork.IsBusy)
        {
            bwWork.RunWorkerAsync();
        }
    }

    public void stop_App()
    {
        // Stops further ticks only; a worker run already in progress finishes.
        timer1.Stop();
    }

    public void sendmailnow()
    {
        DataLog Log = new DataLog();
        try
        {
            // Picks today's rows with isSent 0 or -1 whose address has an "@" followed later by a
            // ".". Rows are grouped per transaction and panel flag. GROUP_CONCAT joins the group's
            // test ids with commas, e.g. "11,12", and the sendnow column is always '1'.
            string sqlQuery = "SELECT er.LedgerTransactionNo,LOWER(er.EmailAddress) EmailAddress,GROUP_CONCAT(er.Test_ID) TestID, er.PName,GROUP_CONCAT(er.TestName) TestName , er.isHeader, er.isPanel,'' isDoctor,'1' sendnow ,'' BarcodeNo FROM email_record er WHERE er.isSent in (0, -1) and DATE(er.dtEntry)=CURRENT_DATE() AND er.EmailAddress LIKE '%@%.%' GROUP BY er.LedgerTransactionNo,er.ispanel";
            DataTable dtSENDMAIL = db.GetDataTable(sqlQuery);

            foreach (DataRow dr in dtSENDMAIL.Rows)
            {
                if (Util.GetString(dr["SendNow"]).Trim() == "1")
                {
                    string typeOfCC;

                    // isDoctor is the empty string from the query, so only "1" counts as a
                    // doctor; other non-panel rows are "Patient".
                    if(Util.GetString(dr["isPanel"]).Trim() != "0")
                    {
                        typeOfCC = "Panel";
                    }
                    else if (Util.GetString(dr["isDoctor"]).Trim() == "1")
                    {
                        typeOfCC = "Doctor";
                    }
                    else
                    {
                        typeOfCC = "Patient";
                    }

                    // Errors inside sendnow's try block are handled there, so one failed message
                    // does not stop the loop over the remaining groups.
                    sendnow(Util.GetString(dr["EmailAddress"]), Util.GetString(dr["TestID"]), Util.GetString(dr["LedgerTransactionNo"]), Util.GetString(dr["PName"]), Util.GetString(dr["TestName"]), Util.GetString(dr["isHeader"]), typeOfCC, Util.GetString(dr["BarcodeNo"]));
                }  
            }

        }
        catch (Exception ex)
        {
            Log.strPrefix = "Error";
            Log.GeneralLog(ex.GetBaseException().ToString());
        }
    }

    private void sendnow(string EmailAddress, string TestID, string LedgerTransactionNo, string PName, string TestName, string Header, string typeOfCC, string BarcodeNo)
    {
        DataLog Log = new DataLog();
        DataTable dtAttachedDoc;


        // Example: "11,12" gives placeholders "@TestID0,@TestID1" and parameters 0 and 1. The
        // extra last slot holds @UploadDocPath.
        string[] testIds = TestID.Split(',');
        MySqlParameter[] testParams = new MySqlParameter[testIds.Length + 1];
        string testIdPlaceholders = "";
        for (int t = 0; t < testIds.Length; t++)
        {
            testIdPlaceholders += (t == 0 ? "" : ",") + "@TestID" + t;
            testParams[t] = new MySqlParameter("@TestID" + t, testIds[t]);
        }
        testParams[testIds.Length] = new MySqlParameter("@UploadDocPath", Util.GetString(Util.getApp("UploadDocPath")));

        // Joined with "&", so the WebPath setting must already end in a query string.
        string strPDFPath = Util.getApp("WebPath") + "&TestID=" + TestID + "&Phead=" + Header;

        // With no address only a log line is written, under the empty prefix, and the rows' status
        // stays unchanged.
        if (EmailAddress.Trim() != "")
        {
            // {ID} and {LedgerTransactionNo} both become the transaction number.
            string subject = Util.getApp("EmailSubject").Replace("{PNAME}", PName).Replace("{ID}", LedgerTransactionNo).Replace("{LedgerTransactionNo}", LedgerTransactionNo).Replace("{BarcodeNo}", BarcodeNo).Replace("{TESTNAME}", TestName);

            string message = "Your Lab Report for ID:" + LedgerTransactionNo + ", Patient Name: " + PName + " for Test Name:" + TestName;

            // EmailBody names a template file. When it exists, its text replaces the default
            // message completely and gets the same placeholders.
            if (System.IO.File.Exists(Util.getApp("EmailBody")))
            {
                message = System.IO.File.ReadAllText(Util.getApp("EmailBody"));
                message = message.Replace("{PNAME}", PName);
                message = message.Replace("{ID}", LedgerTransactionNo);
                message = message.Replace("{LedgerTransactionNo}", LedgerTransactionNo);
                message = message.Replace("{BarcodeNo}", BarcodeNo);
                message = message.Replace("{TESTNAME}", TestName);
            }

            MailMessage msg = null;
            try
            {
                // With date folders, the path is UploadDocPath/yyyyMMdd/FileUrl, using each
                // attachment's entry date; otherwise it is UploadDocPath/FileUrl.
                if (Util.GetString(Util.getApp("AllowAttachments")) == "Y" && Util.GetString(Util.getApp("UploadDocPathWithDatePath")) == "Y")
                {
                    dtAttachedDoc = db.GetDataTable(" SELECT CONCAT(@UploadDocPath,'/',DATE_FORMAT(dtentry,'%Y%m%d'),'/',FileUrl)FileUrl FROM `patient_labinvestigation_attachment` WHERE test_id in (" + testIdPlaceholders + ") ", testParams);
                }
                else
                {
                    dtAttachedDoc = db.GetDataTable(" SELECT CONCAT(@UploadDocPath,'/',FileUrl)FileUrl FROM `patient_labinvestigation_attachment` WHERE test_id in (" + testIdPlaceholders + ") ", testParams);
                }

                string strUserName = Util.getApp("from_Username");
                string strFrom = Util.getApp("strFrom");

                msg = new MailMessage(strFrom, EmailAddress, subject, message);

                // Only the CC and BCC settings of the matching recipient type are used, and empty
                // settings add nobody.
                if (typeOfCC == "Panel")
                {
                    if(Util.getApp("PanelCC").Trim() != "")
                    {
                        msg.CC.Add(Util.getApp("PanelCC").Trim());
                    }
                    if (Util.getApp("PanelBCC").Trim() != "")
                    {
                        msg.Bcc.Add(Util.getApp("PanelBCC").Trim());
                    }
                }
                else if (typeOfCC == "Doctor")
                {
                    if (Util.getApp("DoctorCC").Trim() != "")
                    {
                        msg.CC.Add(Util.getApp("DoctorCC").Trim());
                    }
                    if (Util.getApp("DoctorBCC").Trim() != "")
                    {
                        msg.Bcc.Add(Util.getApp("DoctorBCC").Trim());
                    }
                }
                else if (typeOfCC == "Patient")
                {
                    if (Util.getApp("PatientCC").Trim() != "")
                    {
                        msg.CC.Add(Util.getApp("PatientCC").Trim());
                    }
                    if (Util.getApp("PatientBCC").Trim() != "")
                    {
                        msg.Bcc.Add(Util.getApp("PatientBCC").Trim());
                    }
                }

                // The body is sent as HTML, so the default plain-text message is sent that way
                // too.
                msg.IsBodyHtml = true;
                if (Util.GetString(Util.getApp("AllowAttachments")) == "Y")
                {
                    // The attachment query runs in every case, but its rows are attached only when
                    // AllowAttachments is "Y".
                    foreach (DataRow dr in dtAttachedDoc.Rows)
                    {
                        // Opens the file at that path; a missing file throws, and the group is
                        // marked -1.
                        Attachment attachments = new Attachment(Util.GetString(dr["FileUrl"]));
                        msg.Attachments.Add(attachments);
                    }
                }

                // The whole report is held in memory. The seek is needed because CopyStream leaves
                // the position at the end, which would otherwise attach an empty file.
                MemoryStream pdfoutput = ConvertToStream(strPDFPath);
                pdfoutput.Seek(0, SeekOrigin.Begin);
                
                Attachment attachment = new Attachment(pdfoutput, "LabReport.pdf", "application/pdf");
                System.Net.Mime.ContentDisposition disposition = attachment.ContentDisposition;
                disposition.CreationDate = DateTime.Now;
                disposition.ModificationDate = DateTime.Now;
                disposition.DispositionType = System.Net.Mime.DispositionTypeNames.Attachment;
                msg.Attachments.Add(attachment);

                SmtpClient smtp = new SmtpClient();
                smtp.Host = Util.getApp("smtp_Host");
                smtp.Port = Util.GetInt(Util.getApp("smtpPort"));
                if (Util.getApp("sslEnable") == "1")
                {
                    smtp.EnableSsl = true;
                }
                else
                {
                    smtp.EnableSsl = false;
                }

                smtp.Credentials = new NetworkCredential(strUserName, Util.getApp("from_Password"));
                smtp.Send(msg);

                // Runs only after Send has returned, so a failed send never marks rows as sent.
                db.ExecuteDML("update email_record set isSent=1,dtSent=now() where LedgerTransactionNo=@LedgerTransactionNo and isSent IN (0,-1);", new MySqlParameter("@LedgerTransactionNo", LedgerTransactionNo));

                Log.strPrefix = "Success";
                Log.GeneralLog(System.DateTime.Now.ToString() + " Email Sent for " + EmailAddress + "," + TestID + "," + LedgerTransactionNo);
            }
            catch (Exception ex)
            {
                Log.strPrefix = "Error";
                Log.GeneralLog(DateTime.Now + "  " + ex.Message);
                // Marked -1 whatever the current status, so the rows match the query again and are
                // retried on the next run that day.
                db.ExecuteDML("update email_record set isSent=-1,dtSent=now() where LedgerTransactionNo=@LedgerTransactionNo", new MySqlParameter("@LedgerTransactionNo", LedgerTransactionNo));
            }
            finally
            {
                // Closes the attachment files; Mono's MailMessage.Dispose leaves them open.
                if (msg != null)
                    msg.Attachments.Dispose();
            }
        }
        else
        {
            Log.GeneralLog(System.DateTime.Now.ToString() + " Email Not Craeted for: " + EmailAddress);
        }


    }

    /// <summary>
    /// Downloads the URL with a GET request into memory. GetResponse throws for an error status,
    /// and the response is closed once its body has been copied.
    /// </summary>
    public MemoryStream ConvertToStream(string fileUrl)
    {
        var webRequest = (HttpWebRequest)WebRequest.Create(fileUrl);
        var webResponse = (HttpWebResponse)webRequest.GetResponse();
        try
        {
            return CopyStream(webResponse.GetResponseStream());
        }
        finally
        {
            webResponse.Close();
        }
    }

    /// <summary>
    /// Copies in 16 KB chunks until Read returns 0. The returned stream is left at its end, so
    /// callers must seek to the start before reading, and the input stream is not disposed here.
    /// </summary>
    public MemoryStream CopyStream(Stream input)
    {
        MemoryStream stream = new MemoryStream();
        byte[] buffer = new byte[16 * 1024];
        int read;
        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            stream.Write(buffer, 0, read);
        }
        return stream;
    }
}
