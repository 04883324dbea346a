/*
 * Immutable value carrying PNG-encoded image bytes, pixel width and height, and a source-format
 * string.
 */
namespace pl.elmetix.MyDeskViewer
{
    internal sealed record WindowsClipboardImagePayload(byte[] PngBytes, int PixelWidth, int PixelHeight, string SourceFormat);
}
