/*
 * Sends rows from sp_Get_CRM_Result on a repeating timer, scheduled the same way as SyncResult:
 * load starts the timer and one background pass, and each tick starts a pass only when the worker
 * is not busy. A pass is the single syncResult call. It wraps the first five columns of each row
 * in a small XML document, sends it to SyncAPIResult, and on a 200 reply marks the ledger entry
 * with IsSyncResult and the sync time.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;
using MySql.Data.MySqlClient;

public class SyncResultCRM
{
    private BackgroundWorker bwWork = new BackgroundWorker();
    private DataLog dl = new DataLog();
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
        // The first pass starts at once, without waiting one interval.
        bwWork.RunWorkerAsync();
    }

    // Function that will run when BackgroundWorker has started running
    //
    private void bwWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
            syncResult();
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
        // Only the timer stops; a pass already under way runs to its end.
        timer1.Stop();
    }

     /// <summary>
     /// Rows are read by position, not name: columns 0 to 4 fill the five XML fields, and column 3,
     /// the lab number, is also the LedgerTransactionNo used for the update and in every log line.
     /// </summary>
     public void syncResult()
    {
        dl.strPrefix = "Status";
        dl.GeneralLog(DateTime.Now + " ===> Sync Start sync_result"); 

        MySqlConnection conn = new MySqlConnection(Util.getConString());
        try
        {
            conn.Open();
            DataTable dt;

            // This read uses the getDT overload without a connection argument; the conn opened
            // above is not passed to it and is replaced before the first update.
            dt = Util.getDT("CALL sp_Get_CRM_Result();");

            if (dt.Rows.Count > 0)
            {
                for (var i = 0; i < dt.Rows.Count; i++)
                {
                    StringBuilder xmlStr = new StringBuilder();
                    xmlStr.Append("<Lab_Entry>");
                    // Each document holds a single row numbered 1, whatever the loop index.
                    xmlStr.Append("<row no='1'>");

                    // SecurityElement.Escape turns &, <, >, quotes and apostrophes into entities,
                    // so a center name such as "A&B" goes out as "A&amp;B".
                    xmlStr.Append("<FL val='CustomModule1 Name'>" + SecurityElement.Escape(dt.Rows[i][0].ToString()) + "</FL>");
                    xmlStr.Append("<FL val='Mobile'>" + SecurityElement.Escape(dt.Rows[i][1].ToString()) + "</FL>");
                    xmlStr.Append("<FL val='Name as per UHID'>" + SecurityElement.Escape(dt.Rows[i][2].ToString()) + "</FL>");
                    xmlStr.Append("<FL val='Lab ID Number'>" + SecurityElement.Escape(dt.Rows[i][3].ToString()) + "</FL>");
                    xmlStr.Append("<FL val='Center Name'>" + SecurityElement.Escape(dt.Rows[i][4].ToString()) + "</FL>");
                    

                    xmlStr.Append("</row>");
                    xmlStr.Append("</Lab_Entry>");

                    string url = Util.getApp("SyncAPIResult");
                    // The XML replaces the "xmldata" placeholder in the configured URL and is also
                    // sent as the body. Values are escaped for XML, and the XML for the URL.
                    url = url.Replace("xmldata", Uri.EscapeDataString(xmlStr.ToString()));
                    var httpWebRequest = (HttpWebRequest)WebRequest.Create(url);

                    // The same XML is the body; ContentLength counts its UTF-8 bytes, which can
                    // exceed the character count.
                    var data = System.Text.Encoding.UTF8.GetBytes(xmlStr.ToString());
                    httpWebRequest.ContentType = "application/xml; encoding=utf-8";
                    httpWebRequest.MediaType = "application/xml";
                    httpWebRequest.ContentLength = data.Length;
                    httpWebRequest.Accept = "application/json;  encoding=utf-8";
                    httpWebRequest.Method = "POST";
                    var requestStream = httpWebRequest.GetRequestStream();
                    requestStream.Write(data, 0, data.Length);
                    requestStream.Close();
                    HttpWebResponse httpResponse;
                    try
                    {
                        httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                    }
                    catch (WebException ex)
                    {
                        // An error status or a timeout fails only this row, which is retried on
                        // the next tick; the rest of the batch is still sent.
                        if (ex.Response != null)
                            ex.Response.Close();
                        dl.strPrefix = "Failure";
                        dl.GeneralLog("Lab No : " + dt.Rows[i][3].ToString() + " " + ex.Message);
                        continue;
                    }

                    // Any 2xx status other than 200 lands in the else branch and is logged as a
                    // failure, without the update.
                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                    {
                        httpResponse.Close();
                        dl.strPrefix = "Success";
                        dl.GeneralLog("Lab No : " + dt.Rows[i][3].ToString());


                        // The update runs on a fresh connection; conn is reassigned so the closes
                        // below act on it.
                        conn.Close();
                        conn.Dispose();

                        conn = new MySqlConnection(Util.getConString());
                        conn.Open();

                        // The flag and timestamp are written only after a 200 reply, one row at a
                        // time, so rows updated before a later failure stay updated.
                        using (MySqlCommand cmd = new MySqlCommand(" UPDATE `f_ledgertransaction` SET `IsSyncResult`=1,SyncResultDateTime=NOW() WHERE LedgerTransactionNo=@LedgerTransactionNo", conn))
                        {
                            cmd.Parameters.AddWithValue("@LedgerTransactionNo", dt.Rows[i][3].ToString());
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        dl.strPrefix = "Failure";
                        dl.GeneralLog("Lab No : " + dt.Rows[i][3].ToString());
                    }

                }
           
  
            }
            else
            {
                dl.strPrefix = "NoData";
                dl.GeneralLog("No Data Found at:" + System.DateTime.Now.ToString());
            }
           
            if (conn.State == ConnectionState.Open) { conn.Close(); conn.Dispose(); }
        }
        catch (Exception ex)
        {
           
            // Any exception not caught around GetResponse, such as one from the read,
            // GetRequestStream or an update, ends the pass; rows already flagged stay flagged.
            if (conn.State == ConnectionState.Open) { conn.Close(); conn.Dispose(); }
            dl.strPrefix = "Error";
            dl.GeneralLog("Error at:" + System.DateTime.Now.ToString() + " Error " + ex.Message);
        }
    }
     

   
}
