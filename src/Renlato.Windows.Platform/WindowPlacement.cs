/*
 * Immutable window placement in scaled units, with conversion to and from device pixels and a
 * check that saved bounds still fit a monitor's work area.
 */
namespace Renlato.Windows.Platform;

public sealed record WindowPlacement(
    string Monitor,
    double Left,
    double Top,
    double Width,
    double Height,
    bool Maximized)
{
    internal bool HasFiniteBounds()
        => double.IsFinite(Left)
            && double.IsFinite(Top)
            && double.IsFinite(Width)
            && double.IsFinite(Height);

    /// <summary>
    /// Divides every pixel value by one scale and clears Maximized; at scale 1.5, left 300 becomes
    /// 200. A zero scale yields non-finite values, which HasFiniteBounds rejects.
    /// </summary>
    public static WindowPlacement FromPixels(
        string monitor, int left, int top, int width, int height, double scale)
        => new(monitor, left / scale, top / scale, width / scale, height / scale, false);

    /// <summary>
    /// Scales each axis separately and rounds with Math.Round's default to-even midpoint rule, so
    /// 100.5 becomes 100.
    /// </summary>
    public (int Left, int Top, int Width, int Height) ToPixels(
        double scaleX, double scaleY)
        => (
            (int)Math.Round(Left * scaleX),
            (int)Math.Round(Top * scaleY),
            (int)Math.Round(Width * scaleX),
            (int)Math.Round(Height * scaleY));

    /// <summary>
    /// True only when monitor names match and are non-blank, all values are finite, size meets the
    /// minimums and the rectangle lies within the work area from origin; Maximized is ignored.
    /// </summary>
    public bool Fits(
        string monitor,
        double workWidth,
        double workHeight,
        double minWidth,
        double minHeight)
        => Monitor == monitor
            && !string.IsNullOrWhiteSpace(Monitor)
            && HasFiniteBounds()
            && double.IsFinite(workWidth)
            && double.IsFinite(workHeight)
            && Width >= minWidth
            && Height >= minHeight
            && Left >= 0
            && Top >= 0
            && Left + Width <= workWidth
            && Top + Height <= workHeight;
}
