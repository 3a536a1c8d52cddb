/*
 * Pushes pending lab data from MySQL to HTTP endpoints named in configuration, on a repeating
 * timer. load starts the timer and one background pass at once, and each tick starts another pass
 * only when the worker is not busy. A pass runs syncResult, syncSampleCollection and
 * syncSampleReject in that order. Each step reads rows from a stored procedure, posts one JSON
 * payload per row built by DataTableToJsonObj, and on a 200 reply writes a status update or
 * insert. Most posts wait for their reply through getRowResponse, which logs a failure and skips
 * the row; the shared log object dl has strPrefix set before each entry.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using System.Web;
using Timer = System.Timers.Timer;
using MySql.Data.MySqlClient;

public class SyncResult
{
    /// <summary>
    /// Runs one sync pass at a time off the caller's thread; its IsBusy flag is what time_Elapsed
    /// checks before starting another pass.
    /// </summary>
    private BackgroundWorker bwWork = new BackgroundWorker();
    private DataLog dl = new DataLog();
    /// <summary>
    /// Fires time_Elapsed on a thread-pool thread every SyncInterval milliseconds, as set in load;
    /// ticks keep coming while a pass runs, and those ticks are dropped by the IsBusy check.
    /// </summary>
    private System.Timers.Timer timer1 = new System.Timers.Timer();
	
	
	 //---------------------
     // BackgroundWorker
     //---------------------
    public void load()
    {
        //---------------------
        // Timer
        //---------------------
        timer1.Interval = Util.GetInt(Util.getApp("SyncInterval")); //Interval after which you want to run the BackgroundWorker

        timer1.Elapsed += new System.Timers.ElapsedEventHandler(time_Elapsed);
        timer1.Enabled = true;
        timer1.Start();

        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        // Starts the first pass right away instead of waiting one full interval for the first
        // tick.
        bwWork.RunWorkerAsync();
    }

    // Function that will run when BackgroundWorker has started running
    //
    private void bwWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
            // The three steps run in sequence on the worker thread; each catches and logs
            // exceptions raised inside its own try block, so a failing result sync still lets the
            // sample steps run in the same pass.
            syncResult();
            syncSampleCollection();
            syncSampleReject();
    }

    // Elapsed function that runs when the Interval dicatates to
    //
    private void time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        // if bwWork is not busy running run_backgound probably from STARTUP
        //
        if (!bwWork.IsBusy)
        {
            // kick off bwWork 
            bwWork.RunWorkerAsync();
        }

    }

    // To stop all processes
    //
    public void stop_App()
    {
        // Only the timer is stopped, so no new pass starts; a pass already running on the worker
        // goes on to its end.
        timer1.Stop();
    }

     /// <summary>
     /// Sends each pending result in two stages. First the report fetched as base64 text is posted
     /// to SyncAPIResult and the ledger is marked ispush=1, or, for a partial report, each listed
     /// test is flagged instead. Then the result rows from a second procedure are posted as a JSON
     /// array to SyncAPIResultJSON, and a full report is marked ispush=2. A row whose first stage
     /// fails is left unmarked.
     /// </summary>
     public void syncResult()
    {
        dl.GeneralLog("Sync Start get_zenmerio_data_result");
        System.Data.DataTable dt;
        MySqlConnection conn = new MySqlConnection(Util.getConString());
        try
        {
            conn.Open();
            // This query runs on conn, the connection opened just above, and its rows are all held
            // in dt before any HTTP call starts.
            dt = Util.getDT("CALL `get_zenmerio_data_result`();",conn);
            if (dt.Rows.Count > 0)
            {
                // Both URLs are templates: TEST_ID is replaced by the row's Test_ID text and
                // LEDGERTRANSACTIONNO by its ledger number, once per row.
                string ReportURLBase64 = Util.getApp("ReportURLBase64");
                string ReportURLPDF = Util.getApp("ReportURLPDF");
                foreach (System.Data.DataRow dtRow in dt.Rows)
                {

                    DataTable dtJson = new DataTable();
                    dtJson.Columns.Add("APIAUTHUSER");
                    dtJson.Columns.Add("APIAUTHKEY");
                    dtJson.Columns.Add("WorkOrderID");
                    dtJson.Columns.Add("is_critical");
                    dtJson.Columns.Add("pathologist_name");
                    dtJson.Columns.Add("is_partial");
                    dtJson.Columns.Add("ReportURL");
                    dtJson.Columns.Add("PDFData"); 
                    string TestId = dtRow["Test_ID"].ToString(); 
                    // Test_ID may hold several ids joined by commas, for example "12,15" giving
                    // {"12","15"}; the split is used only for the partial-report flags, while the
                    // report URL gets the whole unsplit text.
                    string[] TestIDs = TestId.Split(',');
                    string base64Report;
                    try
                    {
                        // getBase64Report raises a WebException for an error status or a failed
                        // connection, which the catch below turns into a skipped row.
                        base64Report = getBase64Report(ReportURLBase64.Replace("TEST_ID", dtRow["Test_ID"].ToString()));
                    }
                    catch (WebException ex)
                    {
                        // A report that cannot be fetched fails only this row; it is tried again
                        // on the next tick and the pass goes on with the next row.
                        dl.strPrefix = "Error";
                        dl.GeneralLog("Error at:" + System.DateTime.Now.ToString() + " LabNo:" + dtRow["LedgerTransactionNo"].ToString() + " Error " + ex.Message);
                        continue;
                    }

                    DataRow newrow = dtJson.NewRow();
                    newrow["APIAUTHUSER"] = Util.getApp("APIAUTHUSER");
                    newrow["APIAUTHKEY"] = Util.getApp("APIAUTHKEY");
                    newrow["WorkOrderID"] = (dtRow["InterfaceLabNo"].ToString());
                    newrow["is_critical"] = (dtRow["IsCriticalResult"].ToString());
                    newrow["pathologist_name"] = (dtRow["ApprovedName"].ToString());
                    newrow["is_partial"] = (dtRow["ispartial"].ToString());
                    newrow["ReportURL"] = ReportURLPDF.Replace("LEDGERTRANSACTIONNO", dtRow["LedgerTransactionNo"].ToString());
                    newrow["PDFData"] = base64Report;

                    dtJson.Rows.Add(newrow);

                    // DataTableToJsonObj returns a one-element array such as
                    // [{"APIAUTHUSER":"u",...}]; trimming the outer brackets leaves the bare
                    // object the endpoint receives.
                    String str = DataTableToJsonObj(dtJson);
                    str = str.TrimEnd(']').TrimStart('[');

                    dl.strPrefix = "Base 64 Data";
                    // The logged copy has the configured auth key replaced by ****; the payload
                    // sent below still carries the real key.
                    dl.GeneralLog("base 64 Data : \n" + maskAuthKey(str) + "\n\n\n\n\n\n===============");

                    string url = Util.getApp("SyncAPIResult");
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    // ContentLength must be the UTF-8 byte count, not the string length, since a
                    // name like "José" is four characters but five bytes.
                    var data = System.Text.Encoding.UTF8.GetBytes(str);
                    httpWebRequest.ContentType = "application/json; encoding=utf-8";
                    httpWebRequest.MediaType = "application/json";
                    httpWebRequest.ContentLength = data.Length;
                    httpWebRequest.Accept = "application/json;  encoding=utf-8";
                    httpWebRequest.Method = "POST";
                    var requestStream = httpWebRequest.GetRequestStream();
                    requestStream.Write(data, 0, data.Length);
                    requestStream.Close();
                    // A null reply means getRowResponse has already logged the failure; the row
                    // gets no update and the loop moves to the next row.
                    var httpResponse = getRowResponse(httpWebRequest, "LabNo:" + dtRow["LedgerTransactionNo"].ToString());
                    if (httpResponse == null)
                        continue;

                    // GetResponse returns normally for any 2xx status, so a reply such as 201
                    // skips this block and leaves the row without any update.
                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                    {
                        httpResponse.Close();
                        dl.strPrefix = "Success";
                        dl.GeneralLog(DateTime.Now.ToString() + " Data send in base64; LabNo:" + dtRow["LedgerTransactionNo"].ToString());

                        // The updates run on a newly opened connection; conn is reassigned so the
                        // close after the loop and the one in the catch act on this latest
                        // connection.
                        conn.Close();
                        conn.Dispose();
                        
                        conn = new MySqlConnection(Util.getConString());
                        conn.Open();

                         // ispartial "0" marks the whole ledger entry as sent. Any other value
                         // flags each listed test instead: with Test_ID "12,15" two updates run,
                         // one per id.
                         if (Util.GetString(dtRow["ispartial"]) == "0")
                        {
                            exeParamQuery("UPDATE `f_ledgertransaction` SET `ispush`=1 WHERE LedgerTransactionNo=@LedgerTransactionNo", conn,
                                new MySqlParameter("@LedgerTransactionNo", dtRow["LedgerTransactionNo"].ToString()));
                        }
                        else
                        {
                            foreach (string TestID in TestIDs)
                            {
                                exeParamQuery("UPDATE patient_labinvestigation_opd SET GarvenixPartialReport=1 WHERE LedgerTransactionNo=@LedgerTransactionNo and Test_id=@Test_ID", conn,
                                    new MySqlParameter("@LedgerTransactionNo", dtRow["LedgerTransactionNo"].ToString()),
                                    new MySqlParameter("@Test_ID", TestID));
                            }
                        }

                        // The second stage starts only after the first stage's update has run, and
                        // only when this procedure returns at least one row for the ledger number.
                        MySqlCommand cmdJson = new MySqlCommand("CALL `get_garvenix_result_jsontable`(@LedgerTransactionNo);", conn);
                        cmdJson.Parameters.AddWithValue("@LedgerTransactionNo", dtRow["LedgerTransactionNo"].ToString());
                        DataTable dtJson1 = new DataTable();
                        new MySqlDataAdapter(cmdJson).Fill(dtJson1);
                        if (dtJson1.Rows.Count > 0)
                        {
                            // Added after the fill, these columns take their DefaultValue in every
                            // row already in the table, so each result row carries the same
                            // credentials.
                            DataColumn dc = new DataColumn();
                            dc.ColumnName = "APIAUTHUSER";
                            dc.DefaultValue = Util.getApp("APIAUTHUSER");
                            dtJson1.Columns.Add(dc);
                            dc = new DataColumn();
                            dc.ColumnName = "APIAUTHKEY";
                            dc.DefaultValue = Util.getApp("APIAUTHKEY");
                            dtJson1.Columns.Add(dc);

                            // Unlike the first stage, this array is posted as is, one object per
                            // result row, without trimming the brackets.
                            str = DataTableToJsonObj(dtJson1);

                            dl.strPrefix = "Json Data";
                            dl.GeneralLog("Json Data : \n" + maskAuthKey(str) + "\n\n\n\n\n\n===============");

                            url = Util.getApp("SyncAPIResultJSON");
                            httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                            data = System.Text.Encoding.UTF8.GetBytes(str);
                            httpWebRequest.ContentType = "application/json; encoding=utf-8";
                            httpWebRequest.MediaType = "application/json";
                            httpWebRequest.ContentLength = data.Length;
                            httpWebRequest.Accept = "application/json;  encoding=utf-8";
                            httpWebRequest.Method = "POST";
                            requestStream = httpWebRequest.GetRequestStream();
                            requestStream.Write(data, 0, data.Length);
                            requestStream.Close();
                            // This call does not go through getRowResponse, so an error status or
                            // timeout here is caught by the outer handler, which logs it and ends
                            // the result sync for the remaining rows of this pass.
                            httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();

                            if (httpResponse.StatusCode == HttpStatusCode.OK)
                            {
                                dl.strPrefix = "Success";
                                dl.GeneralLog(DateTime.Now.ToString() + " Data send in JSON; LabNo:" + dtRow["LedgerTransactionNo"].ToString());

                                new StreamReader(httpResponse.GetResponseStream()).ReadToEnd();
                                httpResponse.Close();

                                conn.Close();
                                conn.Dispose();
                                conn = new MySqlConnection(Util.getConString());
                                conn.Open();

                                // Only a full report reaches ispush=2; a partial one keeps just
                                // its per-test flags from the first stage.
                                if (Util.GetString(dtRow["ispartial"]) == "0")
                                {
                                    exeParamQuery("UPDATE `f_ledgertransaction` SET `ispush`=2 WHERE LedgerTransactionNo=@LedgerTransactionNo", conn,
                                        new MySqlParameter("@LedgerTransactionNo", dtRow["LedgerTransactionNo"].ToString()));
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                dl.strPrefix = "NoData";
                dl.GeneralLog("No Data Found at:" + System.DateTime.Now.ToString());
            }
           
            // conn may by now be a connection opened inside the loop; it is closed only if still
            // open.
            if (conn.State == ConnectionState.Open) { conn.Close(); conn.Dispose(); }
        }
        catch (Exception ex)
        {
           
            // An exception from any row ends this step for the rest of the pass; rows already
            // updated keep their updates, since each update ran by itself.
            if (conn.State == ConnectionState.Open) { conn.Close(); conn.Dispose(); }
            dl.strPrefix = "Error";
            dl.GeneralLog("Error at:" + System.DateTime.Now.ToString() + " Error " + ex.Message);
        }
    }
     
    /// <summary>
    /// Reports each pending sample's lab receive date to SyncAPISampleReceive, one JSON object per
    /// row, and after a 200 reply inserts a status row with SampleStatus 'Y' for that row's ids.
    /// </summary>
    public void syncSampleCollection()
    {
        dl.GeneralLog("Sync Start get_garvenix_data_sample_Collection");
        System.Data.DataTable dt;
        MySqlConnection con = new MySqlConnection(Util.getConString());
        try
        {
            con.Open();
            dt = Util.getDT("CALL `get_garvenix_data_sample_Collection`();", con);
            if (dt.Rows.Count > 0)
            {

                foreach (System.Data.DataRow dtRow in dt.Rows)
                {

                    DataTable dtJson = new DataTable();
                    dtJson.Columns.Add("APIAUTHUSER");
                    dtJson.Columns.Add("APIAUTHKEY");
                    dtJson.Columns.Add("GarvenixID");
                    dtJson.Columns.Add("SampleLabReceiveDate");  

                    DataRow newrow = dtJson.NewRow();
                    newrow["APIAUTHUSER"] = Util.getApp("APIAUTHUSER");
                    newrow["APIAUTHKEY"] = Util.getApp("APIAUTHKEY");
                    newrow["GarvenixID"] = (dtRow["GarvenixID"].ToString());
                    // SampleDate from the procedure is sent under the name SampleLabReceiveDate,
                    // as its ToString text.
                    newrow["SampleLabReceiveDate"] = (dtRow["SampleDate"].ToString());

                    dtJson.Rows.Add(newrow);

                    String str = DataTableToJsonObj(dtJson);
                    str = str.TrimEnd(']').TrimStart('[');

                    string url = Util.getApp("SyncAPISampleReceive");
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    var data = System.Text.Encoding.UTF8.GetBytes(str);
                    httpWebRequest.ContentType = "application/json; encoding=utf-8";
                    httpWebRequest.MediaType = "application/json";
                    httpWebRequest.ContentLength = data.Length;
                    httpWebRequest.Accept = "application/json;  encoding=utf-8";
                    httpWebRequest.Method = "POST";
                    var requestStream = httpWebRequest.GetRequestStream();
                    requestStream.Write(data, 0, data.Length);
                    requestStream.Close();
                    // A failed post is logged under the Test_ID and skipped, with no insert for
                    // that row.
                    var httpResponse = getRowResponse(httpWebRequest, "Test_ID:" + dtRow["Test_ID"].ToString());
                    if (httpResponse == null)
                        continue;

                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                    {
                        dl.strPrefix = "Success";
                        dl.GeneralLog(DateTime.Now.ToString() + " Sample Lab Receive; Test_ID:" + dtRow["Test_ID"].ToString());

                        new StreamReader(httpResponse.GetResponseStream()).ReadToEnd();
                        httpResponse.Close();

                        StringBuilder strQuery = new StringBuilder();
                        // The connection is closed and reopened before the insert; con is
                        // reassigned, so the close at the end acts on the newest one.
                        con.Close();
                        con.Dispose();

                        con = new MySqlConnection(Util.getConString());
                        con.Open();

                        // Values are bound as parameters; only the status literal 'Y' is part of
                        // the SQL text.
                        strQuery.Append(" INSERT INTO garvenix_sample_status_data(`GarvenixID`,`SampleLabReceiveDate`,`Test_ID`,`SampleStatus`) ");
                        strQuery.Append(" VALUES ( ");
                        strQuery.Append("@GarvenixID, ");
                        strQuery.Append("@SampleDate, ");
                        strQuery.Append("@Test_ID, ");                        
                        strQuery.Append("'Y') ");  

                        exeParamQuery(strQuery.ToString(), con,
                            new MySqlParameter("@GarvenixID", dtRow["GarvenixID"].ToString()),
                            new MySqlParameter("@SampleDate", dtRow["SampleDate"].ToString()),
                            new MySqlParameter("@Test_ID", dtRow["Test_ID"].ToString()));
                    }
                }
            }
            else
            {
                dl.strPrefix = "NoData";
                dl.GeneralLog("No Data Found at:" + System.DateTime.Now.ToString());
            }

            con.Close();
            con.Dispose();
        }
        catch (Exception ex)
        {
            con.Close();
            con.Dispose();
            dl.strPrefix = "Error";
            dl.GeneralLog("Error at:" + System.DateTime.Now.ToString() + " Error " + ex.Message);
        }
    }

    /// <summary>
    /// Mirrors the sample collection step for rejected samples: posts the reject date and comments
    /// to SyncAPISampleReject and, after a 200 reply, inserts a status row with SampleStatus 'R'.
    /// </summary>
    public void syncSampleReject()
    {
        dl.GeneralLog("Sync Start get_zenmerio_sample_reject");
        System.Data.DataTable dt;
        MySqlConnection con = new MySqlConnection(Util.getConString());
        try
        {
            con.Open();
            dt = Util.getDT("CALL `get_zenmerio_sample_reject`();", con);
            if (dt.Rows.Count > 0)
            {
                foreach (System.Data.DataRow dtRow in dt.Rows)
                {

                    DataTable dtJson = new DataTable();
                    dtJson.Columns.Add("APIAUTHUSER");
                    dtJson.Columns.Add("APIAUTHKEY");
                    dtJson.Columns.Add("GarvenixID");
                    dtJson.Columns.Add("SampleRejectDate");
                    dtJson.Columns.Add("SampleRejectComments");

                    DataRow newrow = dtJson.NewRow();
                    newrow["APIAUTHUSER"] = Util.getApp("APIAUTHUSER");
                    newrow["APIAUTHKEY"] = Util.getApp("APIAUTHKEY");
                    newrow["GarvenixID"] = (dtRow["GarvenixID"].ToString());
                    // The same SampleDate column serves as the reject date here and as the receive
                    // date in the collection step; only the procedure that produced the row
                    // differs.
                    newrow["SampleRejectDate"] = (dtRow["SampleDate"].ToString());
                    newrow["SampleRejectComments"] = (dtRow["SampleRejectComments"].ToString());

                    dtJson.Rows.Add(newrow);

                    String str = DataTableToJsonObj(dtJson);
                    str = str.TrimEnd(']').TrimStart('[');

                    string url = Util.getApp("SyncAPISampleReject");
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
                    var data = System.Text.Encoding.UTF8.GetBytes(str);
                    httpWebRequest.ContentType = "application/json; encoding=utf-8";
                    httpWebRequest.MediaType = "application/json";
                    httpWebRequest.ContentLength = data.Length;
                    httpWebRequest.Accept = "application/json;  encoding=utf-8";
                    httpWebRequest.Method = "POST";
                    var requestStream = httpWebRequest.GetRequestStream();
                    requestStream.Write(data, 0, data.Length);
                    requestStream.Close();
                    var httpResponse = getRowResponse(httpWebRequest, "Test_ID:" + dtRow["Test_ID"].ToString());
                    if (httpResponse == null)
                        continue;

                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                    {
                        dl.strPrefix = "Success";
                        dl.GeneralLog(DateTime.Now.ToString() + " Sample Rejection; LabNo:" + dtRow["Test_ID"].ToString());

                        new StreamReader(httpResponse.GetResponseStream()).ReadToEnd();
                        httpResponse.Close();

                        StringBuilder strQuery = new StringBuilder();

                        // The reject comments are bound as a parameter, so quotes or other SQL
                        // characters in free text are stored as written.
                        strQuery.Append(" INSERT INTO garvenix_sample_status_data(`GarvenixID`,`SampleRejectDate`,`SampleRejectComments`,`Test_ID`,`SampleStatus`) ");
                        strQuery.Append(" VALUES ( ");
                        strQuery.Append("@GarvenixID, ");
                        strQuery.Append("@SampleDate, ");
                        strQuery.Append("@SampleRejectComments, ");
                        strQuery.Append("@Test_ID, ");
                        strQuery.Append("'R') ");
                        // The reopen happens after the query text is built but before it runs,
                        // keeping the same close, reopen, execute order as the other steps.
                        con.Close();
                        con.Dispose();
                        con = new MySqlConnection(Util.getConString());
                        con.Open();

                        exeParamQuery(strQuery.ToString(), con,
                            new MySqlParameter("@GarvenixID", dtRow["GarvenixID"].ToString()),
                            new MySqlParameter("@SampleDate", dtRow["SampleDate"].ToString()),
                            new MySqlParameter("@SampleRejectComments", dtRow["SampleRejectComments"].ToString()),
                            new MySqlParameter("@Test_ID", dtRow["Test_ID"].ToString()));
                    }
                }
            }
            else
            {
                dl.strPrefix = "NoData";
                dl.GeneralLog("No Data Found at:" + System.DateTime.Now.ToString());
            }

            con.Close();
            con.Dispose();
        }
        catch (Exception ex)
        {
            con.Close();
            con.Dispose();
            dl.strPrefix = "Error";
            dl.GeneralLog("Error at:" + System.DateTime.Now.ToString() + " Error " + ex.Message);
        }
    }

    /// <summary>
    /// Fetches a report by POSTing an empty body to Path, the default method of UploadData, and
    /// decodes the reply as ASCII. Base64 text is pure ASCII, so it comes through unchanged. An
    /// error status raises a WebException to the caller.
    /// </summary>
    public String getBase64Report(string Path)
    {

        WebClient client = new WebClient();

        string Parameters = "";
        byte[] postData = System.Text.Encoding.ASCII.GetBytes(Parameters);

        byte[] responseData = client.UploadData(Path, postData);
        return System.Text.Encoding.ASCII.GetString(responseData);
    }
     

    /// <summary>
    /// Builds a JSON array from the table with every value written as an escaped string. Returns
    /// null when the table has no rows.
    /// </summary>
    public String DataTableToJsonObj(DataTable dt)
    {
        // Reading goes through the first table of a new DataSet built by Merge; ds is never null,
        // so only the row count decides the result.
        DataSet ds = new DataSet();
        ds.Merge(dt);
        StringBuilder JsonString = new StringBuilder();
        if (ds != null && ds.Tables[0].Rows.Count > 0)
        {
            JsonString.Append("[");
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                JsonString.Append("{");
                for (int j = 0; j < ds.Tables[0].Columns.Count; j++)
                {
                    // Every column but the last is followed by a comma. For columns A and B with
                    // values x and y a row becomes {"A":"x","B":"y"}, and rows are joined by
                    // commas inside the brackets.
                    if (j < ds.Tables[0].Columns.Count - 1)
                    {
                        // Every value is written as a JSON string after JavaScriptStringEncode
                        // escapes quotes, backslashes and control characters; the number 5 becomes
                        // "5" and a database null becomes an empty string.
                        JsonString.Append("\"" + HttpUtility.JavaScriptStringEncode(ds.Tables[0].Columns[j].ColumnName) + "\":" + "\"" + HttpUtility.JavaScriptStringEncode(ds.Tables[0].Rows[i][j].ToString()) + "\",");
                    }
                    else if (j == ds.Tables[0].Columns.Count - 1)
                    {
                        JsonString.Append("\"" + HttpUtility.JavaScriptStringEncode(ds.Tables[0].Columns[j].ColumnName) + "\":" + "\"" + HttpUtility.JavaScriptStringEncode(ds.Tables[0].Rows[i][j].ToString()) + "\"");
                    }
                }
                /*end Of String*/
                if (i == ds.Tables[0].Rows.Count - 1)
                {
                    JsonString.Append("}");
                }
                else
                {
                    JsonString.Append("},");
                }
            }
            JsonString.Append("]");
            return JsonString.ToString();
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// GetResponse throws on non-2xx statuses and timeouts. That fails only this row: it is logged,
    /// null is returned so the pass goes on, and the row is tried again on the next tick.
    /// </summary>
    private HttpWebResponse getRowResponse(HttpWebRequest httpWebRequest, string row)
    {
        try
        {
            return (HttpWebResponse)httpWebRequest.GetResponse();
        }
        catch (WebException ex)
        {
            // Closing the error response releases its connection before the row is skipped.
            if (ex.Response != null)
                ex.Response.Close();
            dl.strPrefix = "Error";
            dl.GeneralLog("Error at:" + System.DateTime.Now.ToString() + " " + row + " Error " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Runs one parameterized statement on a connection the caller has opened and keeps owning; the
    /// command is disposed but the connection stays open.
    /// </summary>
    private static void exeParamQuery(string query, MySqlConnection con, params MySqlParameter[] parameters)
    {
        using (MySqlCommand cmd = new MySqlCommand(query, con))
        {
            cmd.Parameters.AddRange(parameters);
            cmd.ExecuteNonQuery();
        }
    }

    private static string maskAuthKey(string text)
    {
        string key = Util.getApp("APIAUTHKEY");
        // An empty key is skipped because String.Replace throws on an empty value to search for.
        // With key "abc", the text {"APIAUTHKEY":"abc"} is logged as {"APIAUTHKEY":"****"}.
        if (String.IsNullOrEmpty(text) || String.IsNullOrEmpty(key))
        {
            return text;
        }
        return text.Replace(key, "****");
    }
}
