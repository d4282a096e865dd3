using System.Threading.Tasks;

namespace MO_Cross.Workers.Report;

internal class ReportWorker
{
    public static async Task GenerateReportAsync(Entity.Report reportFilter)
    {
        await Task.CompletedTask;
    }
}
