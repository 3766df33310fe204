// Stand-in for the host CAD program's SDK (RhinoCommon); the real SDK is not available here.
// Length units with their real sizes in metres.
using System;

namespace Rhino;

public enum UnitSystem
{
    None = 0,
    Microns = 1,
    Millimeters = 2,
    Centimeters = 3,
    Meters = 4,
    Kilometers = 5,
    Microinches = 6,
    Mils = 7,
    Inches = 8,
    Feet = 9,
    Miles = 10,
    Angstroms = 12,
    Nanometers = 13,
    Decimeters = 14,
    Dekameters = 15,
    Hectometers = 16,
    Megameters = 17,
    Gigameters = 18,
    Yards = 19,
}

public static class RhinoMath
{
    /// <summary>
    /// The factor that converts a length in <paramref name="from"/> units to
    /// <paramref name="to"/> units, e.g. Meters to Millimeters is 1000. None on either side gives 1.
    /// </summary>
    public static double UnitScale(UnitSystem from, UnitSystem to)
    {
        if (from == UnitSystem.None || to == UnitSystem.None) return 1.0;
        return MetersPerUnit(from) / MetersPerUnit(to);
    }

    private static double MetersPerUnit(UnitSystem units)
    {
        switch (units)
        {
            case UnitSystem.Angstroms: return 1e-10;
            case UnitSystem.Nanometers: return 1e-9;
            case UnitSystem.Microns: return 1e-6;
            case UnitSystem.Millimeters: return 1e-3;
            case UnitSystem.Centimeters: return 1e-2;
            case UnitSystem.Decimeters: return 1e-1;
            case UnitSystem.Meters: return 1.0;
            case UnitSystem.Dekameters: return 1e1;
            case UnitSystem.Hectometers: return 1e2;
            case UnitSystem.Kilometers: return 1e3;
            case UnitSystem.Megameters: return 1e6;
            case UnitSystem.Gigameters: return 1e9;
            case UnitSystem.Microinches: return 2.54e-8;
            case UnitSystem.Mils: return 2.54e-5;
            case UnitSystem.Inches: return 0.0254;
            case UnitSystem.Feet: return 0.3048;
            case UnitSystem.Yards: return 0.9144;
            case UnitSystem.Miles: return 1609.344;
            default: throw new ArgumentOutOfRangeException(nameof(units), units, null);
        }
    }
}
