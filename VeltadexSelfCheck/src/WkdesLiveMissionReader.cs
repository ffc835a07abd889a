/*
 * Captures the window of the detected WKDES process as a LiveMissionSnapshot. Every descendant
 * control is recorded with its type, names, value and bounds, and controls that have a value also
 * become "field." entries. The read state is notCollected without a window, uncertain when a
 * control vanished mid-read (the partial data is kept), and captured otherwise.
 */
using System.Windows.Automation;

namespace Veltadex.SelfCheck;

/// <summary>
/// Reads the WKDES main window through UI Automation. It only reads: no control is clicked and no
/// value is set.
/// </summary>
public sealed class WkdesLiveMissionReader
{
    public LiveMissionSnapshot Read(GroundStationDetectionResult detection)
    {
        // Only a top-level window of the detected process id is used, the first one found; a
        // detection without a process id collects nothing.
        var window = detection.ProcessId is { } processId
            ? AutomationElement.RootElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ProcessIdProperty, processId))
            : null;
        if (window is null)
        {
            return LiveMissionSnapshot.FromDetection(detection, "notCollected", "未找到华科尔 WKDES 主窗口，本次未采集。", [], []);
        }

        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var controls = new List<LiveControlSnapshot>();
        try
        {
            foreach (AutomationElement element in window.FindAll(TreeScope.Descendants, Condition.TrueCondition))
            {
                var current = element.Current;
                // Null means the control has no ValuePattern. A pattern with a null value gives an
                // empty string, so that control still counts as a field.
                var value = element.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern) ? ((ValuePattern)pattern).Current.Value ?? "" : null;
                var bounds = current.BoundingRectangle;
                controls.Add(new LiveControlSnapshot(
                    string.Join(".", element.GetRuntimeId()),
                    current.ControlType.ProgrammaticName,
                    current.Name,
                    current.AutomationId,
                    current.ClassName,
                    value ?? "",
                    (int)bounds.Left,
                    (int)bounds.Top,
                    (int)bounds.Width,
                    (int)bounds.Height,
                    current.IsOffscreen));
                // AutomationId is preferred over Name. Controls sharing a key overwrite each
                // other, so the last one read wins.
                var fieldName = string.IsNullOrWhiteSpace(current.AutomationId) ? current.Name : current.AutomationId;
                if (value is not null && !string.IsNullOrWhiteSpace(fieldName))
                {
                    fields["field." + fieldName] = value;
                }
            }
        }
        catch (ElementNotAvailableException)
        {
            // A control closed while it was read, so this capture may mix two states of the window.
            return LiveMissionSnapshot.FromDetection(detection, "uncertain", "读取期间界面发生变化，本次记录未确定。", fields, controls);
        }
        return LiveMissionSnapshot.FromDetection(detection, "captured", null, fields, controls);
    }
}
