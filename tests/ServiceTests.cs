/*
 * Starts and stops LabReportService directly and checks that one start runs a first pass of each
 * job and that stopping halts further passes.
 */
using System.Reflection;
using System.Threading;
using Xunit;

[Collection("lab")]
public class ServiceTests
{
    private readonly LabFixture lab;

    public ServiceTests(LabFixture lab)
    {
        this.lab = lab;
        lab.Reset();
    }

    private static void Call(LabReportService service, string method, params object[] args)
    {
        // OnStart and OnStop are protected, so they are reached through reflection.
        typeof(LabReportService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);
    }

    [Fact]
    public void StartRunsAFirstPassOfEveryJobAndStopEndsTheTimers()
    {
        LabFixture.Sql("INSERT INTO email_record(LedgerTransactionNo,EmailAddress,Test_ID,PName,TestName) VALUES ('S1','s1@example.com','S11','Asha Rao','CBC')");
        LabFixture.Sql("INSERT INTO f_ledgertransaction(LedgerTransactionNo,PName) VALUES ('S1','Asha Rao')");
        LabFixture.Sql("INSERT INTO patient_labinvestigation_opd(Test_ID,LedgerTransactionNo,GarvenixID,SampleReceiveDate) VALUES ('S11','S1','G-S11',NOW())");
        LabReportService service = new LabReportService();

        // The string array is wrapped in an object array; passed bare it would be taken as the
        // argument list itself and give OnStart no argument.
        Call(service, "OnStart", new object[] { new string[0] });
        Assert.True(LabFixture.WaitFor(() => LabFixture.Scalar("SELECT isSent FROM email_record") == "1"
            && LabFixture.Scalar("SELECT IsSyncResult FROM f_ledgertransaction") == "1"
            && LabFixture.Scalar("SELECT COUNT(*) FROM garvenix_sample_status_data") == "1"));
        Call(service, "OnStop");

        // The pauses let any pass already under way finish, then give a stopped timer time to
        // fire; S2 still at 0 shows that none did.
        Thread.Sleep(2000);
        LabFixture.Sql("INSERT INTO f_ledgertransaction(LedgerTransactionNo,PName) VALUES ('S2','Ravi Kumar')");
        Thread.Sleep(3000);
        Assert.Equal("0", LabFixture.Scalar("SELECT IsSyncResult FROM f_ledgertransaction WHERE LedgerTransactionNo='S2'"));
    }
}
