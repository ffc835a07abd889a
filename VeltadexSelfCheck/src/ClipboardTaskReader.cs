/*
 * Reads clipboard text and hands it to SelfCheckTaskParser, returning null when there is none; any
 * exception is retried up to three times, 120 ms apart, and a fourth propagates.
 */
using System.Windows;

namespace Veltadex.SelfCheck;

public static class ClipboardTaskReader
{
    public static async Task<SelfCheckTask?> ReadAsync()
    {
        for (var attempt = 0; attempt < 4; attempt++)
        {
            try
            {
                if (!Clipboard.ContainsText()) return null;
                return SelfCheckTaskParser.Parse(Clipboard.GetText());
            }
            catch when (attempt < 3)
            {
                await Task.Delay(120);
            }
        }
        return null;
    }
}
