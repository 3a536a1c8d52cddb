/*
 * Checks DBmanager and Util against the test database: row-changing statements report whether any
 * row changed, parameters carry quotes through unchanged, scalars come back as strings, a failing
 * statement still frees its pooled connection, and a value written with setApp is what getApp then
 * reads. Each test starts from the tables that LabFixture.Reset has emptied.
 */
using System.Data;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using Xunit;

[Collection("lab")]
public class DBmanagerTests
{
    public DBmanagerTests(LabFixture lab)
    {
        lab.Reset();
    }

    [Fact]
    public void QueriesScalarsAndDmlAgainstTheDatabase()
    {
        DBmanager db = new DBmanager();

        Assert.True(db.ExecuteDML("INSERT INTO f_ledgertransaction(LedgerTransactionNo,PName) VALUES ('D1','Asha'),('D2','Ravi')"));
        Assert.True(db.ExecuteDML("UPDATE f_ledgertransaction SET PName=@PName WHERE LedgerTransactionNo=@No",
            new MySqlParameter("@PName", "O'Neil \"Jr\""), new MySqlParameter("@No", "D1")));
        // ExecuteDML gives false when the statement runs but changes no row, with or without
        // parameters, so true means at least one row was affected.
        Assert.False(db.ExecuteDML("UPDATE f_ledgertransaction SET PName='x' WHERE LedgerTransactionNo='none'"));
        Assert.False(db.ExecuteDML("DELETE FROM f_ledgertransaction WHERE LedgerTransactionNo=@No", new MySqlParameter("@No", "none")));

        Assert.Equal(2, db.GetDataTable("SELECT * FROM f_ledgertransaction").Rows.Count);
        DataTable dt = db.GetDataTable("SELECT PName FROM f_ledgertransaction WHERE LedgerTransactionNo=@No", new MySqlParameter("@No", "D1"));
        Assert.Equal("O'Neil \"Jr\"", dt.Rows[0]["PName"]);
        // ExecuteScalar hands back text, so the count compares as "2" rather than as a number.
        Assert.Equal("2", db.ExecuteScalar("SELECT COUNT(*) FROM f_ledgertransaction"));
        Assert.Equal("Ravi", DBmanager.exeScalar("SELECT PName FROM f_ledgertransaction WHERE LedgerTransactionNo='D2'"));
        Assert.Equal("D1", Util.getDT("SELECT LedgerTransactionNo FROM f_ledgertransaction ORDER BY 1").Rows[0][0]);
    }

    [Fact]
    public void AFailedStatementGivesItsConnectionBack()
    {
        string conString = Util.getConString();
        // With a pool of one connection and a three-second connect timeout, a statement that kept
        // its connection after throwing would make the next ExecuteDML wait and time out instead
        // of inserting D2.
        DBmanager.setApp("ConnectionString_local", conString + "Max Pool Size=1;Connection Timeout=3;");
        try
        {
            DBmanager db = new DBmanager();
            Assert.True(db.ExecuteDML("INSERT INTO f_ledgertransaction(LedgerTransactionNo) VALUES ('D1')"));
            // The duplicate D1 must raise a MySqlException once without and once with parameters,
            // so both paths have to release the connection when they fail.
            Assert.Throws<MySqlException>(() => db.ExecuteDML("INSERT INTO f_ledgertransaction(LedgerTransactionNo) VALUES ('D1')"));
            Assert.Throws<MySqlException>(() => db.ExecuteDML("INSERT INTO f_ledgertransaction(LedgerTransactionNo) VALUES (@No)", new MySqlParameter("@No", "D1")));
            Assert.True(db.ExecuteDML("INSERT INTO f_ledgertransaction(LedgerTransactionNo) VALUES ('D2')"));
        }
        finally
        {
            DBmanager.setApp("ConnectionString_local", conString);
        }
    }

    [Fact]
    public void SetAppChangesWhatGetAppReadsAndGetHashIsANewHexName()
    {
        string subject = DBmanager.getApp("EmailSubject");
        DBmanager.setApp("EmailSubject", "Changed {ID}");
        try
        {
            Assert.Equal("Changed {ID}", DBmanager.getApp("EmailSubject"));
        }
        finally
        {
            DBmanager.setApp("EmailSubject", subject);
        }

        string hash = DBmanager.getHash();
        Assert.Matches(new Regex("^[0-9a-f]{32}$"), hash);
        Assert.NotEqual(hash, DBmanager.getHash());
    }
}
