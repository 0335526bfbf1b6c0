/*
 * Process-wide time of the last mirror send window, shared by every connector instance.
 */
namespace BGRendererMax;

public static class CachedLineAppearanceTime
{
    public static DateTime Time = DateTime.Now;
}
