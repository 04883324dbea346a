  /*
   * Immutable records that carry a clipboard copy event, an observation result saying whether that
   * event is new, and a paste diagnostic.
   */
  using System;

  namespace pl.elmetix.MyDeskViewer;

  internal sealed record ClipboardObserveResult(ClipboardCopyEvent Event, bool IsNew);

  internal sealed record ClipboardCopyEvent(
    long Revision,
    DateTime Utc,
    ClipboardSystemKind Kind,
    ClipboardSystemOrigin Origin,
    string Preview,
    int FileCount,
    int TextLength,
    uint NativeSequence,
    int SessionId,
    long SourceRevision,
    long SourceUtcTicks,
    string Source);

  /// <summary>
  /// Candidate may be null, so a diagnostic can be recorded without any copy event.
  /// </summary>
  internal sealed record ClipboardPasteDiagnostic(
    long Revision,
    DateTime Utc,
    int SessionId,
    ClipboardCopyEvent? Candidate,
    string Source);
