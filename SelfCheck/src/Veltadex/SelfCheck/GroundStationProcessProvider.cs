/*
 * Walks the running processes and records each one's id, name, executable path, main-window title,
 * file version and product version. Processes whose name, path and title are all blank are
 * skipped. Each field is read on its own, so one failure only blanks that field. Path and version
 * reads go through ReadMetadata, which also sets a per-process flag when access is denied. The
 * version reads rely on the path having been read first, since an empty path makes them return
 * empty strings. Every Process object is disposed, whether or not a snapshot was kept.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Veltadex.SelfCheck;

public sealed record GroundStationProcessSnapshot(
    int ProcessId,
    string ProcessName,
    string ExecutablePath,
    string WindowTitle,
    string FileVersion,
    string ProductVersion)
{
    /// <summary>
    /// True when any of the path or version reads failed with access denied, which tells a denied
    /// value apart from one that is simply empty.
    /// </summary>
    public bool MetadataDenied { get; init; }
}

public sealed class WindowsGroundStationProcessProvider : IGroundStationProcessProvider
{
    public IReadOnlyList<GroundStationProcessSnapshot> GetProcesses()
    {
        var snapshots = new List<GroundStationProcessSnapshot>();
        // GetProcesses hands out new Process objects that this loop owns, hence the Dispose in
        // finally.
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                var name = TryGetProcessName(process);
                // One flag shared by reference across the three ReadMetadata calls; it can only go
                // from false to true, so a single denial marks the whole snapshot.
                var metadataDenied = false;
                var executablePath = ReadMetadata(() => process.MainModule?.FileName ?? "", ref metadataDenied);
                var title = TryGetWindowTitle(process);
                var fileVersion = ReadMetadata(
                    () => string.IsNullOrWhiteSpace(executablePath)
                        ? ""
                        : FileVersionInfo.GetVersionInfo(executablePath).FileVersion?.Trim() ?? "",
                    ref metadataDenied);
                var productVersion = ReadMetadata(
                    () => string.IsNullOrWhiteSpace(executablePath)
                        ? ""
                        : FileVersionInfo.GetVersionInfo(executablePath).ProductVersion?.Trim() ?? "",
                    ref metadataDenied);

                // Nothing here could identify the process, so it is dropped; finally still
                // disposes it.
                if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(executablePath) && string.IsNullOrWhiteSpace(title))
                {
                    continue;
                }

                snapshots.Add(new GroundStationProcessSnapshot(
                    TryGetProcessId(process),
                    name,
                    executablePath,
                    title,
                    fileVersion,
                    productVersion)
                { MetadataDenied = metadataDenied });
            }
            catch
            {
                // Individual process inspection is best-effort.
            }
            finally
            {
                // Runs on the continue path and after a swallowed exception as well.
                process.Dispose();
            }
        }

        return snapshots;
    }

    /// <summary>
    /// Returns 0 when the id can't be read.
    /// </summary>
    private static int TryGetProcessId(Process process)
    {
        try { return process.Id; }
        catch { return 0; }
    }

    private static string TryGetProcessName(Process process)
    {
        try { return process.ProcessName ?? ""; }
        catch { return ""; }
    }

    private static string TryGetWindowTitle(Process process)
    {
        try { return process.MainWindowTitle ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Only UnauthorizedAccessException and Win32 error 5 (ERROR_ACCESS_DENIED) set denied. Any
    /// other failure returns an empty string and leaves the flag unchanged. The method never resets
    /// the flag to false.
    /// </summary>
    private static string ReadMetadata(Func<string> read, ref bool denied)
    {
        try
        {
            return read();
        }
        catch (UnauthorizedAccessException)
        {
            denied = true;
            return "";
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 5)
        {
            denied = true;
            return "";
        }
        catch
        {
            return "";
        }
    }
}
