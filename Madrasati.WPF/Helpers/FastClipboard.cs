using System.Runtime.InteropServices;
using System.Windows;

namespace Madrasati.WPF.Helpers;

public static class FastClipboard
{
    /// <summary>
    /// Another program may hold the clipboard open for a moment, so the copy is tried a few times.
    /// It runs on the owner's dispatcher, because the clipboard needs the UI thread.
    /// </summary>
    public static bool TrySetText(string text, Window? owner)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var dispatcher = owner?.Dispatcher ?? Application.Current.Dispatcher;
        return dispatcher.Invoke(() =>
        {
            for (var attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    Clipboard.SetDataObject(text, false);
                    return true;
                }
                catch (COMException)
                {
                    Thread.Sleep(30);
                }
            }

            return false;
        });
    }
}
