/*
 * Holds the light/dark theme choice as the presence of a flag file in Program.Root, read lazily
 * once and cached in light; Pick returns the colour for the current theme.
 */
using System.Drawing;
using System.IO;

internal static class Look
{
    private static bool? light;

    private static string Flag
    {
        get { return Path.Combine(Program.Root, "acik-mod"); }
    }

    public static bool Light
    {
        get
        {
            if (!light.HasValue)
            {
                try
                {
                    light = File.Exists(Flag);
                }
                catch
                {
                    light = false;
                }
            }
            return light.Value;
        }
        set
        {
            // An unchanged value skips file access; a set before any read always writes, because
            // the cache is still null and compares unequal.
            if (light == value)
                return;
            light = value;
            try
            {
                if (value)
                    File.WriteAllText(Flag, "1");
                else if (File.Exists(Flag))
                    File.Delete(Flag);
            }
            catch
            {
            }
        }
    }

    public static Color Pick(Color dark, Color lightColor)
    {
        return Light ? lightColor : dark;
    }
}
