/*
 * Shows a small five-star rating dialog about a connection and sends the chosen rating to the
 * server in the background. TryReservePrompt is a separate static gate that keeps a per-user count
 * in a text file and refuses once five prompts have been reserved. The constructor builds the star
 * buttons, which fill _stars, and only then calls UpdateStars. Hover and click handlers update
 * _hovered and _selected and redraw through that same method. A click goes through SelectRating,
 * which accepts a single rating, starts SaveRatingAsync without awaiting it and sets DialogResult.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using pl.elmetix.eViewCore;
using Path = System.Windows.Shapes.Path;

namespace pl.elmetix.MyDeskViewer;

public sealed class ConnectionSurveyWindow : Window
{
    private const int SurveyId = 1;
    private const int MaxSurveyPrompts = 5;
    /// <summary>
    /// Static so every window instance shares it; it serializes the counter file's read and write
    /// within this process only.
    /// </summary>
    private static readonly object SurveyPromptCounterLock = new();
    /// <summary>
    /// _selected is the clicked rating and _hovered the star under the mouse, each 1 to 5 or 0 for
    /// none; UpdateStars prefers _hovered.
    /// </summary>
    private int _selected;
    private int _hovered;
    private bool _submitted;
    private readonly Path[] _stars = new Path[5];
    private readonly Brush _highlight = new SolidColorBrush(Color.FromRgb(245, 184, 0));

    public ConnectionSurveyWindow()
    {
        Title = Localization.Get("SurveyConnectionTitle");
        Width = 390;
        Height = 176;
        MinWidth = Width;
        MinHeight = Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ShowInTaskbar = true;
        FontFamily = new FontFamily("Aptos, Segoe UI");
        FontSize = 14;
        SetResourceReference(BackgroundProperty, "ThemeWindowBackgroundBrush");
        SetResourceReference(ForegroundProperty, "ThemeTextBrush");
        Content = BuildContent();
        // Must run after BuildContent, because the stars it paints are created there.
        UpdateStars();
        // The window's preview event sees Escape before a focused star button can handle it;
        // closing here sends no rating.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape)
            {
                return;
            }
            e.Handled = true;
            Close();
        };
    }

    /// <summary>
    /// Returns true and raises the stored count when fewer than five prompts have been reserved. A
    /// missing or unparsable file counts as 0, and a negative number is clamped to 0. For example,
    /// a file holding "4" is rewritten as "5" and the call returns true; the next call reads 5 and
    /// returns false. Any I/O error is logged and returns false, so a failure never allows a
    /// prompt.
    /// </summary>
    public static bool TryReservePrompt()
    {
        lock (SurveyPromptCounterLock)
        {
            try
            {
                var folder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "elmetix",
                    "MyDeskViewer");
                var path = System.IO.Path.Combine(folder, "connection-survey-prompts.txt");
                var count = 0;
                if (File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var parsed))
                {
                    count = Math.Max(0, parsed);
                }

                if (count >= MaxSurveyPrompts)
                {
                    return false;
                }

                Directory.CreateDirectory(folder);
                File.WriteAllText(path, (count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception ex)
            {
                global::elmetix.elog.log(nameof(ConnectionSurveyWindow), nameof(TryReservePrompt),
                    "Could not persist survey prompt count: " + ex.Message, true, nameof(TryReservePrompt));
                return false;
            }
        }
    }

    private UIElement BuildContent()
    {
        var grid = new Grid { Margin = new Thickness(22, 16, 22, 16) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var text = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var question = new TextBlock
        {
            Text = Localization.Get("SurveyConnectionQuestion"),
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        question.SetResourceReference(TextBlock.ForegroundProperty, "ThemeTextBrush");
        text.Children.Add(question);
        var subtitle = new TextBlock
        {
            Text = Localization.Get("SurveyConnectionSubtitle"),
            FontSize = 12,
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        subtitle.SetResourceReference(TextBlock.ForegroundProperty, "ThemeMutedTextBrush");
        text.Children.Add(subtitle);
        Grid.SetRow(text, 0);
        grid.Children.Add(text);

        var stars = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Leaving the whole row clears the hover preview, so the stars fall back to the selected
        // rating.
        row.MouseLeave += (_, _) => { _hovered = 0; UpdateStars(); };
        var shape = FavoriteStarGeometry.Shape;
        // One template is built here and shared by all five buttons.
        var flatTemplate = CreateFlatButtonTemplate(0);
        for (var i = 0; i < 5; i++)
        {
            // Copied on each pass because the for loop shares one i across iterations; handlers
            // that captured i would all see 5 once the loop ends.
            var rating = i + 1;
            var path = new Path
            {
                Data = shape,
                StrokeThickness = 1.7d,
                StrokeLineJoin = PenLineJoin.Round,
                Width = 32,
                Height = 32,
                Stretch = Stretch.Uniform,
                Fill = Brushes.Transparent
            };
            // A resource reference keeps unselected outlines in step with theme changes.
            path.SetResourceReference(Shape.StrokeProperty, "ThemeSubtleTextBrush");
            _stars[i] = path;
            var button = new Button
            {
                Content = path,
                Template = flatTemplate,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4),
                Margin = new Thickness(2, 0, 2, 0),
                Cursor = Cursors.Hand,
                ToolTip = rating + (rating == 1 ? " star" : " stars")
            };
            button.MouseEnter += (_, _) => { _hovered = rating; UpdateStars(); };
            button.Click += (_, _) => SelectRating(rating);
            row.Children.Add(button);
        }

        stars.Children.Add(row);
        Grid.SetRow(stars, 1);
        grid.Children.Add(stars);
        return grid;
    }

    /// <summary>
    /// Replaces the default button look with a plain Border that takes its background, border and
    /// padding from the button and has no triggers, so there is no built-in hover or press
    /// highlight; cornerRadius rounds the Border and is 0 here.
    /// </summary>
    private static ControlTemplate CreateFlatButtonTemplate(double cornerRadius)
    {
        var template = new ControlTemplate(typeof(Button));
        var chrome = new FrameworkElementFactory(typeof(Border))
        {
            Name = "ButtonChrome"
        };
        chrome.SetBinding(Border.BackgroundProperty, new Binding(nameof(Background)) { RelativeSource = RelativeSource.TemplatedParent });
        chrome.SetBinding(Border.BorderBrushProperty, new Binding(nameof(BorderBrush)) { RelativeSource = RelativeSource.TemplatedParent });
        chrome.SetBinding(Border.BorderThicknessProperty, new Binding(nameof(BorderThickness)) { RelativeSource = RelativeSource.TemplatedParent });
        chrome.SetBinding(Border.PaddingProperty, new Binding(nameof(Padding)) { RelativeSource = RelativeSource.TemplatedParent });
        chrome.SetValue(Border.CornerRadiusProperty, new CornerRadius(cornerRadius));
        chrome.SetValue(SnapsToDevicePixelsProperty, true);

        var content = new FrameworkElementFactory(typeof(ContentPresenter))
        {
            Name = "ButtonContent"
        };
        content.SetValue(ContentPresenter.ContentSourceProperty, "Content");
        content.SetBinding(TextElement.ForegroundProperty, new Binding(nameof(Foreground)) { RelativeSource = RelativeSource.TemplatedParent });
        content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        chrome.AppendChild(content);
        template.VisualTree = chrome;
        return template;
    }

    /// <summary>
    /// Lights the first N stars, where N is the hovered rating if there is one and the selected
    /// rating otherwise; with _hovered = 3 and _selected = 5, indexes 0 to 2 are filled and indexes
    /// 3 and 4 stay plain.
    /// </summary>
    private void UpdateStars()
    {
        var active = _hovered > 0 ? _hovered : _selected;
        for (var i = 0; i < _stars.Length; i++)
        {
            if (_stars[i] is null)
            {
                continue;
            }
            var selected = i < active;
            _stars[i].Fill = selected ? _highlight : Brushes.Transparent;
            if (selected)
            {
                _stars[i].Stroke = _highlight;
            }
            else
            {
                // Assigning Stroke directly above drops the resource reference, so it is restored
                // here instead of keeping the highlight colour.
                _stars[i].SetResourceReference(Shape.StrokeProperty, "ThemeSubtleTextBrush");
            }
        }
    }

    /// <summary>
    /// Ignores ratings outside 1 to 5 and every click after the first; _submitted is set before the
    /// save starts, so a quick double click sends one rating.
    /// </summary>
    private void SelectRating(int rating)
    {
        if (_submitted || rating is < 1 or > 5)
        {
            return;
        }

        _submitted = true;
        _selected = rating;
        _hovered = rating;
        UpdateStars();
        // Not awaited; SaveRatingAsync catches its own failures, so the discarded task does not
        // end faulted.
        _ = SaveRatingAsync(rating);
        // When the window was opened with ShowDialog, setting DialogResult closes it and makes
        // ShowDialog return true.
        DialogResult = true;
    }

    /// <summary>
    /// Sends the rating with the machine id. It uses the signed-in session when one can be created
    /// and falls back to an api built with null arguments when that throws
    /// InvalidOperationException. A reply that lacks either Ok or Saved becomes an exception, so it
    /// is logged like a network failure, and any failure of the logging itself is swallowed.
    /// </summary>
    private static async Task SaveRatingAsync(int rating)
    {
        try
        {
            api client;
            try
            {
                client = LoginSessionService.CreateAuthenticatedApi();
            }
            catch (InvalidOperationException)
            {
                client = new api(null, null);
            }

            using (client)
            {
                var response = await client.SubmitSurveyAsync(SurveyId, rating, DeviceUserIdentity.CurrentMachineId());
                if (!response.Ok || !response.Saved)
                {
                    throw new InvalidOperationException("The server did not confirm saving the rating.");
                }
            }
        }
        catch (Exception exception)
        {
            try
            {
                await global::elmetix.elog.log("ConnectionSurveyWindow.cs", nameof(SaveRatingAsync), $"Survey {SurveyId}, value {rating}: {exception}", true, nameof(SaveRatingAsync));
            }
            catch
            {
            }
        }
    }
}
