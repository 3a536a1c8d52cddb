/*
 * Checks the text files DataLog writes under the program's base folder, each named by the day as
 * yyyyMMdd, an underscore and a prefix. General lines are written only while CreateLog is 1,
 * result rows are written and read back as Name:Value pairs, and the parameter file is the one the
 * MachineParam setting names.
 */
using System;
using System.Data;
using System.IO;
using Xunit;

[Collection("lab")]
public class DataLogTests
{
    private static string Today(string folder, string name)
    {
        return AppDomain.CurrentDomain.BaseDirectory + "/" + folder + "/" + DateTime.Now.ToString("yyyyMMdd") + "_" + name + ".txt";
    }

    [Fact]
    public void GeneralLogWritesOnlyWhenCreateLogIs1()
    {
        DataLog log = new DataLog();
        // A fresh getHash prefix gives each run its own file, so lines from earlier runs cannot
        // enter the comparison.
        log.strPrefix = "Test" + DBmanager.getHash();
        DBmanager.setApp("CreateLog", "0");
        log.GeneralLog("not written");
        DBmanager.setApp("CreateLog", "1");
        log.GeneralLog("first");
        log.GeneralLog("second");

        Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(Today("DataLog", log.strPrefix)));
    }

    [Fact]
    public void ResultLogReadsBackWhatItWroteAndSyncLogAppends()
    {
        DataTable dt = new DataTable();
        dt.Columns.Add("Test_ID");
        dt.Columns.Add("Received");
        dt.Rows.Add("11", "12/13/2026 10:30:00");
        dt.Rows.Add("12", "http://host:80/report");
        DataLog log = new DataLog();
        log.strPrefix = "Test" + DBmanager.getHash();

        log.Write_ResultLog(dt);
        // The clone has the columns but no rows; reading into it shows that values holding colons,
        // such as a time or a URL with a port, come back whole.
        DataTable read = log.Read_ResultLog(dt.Clone());
        log.Sync_Log(dt.Rows[0]);
        log.Sync_Log(dt.Rows[1]);

        Assert.Equal(2, read.Rows.Count);
        Assert.Equal("12/13/2026 10:30:00", read.Rows[0]["Received"]);
        Assert.Equal("http://host:80/report", read.Rows[1]["Received"]);
        Assert.Equal(new[] { "Test_ID:11,Received:12/13/2026 10:30:00", "Test_ID:12,Received:http://host:80/report" },
            File.ReadAllLines(Today("Result", "Synced" + log.strPrefix)));
    }

    [Fact]
    public void ReadParamReadsTheFileThatMachineParamNames()
    {
        // Each line is Name:x,Value:y, and the URL must keep its own colons after reading.
        File.WriteAllText(AppDomain.CurrentDomain.BaseDirectory + Util.getApp("MachineParam"), "Name:Host,Value:http://127.0.0.1:8080\nName:Port,Value:COM1\n");
        DataTable dt = new DataTable();
        dt.Columns.Add("Name");
        dt.Columns.Add("Value");

        new DataLog().ReadParam(dt);

        Assert.Equal(2, dt.Rows.Count);
        Assert.Equal("http://127.0.0.1:8080", dt.Rows[0]["Value"]);
        Assert.Equal("COM1", dt.Rows[1]["Value"]);
    }
}
