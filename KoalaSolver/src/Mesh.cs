namespace KoalaSolver
{
    /// <summary>
    /// A mesh node of the cross-section: x across the width, y through the layers from the
    /// exterior face (m).
    /// </summary>
    public class Node
    {
        public int Id { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        /// <summary>°C, written by Solver.Solve.</summary>
        public double Temperature { get; set; }
        /// <summary>Relative humidity, %.</summary>
        public double Rh { get; set; }

        /// <summary>
        /// Lumped conductance from this node to the interior air, W/K per m of depth (the interior
        /// face and any interior-zone boundary slot it touches, 1/Rs times half the length of each
        /// surface edge at the node). Written by Solver.Solve; read by Solver.CalculateFemUValue.
        /// </summary>
        public double InteriorConductance { get; set; }

        /// <summary>
        /// The interior air temperature behind InteriorConductance, °C (conductance-weighted where
        /// the node touches more than one interior boundary). Written by Solver.Solve.
        /// </summary>
        public double InteriorAirTemperature { get; set; }
    }

    /// <summary>
    /// A four-node quadrilateral of the mesh (nodes counter-clockwise by index into the node list)
    /// and what fills it.
    /// </summary>
    public class Element
    {
        public int[] NodeIds { get; set; } = new int[4];
        public MaterialSlot Slot { get; set; }
        /// <summary>Index of the layer the element lies in.</summary>
        public int LayerIndex { get; set; }

        public bool IsBoundary => Slot.IsBoundary;
        public Material Material => Slot.MaterialOrAir;
    }
}
