/*
 * Immutable clipboard state: active kind, text, file list, origin and version.
 */
using System;
using System.Collections.Generic;

namespace pl.elmetix.MyDeskViewer;

internal sealed record EViewClipboardSnapshot(
    EViewClipboardKind ActiveKind,
    string Text,
    IReadOnlyList<string> Files,
    EViewClipboardOrigin Origin,
    long Version)
{
    /// <summary>
    /// Only the active kind's payload counts; any kind other than Text or Files always gives false.
    /// </summary>
    public bool HasActiveData => ActiveKind == EViewClipboardKind.Text
        ? !String.IsNullOrEmpty(Text)
        : ActiveKind == EViewClipboardKind.Files && Files.Count > 0;
}
