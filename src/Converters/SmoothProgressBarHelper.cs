/*
 * Animates a ProgressBar toward a target set through an attached double property. Each change
 * either snaps Value when the step is under 0.2, or starts a 220 ms ease-out animation from the
 * bar's current Value. A new target starts from wherever the previous animation had reached.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PriviDor.Converters;

public static class SmoothProgressBarHelper
{
    /// <summary>
    /// Defaults to 0.0. WPF raises the callback only when the value actually changes, so setting
    /// the same target twice starts nothing.
    /// </summary>
    public static readonly DependencyProperty SmoothValueProperty =
        DependencyProperty.RegisterAttached(
            "SmoothValue",
            typeof(double),
            typeof(SmoothProgressBarHelper),
            new PropertyMetadata(0.0, OnSmoothValueChanged));

    public static double GetSmoothValue(DependencyObject obj)
    {
        return (double)obj.GetValue(SmoothValueProperty);
    }

    public static void SetSmoothValue(DependencyObject obj, double value)
    {
        obj.SetValue(SmoothValueProperty, value);
    }

    private static void OnSmoothValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // On anything other than a ProgressBar, the property stores its value with no visible
        // effect.
        if (d is ProgressBar pb)
        {
            double newValue = (double)e.NewValue;
            // Value reads the animated value, so a retarget continues from the displayed position:
            // at 40 on the way to 60, a new target of 80 animates 40 to 80.
            double currentValue = pb.Value;

            // NaN and infinity become 0, so neither the animation nor the bar gets a non-finite
            // target.
            if (double.IsNaN(newValue) || double.IsInfinity(newValue))
                newValue = 0;

            // For example, current 49.9 and new 50.0 differ by 0.1, which is under 0.2, so Value
            // is assigned without animating.
            if (Math.Abs(newValue - currentValue) < 0.2)
            {
                // A finished animation still holds Value; it is removed so the assignment shows.
                pb.BeginAnimation(ProgressBar.ValueProperty, null);
                pb.Value = newValue;
                return;
            }

            var animation = new DoubleAnimation
            {
                From = currentValue,
                To = newValue,
                Duration = System.TimeSpan.FromMilliseconds(220),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            // The animation holds Value until it is replaced, or removed before a direct assignment.
            pb.BeginAnimation(ProgressBar.ValueProperty, animation);
        }
    }
}
