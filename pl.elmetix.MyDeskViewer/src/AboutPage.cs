/*
 * Shows build and environment details on an about page. The constructor computes every text once,
 * then binds the control to itself so the XAML reads these get-only properties. The copy button
 * joins the same values into a plain-text report on the clipboard. Link clicks pass through one
 * opener that launches only absolute https or mailto addresses through the shell.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewer;

public partial class AboutPage : UserControl
{
    public string VersionText { get; }
    public string InstalledBuildText { get; }
    public string ChannelText { get; }
    public string RuntimeText { get; }
    public string TargetText { get; }
    public string OsText { get; }
    public string ArchitectureText { get; }
    public string ActiveRuntimeText { get; }
    public string CopyrightText { get; }

    public AboutPage()
    {
        VersionText = typeof(App).Assembly.GetName().Version?.ToString() ?? "-";
        // Installed build type comes from assembly metadata and the channel from the saved update
        // preference, so the two can differ; for example, a Public build with preference 1 shows
        // the stable label here and the beta label in ChannelText.
        InstalledBuildText = VersionText + " (" + (GetInstalledBuildType() == 1
            ? Localization.Get("InstalledBeta")
            : Localization.Get("InstalledStable")) + ")";
        ChannelText = eViewUpdatePreference.Read() == 1
            ? Localization.Get("InstalledBeta")
            : Localization.Get("InstalledStable");
        RuntimeText = "WPF / Windows Desktop";
        TargetText = MainWindow.RunningPlatform;
        OsText = RuntimeInformation.OSDescription;
        ArchitectureText = RuntimeInformation.ProcessArchitecture.ToString();
        ActiveRuntimeText = RuntimeInformation.FrameworkDescription;
        CopyrightText = $"Copyright © 2024–{DateTime.Now.Year} MyDeskViewer · {Localization.Get("AllRightsReserved")}";

        // Values are assigned before InitializeComponent and the DataContext so the first binding
        // pass already finds them, since the properties raise no change notification.
        InitializeComponent();
        DataContext = this;
    }

    /// <summary>
    /// Returns 0 for a Public release channel and 1 for Beta, matching the key exactly and the
    /// value case-insensitively. A matching key with any other value is skipped, and if nothing
    /// decides, the installed setting from eViewUpdatePreference is used.
    /// </summary>
    private static int GetInstalledBuildType()
    {
        foreach (var attribute in typeof(App).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
        {
            if (!string.Equals(attribute.Key, "MyDeskViewer.ReleaseChannel", StringComparison.Ordinal)) continue;
            if (string.Equals(attribute.Value, "Public", StringComparison.OrdinalIgnoreCase))
                return 0;
            if (string.Equals(attribute.Value, "Beta", StringComparison.OrdinalIgnoreCase))
                return 1;
        }

        return eViewUpdatePreference.ReadInstalled(null);
    }

    private void CopyDetails_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var details = new System.Text.StringBuilder();
            details.AppendLine("MyDeskViewer");
            details.AppendLine($"Version: {VersionText}");
            details.AppendLine($"Channel: {ChannelText}");
            details.AppendLine($"Installed build: {InstalledBuildText}");
            details.AppendLine($"UI framework: {RuntimeText}");
            details.AppendLine($"Target platform: {TargetText}");
            details.AppendLine($"Active .NET runtime: {ActiveRuntimeText}");
            details.AppendLine($"Operating system: {OsText}");
            details.AppendLine($"Process architecture: {ArchitectureText}");

            // Clipboard access can throw, for example while another process holds the clipboard;
            // the catch below then shows the failure message instead.
            Clipboard.SetText(details.ToString());
            CopyStatusTextBlock.Text = Localization.Get("AboutCopiedDiagnostics");
        }
        catch (Exception)
        {
            CopyStatusTextBlock.Text = Localization.Get("AboutCopyFailed");
        }
    }

    private void ExternalLink_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag holds a string address open anything.
        if (sender is Button button && button.Tag is string address)
            OpenUri(address);
    }

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        OpenUri(e.Uri.ToString());
        // Marked handled so the hyperlink's navigation request goes no further once the shell has
        // been asked to open it.
        e.Handled = true;
    }

    private static void OpenUri(string address)
    {
        try
        {
            // Relative addresses and every scheme other than https and mailto, including plain
            // http, are ignored.
            if (!Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
                (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto))
                return;

            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // Avoid breaking the About view when the shell cannot open a link.
        }
    }
}
