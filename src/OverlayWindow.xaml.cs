/*
 * Code-behind for a click-through overlay that never takes focus and shows status text, a
 * listening wave and candidate item icons grouped by footprint size. Status, listening and
 * candidate updates all end in ApplyGeometry, which picks a column count and scale so the card
 * fits the work area and pins the window to the configured corner. ApplyGeometry does nothing
 * until Configure has supplied settings. SetCandidates rebuilds the panel each call, skipping
 * items whose image is missing or resolves outside the catalog root, and records the shown counts
 * per group that BaseHeight uses to estimate height.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using BelneZa.Assistant.Core;
using BelneZa.Assistant.Native;

namespace BelneZa.Assistant;

public partial class OverlayWindow
{
    /// <summary>
    /// Win32 WM_MOUSEACTIVATE and its MA_NOACTIVATE reply.
    /// </summary>
    private const int WmMouseActivate = 0x0021;
    private const int MaNoActivate = 3;
    /// <summary>
    /// Null until Configure is called.
    /// </summary>
    private Settings? _overlaySettings;
    /// <summary>
    /// Counts only items actually shown, after image checks, not all items passed in.
    /// </summary>
    private int _candidateCount;
    private bool _listening;
    /// <summary>
    /// Shown item count per group, in the same order as the blocks in CandidatesPanel.
    /// </summary>
    private int[] _groupCounts = Array.Empty<int>();

    public OverlayWindow()
    {
        InitializeComponent();
        // Extended styles can only be set once the window handle exists: tool window keeps it off
        // the taskbar, no-activate stops focus changes, transparent passes mouse input through.
        SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(this).Handle;
            var style = WindowInterop.GetWindowLongPtr(handle, WindowInterop.GWL_EXSTYLE).ToInt64();
            WindowInterop.SetWindowLongPtr(handle, WindowInterop.GWL_EXSTYLE,
                new IntPtr(style | WindowInterop.WS_EX_TOOLWINDOW | WindowInterop.WS_EX_NOACTIVATE |
                           WindowInterop.WS_EX_TRANSPARENT));
            HwndSource.FromHwnd(handle)?.AddHook((IntPtr hwnd, int msg, IntPtr wp, IntPtr lp, ref bool handled) =>
            {
                // Clicks never activate the overlay.
                if (msg == WmMouseActivate)
                {
                    handled = true;
                    return new IntPtr(MaNoActivate);
                }
                // Reporting HTTRANSPARENT sends hit tests to whatever window lies underneath.
                if (msg == WindowInterop.WM_NCHITTEST)
                {
                    handled = true;
                    return new IntPtr(WindowInterop.HTTRANSPARENT);
                }
                // Unhandled messages fall through to normal WPF processing.
                return IntPtr.Zero;
            });
        };
    }

    public void Configure(Settings settings, string hotkey)
    {
        _overlaySettings = settings;
        HotkeyHint.Text = hotkey;
        Opacity = settings.OverlayOpacity;
        ApplyGeometry();
    }

    private void ApplyGeometry()
    {
        if (_overlaySettings is null)
        {
            return;
        }
        var work = SystemParameters.WorkArea;
        const double margin = 24;
        // Margin is kept on both sides; the 100 floor keeps later divisions positive on tiny work
        // areas.
        var availableWidth = Math.Max(100, work.Width - margin * 2);
        var availableHeight = Math.Max(100, work.Height - margin * 2);
        const double slotWidth = 43;
        const int minColumns = 6;
        // Columns that fit the width at the user scale, after 36 units of padding: a 1920-wide
        // work area gives (1872 - 36) / 43 = 42.
        var preferred = Math.Max(minColumns,
            (int)Math.Floor((availableWidth / _overlaySettings.OverlayScale - 36) / slotWidth));
        var columns = minColumns;
        // Starts at 6 columns and widens only while the scaled height is too tall and more columns
        // could still help; wider rows mean fewer rows per group.
        while (columns < Math.Min(_candidateCount, preferred) &&
               BaseHeight(columns) * _overlaySettings.OverlayScale > availableHeight)
        {
            columns++;
        }

        // Card width never goes below 304, so 6 columns (294) still give 304.
        var natural = Math.Max(36 + columns * slotWidth, 304);
        var naturalHeight = BaseHeight(columns);
        // The user scale is an upper bound; the card shrinks further when its natural size does
        // not fit either dimension.
        var scale = Math.Min(_overlaySettings.OverlayScale,
            Math.Min(availableWidth / natural, availableHeight / naturalHeight));
        Card.LayoutTransform = new System.Windows.Media.ScaleTransform(scale, scale);
        CandidatesPanel.Width = columns * slotWidth;
        // Each group's WrapPanel gets the same fixed width, so it wraps after exactly columns
        // cells of 43.
        foreach (var row in CandidatesPanel.Children.OfType<StackPanel>())
        {
            if (row.Children.OfType<WrapPanel>().FirstOrDefault() is { } grid)
            {
                grid.Width = columns * slotWidth;
            }
        }
        Width = natural * scale;
        Height = naturalHeight * scale;
        // Corner 0 is top-left, 1 top-right, 2 bottom-left and 3 bottom-right.
        var right = _overlaySettings.Corner is 1 or 3;
        var bottom = _overlaySettings.Corner is 2 or 3;
        Left = right ? work.Right - Width - margin : work.Left + margin;
        Top = bottom ? work.Bottom - Height - margin : work.Top + margin;
    }

    /// <summary>
    /// Header 84, or 124 with detail text, plus 78 for the wave, plus per group 32 for the
    /// footprint and 60 per row, plus 12; groups of 5 and 9 at 6 columns add 92 + 152 + 12 = 256.
    /// </summary>
    private double BaseHeight(int columns) =>
        (DetailText.Visibility == Visibility.Visible ? 124 : 84) +
        (SearchWave.Visibility == Visibility.Visible ? 78 : 0) +
        (_candidateCount == 0
            ? 0
            : _groupCounts.Sum(count => 32 + Math.Ceiling(count / (double)columns) * 60) + 12);

    public void SetListening(bool value)
    {
        _listening = value;
        UpdateSearchWave();
    }

    public void SetAudioLevel(float peak) => SearchWave.SetLevel(peak);

    private void UpdateSearchWave()
    {
        // The wave only shows while listening and before any candidate is shown.
        var visible = _listening && _candidateCount == 0;
        SearchWave.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        SearchWave.IsActive = visible;
        CandidatesPanel.Visibility = _candidateCount == 0 ? Visibility.Collapsed : Visibility.Visible;
        ApplyGeometry();
    }

    public void SetStatus(string status, string detail)
    {
        StatusText.Text = status;
        DetailText.Text = detail;
        // Blank detail text is collapsed, which also drops 40 from BaseHeight.
        DetailText.Visibility = string.IsNullOrWhiteSpace(detail)
            ? Visibility.Collapsed : Visibility.Visible;
        ApplyGeometry();
    }

    public void SetCandidates(MerchantSizeGroup[] sizeGroups)
    {
        CandidatesPanel.Children.Clear();
        // Border color by rarity; rarity outside 0 to 6 is clamped to the nearest end.
        var colors = new[] { "#66736D", "#87958D", "#71B589", "#78AEE0", "#BD8CE8", "#DBBE73", "#E38484" };
        var counts = new List<int>();
        foreach (var group in sizeGroups)
        {
            var grid = new WrapPanel();
            foreach (var item in group.Items)
            {
                // Image paths are resolved and must sit under the catalog root with a separator
                // after it, so paths leaving the root or pointing at a sibling folder with the
                // same prefix are skipped.
                var full = Path.GetFullPath(Path.Combine(MerchantCatalog.Root, item.Image));
                var root = MerchantCatalog.Root + Path.DirectorySeparatorChar;
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(full))
                {
                    continue;
                }
                var image = new System.Windows.Controls.Image
                {
                    Source = new BitmapImage(new Uri(full)),
                    Width = 30, Height = 30, Stretch = System.Windows.Media.Stretch.Uniform
                };
                // Cell width 43 matches slotWidth in ApplyGeometry.
                var cell = new StackPanel
                {
                    Width = 43,
                    Margin = new System.Windows.Thickness(0, 0, 0, 6)
                };
                cell.Children.Add(new Border
                {
                    Child = image,
                    Width = 38, Height = 38,
                    Padding = new System.Windows.Thickness(4),
                    Margin = new System.Windows.Thickness(0, 0, 5, 0),
                    CornerRadius = new System.Windows.CornerRadius(6),
                    BorderThickness = new System.Windows.Thickness(1),
                    BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
                        .ConvertFromString(colors[Math.Clamp(item.Rarity, 0, 6)])!,
                    Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(27, 30, 28))
                });
                cell.Children.Add(new TextBlock
                {
                    Text = ApproximatePrice(item.ContactPrice),
                    Width = 38, Height = 12, FontSize = 9.0,
                    TextAlignment = System.Windows.TextAlignment.Center,
                    Margin = new System.Windows.Thickness(0, 4, 5, 0),
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(160, 174, 164)),
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
                });
                // Price is grouped with Russian separators; a missing or non-positive price gives
                // a fixed phrase.
                cell.ToolTip = $"{item.Name} · {group.Label}" + (item.ContactPrice is > 0
                    ? $" · Продажа контакту: {item.ContactPrice.Value.ToString("N0", CultureInfo.GetCultureInfo("ru-RU"))}"
                    : " · Цена не указана");
                // Screen readers get the same text as the tooltip.
                AutomationProperties.SetName(cell, cell.ToolTip.ToString());
                grid.Children.Add(cell);
            }
            // Groups with no shown items get no block and no entry in the counts.
            if (grid.Children.Count == 0)
            {
                continue;
            }
            var block = new StackPanel();
            block.Children.Add(Footprint(group));
            block.Children.Add(grid);
            CandidatesPanel.Children.Add(block);
            counts.Add(grid.Children.Count);
        }
        _groupCounts = counts.ToArray();
        _candidateCount = counts.Sum();
        // Recomputes wave visibility and layout for the new count.
        UpdateSearchWave();
    }

    /// <summary>
    /// Draws a cell grid for the group's size, at least 3 by 2 for wide groups and 2 by 3
    /// otherwise, lighting only the real width by height; 1 by 1 gives a 2 by 3 grid with one lit
    /// cell, 4 by 2 stays 4 by 2.
    /// </summary>
    private static FrameworkElement Footprint(MerchantSizeGroup group)
    {
        var visualWidth = Math.Max(group.Width > group.Height ? 3 : 2, group.Width);
        var visualHeight = Math.Max(group.Width > group.Height ? 2 : 3, group.Height);
        // Each square is 6 units with a 2 unit gap; the panel subtracts one trailing gap.
        const double cell = 8, gap = 2;
        var panel = new Grid
        {
            Width = visualWidth * cell - gap,
            Height = visualHeight * cell - gap,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        for (var x = 0; x < visualWidth; x++)
        {
            panel.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
            {
                Width = new System.Windows.GridLength(cell)
            });
        }
        for (var y = 0; y < visualHeight; y++)
        {
            panel.RowDefinitions.Add(new System.Windows.Controls.RowDefinition
            {
                Height = new System.Windows.GridLength(cell)
            });
        }
        for (var y = 0; y < visualHeight; y++)
        {
            for (var x = 0; x < visualWidth; x++)
            {
                var square = new Border
                {
                    Width = cell - gap,
                    Height = cell - gap,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    VerticalAlignment = System.Windows.VerticalAlignment.Top,
                    CornerRadius = new System.Windows.CornerRadius(1),
                    Background = new System.Windows.Media.SolidColorBrush(
                        x < group.Width && y < group.Height
                            ? System.Windows.Media.Color.FromRgb(134, 234, 212)
                            : System.Windows.Media.Color.FromRgb(63, 68, 65))
                };
                System.Windows.Controls.Grid.SetColumn(square, x);
                System.Windows.Controls.Grid.SetRow(square, y);
                panel.Children.Add(square);
            }
        }
        var host = new Border
        {
            Child = panel,
            Height = 24,
            Margin = new System.Windows.Thickness(0, 0, 0, 8),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left
        };
        AutomationProperties.SetName(host, group.Label);
        return host;
    }

    /// <summary>
    /// Null or non-positive prices show a dash; otherwise one decimal at most: 1,500,000 gives
    /// ~1.5m, 2,340 gives ~2.3k, 950 gives ~950.
    /// </summary>
    private static string ApproximatePrice(long? price) => price is not > 0
        ? "—"
        : price >= 1_000_000
            ? "~" + (price.Value / 1_000_000.0).ToString("0.#", CultureInfo.InvariantCulture) + "m"
            : price >= 1_000
                ? "~" + (price.Value / 1_000.0).ToString("0.#", CultureInfo.InvariantCulture) + "k"
                : "~" + price.Value.ToString(CultureInfo.InvariantCulture);
}
