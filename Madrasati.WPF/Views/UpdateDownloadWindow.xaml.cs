/*
 * Only shows progress; the owner drives it, calling ReportProgress as bytes arrive and
 * ReportCompleted at the end. Cancelling is passed back through CancelRequested.
 */
using System.Windows;
using Madrasati.Services.Licensing;

namespace Madrasati.WPF.Views;

/// <summary>
/// Shows the progress of an update download; the owner cancels the download on CancelRequested.
/// </summary>
public partial class UpdateDownloadWindow : Window
{
    public UpdateDownloadWindow()
    {
        InitializeComponent();
    }

    public event EventHandler? CancelRequested;

    public void ReportProgress(SoftwareUpdateDownloadProgress progress)
    {
        // Without a known total the bar stays indeterminate.
        DownloadProgress.IsIndeterminate = progress.TotalBytes is not > 0;
        if (progress.TotalBytes is > 0)
        {
            // For example, 5,242,880 bytes of 10,485,760 gives 50. The clamp keeps the bar within
            // 0 to 100 if more bytes arrive than the total announced.
            DownloadProgress.Value = Math.Clamp(progress.BytesReceived * 100d / progress.TotalBytes.Value, 0, 100);
        }

        // Megabytes are 1,048,576 bytes, shown with one decimal; 5,242,880 bytes shows as "5.0
        // MB".
        StatusText.Text = $"{progress.FileName} - {progress.BytesReceived / 1048576.0:0.0} MB";
    }

    public void ReportCompleted(SoftwareUpdateDownloadResult result)
    {
        DownloadProgress.IsIndeterminate = false;
        DownloadProgress.Value = result.IsDownloaded ? 100 : 0;
        StatusText.Text = result.Message;
        // Once the download is finished, cancelling has nothing left to stop.
        CancelButton.IsEnabled = false;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // The button is disabled before the event is raised, so a cancel cannot be requested
        // twice.
        CancelButton.IsEnabled = false;
        CancelRequested?.Invoke(this, EventArgs.Empty);
    }
}
