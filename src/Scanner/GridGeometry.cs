namespace TorlaVel.Scanner;

internal static class GridGeometry
{
    /// <summary>
    /// The inventory cell pitch in pixels: the game draws a grid cell 63 px tall at a 1080 px client
    /// height and scales it linearly with the height (UI scale 1), e.g. 84 px at 1440.
    /// </summary>
    public static double PitchForClientHeight(int height) => 63.0 * height / 1080;
}
