using System;
using System.Data;
using MySql.Data.MySqlClient;

/// <summary>
/// Conversion and query helpers; the settings and connection helpers come from DBmanager.
/// </summary>
public class Util : DBmanager
{
    public static string GetString(object obj)
    {
        if (obj == null || obj == DBNull.Value)
            return "";
        return obj.ToString();
    }

    public static int GetInt(object obj)
    {
        int i;
        int.TryParse(GetString(obj), out i);
        return i;
    }

    /// <summary>
    /// Runs the query on a connection of its own and returns the first result set.
    /// </summary>
    public static DataTable getDT(string strQuery)
    {
        using (MySqlConnection con = GetMySqlCon())
        {
            con.Open();
            return getDT(strQuery, con);
        }
    }

    /// <summary>
    /// Runs the query on the given open connection and returns the first result set.
    /// </summary>
    public static DataTable getDT(string strQuery, MySqlConnection con)
    {
        DataTable dt = new DataTable();
        using (MySqlDataAdapter da = new MySqlDataAdapter(strQuery, con))
        {
            da.Fill(dt);
        }
        return dt;
    }
}
