// STAND-IN: not the real partner API, report service or CRM, which can't be had here. It serves
// the report PDF and its base64 form for the TestIDs asked for, and records every POST (method,
// path, body) on its console and in a file, answering 200, or 400 where the body is neither JSON
// nor XML. Usage: PartnerStub.exe PORT LOGFILE (listens on http://127.0.0.1:PORT/lab/).
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

public class PartnerStub
{
    private readonly HttpListener listener = new HttpListener();
    private readonly string logFile;
    private readonly object logLock = new object();

    public PartnerStub(int port, string logFile)
    {
        this.logFile = logFile;
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/lab/");
    }

    public static void Main(string[] args)
    {
        new PartnerStub(int.Parse(args[0]), args[1]).Start();
        Console.WriteLine("PartnerStub listening on http://127.0.0.1:" + args[0] + "/lab/");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { Handle(context); }
                    catch (Exception ex) { Console.WriteLine(ex.Message); }
                });
            }
        }) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Close();
    }

    private void Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        string testIds = request.QueryString["TestID"] ?? "";
        int status = 200;
        byte[] answer;
        if (request.HttpMethod == "GET")
        {
            response.ContentType = "application/pdf";
            answer = Pdf("Lab report for TestID " + testIds);
        }
        else
        {
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
            if (request.Url.AbsolutePath.EndsWith("/base64"))
            {
                answer = Encoding.ASCII.GetBytes(Convert.ToBase64String(Pdf("Lab report for TestID " + testIds)));
            }
            else
            {
                try
                {
                    if (body.TrimStart().StartsWith("<"))
                        XDocument.Parse(body);
                    else
                        JToken.Parse(body);
                }
                catch (Exception)
                {
                    status = 400;
                }
                answer = Encoding.UTF8.GetBytes(status == 200 ? "{\"status\":\"received\"}" : "{\"status\":\"invalid body\"}");
            }
            string line = request.HttpMethod + " " + request.Url.PathAndQuery + " " + status + " " + body;
            lock (logLock)
            {
                Console.WriteLine(line);
                File.AppendAllText(logFile, line + Environment.NewLine);
            }
        }
        response.StatusCode = status;
        response.ContentLength64 = answer.Length;
        response.OutputStream.Write(answer, 0, answer.Length);
        response.Close();
    }

    /// <summary>
    /// A one-page PDF showing the given line of text.
    /// </summary>
    private static byte[] Pdf(string text)
    {
        string content = "BT /F1 14 Tf 50 780 Td (" + text + ") Tj ET";
        string[] objects =
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
        };
        StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
        StringBuilder xref = new StringBuilder("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
        for (int i = 0; i < objects.Length; i++)
        {
            xref.Append(pdf.Length.ToString("D10") + " 00000 n \n");
            pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
        }
        int start = pdf.Length;
        pdf.Append(xref + "trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + start + "\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
