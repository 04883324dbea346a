/*
 * Reads an access QR code from an image and adds the machine it describes to the signed-in user's
 * computers through the authenticated API. Decode's result is what ImportToAutoAsync takes: a
 * known machine is updated in its current group, a new one goes into the "Auto" group, then the
 * password is cached and the user lists refresh.
 */
using System.Windows.Media.Imaging;
using pl.elmetix.eViewCore;
using ZXing;
using ZXing.Common;

namespace pl.elmetix.MyDeskViewer;

internal static class AccessQrImport
{
    internal static AccessQrPayload Decode(BitmapSource image)
    {
        // Each side must be 48 to 10000 pixels and the area at most 25 million, so 6000 by 5000
        // (30 million) fails though both sides fit; the long cast stops the product overflowing
        // int.
        if (image.PixelWidth is < 48 or > 10000 ||
            image.PixelHeight is < 48 or > 10000 ||
            (long)image.PixelWidth * image.PixelHeight > 25000000L)
            throw new InvalidOperationException("Image dimensions are not supported.");

        // Bgra32 fixes 4 bytes per pixel, so stride is width times 4 and matches the BGRA32 format
        // given to the reader; checked throws instead of wrapping on overflow.
        var converted = new FormatConvertedBitmap(image, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        var stride = checked(converted.PixelWidth * 4);
        var pixels = new byte[checked(stride * converted.PixelHeight)];
        converted.CopyPixels(pixels, stride, 0);
        var reader = new BarcodeReaderGeneric
        {
            AutoRotate = true,
            Options = new DecodingOptions
            {
                TryHarder = true,
                PossibleFormats = new List<BarcodeFormat>(1) { BarcodeFormat.QR_CODE }
            }
        };
        var result = reader.Decode(pixels, converted.PixelWidth, converted.PixelHeight, RGBLuminanceSource.BitmapFormat.BGRA32);
        if (result is null || !AccessQrPayload.TryParse(result.Text, out var payload) || payload is null)
            throw new InvalidOperationException("No valid MyDeskViewer QR code was found.");
        return payload;
    }

    internal static async Task<(string DisplayName, bool Added)> ImportToAutoAsync(AccessQrPayload payload)
    {
        if (MainWindow.userId <= 0)
            throw new InvalidOperationException("Sign in to your account before importing computers.");
        using var api = LoginSessionService.CreateAuthenticatedApi();
        var bootstrap = await api.GetBootstrapAsync();
        if (!bootstrap.Ok) throw new InvalidOperationException(Localization.Get("Error"));
        // Stored machine ids are trimmed and matched ignoring case.
        var existing = bootstrap.Peers.FirstOrDefault(x => string.Equals(x.MachineId?.Trim(), payload.MachineId, StringComparison.OrdinalIgnoreCase));
        var auto = existing == null
            ? await api.EnsureGroupAsync("Auto")
            : bootstrap.Groups.FirstOrDefault(x => x.Id == existing.GroupId)!;
        var existingName = existing?.OwnName?.Trim() ?? "";
        // A stored name wins only if non-empty and unlike the machine id; otherwise the payload's
        // name, or the machine id when that is blank.
        var displayName = existingName.Length > 0 && !string.Equals(existingName, payload.MachineId, StringComparison.OrdinalIgnoreCase)
            ? existingName
            : (!string.IsNullOrWhiteSpace(payload.DisplayName) ? payload.DisplayName : payload.MachineId);
        // PeerId 0 marks a new peer.
        var saved = await api.UpsertPeerAsync(new EViewApiPeerUpsertRequest
        {
            PeerId = existing?.Id ?? 0,
            MachineId = payload.MachineId,
            UserMachine = existing?.UserMachine ?? "",
            OwnName = displayName,
            GroupId = existing?.GroupId ?? auto.Id,
            GroupName = auto?.Name ?? (existing?.GroupId == 1 ? "All" : ""),
            Merge = existing?.Merge ?? 0,
            AccessPassword = payload.Password
        });
        if (saved.Id <= 0) throw new InvalidOperationException("The API did not save the computer.");
        // The cache is keyed by the ids the API returned.
        MachinePasswordCache.Set(saved.MachineId, saved.UserMachine, payload.Password);
        await MainWindow.RefreshSqlUserListsAsync("ImportToAutoAsync");
        return (displayName, existing == null);
    }
}
