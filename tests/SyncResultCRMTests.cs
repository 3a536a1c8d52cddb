/*
 * Runs the CRM sync twice over three ledgers and checks that each is posted once as XML and then
 * marked with IsSyncResult and a sync time.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

[Collection("lab")]
public class SyncResultCRMTests
{
    private readonly LabFixture lab;

    public SyncResultCRMTests(LabFixture lab)
    {
        this.lab = lab;
        lab.Reset();
    }

    [Fact]
    public void PostsEachLedgerAsLabEntryXmlOnceAndMarksIt()
    {
        LabFixture.Sql("INSERT INTO f_ledgertransaction(LedgerTransactionNo,PName,Mobile,CentreName) VALUES "
            + "('C1','Asha Rao','9000000001','Main & <Central> #2'),('C2','Ravi Kumar','9000000002','North'),('C3','Mira Das','9000000003','South')");

        new SyncResultCRM().syncResult();
        new SyncResultCRM().syncResult();

        string[][] posts = lab.Posts("result?");
        Assert.Equal(3, posts.Length);
        foreach (string[] post in posts)
        {
            // The logged path has no host, so one is added to parse it; the xmlData query value,
            // once unescaped, must equal the body.
            string xmlData = new Uri("http://localhost" + post[1]).Query.TrimStart('?').Split('&').Single(q => q.StartsWith("xmlData="));
            Assert.Equal(post[3], Uri.UnescapeDataString(xmlData.Substring("xmlData=".Length)));
        }
        XElement entry = XDocument.Parse(posts.Single(p => p[3].Contains("C1"))[3]).Root;
        // The centre name with &, < and > survives the XML round trip, and the fields come in the
        // order shown.
        Assert.Equal(new[] { "Asha Rao - C1", "9000000001", "Asha Rao", "C1", "Main & <Central> #2" }, entry.Element("row").Elements("FL").Select(f => f.Value));
        Assert.Equal("3", LabFixture.Scalar("SELECT COUNT(*) FROM f_ledgertransaction WHERE IsSyncResult=1 AND SyncResultDateTime IS NOT NULL"));
    }
}
