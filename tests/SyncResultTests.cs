using System;
using System.IO;
using System.Linq;
using System.Text;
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
        Assert.Contains("TestID F11,F12", Encoding.ASCII.GetString(Convert.FromBase64String((string)full["PDFData"])));
        JObject partial = reports.Single(r => (string)r["WorkOrderID"] == "WO-P1");
        Assert.Equal("1", (string)partial["is_partial"]);
        Assert.Contains("TestID P11)", Encoding.ASCII.GetString(Convert.FromBase64String((string)partial["PDFData"])));
        JArray[] results = lab.Posts("resultjson ").Select(p => JArray.Parse(p[3])).ToArray();
        Assert.Equal(new[] { 2, 1 }, results.Select(r => r.Count).OrderByDescending(c => c));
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
        Assert.Equal(new[] { "G-R1", "G-R2", "G-R3" }, receipts.Select(r => (string)r["GarvenixID"]).OrderBy(g => g));
        Assert.Equal("2026-12-13 10:30:00", (string)receipts.Single(r => (string)r["GarvenixID"] == "G-R1")["SampleLabReceiveDate"]);
        Assert.Equal("R1,R2,R3", LabFixture.Scalar("SELECT GROUP_CONCAT(Test_ID ORDER BY Test_ID) FROM garvenix_sample_status_data WHERE SampleStatus='Y'"));
    }

    [Fact]
    public void PostsEachRejectionOnceWithItsCommentAndMarksIt()
    {
        string comment = "Sample \"hemolysed\"\nredraw \\ today";
        LabFixture.Sql("INSERT INTO patient_labinvestigation_opd(Test_ID,LedgerTransactionNo,GarvenixID,SampleRejectDate,SampleRejectComments) VALUES "
            + "('J1','L1','G-J1',NOW(),'" + comment.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "'),"
            + "('J2','L1','G-J2',NOW(),'clotted'),('J3','L2','G-J3',NOW(),'leaked'),('J4','L2','G-J4',NULL,'')");

        new SyncResult().syncSampleReject();
        new SyncResult().syncSampleReject();

        JObject[] rejections = lab.Posts("samplereject").Select(p => JObject.Parse(p[3])).ToArray();
        Assert.Equal(3, rejections.Length);
        Assert.Equal(comment, (string)rejections.Single(r => (string)r["GarvenixID"] == "G-J1")["SampleRejectComments"]);
        Assert.Equal("J1,J2,J3", LabFixture.Scalar("SELECT GROUP_CONCAT(Test_ID ORDER BY Test_ID) FROM garvenix_sample_status_data WHERE SampleStatus='R'"));
        Assert.Equal(comment, LabFixture.Scalar("SELECT SampleRejectComments FROM garvenix_sample_status_data WHERE Test_ID='J1'"));
    }

    [Fact]
    public void AnErrorStatusLeavesEveryRowUnmarked()
    {
        LabFixture.Sql("INSERT INTO f_ledgertransaction(LedgerTransactionNo,InterfaceLabNo) VALUES ('E1','WO-E1')");
        LabFixture.Sql("INSERT INTO patient_labinvestigation_opd(Test_ID,LedgerTransactionNo,GarvenixID,Approved,SampleReceiveDate,SampleRejectDate) VALUES "
            + "('E11','E1','G-E11',1,NOW(),NULL),('E12','E1','G-E12',1,NULL,NOW())");
        string[] keys = { "SyncAPIResult", "SyncAPISampleReceive", "SyncAPISampleReject" };
        string[] urls = keys.Select(Util.getApp).ToArray();
        foreach (string key in keys)
            DBmanager.setApp(key, "http://127.0.0.1:" + new Uri(urls[0]).Port + "/missing");
        try
        {
            new SyncResult().syncResult();
            new SyncResult().syncSampleCollection();
            new SyncResult().syncSampleReject();
            new SyncResultCRM().syncResult();
        }
        finally
        {
            for (int i = 0; i < keys.Length; i++)
                DBmanager.setApp(keys[i], urls[i]);
        }

        Assert.Equal("0 0", LabFixture.Scalar("SELECT CONCAT(ispush,' ',IsSyncResult) FROM f_ledgertransaction"));
        Assert.Equal("0", LabFixture.Scalar("SELECT COUNT(*) FROM garvenix_sample_status_data"));
    }
}
