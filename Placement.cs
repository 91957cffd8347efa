/*
 * Fits a saved window rectangle onto a screen area, keeping its Maximized flag.
 */
namespace IxsaVex;

public record WindowPlacement(int X, int Y, int Width, int Height, bool Maximized);
public record Area(int X, int Y, int Width, int Height);

public static class Placement
{
    public static WindowPlacement Clamp(WindowPlacement saved, Area screen)
    {
        // Sizes grow to at least 820x620 but never past the screen, e.g. on a 1920-wide screen at
        // 0, X 1800 and width 800 become X 1100 and width 820.
        int width = Math.Min(Math.Max(820, saved.Width), screen.Width);
        int height = Math.Min(Math.Max(620, saved.Height), screen.Height);
        return saved with
        {
            X = Math.Clamp(saved.X, screen.X, screen.X + screen.Width - width),
            Y = Math.Clamp(saved.Y, screen.Y, screen.Y + screen.Height - height),
            Width = width,
            Height = height
        };
    }
}
