/*
 * Holds one clipboard read: its sequence number, text, image flag and format, file list, and how
 * it was read; strings default empty.
 */
namespace pl.elmetix.MyDeskViewer
{
    internal sealed class WindowsClipboardSnapshot
    {
        public uint SequenceNumber { get; init; }
        public string Text { get; init; } = "";
        public bool HasImage { get; init; }
        public List<string> Files { get; init; } = new();
        public string ImageFormat { get; init; } = "";
        public string ReadPath { get; init; } = "";
        public string FormatSummary { get; init; } = "";
    }
}
