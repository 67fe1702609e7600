namespace Renlato.Windows.Platform;

/// <summary>One event; no clock text, no file name.</summary>
public sealed record DiagnosticEvent(long T, string Kind /* screen|click|capture|failure|timing */, string Name, string? Detail);

/// <summary>
/// One distinct exception shape: the type, HRESULT, the
/// area, and the names of up to the first 20 stack frames.
/// </summary>
public sealed record DiagnosticException(string Type, int HResult, string Area, IReadOnlyList<string> Frames, int Count);

/// <summary>
/// The dropped counts cover events and shapes lost to the caps since the last Cut.
/// </summary>
public sealed record DiagnosticsSnapshot(
    IReadOnlyList<DiagnosticEvent> Events,
    IReadOnlyList<DiagnosticException> Exceptions,
    int DroppedEvents,
    int DroppedExceptions);
