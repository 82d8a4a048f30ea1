/*
 * Draws an animated listening waveform: vertical bars and a moving contour line around a
 * horizontal baseline. SetLevel stores a clamped target from the audio peak, and a render-priority
 * timer at about 30 frames per second eases the displayed level toward that target and requests a
 * redraw. A stopwatch supplies the phase for the sine motion. The animation runs only while the
 * element is active, visible and loaded and client-area animation is enabled; otherwise the timer
 * and clock stop, which freezes the phase.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace BelneZa.Assistant;

/// <summary>
/// Listening waveform: the capture reports the PCM peak, and the wave amplitude follows the smoothed level.
/// </summary>
public sealed class ListeningWave : FrameworkElement
{
    private readonly DispatcherTimer timer = new(DispatcherPriority.Render)
    {
        Interval = TimeSpan.FromMilliseconds(33),
    };

    private readonly Stopwatch clock = new();
    private readonly Pen bars = MakePen(213, 122, 89, 200, 1.25);
    private readonly Pen contour = MakePen(225, 139, 107, 100, 0.8);
    private readonly Pen baseline = MakePen(213, 122, 89, 38, 0.7);
    private bool active;
    private double level;
    private double targetLevel;

    public bool IsActive
    {
        get => active;
        set
        {
            active = value;
            UpdateAnimation();
        }
    }

    public bool IsAnimating => timer.IsEnabled;

    public ListeningWave()
    {
        IsHitTestVisible = false;
        timer.Tick += (_, _) =>
        {
            // Closes 12% of the remaining gap each tick, so the level rises smoothly: from 0
            // toward a target of 1 it goes 0.12, then 0.2256.
            level += (targetLevel - level) * 0.12;
            InvalidateVisual();
        };
        Loaded += (_, _) => UpdateAnimation();
        Unloaded += (_, _) => StopAnimation();
        IsVisibleChanged += (_, _) => UpdateAnimation();
    }

    public void SetLevel(float peak)
    {
        // The factor of 4 makes any peak of 0.25 or more saturate at 1; a peak of 0.1 gives 0.4.
        targetLevel = Math.Clamp(peak * 4f, 0f, 1f);
    }

    private void UpdateAnimation()
    {
        if (active && IsVisible && IsLoaded && SystemParameters.ClientAreaAnimation)
        {
            // Start resumes without resetting, so the wave continues from the phase it had when it
            // was paused.
            clock.Start();
            timer.Start();
        }
        else
        {
            StopAnimation();
        }

        // Redraws even when stopped, so the static frame shows the current state.
        InvalidateVisual();
    }

    private void StopAnimation()
    {
        timer.Stop();
        clock.Stop();
    }

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        var width = ActualWidth;
        var middle = ActualHeight / 2d;
        if (width <= 0 || middle <= 0)
        {
            return;
        }

        var elapsed = clock.Elapsed.TotalSeconds;
        drawing.DrawLine(baseline, new Point(0, middle), new Point(width, middle));
        // Draws about one bar per 3.1 pixels, clamped to between 24 and 120 bars; a width of 200
        // gives 64 bars.
        var count = Math.Clamp((int)(width / 3.1), 24, 120);
        for (var index = 0; index < count; index++)
        {
            var position = (index + 0.5) / count;
            var envelope = Math.Pow(Math.Sin(Math.PI * position), 0.65);
            var fast = 0.28 + 0.72 * Math.Pow(Math.Sin((position * Math.PI * 3) - (elapsed * 1.5)), 2);
            var detail = 0.64 + 0.36 * Math.Sin((position * 44) + (elapsed * 2.2));
            // Bars are at least 2 pixels tall and at most middle minus 2. Level only scales the
            // height from 0.65 to 1.0, so silence still shows motion.
            var half = 2 + ((middle - 4) * envelope * fast * detail * (0.65 + (level * 0.35)));
            var x = position * width;
            drawing.DrawLine(bars, new Point(x, middle - half), new Point(x, middle + half));
        }

        var contourGeometry = new StreamGeometry();
        using (var context = contourGeometry.Open())
        {
            for (var index = 0; index <= 180; index++)
            {
                var position = index / 180d;
                var envelope = Math.Sin(Math.PI * position);
                // Multiplies a 12-cycle ripple by a slower 1.5-cycle wave, and the sine envelope
                // pins both ends to the baseline. The contour's amplitude does not depend on
                // level.
                var y = middle + (Math.Sin((position * Math.PI * 24) - (elapsed * 3)) * Math.Sin((position * Math.PI * 3) - (elapsed * 1.5)) * envelope * (middle - 5) * 0.8);
                var point = new Point(position * width, y);
                if (index == 0)
                {
                    context.BeginFigure(point, false, false);
                }
                else
                {
                    context.LineTo(point, isStroked: true, isSmoothJoin: false);
                }
            }
        }

        contourGeometry.Freeze();
        drawing.DrawGeometry(null!, contour, contourGeometry);
    }

    private static Pen MakePen(byte red, byte green, byte blue, byte alpha, double width)
    {
        var pen = new Pen(new SolidColorBrush(Color.FromArgb(alpha, red, green, blue)), width);
        pen.Freeze();
        return pen;
    }
}
