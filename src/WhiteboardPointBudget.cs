/*
 * Selectable point budgets; each value equals its point count, 2048 to 49152.
 */
namespace DrawableWhiteboard;

internal enum WhiteboardPointBudget
{
    Points2K = 2048,
    Points4K = 4096,
    Points8K = 8192,
    Points16K = 16384,
    Points32K = 32768,
    Points48K = 49152
}
