/*
 * Runs LabReportService under the Windows service host until it stops.
 */
using System.ServiceProcess;

public static class Program
{
    public static void Main()
    {
        ServiceBase.Run(new LabReportService());
    }
}
