/*
 * Runs one report through the worker picked by the view's current report tag, then opens the
 * produced file with the system's default handler. Failures are only logged. However the run ends,
 * it cancels the view's shared cancellation source and re-enables the run button on the UI thread.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace MO_Cross.Views
{
    public partial class MainView : UserControl
    {
        /// <summary>
        /// The path goes to the shell, so the program tied to its file type opens it; a missing
        /// file or missing association throws, and that is only logged.
        /// </summary>
        private void OpenReport(string reportOutputPath)
        {
            try
            {
                Process.Start(new ProcessStartInfo(reportOutputPath) { UseShellExecute = true });
            }
            catch(Exception ex)
            {
                Services.Logger.Error(ex);
            }
        }

        private async Task RunReportAsync(Entity.Report report)
        {
            try
            {
                try
                {
                    // Registering the report comes first; if it throws, the catch logs it and
                    // neither generation nor opening happens.
                    _reports.Add(report.ID, report);

                    // The tags are distinct literals, so at most one worker runs; an unrecognised
                    // tag runs none and report.outputPath is still opened.
                    if (_reportTag == "oktmo") await Workers.Report.ReportWorker.GenerateReportAsync(report);
                    if (_reportTag == "dynamic") await Workers.Report.DynamicReportWorker.GenerateReportAsync(report);
                    if (_reportTag == "okved") await Workers.Report.OKVEDReportWorker.GenerateReportAsync(report);
                    if (_reportTag == "budget") await Workers.Report.BudgetReportWorker.GenerateReportAsync(report);

                    if (_reportTag == "system") await Workers.Report.SystemReportWorker.GenerateReportAsync(report);
                    if (_reportTag == "debt") await Workers.Report.DebtReportWorker.GenerateReportAsync(report);
                    if (_reportTag == "enp") await Workers.Report.EnpReportWorker.GenerateReportAsync(report);

                    Process.Start(new ProcessStartInfo(report.outputPath) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Services.Logger.Error(ex);
                }
            }
            finally
            {
                // Runs after success and after a logged failure alike; re-enabling the button is
                // held back one second.
                await Task.Delay(1000);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    _cancellationTokenSource?.Cancel();
                    btnRunReport.IsEnabled = true;
                });
            }
        }
    }
}
