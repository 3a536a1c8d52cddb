/*
 * Writes and reads plain text files under the application base directory, naming each by today's
 * date and the instance's prefix. GeneralLog appends lines under DataLog only when the CreateLog
 * setting is "1". The result methods write rows under Result as "Column:value" pairs joined by
 * commas, and Read_ResultLog and ReadParam parse that same format back into a DataTable the caller
 * supplies. Set strPrefix before calling, since it picks the file name. Errors are swallowed,
 * except in Write_ResultLog, which passes the message to GeneralLog with the "Exception" prefix.
 */
using System;
using System.IO;
using System.Data;


public class DataLog
{
    /// <summary>
    /// Left empty, it produces names such as yyyyMMdd_.txt.
    /// </summary>
    private string _strPrefix = "";

    public string strPrefix
    {
        get { return _strPrefix; }
        set { _strPrefix = value; }
    }

    #region register methods
    public void GeneralLog(string exp)
    {
        try
        {
            // Compared as a string, so any other value, a missing one included, turns logging off
            // without an error.
            if (Util.getApp("CreateLog") == "1")
            {
                if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/DataLog"))
                    Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/DataLog");

                // Example: with prefix "Error", lines go to DataLog/yyyyMMdd_Error.txt. The date
                // comes from the local clock, so each day starts a new file.
                string filepath = AppDomain.CurrentDomain.BaseDirectory + "/DataLog/" + DateTime.Now.ToString("yyyyMMdd") + "_" + _strPrefix + ".txt";

                // Either branch writes exactly one line; the first call of the day creates the
                // file and later calls append to it.
                if (File.Exists(filepath))
                {
                    using (StreamWriter sw = File.AppendText(filepath))
                    {
                        sw.WriteLine(exp);
                        sw.Close();
                        sw.Dispose();
                    }
                }
                else
                {
                    using (FileStream fs = File.Create(filepath))
                    {
                        using (StreamWriter sw = new StreamWriter(fs))  //create a file to write to   
                        {
                            sw.WriteLine(exp);     //write to file   
                            sw.Close();
                            sw.Dispose();
                        }
                        fs.Close();
                    }
                }
            }

        }
        catch
        {
        }
    }

    /// <summary>
    /// Replaces today's result file with one line per row of dt. An empty table deletes the old
    /// file and leaves none.
    /// </summary>
    public void Write_ResultLog(DataTable dt)
    {
        try
        {
            string filepath = AppDomain.CurrentDomain.BaseDirectory + "/Result/" + DateTime.Now.ToString("yyyyMMdd") + "_" + _strPrefix + ".txt";
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Result"))
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/Result");

            if (File.Exists(filepath))
                File.Delete(filepath);

            if (dt.Rows.Count == 0)
            {
                return;
            }

            // Values are not escaped, so a value holding ',' splits into extra fields when read
            // back by Read_ResultLog.
            foreach (DataRow dr in dt.Rows)
            {
                string strTxt = "";

                // Example: a row with ID=5 and Name=Ann becomes "ID:5,Name:Ann", with columns in
                // table order.
                foreach (DataColumn col in dt.Columns)
                {
                    if (strTxt == "")
                        strTxt = col.ColumnName + ":" + dr[col].ToString();
                    else
                        strTxt = strTxt + "," + col.ColumnName + ":" + dr[col].ToString();
                }

                // The first row creates the file and every later row appends to it.
                if (File.Exists(filepath))
                {
                    using (StreamWriter sw = File.AppendText(filepath))
                    {
                        sw.WriteLine(strTxt);
                        sw.Close();
                        sw.Dispose();
                    }
                }
                else
                {
                    using (FileStream fs = File.Create(filepath))
                    {
                        using (StreamWriter sw = new StreamWriter(fs))  //create a file to write to   
                        {
                            sw.WriteLine(strTxt);     //write to file   
                            sw.Close();
                            sw.Dispose();
                        }
                        fs.Close();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A separate instance keeps this one's prefix unchanged while the error goes to the
            // "Exception" log.
            DataLog d = new DataLog();
            d.strPrefix = "Exception";
            d.GeneralLog(ex.Message);
        }
    }

    /// <summary>
    /// Adds parsed rows to the caller's table and returns the same table. Its columns must match
    /// the names in the file; an unknown name throws, and the rows added so far are kept.
    /// </summary>
    public DataTable Read_ResultLog(DataTable dt)
    {
        try
        {

            string filepath = AppDomain.CurrentDomain.BaseDirectory + "/Result/" + DateTime.Now.ToString("yyyyMMdd") + "_" + _strPrefix + ".txt";
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Result"))
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/Result");

            if (File.Exists(filepath))
            {
                string[] texts = File.ReadAllLines(filepath);

                for (int i = 0; i < texts.Length; i++)
                {
                    // Blank or whitespace-only lines are skipped rather than turned into empty
                    // rows.
                    if (texts[i].Trim() != "")
                    {
                        string[] txt = texts[i].Split(',');
                        DataRow dr = dt.NewRow();
                        for (int j = 0; j < txt.Length; j++)
                        {
                            // Each field is split at its first ':' only, so "a:b:c" stores "b:c"; a
                            // field with no ':' throws and stops the rest of the file.
                            dr[txt[j].Split(':')[0]] = txt[j].Split(new char[] { ':' }, 2)[1];
                        }

                        dt.Rows.Add(dr);
                        // Marks the added rows as unchanged, so they do not show up as pending
                        // inserts.
                        dt.AcceptChanges();
                    }
                }
            }
        }
        catch
        {
        }

        return dt;
    }

    /// <summary>
    /// Appends one row to yyyyMMdd_Synced&lt;prefix&gt;.txt, with no underscore after "Synced".
    /// Unlike Write_ResultLog it never deletes the file, so lines build up over the day.
    /// </summary>
    public void Sync_Log(DataRow dr)
    {
        try
        {
            string filepath = AppDomain.CurrentDomain.BaseDirectory + "/Result/" + DateTime.Now.ToString("yyyyMMdd") + "_Synced" + _strPrefix + ".txt";
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Result"))
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/Result");
            
            string strTxt = "";

            foreach (DataColumn col in dr.Table.Columns)
            {
                if (strTxt == "")
                    strTxt = col.ColumnName + ":" + dr[col].ToString();
                else
                    strTxt = strTxt + "," + col.ColumnName + ":" + dr[col].ToString();
            }

            if (File.Exists(filepath))
            {
                using (StreamWriter sw = File.AppendText(filepath))
                {
                    sw.WriteLine(strTxt);
                    sw.Close();
                    sw.Dispose();
                }
            }
            else
            {
                using (FileStream fs = File.Create(filepath))
                {
                    using (StreamWriter sw = new StreamWriter(fs))  //create a file to write to   
                    {
                        sw.WriteLine(strTxt);     //write to file   
                        sw.Close();
                        sw.Dispose();
                    }
                    fs.Close();
                }
            }

        }
        catch
        {

        }
    }


    /// <summary>
    /// Same parsing as Read_ResultLog. The file is named by the MachineParam setting instead of the
    /// date and prefix.
    /// </summary>
    public DataTable ReadParam(DataTable dt)
    {
        try
        {

            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "/Result"))
            {
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "/Result");
            }

            // The setting is appended to the base directory as-is, so it must carry whatever
            // separator the path needs.
            string filepath = AppDomain.CurrentDomain.BaseDirectory + Util.getApp("MachineParam");
        
            if (File.Exists(filepath))
            {
                string[] texts = File.ReadAllLines(filepath);

                for (int i = 0; i < texts.Length; i++)
                {
                    if (texts[i].Trim() != "")
                    {
                        string[] txt = texts[i].Split(',');
                        DataRow dr = dt.NewRow();
                        for (int j = 0; j < txt.Length; j++)
                        {
                            dr[txt[j].Split(':')[0]] = txt[j].Split(new char[] { ':' }, 2)[1];
                        }

                        dt.Rows.Add(dr);
                        dt.AcceptChanges();
                    }
                }
            }
        }
        catch
        {
        }

        return dt;
    }

    #endregion
}
