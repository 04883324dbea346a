/*
 * Converts machine data from eViewCore into display strings for the viewer: one summary per
 * machine system and one item per activity event. Each FromDto factory copies DTO fields into
 * init-only string properties and turns blank, missing or out-of-range values into a dash.
 * Timestamps whose Kind is not UTC are relabelled as UTC and shown in local time.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewer;

public sealed class MachineSystemViewModel
{
    public string SystemName { get; init; } = "-";
    public string Frameworks { get; init; } = "-";
    public string Processor { get; init; } = "-";
    public string MemoryText { get; init; } = "-";
    public string Disks { get; init; } = "-";
    public string FreeSpaceText { get; init; } = "-";
    public string UserTempText { get; init; } = "-";
    public string SystemTempText { get; init; } = "-";
    public string UptimeText { get; init; } = "-";
    public string Language { get; init; } = "-";
    public string AzureUser { get; init; } = "-";
    public string LastUpdatedText { get; init; } = "-";

    /// <summary>
    /// Shared instance in which every property keeps its "-" default.
    /// </summary>
    public static MachineSystemViewModel Empty { get; } = new();

    /// <summary>
    /// Memory becomes gigabytes with one decimal, so 2048 MB gives "2.0 GB". LastUpdatedText uses
    /// the startup timestamp, then the activity timestamp, then the static one, whichever is first
    /// non-null.
    /// </summary>
    public static MachineSystemViewModel FromDto(EViewApiMachineSystemDto dto) => new()
    {
        SystemName = ValueOrDash(dto.SystemName),
        Frameworks = ValueOrDash(dto.Frameworks),
        Processor = ValueOrDash(dto.Processor),
        MemoryText = dto.MemoryMb > 0 ? $"{dto.MemoryMb / 1024.0:0.0} GB" : "-",
        Disks = ValueOrDash(dto.Disks),
        FreeSpaceText = FormatMb(dto.SystemDriveFreeMb),
        UserTempText = FormatMb(dto.UserTempMb),
        SystemTempText = FormatMb(dto.SystemTempMb),
        UptimeText = FormatUptime(dto.LastUptimeSeconds),
        Language = ValueOrDash(dto.Language),
        AzureUser = ValueOrDash(dto.AzureUser),
        LastUpdatedText = FormatDate(dto.StartupUpdatedAtUtc ?? dto.ActivityUpdatedAtUtc ?? dto.StaticCollectedAtUtc)
    };

    private static string ValueOrDash(string? value) =>
        !string.IsNullOrWhiteSpace(value) ? value.Trim() : "-";

    /// <summary>
    /// Only negative values give a dash; zero shows as "0 MB". Thousands separators follow the
    /// current culture.
    /// </summary>
    private static string FormatMb(long mb) =>
        mb < 0 ? "-" : $"{mb:N0} MB";

    /// <summary>
    /// Uses whole days plus the remaining hours and minutes. For example, 90061 s gives "1d 1h 1m",
    /// 3700 s gives "1h 1m", and 59 s gives "0m".
    /// </summary>
    private static string FormatUptime(long seconds)
    {
        if (seconds <= 0)
            return "-";
        var span = TimeSpan.FromSeconds(seconds);
        var days = Math.Max(0, (int)Math.Floor(span.TotalDays));
        if (days <= 0)
            return span.Hours > 0
                ? $"{span.Hours}h {span.Minutes}m"
                : $"{Math.Max(0, span.Minutes)}m";
        return $"{days}d {span.Hours}h {span.Minutes}m";
    }

    private static string FormatDate(DateTime? utc)
    {
        // DateTime.MinValue counts as an unset timestamp.
        if (utc == null || utc.Value == DateTime.MinValue)
            return "-";
        // SpecifyKind keeps the clock value and only changes the label, so ToLocalTime converts it
        // from UTC.
        var u = utc.Value.Kind == DateTimeKind.Utc ? utc.Value : DateTime.SpecifyKind(utc.Value, DateTimeKind.Utc);
        return u.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    }
}

public sealed class MachineActivityViewItem
{
    public string EventText { get; init; } = "";
    public string UptimeText { get; init; } = "";
    public string TimeText { get; init; } = "";

    public static MachineActivityViewItem FromDto(EViewApiMachineActivityEventDto dto)
    {
        // Matching ignores case and surrounding spaces. Unknown types are shown as the raw,
        // untrimmed text.
        var text = (dto.EventType ?? "").Trim().ToLowerInvariant() switch
        {
            "remote_connect" => Localization.Get("MachineActivityRemoteConnect"),
            "remote_disconnect" => Localization.Get("MachineActivityRemoteDisconnect"),
            _ => dto.EventType ?? ""
        };
        var utc = dto.CreatedAtUtc.Kind == DateTimeKind.Utc
            ? dto.CreatedAtUtc
            : DateTime.SpecifyKind(dto.CreatedAtUtc, DateTimeKind.Utc);
        return new MachineActivityViewItem
        {
            EventText = text,
            UptimeText = Localization.Get("Uptime") + ": " + FormatUptime(dto.UptimeSeconds),
            TimeText = utc == DateTime.MinValue ? "-" : utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
        };
    }

    /// <summary>
    /// Follows the same rules as MachineSystemViewModel.FormatUptime.
    /// </summary>
    private static string FormatUptime(long seconds)
    {
        if (seconds <= 0)
            return "-";
        var span = TimeSpan.FromSeconds(seconds);
        var days = Math.Max(0, (int)Math.Floor(span.TotalDays));
        if (days <= 0)
            return span.Hours > 0
                ? $"{span.Hours}h {span.Minutes}m"
                : $"{Math.Max(0, span.Minutes)}m";
        return $"{days}d {span.Hours}h {span.Minutes}m";
    }
}
