/*
 * A WPF Button subclass that adds an icon geometry, a checked flag and icon width and height as
 * dependency properties, so styles, templates and bindings can read and trigger on them; each CLR
 * property is only a wrapper over GetValue and SetValue with its registered field.
 */
namespace Launcher.elements;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Launcher.assets;

/// <summary>
/// Botão com ícone (Path).
/// </summary>
internal class GlowButton : Button
{
    /// <summary>
    /// The default is null, so the button shows no icon until IconPath is set.
    /// </summary>
    public static readonly DependencyProperty IconPathProperty = DependencyProperty.Register(nameof(IconPath), typeof(Geometry), typeof(GlowButton), new PropertyMetadata(null));

    /// <summary>
    /// The class has no click logic, so clicking never flips this flag; whoever owns the button
    /// must set it.
    /// </summary>
    public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register(nameof(IsChecked), typeof(bool), typeof(GlowButton), new PropertyMetadata(false));

    /// <summary>
    /// Defaults are 13 wide and 14 high. They are written as 13.0 and 14.0 because a registered
    /// default must match the property type exactly; an int literal would make registration throw.
    /// </summary>
    public static readonly DependencyProperty IconWidthProperty = DependencyProperty.Register(nameof(IconWidth), typeof(double), typeof(GlowButton), new PropertyMetadata(13.0));

    public static readonly DependencyProperty IconHeightProperty = DependencyProperty.Register(nameof(IconHeight), typeof(double), typeof(GlowButton), new PropertyMetadata(14.0));

    /// <summary>
    /// A plain CLR property rather than a dependency property, so it can't be the target of a
    /// binding, style setter or animation.
    /// </summary>
    public int TogglerIndex { get; set; }

    public Geometry IconPath
    {
        get => (Geometry)this.GetValue(IconPathProperty);
        set => this.SetValue(IconPathProperty, value);
    }

    public bool IsChecked
    {
        get => (bool)this.GetValue(IsCheckedProperty);
        set => this.SetValue(IsCheckedProperty, value);
    }

    public double IconWidth
    {
        get => (double)GetValue(IconWidthProperty);
        set => SetValue(IconWidthProperty, value);
    }

    public double IconHeight
    {
        get => (double)GetValue(IconHeightProperty);
        set => SetValue(IconHeightProperty, value);
    }
}
