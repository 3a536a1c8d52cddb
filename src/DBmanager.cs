/*
 * Wraps MySQL access and app-setting lookup behind static and instance helpers. Settings are read
 * through getApp, which prefers values changed by setApp in this process over the config file, and
 * getConString reads the "ConnectionString_local" key that way. Each data method opens its own
 * connection, runs one statement, then closes and disposes it, so no connection is shared between
 * calls. Static helpers build connections from getConString, while instance methods take theirs
 * from Util.GetMySqlCon. The ExecuteDML overloads commit and return true only when at least one
 * row was affected; otherwise they roll back and return false.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Configuration;
using System.Data;
using MySql.Data.MySqlClient;
using System.Security.Cryptography.X509Certificates;

public class DBmanager
{
    /// <summary>
    /// Static, so values written by setApp are shared by every caller in the process. getApp checks
    /// it first, which lets a changed value win over what ConfigurationManager still reports.
    /// </summary>
    private static NameValueCollection changedSettings = new NameValueCollection();

    /// <summary>
    /// Every static data helper in this class gets its connection string here.
    /// </summary>
    public static string getConString()
    {
        return getApp("ConnectionString_local");
    }

    public static string getApp(string str)
    {
        // The collection's indexer yields null for a key setApp never wrote, so ?? falls through
        // to AppSettings. A key missing from both comes back as null.
        return changedSettings[str] ?? ConfigurationManager.AppSettings[str];
    }

    public static void setApp(string strKey, string strValue)
    {
        // Writes the setting to the exe's config file and keeps it for getApp in this process, since
        // Mono's RefreshSection does not reload appSettings.
        Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
        // Removing the key first means Add writes a fresh entry whether or not the key already
        // existed.
        config.AppSettings.Settings.Remove(strKey);
        config.AppSettings.Settings.Add(strKey, strValue);
        config.Save(ConfigurationSaveMode.Modified);
        ConfigurationManager.RefreshSection("appSettings");
        // Stored after the file is saved, so a failed save throws before the in-process value
        // changes.
        changedSettings[strKey] = strValue;
    }

    /// <summary>
    /// Gives a new value on every call: a fresh GUID's text with its hyphens stripped.
    /// </summary>
    public static string getHash()
    {
        return Util.GetString(Guid.NewGuid()).Replace("-", "");
    }

    /// <summary>
    /// Returns an unopened connection; the caller must open, close and dispose it.
    /// </summary>
    public static MySqlConnection GetMySqlCon()
    {
        return new MySqlConnection(DBmanager.getConString());
    }

    public static string exeScalar(string qstr)
    {
        MySqlConnection con = new MySqlConnection(DBmanager.getConString());
        MySqlCommand cmd = new MySqlCommand();
        cmd.CommandText = qstr;
        cmd.CommandType = CommandType.Text;
        cmd.Connection = con;
        con.Open();
        string str = "";
        try
        {
            // ExecuteScalar yields the first column of the first row. The result, null included
            // when there are no rows, goes through Util.GetString.
            str = Util.GetString(cmd.ExecuteScalar());
        }
        finally
        {
            // Runs whether or not the query threw, so the connection is released on both paths
            // while an exception still propagates to the caller.
            if (con.State == ConnectionState.Open)
            {
                con.Close();
                con.Dispose();
            }
        }
        return str;
    }

    /// <summary>
    /// Runs one text query and returns its rows as a table. Callers get a table even when the query
    /// matches nothing.
    /// </summary>
    public DataTable GetDataTable(string strQuery)
    {
        MySqlConnection con = Util.GetMySqlCon();
        if (con.State == ConnectionState.Closed)
            con.Open();

        DataTable Dt = new DataTable();
        try
        {
            // Takes the first result set only; a query that returns no result set throws here.
            Dt = MySqlHelper.ExecuteDataset(con, strQuery).Tables[0];
        }
        finally
        {
            // The finally closes and disposes the connection on success and on failure alike.
            if (con.State == ConnectionState.Open)
                con.Close();

            if (con != null)
            {
                con.Dispose();
                con = null;
            }
        }

        return Dt;
    }

    /// <summary>
    /// Values travel as MySQL parameters rather than being pasted into the SQL text. A null
    /// parameter array is accepted and simply adds none.
    /// </summary>
    public DataTable GetDataTable(string strQuery, params MySqlParameter[] parameters)
    {
        MySqlConnection con = Util.GetMySqlCon();
        if (con.State == ConnectionState.Closed)
            con.Open();

        DataTable Dt = new DataTable();
        try
        {
            using (MySqlCommand cmd = new MySqlCommand(strQuery, con))
            {
                cmd.CommandType = CommandType.Text;
                if (parameters != null)
                    cmd.Parameters.AddRange(parameters);
                using (MySqlDataAdapter da = new MySqlDataAdapter(cmd))
                {
                    // Fill adds both the columns and the rows of the result to Dt.
                    da.Fill(Dt);
                }
            }
        }
        finally
        {
            if (con.State == ConnectionState.Open)
                con.Close();

            if (con != null)
            {
                con.Dispose();
                con = null;
            }
        }

        return Dt;
    }

    /// <summary>
    /// Same result as exeScalar, but the connection comes from Util.GetMySqlCon and the query runs
    /// through MySqlHelper.
    /// </summary>
    public string ExecuteScalar(string strQuery)
    {
        MySqlConnection con = Util.GetMySqlCon();

        if (con.State == ConnectionState.Closed)
            con.Open();

        string s = "";
        try
        {
            s = Util.GetString(MySqlHelper.ExecuteScalar(con, strQuery));
        }
        finally
        {
            if (con.State == ConnectionState.Open)
                con.Close();

            if (con != null)
            {
                con.Dispose();
                con = null;
            }
        }

        return s;
    }


    public bool ExecuteDML(string strQuery)
    {
        MySqlConnection con = Util.GetMySqlCon();

        if (con.State == ConnectionState.Closed)
        {
            con.Open();
        }
        
        // The transaction is started before the statement runs so that the row count can decide
        // between commit and rollback.
        MySqlTransaction MyTrans = con.BeginTransaction();
        int Result;
        try
        {
            Result = MySqlHelper.ExecuteNonQuery(con, strQuery);
        }
        catch
        {
            // Closing the connection rolls back the open transaction before the error goes on.
            con.Close();
            con.Dispose();
            throw;
        }


        // Example: an UPDATE matching 3 rows returns 3, commits and yields true. One matching none
        // returns 0, rolls back and yields false, even though nothing changed either way.
        if (Result > 0)
        {
            MyTrans.Commit();
            MyTrans.Dispose();

            if (con.State == ConnectionState.Open)
            {
                con.Close();
                con.Dispose();
            }
            return true;
        }
        else
        {
            MyTrans.Rollback();
            MyTrans.Dispose();

            if (con.State == ConnectionState.Open)
            {
                con.Close();
                con.Dispose();
            }
            return false;
        }
    }

    /// <summary>
    /// Same commit-or-rollback rule as the overload above, with values passed as parameters.
    /// </summary>
    public bool ExecuteDML(string strQuery, params MySqlParameter[] parameters)
    {
        MySqlConnection con = Util.GetMySqlCon();

        if (con.State == ConnectionState.Closed)
        {
            con.Open();
        }

        MySqlTransaction MyTrans = con.BeginTransaction();
        int Result;
        try
        {
            // Binding the command to MyTrans ties the statement to the transaction committed or
            // rolled back below.
            using (MySqlCommand cmd = new MySqlCommand(strQuery, con, MyTrans))
            {
                cmd.CommandType = CommandType.Text;
                if (parameters != null)
                    cmd.Parameters.AddRange(parameters);
                Result = cmd.ExecuteNonQuery();
            }
        }
        catch
        {
            // Closing the connection rolls back the open transaction before the error goes on.
            con.Close();
            con.Dispose();
            throw;
        }

        if (Result > 0)
        {
            MyTrans.Commit();
            MyTrans.Dispose();

            if (con.State == ConnectionState.Open)
            {
                con.Close();
                con.Dispose();
            }
            return true;
        }
        else
        {
            MyTrans.Rollback();
            MyTrans.Dispose();

            if (con.State == ConnectionState.Open)
            {
                con.Close();
                con.Dispose();
            }
            return false;
        }
    }
}
