/*
 * Shared setup for every test in the lab collection: one PartnerStub on the port of the WebPath
 * setting and one aiosmtpd process that writes each mail as a file, both started once and stopped
 * in Dispose. Tests call Reset first, seed rows with Sql, run the code, and check the outcome
 * through Scalar, Posts and Mails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using MySql.Data.MySqlClient;
using Xunit;

/// <summary>
/// xUnit creates a single LabFixture for all classes marked Collection("lab") and disposes it after
/// the last of them.
/// </summary>
[CollectionDefinition("lab")]
public class LabCollection : ICollectionFixture<LabFixture>
{
}

/// <summary>
/// Starts the stand-in from stubs/ in-process and aiosmtpd with a Mailbox folder, on the ports that
/// the tests' App.config names; the database is the one setup.sh made.
/// </summary>
public class LabFixture : IDisposable
{
    public readonly string StubLog = Path.GetFullPath("stub-received.log");
    public readonly string MailDir = Path.GetFullPath("mail");
    private readonly PartnerStub stub;
    private readonly Process smtp;

    public LabFixture()
    {
        // Mail left from an earlier run is removed so Mails counts only this run's messages.
        if (Directory.Exists(MailDir))
            Directory.Delete(MailDir, true);
        stub = new PartnerStub(new Uri(Util.getApp("WebPath")).Port, StubLog);
        stub.Start();
        smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-m aiosmtpd -n -l 127.0.0.1:" + Util.getApp("smtpPort") + " -c aiosmtpd.handlers.Mailbox " + MailDir) { UseShellExecute = false });
        // Fails the whole collection if the SMTP port accepts no connection within about twenty
        // seconds.
        Assert.True(WaitFor(() =>
        {
            try { new TcpClient("127.0.0.1", Util.GetInt(Util.getApp("smtpPort"))).Close(); return true; }
            catch (SocketException) { return false; }
        }), "aiosmtpd did not start");
    }

    public void Reset()
    {
        Sql("DELETE FROM email_record; DELETE FROM patient_labinvestigation_attachment; DELETE FROM f_ledgertransaction; DELETE FROM patient_labinvestigation_opd; DELETE FROM garvenix_sample_status_data;");
        File.Delete(StubLog);
        foreach (string mail in Mails(true))
            File.Delete(mail);
    }

    public static void Sql(string query)
    {
        using (MySqlConnection con = new MySqlConnection(Util.getConString()))
        {
            con.Open();
            new MySqlCommand(query, con).ExecuteNonQuery();
        }
    }

    public static string Scalar(string query)
    {
        using (MySqlConnection con = new MySqlConnection(Util.getConString()))
        {
            con.Open();
            return Util.GetString(new MySqlCommand(query, con).ExecuteScalar());
        }
    }

    /// <summary>
    /// The POSTs the stand-in recorded to /lab/ followed by path, each as {method, url, status, body}.
    /// </summary>
    public string[][] Posts(string path)
    {
        if (!File.Exists(StubLog))
            return new string[0][];
        // Splitting into at most four parts keeps a body with spaces whole in the last element; a
        // path of "result?" matches only /lab/result with a query, not /lab/resultjson.
        return File.ReadAllLines(StubLog).Where(l => l.StartsWith("POST /lab/" + path)).Select(l => l.Split(new[] { ' ' }, 4)).ToArray();
    }

    public string[] Mails(bool paths = false)
    {
        string dir = Path.Combine(MailDir, "new");
        if (!Directory.Exists(dir))
            return new string[0];
        string[] files = Directory.GetFiles(dir);
        return paths ? files : files.Select(File.ReadAllText).ToArray();
    }

    public static bool WaitFor(Func<bool> done)
    {
        // Polls up to 200 times at 100 ms, about twenty seconds; the final call decides the
        // result, so a condition met on the last try still counts.
        for (int i = 0; i < 200 && !done(); i++)
            Thread.Sleep(100);
        return done();
    }

    public void Dispose()
    {
        stub.Stop();
        smtp.Kill();
    }
}
