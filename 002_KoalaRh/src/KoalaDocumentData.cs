/*
 * Keeps the plugin's per-document settings (layer assignments, voxel size in meters and legend
 * settings) as one JSON string in the Rhino document's string table, under a fixed key. Load
 * returns a fresh default object when the document is null, the entry is empty, the JSON cannot be
 * parsed or parsing yields null, so callers can always edit the result. Save writes the whole
 * object back, tagged with a format name and version. Callers load, change a field and save, which
 * keeps the other fields intact.
 */
using System;
using System.Collections.Generic;
using KoalaSolver.Serialization;

namespace KoalaRh
{
    public static class KoalaDocumentData
    {
        private const string KEY_DATA = "KoalaRh_Data";
        private const string FORMAT_NAME = "KoalaStoredData";
        private const int CURRENT_FORMAT_VERSION = 1;

        public static KoalaStoredData Load(Rhino.RhinoDoc doc)
        {
            if (doc == null) return new KoalaStoredData();
            string json = doc.Strings.GetValue(KEY_DATA);
            if (string.IsNullOrEmpty(json)) return new KoalaStoredData();
            try { return KoalaJson.LoadFromString<KoalaStoredData>(json) ?? new KoalaStoredData(); }
            catch { return new KoalaStoredData(); }
        }

        public static void Save(Rhino.RhinoDoc doc, KoalaStoredData data)
        {
            if (doc == null || data == null) return;
            string json = KoalaJson.Serialize(FORMAT_NAME, CURRENT_FORMAT_VERSION, data);
            doc.Strings.SetString(KEY_DATA, json);
        }
    }

    public class KoalaStoredData
    {
        [Newtonsoft.Json.JsonProperty("Layers")]
        public List<KoalaLayerAssignment> Layers { get; set; } = new List<KoalaLayerAssignment>();
        [Newtonsoft.Json.JsonProperty("VoxelSize")]
        public double VoxelSize { get; set; } = 0.05;
        [Newtonsoft.Json.JsonProperty("LegendSettings")]
        public KoalaSolver.LegendConfiguration LegendSettings { get; set; } = new KoalaSolver.LegendConfiguration();
    }

    public class KoalaLayerAssignment
    {
        [Newtonsoft.Json.JsonProperty("LayerId")] public Guid LayerId { get; set; }
        [Newtonsoft.Json.JsonProperty("LayerName")] public string LayerName { get; set; }
        [Newtonsoft.Json.JsonProperty("IsBoundary")] public bool IsBoundary { get; set; }
        /// <summary>
        /// Nullable so that a layer can carry no material; HasValue checks elsewhere rely on this.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("AssignedMaterial")] public KoalaSolver.Material? AssignedMaterial { get; set; }
        [Newtonsoft.Json.JsonProperty("AssignedBoundary")] public KoalaSolver.BoundaryCondition AssignedBoundary { get; set; }
    }
}
