using System.ServiceProcess;

/// <summary>
/// The Windows service: starts the mail sender and the two sync jobs, and stops their timers.
/// </summary>
public class LabReportService : ServiceBase
{
    private EmailSender emailSender;
    private SyncResult syncResult;
    private SyncResultCRM syncResultCRM;

    public LabReportService()
    {
        ServiceName = "LabReportService";
    }

    protected override void OnStart(string[] args)
    {
        emailSender = new EmailSender();
        syncResult = new SyncResult();
        syncResultCRM = new SyncResultCRM();
        emailSender.load();
        syncResult.load();
        syncResultCRM.load();
    }

    protected override void OnStop()
    {
        emailSender.stop_App();
        syncResult.stop_App();
        syncResultCRM.stop_App();
    }
}
