/*
 * Adapts a Material for display in a table. Its text columns convert stored values to the current
 * unit system each time they are read. The Sort properties expose the raw stored numbers, so
 * columns sort by number rather than by formatted text. The preview image is built on first
 * request and then reused.
 */
using Eto.Drawing;
using KoalaSolver;

namespace Koala
{
    public class MaterialItem
    {
        /// <summary>
        /// Evaluated on every access, so a change of unit system shows in the formatted columns the
        /// next time they are read.
        /// </summary>
        private static bool IsImperial => UnitSettings.CurrentSysEnum == UnitSysEnum.Imperial;
        public Material Material { get; }
        public string Name => Material.Name;
        public string Conductivity => UnitConverter.ToConductivityUI(Material.Conductivity).ToString("F3");
        public string Density => UnitConverter.ToDensityUI(Material.Density).ToString(IsImperial ? "F1" : "F0");
        public string SpecificHeat => UnitConverter.ToSpecificHeatUI(Material.SpecificHeat).ToString(IsImperial ? "F3" : "F0");
        public string Mu => Material.Mu.ToString("F0");
        
        public double SortConductivity => Material.Conductivity;
        public double SortDensity => Material.Density;
        public double SortSpecificHeat => Material.SpecificHeat;
        public double SortMu => Material.Mu;

        /// <summary>The 32 px grid preview, drawn once per item rather than on every paint.</summary>
        public Image Preview => _preview ??= EditLayerDialog.CreateMaterialPreview(Material, 32, 32);
        private Image _preview;

        public MaterialItem(Material material)
        {
            Material = material;
        }
    }
}
