namespace Disguise;

/// <summary>
/// Single source of the in-game GUI row geometry.
/// </summary>
internal static class GuiMetrics
{
    /// <summary>
    /// Single place to change menu row width and height for every menu.
    /// </summary>
    internal const float LineWidth = 880f;
    internal const float RowHeight = 40f;
}
