namespace Launcher.elements;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// Botão de ação principal com barra de progresso.
/// </summary>
internal class PlayButton : Button
{
    /// <summary>
    /// Brush of the fill drawn across Progress percent of the width while ShowProgress is on.
    /// </summary>
    public static readonly DependencyProperty ProgressBrushProperty = DependencyProperty.Register(nameof(ProgressBrush), typeof(Brush), typeof(PlayButton), new PropertyMetadata(null));

    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(nameof(Progress), typeof(double), typeof(PlayButton), new PropertyMetadata(0.0));

    public static readonly DependencyProperty ShowProgressProperty = DependencyProperty.Register(nameof(ShowProgress), typeof(bool), typeof(PlayButton), new PropertyMetadata(false));

    public Brush ProgressBrush
    {
        get => (Brush)this.GetValue(ProgressBrushProperty);
        set => this.SetValue(ProgressBrushProperty, value);
    }

    public double Progress
    {
        get => (double)this.GetValue(ProgressProperty);
        set => this.SetValue(ProgressProperty, value);
    }

    public bool ShowProgress
    {
        get => (bool)this.GetValue(ShowProgressProperty);
        set => this.SetValue(ShowProgressProperty, value);
    }
}
