/*
 * Lets the user pick an accent color from preset swatches or a hex text box and save it through
 * ThemeManager. Swatches and the reset button only write the text box; its TextChanged handler
 * validates the text, fills the preview and enables Apply, and only Apply persists the normalized
 * value. The _updating flag silences that handler and theme notifications while Apply rewrites the
 * box. _loadedColor remembers the last loaded or saved color, so outside theme changes replace
 * only text the user has not edited.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using pl.elmetix.eViewCore;

namespace pl.elmetix.MyDeskViewer;

internal sealed class AccentColorSettingsPanel : UserControl
{
    private static readonly string[] Presets =
    [
        "#1FA64A", "#00897B", "#0D9488", "#0891B2", "#0284C7", "#2563EB", "#4F46E5", "#7C3AED",
        "#9333EA", "#C026D3", "#DB2777", "#E11D48", "#DC2626", "#EA580C", "#D97706", "#CA8A04",
        "#65A30D", "#15803D", "#475569", "#64748B", "#334155", "#111827", "#A8A29E", "#FFFFFF"
    ];

    private readonly TextBlock _title;
    private readonly TextBox _hex;
    private readonly Rectangle _preview;
    private readonly Button _apply;
    private readonly Button _reset;
    private readonly TextBlock _status;
    /// <summary>
    /// Kept so UpdateLabels can re-translate the current status after a language change.
    /// </summary>
    private string? _statusKey;
    private bool _updating;
    private string _loadedColor = ThemeManager.DefaultAccentColor;

    public AccentColorSettingsPanel()
    {
        Margin = new Thickness(0, 14, 0, 0);
        _title = new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
        _hex = new TextBox { Width = 96, Height = 30, MaxLength = 16, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };
        _preview = new Rectangle { Width = 30, Height = 30, RadiusX = 4, RadiusY = 4, StrokeThickness = 1, Margin = new Thickness(7, 0, 0, 0) };
        _apply = new Button { MinWidth = 72, Height = 30, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 7, 4) };
        _reset = new Button { MinWidth = 72, Height = 30, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 0, 4) };
        _status = new TextBlock { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };

        var stack = new StackPanel();
        _title.SetResourceReference(TextBlock.ForegroundProperty, "ThemeTextBrush");
        stack.Children.Add(_title);

        var swatches = new WrapPanel { Margin = new Thickness(0, 7, 0, 4) };
        foreach (var preset in Presets)
        {
            var color = new Rectangle { Width = 20, Height = 20, RadiusX = 3, RadiusY = 3, Fill = CreateBrush(preset), StrokeThickness = 1 };
            color.SetResourceReference(Shape.StrokeProperty, "ThemeControlBorderBrush");
            var button = new Button
            {
                Content = color,
                Width = 29,
                Height = 29,
                Padding = new Thickness(2),
                Margin = new Thickness(0, 0, 4, 4),
                ToolTip = preset
            };
            System.Windows.Automation.AutomationProperties.SetName(button, preset);
            button.Click += (_, _) => _hex.Text = preset;
            swatches.Children.Add(button);
        }
        stack.Children.Add(swatches);

        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        row.Children.Add(new TextBlock { Text = "HEX", VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        System.Windows.Automation.AutomationProperties.SetName(_hex, "HEX RGB");
        row.Children.Add(_hex);
        _preview.SetResourceReference(Shape.StrokeProperty, "ThemeControlBorderBrush");
        row.Children.Add(_preview);
        stack.Children.Add(row);

        var buttons = new WrapPanel();
        buttons.Children.Add(_apply);
        buttons.Children.Add(_reset);
        stack.Children.Add(buttons);
        stack.Children.Add(_status);
        Content = stack;

        _hex.TextChanged += (_, _) => UpdatePreview();
        _apply.Click += (_, _) => ApplyColor();
        _reset.Click += (_, _) => { _hex.Text = ThemeManager.DefaultAccentColor; };
        // Removing each handler before adding it keeps a single subscription when the control is
        // loaded again, and Unloaded drops the static events so they stop reaching a control that
        // has left the tree.
        Loaded += (_, _) =>
        {
            LanguageSettings.LanguageChanged -= LanguageChanged;
            LanguageSettings.LanguageChanged += LanguageChanged;
            ThemeManager.ThemeChanged -= ThemeChanged;
            ThemeManager.ThemeChanged += ThemeChanged;
            UpdateLabels();
            LoadCurrentColor();
        };
        Unloaded += (_, _) =>
        {
            LanguageSettings.LanguageChanged -= LanguageChanged;
            ThemeManager.ThemeChanged -= ThemeChanged;
        };
        // Also called in the constructor, so the panel shows labels and the current color before
        // its first Loaded event.
        UpdateLabels();
        LoadCurrentColor();
    }

    /// <summary>
    /// ColorConverter throws on text it cannot parse, so this receives only presets or values that
    /// TryNormalizeAccentColor accepted.
    /// </summary>
    private static SolidColorBrush CreateBrush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    private void LoadCurrentColor()
    {
        _loadedColor = ThemeManager.CurrentAccentColor;
        _hex.Text = _loadedColor;
        // The status is cleared first, and UpdatePreview then sets the invalid message again if
        // the stored color does not normalize. It is called directly because TextChanged fires
        // only when the text actually differs.
        SetStatus(null, false);
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // Returns early while ApplyColor runs, so rewriting the text box there does not replace
        // the saved message with a cleared status.
        if (_updating) return;
        var valid = ThemeManager.TryNormalizeAccentColor(_hex.Text, out var normalized);
        _preview.Fill = valid ? CreateBrush(normalized) : Brushes.Transparent;
        _apply.IsEnabled = valid;
        SetStatus(valid ? null : "AccentColorInvalid", !valid);
    }

    private void ApplyColor()
    {
        if (!ThemeManager.TryNormalizeAccentColor(_hex.Text, out var normalized))
        {
            SetStatus("AccentColorInvalid", true);
            return;
        }

        try
        {
            // While this is set, the TextChanged raised by the text rewrite and any theme
            // notification reaching ThemeChanged return early; finally clears it even when saving
            // throws.
            _updating = true;
            ThemeManager.SetAccentColor(normalized);
            _loadedColor = normalized;
            _hex.Text = normalized;
            // Set here because UpdatePreview is suppressed during the rewrite.
            _preview.Fill = CreateBrush(normalized);
            SetStatus("AccentColorSaved", false);
        }
        catch (Exception)
        {
            SetStatus("AccentColorSaveFailed", true);
        }
        finally
        {
            _updating = false;
        }
    }

    private void SetStatus(string? key, bool error)
    {
        _statusKey = key;
        _status.Text = key == null ? "" : Localization.Get(key);
        _status.SetResourceReference(TextBlock.ForegroundProperty, error ? "ThemeErrorTextBrush" : "ThemeMutedTextBrush");
    }

    private void UpdateLabels()
    {
        _title.Text = Localization.Get("AccentColorTitle");
        _apply.Content = Localization.Get("AccentColorApply");
        _reset.Content = Localization.Get("AccentColorDefault");
        _status.Text = _statusKey == null ? "" : Localization.Get(_statusKey);
    }

    private void LanguageChanged(string language)
    {
        // Language events may arrive on another thread, so the update is queued on the UI thread
        // and dropped once the dispatcher is shutting down.
        if (Dispatcher.CheckAccess()) UpdateLabels();
        else if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(UpdateLabels);
    }

    private void ThemeChanged(object? sender, EventArgs e)
    {
        if (!Dispatcher.CheckAccess())
        {
            // Re-enters on the UI thread so the checks below read the text box and IsLoaded there.
            if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(() => ThemeChanged(sender, e));
            return;
        }

        if (_updating || !IsLoaded) return;
        // Reloads only when the box still holds the color that was loaded or saved and the theme
        // now reports another. For example, with #2563EB loaded and the accent changed elsewhere,
        // the box follows, but if the user has typed #DC2626 the edit stays.
        if (ThemeManager.TryNormalizeAccentColor(_hex.Text, out var normalized) &&
            normalized == _loadedColor && _loadedColor != ThemeManager.CurrentAccentColor)
        {
            LoadCurrentColor();
        }
    }
}

internal static class AccentColorTranslations
{
    /// <summary>
    /// Answers only the six accent-color keys, looking in the requested language and then in
    /// English; value starts empty, which is what an unsupported key leaves.
    /// </summary>
    public static bool TryGet(string language, string key, out string value)
    {
        value = "";
        var supported = key is "AccentColorTitle" or "AccentColorApply" or "AccentColorDefault" or
            "AccentColorInvalid" or "AccentColorSaved" or "AccentColorSaveFailed";
        return supported && (LanguageFiles.TryGet(language, key, out value) || LanguageFiles.TryGet("en", key, out value));
    }
}
