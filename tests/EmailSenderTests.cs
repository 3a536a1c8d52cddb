/*
 * Drives EmailSender.sendmailnow against the database and the SMTP catcher that LabFixture runs,
 * then reads the caught messages. Rows entered today are grouped into one mail per ledger, sent
 * once, copied by their panel flag, given their attachments and marked through isSent, and one
 * ledger's failure does not stop the rest.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

[Collection("lab")]
public class EmailSenderTests
{
    private readonly LabFixture lab;

    public EmailSenderTests(LabFixture lab)
    {
        this.lab = lab;
        lab.Reset();
        // Attachments are found by file name inside this folder, so it must exist before a test
        // writes into it.
        Directory.CreateDirectory(Util.getApp("UploadDocPath"));
    }

    [Fact]
    public void MailsTodaysReportsOncePerLedgerWithCopiesByTypeAndAttachments()
    {
        File.WriteAllText(Path.Combine(Util.getApp("UploadDocPath"), "L1-scan.txt"), "scan");
        string template = Path.GetTempFileName();
        File.WriteAllText(template, "Dear {PNAME}, report {ID} for {TESTNAME}");
        LabFixture.Sql("INSERT INTO email_record(LedgerTransactionNo,EmailAddress,Test_ID,PName,TestName,isPanel,dtEntry) VALUES "
            + "('L1','L1@Example.com','11','Asha Rao','CBC',0,NOW()),('L1','L1@Example.com','12','Asha Rao','LFT',0,NOW()),"
            + "('L2','panel@example.com','21','Ravi Kumar','KFT',1,NOW()),('L3','old@example.com','31','Old','KFT',0,NOW() - INTERVAL 1 DAY)");
        LabFixture.Sql("INSERT INTO patient_labinvestigation_attachment(Test_ID,FileUrl) VALUES ('11','L1-scan.txt')");
        DBmanager.setApp("EmailBody", template);
        try
        {
            new EmailSender().sendmailnow();
            // The second pass finds every row already marked and must send nothing; the count of
            // two mails proves it.
            new EmailSender().sendmailnow();
        }
        finally
        {
            DBmanager.setApp("EmailBody", "");
        }

        string[] mails = lab.Mails();
        Assert.Equal(2, mails.Length);
        // The mixed-case address arrives lower-cased, and L1's two tests share one mail whose
        // {TESTNAME} becomes CBC,LFT while {ID} becomes the ledger number.
        string patient = mails.Single(m => m.Contains("To: l1@example.com"));
        Assert.Contains("Cc: patient-cc@lab.local", patient);
        Assert.Contains("Subject: Lab Report L1 for Asha Rao", patient);
        Assert.Contains("Dear Asha Rao, report L1 for CBC,LFT", patient);
        Assert.Contains("filename=L1-scan.txt", patient);
        Assert.Contains("filename=LabReport.pdf", patient);
        string panel = mails.Single(m => m.Contains("To: panel@example.com"));
        Assert.Contains("Cc: panel-cc@lab.local", panel);
        Assert.Contains("filename=LabReport.pdf", panel);
        Assert.Equal("1", LabFixture.Scalar("SELECT GROUP_CONCAT(DISTINCT isSent) FROM email_record WHERE LedgerTransactionNo IN ('L1','L2')"));
        // L3 was entered a day earlier, so it stays at 0 and is never mailed.
        Assert.Equal("0", LabFixture.Scalar("SELECT isSent FROM email_record WHERE LedgerTransactionNo='L3'"));
    }

    [Fact]
    public void AFailedLedgerIsMarkedAndTheNextLedgerStillGoesOut()
    {
        LabFixture.Sql("INSERT INTO email_record(LedgerTransactionNo,EmailAddress,Test_ID,PName,TestName) VALUES "
            + "('A1','a1@example.com','A11','Asha Rao','CBC'),('B1','b1@example.com','B11','Ravi Kumar','KFT')");
        LabFixture.Sql("INSERT INTO patient_labinvestigation_attachment(Test_ID,FileUrl) VALUES ('A11','missing.pdf')");

        new EmailSender().sendmailnow();

        // A11 points at a file absent from the upload folder, so A1 ends at -1 while B1 is still
        // sent.
        Assert.Equal("-1", LabFixture.Scalar("SELECT isSent FROM email_record WHERE LedgerTransactionNo='A1'"));
        Assert.Equal("1", LabFixture.Scalar("SELECT isSent FROM email_record WHERE LedgerTransactionNo='B1'"));
        Assert.Contains("To: b1@example.com", lab.Mails().Single());
    }
}
