// Stand-in for the CAD host's geometry kernel (RhinoCommon): RhinoMath, UnitSystem and DimensionStyle.
using System;

namespace Rhino
{
    public enum UnitSystem
    {
        None = 0, Millimeters = 2, Centimeters = 3, Meters = 4, Inches = 8, Feet = 9
    }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;

        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
        public static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);

        // Length of one unit in metres.
        static double Metres(UnitSystem u)
        {
            switch (u)
            {
                case UnitSystem.Millimeters: return 1e-3;
                case UnitSystem.Centimeters: return 1e-2;
                case UnitSystem.Meters: return 1.0;
                case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048;
                default: return 1.0; // None
            }
        }

        // Factor that turns a length in 'from' units into 'to' units (1 mm -> m gives 0.001).
        public static double UnitScale(UnitSystem from, UnitSystem to)
        {
            if (from == to || from == UnitSystem.None || to == UnitSystem.None) return 1.0;
            return Metres(from) / Metres(to);
        }
    }
}

namespace Rhino.DocObjects
{
    // Only what annotations need: the default text height.
    public class DimensionStyle
    {
        public double TextHeight { get; } = 1.0;
        public DimensionStyle() { }
    }
}
