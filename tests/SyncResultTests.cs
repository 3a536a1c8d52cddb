/*
 * Exercises SyncResult's three jobs, and in the last test all four sync calls against a partner
 * that fails on demand. Each test seeds rows and runs a job twice, so the second run must find
 * nothing left to send. It then reads what PartnerStub logged and the marks written back: ispush
 * and GarvenixPartialReport for reports, garvenix_sample_status_data rows for samples, and
 * IsSyncResult for the CRM.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[Collection("lab")]
public class SyncResultTests
{
    private readonly LabFixture lab;

    public SyncResultTests(LabFixture lab)
    {
        this.lab = lab;
        lab.Reset();
    }

    [Fact]
    public void PushesFullAndPartialReportsOnceAndMarksThem()
    {
        LabFixture.Sql("INSERT INTO f_ledgertransaction(LedgerTransactionNo,InterfaceLabNo) VALUES ('F1','WO-F1'),('P1','WO-P1')");
        // F1 has every test approved and one critical result; P1 has P12 not yet approved, which
        // makes its report partial.
        LabFixture.Sql("INSERT INTO patient_labinvestigation_opd(Test_ID,LedgerTransactionNo,TestName,Value,Approved,ApprovedName,IsCriticalResult) VALUES "
            + "('F11','F1','CBC','13.2',1,'Dr. Mehta',1),('F12','F1','LFT','40',1,'Dr. Mehta',0),"
            + "('P11','P1','KFT','1.1',1,'Dr. Sen',0),('P12','P1','Lipid','',0,'',0)");

        new SyncResult().syncResult();
        new SyncResult().syncResult();

        JObject[] reports = lab.Posts("result?").Select(p => JObject.Parse(p[3])).ToArray();
        Assert.Equal(2, reports.Length);
        JObject full = reports.Single(r => (string)r["WorkOrderID"] == "WO-F1");
        Assert.Equal("0", (string)full["is_partial"]);
        Assert.Equal("1", (string)full["is_critical"]);
        Assert.Equal("Dr. Mehta", (string)full["pathologist_name"]);
        // PartnerStub's PDF text names the TestIDs it was asked for, so this shows the full report
        // covers F11 and F12.
        Assert.Contains("TestID F11,F12", Encoding.ASCII.GetString(Convert.FromBase64String((string)full["PDFData"])));
        JObject partial = reports.Single(r => (string)r["WorkOrderID"] == "WO-P1");
        Assert.Equal("1", (string)partial["is_partial"]);
        // The closing parenthesis ends the PDF text string, so only P11, the approved test, was
        // asked for in the partial report.
        Assert.Contains("TestID P11)", Encoding.ASCII.GetString(Convert.FromBase64String((string)partial["PDFData"])));
        // The trailing space matches /lab/resultjson with no query and leaves out /lab/result;
        // counts of two and one fit F1's two approved tests and P1's one.
        JArray[] results = lab.Posts("resultjson ").Select(p => JArray.Parse(p[3])).ToArray();
        Assert.Equal(new[] { 2, 1 }, results.Select(r => r.Count).OrderByDescending(c => c));
        // A full push leaves ispush at 2; a partial push leaves the ledger at 0 and flags only the
        // test it sent.
        Assert.Equal("2", LabFixture.Scalar("SELECT ispush FROM f_ledgertransaction WHERE LedgerTransactionNo='F1'"));
        Assert.Equal("0", LabFixture.Scalar("SELECT ispush FROM f_ledgertransaction WHERE LedgerTransactionNo='P1'"));
        Assert.Equal("P11", LabFixture.Scalar("SELECT GROUP_CONCAT(Test_ID) FROM patient_labinvestigation_opd WHERE GarvenixPartialReport=1"));
        string log = File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "/DataLog/" + DateTime.Now.ToString("yyyyMMdd") + "_Base 64 Data.txt");
        Assert.DoesNotContain(Util.getApp("APIAUTHKEY"), log);
    }

    [Fact]
    public void PostsEachReceivedSampleOnceAndMarksIt()
    {
        LabFixture.Sql("INSERT INTO patient_labinvestigation_opd(Test_ID,LedgerTransactionNo,GarvenixID,SampleReceiveDate) VALUES "
            + "('R1','L1','G-R1','2026-12-13 10:30:00'),('R2','L1','G-R2',NOW()),('R3','L2','G-R3',NOW()),('R4','L2','G-R4',NULL)");

        new SyncResult().syncSampleCollection();
        new SyncResult().syncSampleCollection();

        JObject[] receipts = lab.Posts("samplereceive").Select(p => JObject.Parse(p[3])).ToArray();
        // R4 has no receive date, so only three receipts go out, and R1's stored time is sent
        // exactly as written.
        Assert.Equal(new[] { "G-R1", "G-R2", "G-R3" }, receipts.Select(r => (string)r["GarvenixID"]).OrderBy(g => g));
        Assert.Equal("2026-12-13 10:30:00", (string)receipts.Single(r => (string)r["GarvenixID"] == "G-R1")["SampleLabReceiveDate"]);
        Assert.Equal("R1,R2,R3", LabFixture.Scalar("SELECT GROUP_CONCAT(Test_ID ORDER BY Test_ID) FROM garvenix_sample_status_data WHERE SampleStatus='Y'"));
    }

    [Fact]
    public void PostsEachRejectionOnceWithItsCommentAndMarksIt()
    {
        string comment = "Sample \"hemolysed\"\nredraw \\ today";
        // The SQL literal escapes backslashes first, so the ones added for quotes and newlines are
        // not doubled, and MySQL reads back the original comment.
        LabFixture.Sql("INSERT INTO patient_labinvestigation_opd(Test_ID,LedgerTransactionNo,GarvenixID,SampleRejectDate,SampleRejectComments) VALUES "
            + "('J1','L1','G-J1',NOW(),'" + comment.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "'),"
            + "('J2','L1','G-J2',NOW(),'clotted'),('J3','L2','G-J3',NOW(),'leaked'),('J4','L2','G-J4',NULL,'')");

        new SyncResult().syncSampleReject();
        new SyncResult().syncSampleReject();

        JObject[] rejections = lab.Posts("samplereject").Select(p => JObject.Parse(p[3])).ToArray();
        Assert.Equal(3, rejections.Length);
        // The quote, newline and backslash must survive both the JSON post and the copy into
        // garvenix_sample_status_data.
        Assert.Equal(comment, (string)rejections.Single(r => (string)r["GarvenixID"] == "G-J1")["SampleRejectComments"]);
        Assert.Equal("J1,J2,J3", LabFixture.Scalar("SELECT GROUP_CONCAT(Test_ID ORDER BY Test_ID) FROM garvenix_sample_status_data WHERE SampleStatus='R'"));
        Assert.Equal(comment, LabFixture.Scalar("SELECT SampleRejectComments FROM garvenix_sample_status_data WHERE Test_ID='J1'"));
    }

    [Fact]
    public void AnErrorStatusLeavesOnlyThatRowUnmarked()
    {
        // FAIL sits in E1's work order and name, E11's GarvenixID and E2's test ID, so only the
        // posts that carry those values get 500.
        LabFixture.Sql("INSERT INTO f_ledgertransaction(LedgerTransactionNo,InterfaceLabNo,PName) VALUES ('E1','WO-FAIL','FAIL'),('E2','WO-E2','Ravi'),('E3','WO-E3','Mira')");
        LabFixture.Sql("INSERT INTO patient_labinvestigation_opd(Test_ID,LedgerTransactionNo,GarvenixID,Approved,SampleReceiveDate,SampleRejectDate) VALUES "
            + "('E11','E1','G-FAIL',1,NOW(),NOW()),('E2-FAIL','E2','G-E2',1,NULL,NULL),('E31','E3','G-E31',1,NOW(),NOW())");
        // A partner that answers 500 to every request whose URL or body holds "FAIL".
        HttpListener partner = new HttpListener();
        // The failing partner listens one port above the stub so the four endpoint settings can be
        // moved by changing the port alone.
        partner.Prefixes.Add("http://127.0.0.1:" + (new Uri(Util.getApp("WebPath")).Port + 1) + "/");
        partner.Start();
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = partner.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    context.Response.StatusCode = (context.Request.RawUrl + body).Contains("FAIL") ? 500 : 200;
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
            }
        }) { IsBackground = true }.Start();
        string[] keys = { "ReportURLBase64", "SyncAPIResult", "SyncAPISampleReceive", "SyncAPISampleReject" };
        string[] urls = keys.Select(Util.getApp).ToArray();
        // Only the port is swapped, for example ":8080/" becoming ":8081/", so each path and query
        // stay the same.
        for (int i = 0; i < keys.Length; i++)
            DBmanager.setApp(keys[i], urls[i].Replace(":" + new Uri(urls[i]).Port + "/", ":" + (new Uri(urls[i]).Port + 1) + "/"));
        try
        {
            new SyncResult().syncResult();
            new SyncResult().syncSampleCollection();
            new SyncResult().syncSampleReject();
            new SyncResultCRM().syncResult();
        }
        finally
        {
            // The original endpoints are put back even when a call throws, so later tests reach
            // PartnerStub again.
            for (int i = 0; i < keys.Length; i++)
                DBmanager.setApp(keys[i], urls[i]);
            partner.Close();
        }

        // E1 fails both its report and CRM posts, E2 fails only its report, and E3 succeeds,
        // giving ispush 2 and IsSyncResult 1.
        Assert.Equal("E1:0 0,E2:0 1,E3:2 1", LabFixture.Scalar("SELECT GROUP_CONCAT(LedgerTransactionNo,':',ispush,' ',IsSyncResult ORDER BY 1) FROM f_ledgertransaction"));
        // E2-FAIL has no receive or reject date and is never posted, and both G-FAIL posts fail,
        // so only E31 gets its two marks.
        Assert.Equal("E31R,E31Y", LabFixture.Scalar("SELECT GROUP_CONCAT(Test_ID,SampleStatus ORDER BY 1) FROM garvenix_sample_status_data"));
    }
}
