/*
 * Turns a solver layer, or a boundary air film, into display strings for one row of the layer
 * table. The strings are refreshed only when UpdateFromLayer is called, so callers set Layer, or
 * IsBoundary and the Boundary values, before calling it. Boundary rows take their numbers from the
 * Boundary properties, which hold internal SI values. Other rows read the referenced Layer and
 * branch on its concrete type. Every number passes through UnitConverter before it is formatted,
 * so the text follows the unit system that is active at call time and stays as it is until the
 * next call.
 */
using System;
using KoalaSolver;

namespace Koala
{
    public class LayerViewModel
    {
        public int Id { get; set; }
        public string? Type { get; set; }
        public string? Description { get; set; }
        public string? Material { get; set; }
        public string? Thickness { get; set; }
        public string? Stud { get; set; }
        public string? Gap { get; set; }
        public string? Offset { get; set; }
        public string? Lambda { get; set; } // Formatted String
        public string? RValue { get; set; } // Formatted String
        public string Temperature { get; set; } = "-"; // Formatted String or "-"
        public string Rh { get; set; } = "-"; // Formatted String or "-"
        public string? Ratio { get; set; } // For Mixture/Stud Profile: formatted string

        // Reference to actual layer for updating
        public KoalaSolver.Layer? Layer { get; set; }
        /// <summary>
        /// When true, UpdateFromLayer ignores Layer entirely and builds the row from BoundaryType
        /// and the three Boundary values below.
        /// </summary>
        public bool IsBoundary { get; set; }
        public string? BoundaryType { get; set; }
        public double BoundaryTemperature { get; set; } // Internal SI
        public double BoundaryResistance { get; set; } // Internal SI (Surface Resistance)
        public double BoundaryRh { get; set; } // Internal Rh

        /// <summary>
        /// Returns Description, so a row without a description yields null.
        /// </summary>
        public override string? ToString()
        {
            return Description;
        }

        public void UpdateFromLayer()
        {
            if (IsBoundary)
            {
                Type = "Boundary";
                // For example, a BoundaryType of Interior shows as "Interior Air".
                Material = $"{BoundaryType} Air";
                Thickness = "-";
                Stud = "-";
                Gap = "-";
                Lambda = "-";
                
                // Formatting Logic
                double valR = UnitConverter.ToRValueUI(BoundaryResistance);
                RValue = valR.ToString("F2"); // 2 decimals usually enough for Rs

                double valTemp = UnitConverter.ToTemperatureUI(BoundaryTemperature);
                Temperature = valTemp.ToString("F1");
                
                // Relative humidity is shown as stored, rounded to a whole number with no unit
                // conversion, so 50.4 prints as 50.
                Rh = $"{BoundaryRh:F0}"; 
                // Offset and Ratio are not touched on this path.
                return;
            }

            // A non-boundary row without a Layer keeps all of its previous strings.
            if (Layer == null) return;

            // Imperial thickness gets two decimals and metric gets one.
            string distFormat = (UnitSettings.CurrentSysEnum == UnitSysEnum.Imperial) ? "F2" : "F1";
            
            double valDist = UnitConverter.ToLengthUI(Layer.Thickness);
            Thickness = valDist.ToString(distFormat);
            
            // Temperature and humidity apply only to boundaries, so layer rows reset them to a
            // dash.
            Temperature = "-";
            Rh = "-";

            // Only these three layer types are handled; any other type updates just Thickness,
            // Temperature and Rh and leaves the rest unchanged.
            if (Layer is HomogeneousLayer h)
            {
                Type = "Homogeneous";
                Material = h.BaseMaterial.Name;
                Stud = "-"; Gap = "-"; Offset = "-";
                
                double valLambda = UnitConverter.ToConductivityUI(h.BaseMaterial.Conductivity);
                Lambda = $"{valLambda:F3}";

                // Resistance is thickness over conductivity in SI before conversion, so 0.10 at
                // 0.04 gives 2.5 before UnitConverter.
                double valR = UnitConverter.ToRValueUI(Layer.Thickness / h.BaseMaterial.Conductivity);
                RValue = valR.ToString("F3");
                
                Ratio = "100%";
            }
            else if (Layer is InhomogeneousLayer mix)
            {
                Type = "Stud/Mix";
                Material = mix.BaseMaterial.Name + " / " + mix.SecondaryMaterial.Name;

                double valStud = UnitConverter.ToLengthUI(mix.StudWidth);
                Stud = valStud.ToString("F2");

                double valGap = UnitConverter.ToLengthUI(mix.GapWidth);
                Gap = valGap.ToString("F2");

                double valOffset = UnitConverter.ToLengthUI(mix.StartOffset);
                Offset = valOffset.ToString("F2");

                double valLambdaBase = UnitConverter.ToConductivityUI(mix.BaseMaterial.Conductivity);
                double valLambdaSec = UnitConverter.ToConductivityUI(mix.SecondaryMaterial.Conductivity);
                Lambda = $"{valLambdaBase:F3} / {valLambdaSec:F3}";
                
                // The stud share is stud width over one stud-plus-gap module, so a stud of 0.04
                // and a gap of 0.56 give fSec 0.0667 and fBase 0.9333. If both widths are zero,
                // the result is NaN.
                double fSec = mix.StudWidth / (mix.StudWidth + mix.GapWidth);
                double fBase = 1.0 - fSec;
                // Conductivities are averaged by width share, and the R-value below uses that
                // average, which is why it is marked (Avg). With the example, lambdaAvg = 0.0667 ×
                // secondary + 0.9333 × base.
                double lambdaAvg = (mix.SecondaryMaterial.Conductivity * fSec) + (mix.BaseMaterial.Conductivity * fBase);
                
                double valR = UnitConverter.ToRValueUI(Layer.Thickness / lambdaAvg);
                RValue = $"{valR:F3} (Avg)";
                
                // The example prints as "7% / 93%".
                Ratio = $"{fSec * 100:F0}% / {fBase * 100:F0}%";
            }
            else if (Layer is ProfileStudLayer prof)
            {
                Type = $"{prof.ProfileType}-Profile";
                Material = prof.BaseMaterial.Name + " / " + prof.SecondaryMaterial.Name;

                double valStud = UnitConverter.ToLengthUI(prof.StudWidth);
                Stud = valStud.ToString("F2");

                double valGap = UnitConverter.ToLengthUI(prof.GapWidth);
                Gap = valGap.ToString("F2");

                double valOffset = UnitConverter.ToLengthUI(prof.StartOffset);
                Offset = valOffset.ToString("F2");

                double valLambdaSec = UnitConverter.ToConductivityUI(prof.SecondaryMaterial.Conductivity);
                // Profile layers show only the secondary material's conductivity.
                Lambda = $"{valLambdaSec:F3}";
                
                // The profile R-value comes from the layer itself, not from the width-weighted
                // average used for mixed layers.
                double rAvg = prof.CalculateRValue();
                
                double valR = UnitConverter.ToRValueUI(rAvg);
                RValue = $"{valR:F3} (Avg)";
                
                double profileAreaFraction = StudProfileHelper.CalculateProfileAreaFraction(
                    prof.ProfileType, prof.Thickness, prof.StudWidth, 
                    prof.FlangeThickness, prof.WebThickness);
                // The profile share is the stud's module fraction scaled by the area fraction of
                // the profile cross-section. For example, a stud of 0.05, a gap of 0.55 and an
                // area fraction of 0.1 give 0.0083, which shows as "0.8% profile".
                double studFraction = prof.StudWidth / (prof.StudWidth + prof.GapWidth) * profileAreaFraction;
                Ratio = $"{studFraction * 100:F1}% profile";
            }
        }
    }
}
