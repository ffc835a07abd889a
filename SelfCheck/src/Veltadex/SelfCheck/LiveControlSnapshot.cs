/*
 * Captures one UI control's identity, current value, screen bounds and offscreen flag.
 */
namespace Veltadex.SelfCheck;

public sealed record LiveControlSnapshot(
    string Key,
    string ControlType,
    string Name,
    string AutomationId,
    string ClassName,
    string Value,
    int Left,
    int Top,
    int Width,
    int Height,
    bool IsOffscreen);
