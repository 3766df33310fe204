/*
 * Converts quantities between the engine's SI units and the units shown to the user, choosing
 * metric or imperial on every call from UnitSettings.CurrentSysEnum. For each quantity, a To...UI
 * method scales an engine value for display, and a From...UI method divides by the same factor to
 * recover the engine value. A unit label property completes the set, and the Format methods join
 * the converted number, a space and that label. In metric mode most conversions return the input
 * unchanged; short lengths are the exception and become centimetres. Because the mode is read per
 * call, a value converted to UI and back must see the same mode both times.
 */
using KoalaSolver;

namespace Koala
{
    public static class UnitConverter
    {
        /// <summary>
        /// Evaluated on every access, so a change of unit system takes effect on the next
        /// conversion with no cached state.
        /// </summary>
        private static bool IsMetric => UnitSettings.CurrentSysEnum == UnitSysEnum.Metric;

        #region Dimensional Lengths (meters <-> cm or inches)
        
        /// <summary>
        /// Converts Engine meters to User Interface length (cm or inches).
        /// </summary>
        public static double ToLengthUI(double meters)
        {
            // Example: 0.25 m gives 25 cm in metric or about 9.84 in imperial.
            return IsMetric ? meters * 100.0 : meters * 39.37007874015748;
        }

        /// <summary>
        /// Converts User Interface length (cm or inches) to Engine meters.
        /// </summary>
        public static double FromLengthUI(double uiValue)
        {
            // Exact inverse of ToLengthUI under the same mode, so a value typed in cm or inches
            // maps back to meters.
            return IsMetric ? uiValue / 100.0 : uiValue / 39.37007874015748;
        }

        /// <summary>
        /// The format string goes to double.ToString, which uses the current culture; with "F1",
        /// 0.253 m in metric becomes "25.3 cm".
        /// </summary>
        public static string FormatLength(double meters, string format = "F1")
        {
            return ToLengthUI(meters).ToString(format) + " " + LengthUnit;
        }
        
        public static string LengthUnit => IsMetric ? "cm" : "in";

        /// <summary>
        /// Converts Engine meters to User Interface long length (m or ft).
        /// </summary>
        public static double ToLongLengthUI(double meters)
        {
            // Long lengths stay in meters for metric rather than centimetres; in imperial, 3 m
            // gives about 9.84 ft.
            return IsMetric ? meters : meters * 3.280839895013123;
        }

        /// <summary>
        /// Converts User Interface long length (m or ft) to Engine meters.
        /// </summary>
        public static double FromLongLengthUI(double uiValue)
        {
            return IsMetric ? uiValue : uiValue / 3.280839895013123;
        }
        
        public static string LongLengthUnit => IsMetric ? "m" : "ft";

        #endregion

        #region Dimensional Area (m^2 <-> m^2 or ft^2)

        /// <summary>
        /// Converts Engine m^2 to User Interface area.
        /// </summary>
        public static double ToAreaUI(double m2)
        {
            // Example: 2 m² shows as about 21.53 ft² in imperial.
            return IsMetric ? m2 : m2 * 10.76391041670972;
        }

        /// <summary>
        /// Converts User Interface area back to Engine m^2.
        /// </summary>
        public static double FromAreaUI(double uiValue)
        {
            return IsMetric ? uiValue : uiValue / 10.76391041670972;
        }
        
        public static string AreaUnit => IsMetric ? "m²" : "ft²";

        /// <summary>
        /// Defaults to four decimals, so 0.5 m² in metric formats as "0.5000 m²".
        /// </summary>
        public static string FormatArea(double m2, string format = "F4")
        {
            return ToAreaUI(m2).ToString(format) + " " + AreaUnit;
        }

        #endregion

        #region Temperature (C <-> C or F)

        public static double ToTemperatureUI(double celsius)
        {
            // Goes through the solver's conversion functions instead of a single factor, since
            // Celsius and Fahrenheit differ by an offset as well as a scale.
            return IsMetric ? celsius : UnitConversions.CToF(celsius);
        }

        public static double FromTemperatureUI(double uiValue)
        {
            return IsMetric ? uiValue : UnitConversions.FToC(uiValue);
        }

        public static string FormatTemperature(double celsius, string format = "F1")
        {
            return ToTemperatureUI(celsius).ToString(format) + " " + TemperatureUnit;
        }

        public static string TemperatureUnit => IsMetric ? "°C" : "°F";

        #endregion

        #region U-Value (SI: W/m²K <-> IP: BTU/(h·ft²·°F))

        public static double ToUValueUI(double w_m2k)
        {
            // Example: 0.3 W/m²K shows as about 0.0528 in imperial. This factor and the R-value
            // factor multiply to about 1, matching R as the reciprocal of U.
            return IsMetric ? w_m2k : w_m2k * 0.17611;
        }

        public static double FromUValueUI(double uiValue)
        {
            return IsMetric ? uiValue : uiValue / 0.17611;
        }

        public static string UValueUnit => IsMetric ? "W/m²K" : "Btu/h·ft²·°F";

        public static string FormatUValue(double w_m2k, string format = "F3")
        {
            return ToUValueUI(w_m2k).ToString(format) + " " + UValueUnit;
        }

        #endregion

        #region R-Value (SI: m²K/W <-> IP: ft²·°F·h/BTU)

        public static double ToRValueUI(double m2k_w)
        {
            // Example: 2.0 m²K/W shows as about 11.357 ft²·°F·h/Btu in imperial.
            return IsMetric ? m2k_w : m2k_w * 5.67826;
        }

        public static double FromRValueUI(double uiValue)
        {
            return IsMetric ? uiValue : uiValue / 5.67826;
        }

        public static string RValueUnit => IsMetric ? "m²K/W" : "ft²·°F·h/Btu";

        public static string FormatRValue(double m2k_w, string format = "F3")
        {
            return ToRValueUI(m2k_w).ToString(format) + " " + RValueUnit;
        }

        #endregion

        #region Heat Capacity (SI: kJ/(m²K) <-> IP: BTU/(ft²·°F))

        /// <summary>
        /// Converts inline instead of through a To/From pair; in imperial, 10 kJ/m²K formats as
        /// "0.489 Btu/ft²·°F".
        /// </summary>
        public static string FormatHeatCapacity(double kj_m2k, string format = "F3")
        {
            if (IsMetric) return kj_m2k.ToString(format) + " kJ/m²K";
            // 1 kJ/(m²K) = 0.0489195 BTU/(ft²·°F)
            return (kj_m2k * 0.0489195).ToString(format) + " Btu/ft²·°F";
        }

        #endregion

        #region Admittance (SI: W/(m²K) <-> IP: BTU/(h·ft²·°F))

        /// <summary>
        /// Admittance shares the U-value units, so this delegates to FormatUValue and follows its
        /// factor and label.
        /// </summary>
        public static string FormatAdmittance(double w_m2k, string format = "F3")
        {
            // 1 W/(m²K) = 0.1761 BTU/(h·ft²·°F)
            return FormatUValue(w_m2k, format);
        }

        #endregion

        #region Heat Flux (W/m² <-> Btu/h·ft²)

        public static double ToHeatFluxUI(double w_m2)
        {
            // Example: 100 W/m² shows as about 31.70 Btu/h·ft² in imperial.
            return IsMetric ? w_m2 : w_m2 * 0.316998; // 1 W/m² = 0.316998 Btu/(h·ft²)
        }

        public static double FromHeatFluxUI(double uiValue)
        {
            return IsMetric ? uiValue : uiValue / 0.316998;
        }

        public static string HeatFluxUnit => IsMetric ? "W/m²" : "Btu/h·ft²";

        #endregion

        #region Thermal Conductivity (W/(m·K) <-> Btu·in/(h·ft²·°F))

        public static double ToConductivityUI(double w_mk)
        {
            // The imperial unit is per inch of thickness, as its label shows; 0.04 W/(m·K) gives
            // about 0.277.
            return IsMetric ? w_mk : w_mk * 6.93347;
        }

        public static double FromConductivityUI(double uiValue)
        {
            return IsMetric ? uiValue : uiValue / 6.93347;
        }

        public static string ConductivityUnit => IsMetric ? "W/(m·K)" : "Btu·in/(h·ft²·°F)";

        #endregion

        #region Density (kg/m³ <-> lb/ft³)

        public static double ToDensityUI(double kg_m3)
        {
            // Example: 1000 kg/m³ shows as about 62.43 lb/ft³.
            return IsMetric ? kg_m3 : kg_m3 * 0.062428;
        }

        public static double FromDensityUI(double uiValue)
        {
            return IsMetric ? uiValue : uiValue / 0.062428;
        }

        public static string DensityUnit => IsMetric ? "kg/m³" : "lb/ft³";

        #endregion

        #region Specific Heat (J/(kg·K) <-> Btu/(lb·°F))

        public static double ToSpecificHeatUI(double j_kgk)
        {
            // The factor is small because the units differ greatly in size; 1000 J/(kg·K) gives
            // about 0.239 Btu/(lb·°F).
            return IsMetric ? j_kgk : j_kgk * 0.000238846;
        }

        public static double FromSpecificHeatUI(double uiValue)
        {
            return IsMetric ? uiValue : uiValue / 0.000238846;
        }

        public static string SpecificHeatUnit => IsMetric ? "J/(kg·K)" : "Btu/(lb·°F)";

        #endregion

        #region Linear Thermal Transmittance (Psi-value: W/(m·K) <-> Btu/(h·ft·°F))

        public static double ToPsiUI(double w_mk)
        {
            // Psi is heat loss per length of junction; 0.1 W/(m·K) gives about 0.0578
            // Btu/(h·ft·°F).
            return IsMetric ? w_mk : w_mk * 0.577789;
        }

        public static double FromPsiUI(double uiValue)
        {
            return IsMetric ? uiValue : uiValue / 0.577789;
        }

        public static string PsiUnit => IsMetric ? "W/(m·K)" : "Btu/(h·ft·°F)";

        #endregion

        #region Point Thermal Transmittance (Chi-value: W/K <-> Btu/(h·°F))

        public static double ToChiUI(double w_k)
        {
            // Chi is per point, with no length or area in the unit; 1 W/K gives about 1.896
            // Btu/(h·°F).
            return IsMetric ? w_k : w_k * 1.895634;
        }

        public static double FromChiUI(double uiValue)
        {
            return IsMetric ? uiValue : uiValue / 1.895634;
        }

        public static string ChiUnit => IsMetric ? "W/K" : "Btu/(h·°F)";

        #endregion
    }
}
