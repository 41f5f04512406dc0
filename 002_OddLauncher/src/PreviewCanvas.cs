using System.Windows;
using System.Windows.Media;

namespace OddLauncher;

/// <summary>The 3D preview of a breed's balls.</summary>
internal sealed class PreviewCanvas : FrameworkElement
{
    public BreedModel Model;
    public double? FixedZoom;

    /// <summary>The camera: the angle, and how much above or below the horizon it looks.</summary>
    public double Yaw = 0.6, Tilt = 0.15;

    /// <summary>
    /// FixedZoom, when set, replaces both the fitted zoom and ZoomMul.
    /// </summary>
    public double Zoom => FixedZoom ?? (BallRenderer.FitZoom(Model, ActualWidth, ActualHeight) * ZoomMul);
    public double ZoomMul = 1;
    public Point Centre => new(ActualWidth / 2, ActualHeight / 2);

    /// <summary>The ball to outline, or -1.</summary>
    public int Selected = -1;

    protected override void OnRender(DrawingContext dc)
    {
        // The grey background is drawn even when there is no model.
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(128, 128, 128)), null,
            new Rect(0, 0, ActualWidth, ActualHeight));
        if (Model == null) return;

        // Clipped so that balls projected past the control's edges are not drawn over neighbouring
        // elements.
        dc.PushClip(new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
        BallRenderer.Draw(dc, Model, Yaw, Tilt, Zoom, Centre, Selected);
        dc.Pop();
    }
}
