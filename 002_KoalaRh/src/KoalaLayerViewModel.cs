/*
 * Wraps one layer row for data binding. It holds either a boundary condition or a material
 * assignment and derives two display strings from it. The assignment setters skip unchanged values
 * and call UpdateInfo. UpdateInfo rebuilds AssignmentInfo and Details, then raises notifications
 * for the three assignment properties, so bound inputs and text both refresh.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace KoalaRh
{
    public class KoalaLayerViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// Raises no PropertyChanged, so changing it after binding does not refresh bound controls.
        /// </summary>
        public Guid LayerId { get; set; }

        private string _layerName;
        public string LayerName { get => _layerName; set { if (_layerName != value) { _layerName = value; OnPropertyChanged(); } } }

        private bool _isBoundary;
        public bool IsBoundary { get => _isBoundary; set { if (_isBoundary != value) { _isBoundary = value; UpdateInfo(); } } }

        private KoalaSolver.Material? _assignedMaterial;
        /// <summary>
        /// Nullable.Equals compares the wrapped values and counts two nulls as equal, so assigning
        /// null to a null material does nothing.
        /// </summary>
        public KoalaSolver.Material? AssignedMaterial { get => _assignedMaterial; set { if (!Nullable.Equals(_assignedMaterial, value)) { _assignedMaterial = value; UpdateInfo(); } } }

        private KoalaSolver.BoundaryCondition _assignedBoundary;
        public KoalaSolver.BoundaryCondition AssignedBoundary { get => _assignedBoundary; set { if (_assignedBoundary != value) { _assignedBoundary = value; UpdateInfo(); } } }

        private string _assignmentInfo = "-";
        public string AssignmentInfo { get => _assignmentInfo; set { if (_assignmentInfo != value) { _assignmentInfo = value; OnPropertyChanged(); } } }

        private string _details = "-";
        public string Details { get => _details; set { if (_details != value) { _details = value; OnPropertyChanged(); } } }

        /// <summary>
        /// IsBoundary decides which assignment is described; the other keeps its value but is
        /// ignored here. AssignmentInfo and Details notify only when their text really changes.
        /// </summary>
        public void UpdateInfo()
        {
            if (IsBoundary)
            {
                if (AssignedBoundary != null)
                {
                    AssignmentInfo = "Boundary: " + AssignedBoundary.Name;
                    // Temperature and surface resistance pass through the unit converter with one
                    // and two decimals, while humidity is printed as stored with no decimals, e.g.
                    // 65.4 shows as 65%.
                    Details = $"{Koala.UnitConverter.FormatTemperature(AssignedBoundary.Temperature, "F1")}, R={Koala.UnitConverter.FormatRValue(AssignedBoundary.SurfaceResistance, "F2")}, RH={AssignedBoundary.RelativeHumidity:F0}%";
                }
                else
                {
                    AssignmentInfo = "Boundary (Unassigned)";
                    Details = "-";
                }
            }
            else
            {
                if (AssignedMaterial.HasValue)
                {
                    AssignmentInfo = "Material: " + AssignedMaterial.Value.Name;
                    // Conductivity is converted to the display unit and shown with three decimals.
                    Details = $"λ={Koala.UnitConverter.ToConductivityUI(AssignedMaterial.Value.Conductivity):F3} {Koala.UnitConverter.ConductivityUnit}";
                }
                else
                {
                    AssignmentInfo = "-";
                    Details = "-";
                }
            }

            OnPropertyChanged(nameof(IsBoundary));
            OnPropertyChanged(nameof(AssignedMaterial));
            OnPropertyChanged(nameof(AssignedBoundary));
        }
    }
}
