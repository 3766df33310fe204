using KoalaSolver;

namespace Koala
{
    public class BoundaryItem
    {
        public BoundaryCondition Boundary { get; }

        public string Name => Boundary.Name;
        public string Description => Boundary.Description;

        /// <summary>
        /// These are display strings converted at read time, so they follow the current unit
        /// system. Resistance uses 2 decimals and temperature 1.
        /// </summary>
        public string Resistance => UnitConverter.ToRValueUI(Boundary.SurfaceResistance).ToString("F2");
        public string Temperature => UnitConverter.ToTemperatureUI(Boundary.Temperature).ToString("F1");

        // Format humidity to whole number.
        public string RH => Boundary.RelativeHumidity.ToString("F0");

        // Constructor: Takes raw data from System and wraps it
        public BoundaryItem(BoundaryCondition boundary)
        {
            Boundary = boundary;
        }
    }
}
