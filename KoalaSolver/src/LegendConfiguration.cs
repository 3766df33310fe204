using System;

namespace KoalaSolver
{
    /// <summary>
    /// How legends and rulers are drawn beside a result picture, and the user's fixed colour
    /// ranges. Sizes are fractions of the picture's reference extent (the plug-in's display
    /// multiplies them by the slice's height). Stored with the plug-in's document data.
    /// </summary>
    public class LegendConfiguration
    {
        private double _margin, _barWidth, _barHeight, _textSize, _labelSpacing, _tickSize;
        private double _rulerTextSize, _rulerTickSize, _rulerOffset;
        private int _tickCount;
        private Colormap? _colorMap;
        private bool _showCondensationRisk = true, _showIsocontours, _showRulers = true;
        private double? _thermalMin, _thermalMax, _fluxMin, _fluxMax, _rhMin, _rhMax;

        /// <summary>Raised whenever a setting changes value.</summary>
        public event Action OnChanged;

        public LegendConfiguration() => ResetToDefaults(800f);

        /// <summary>Gap between the picture and the legend.</summary>
        public double Margin { get => _margin; set => Set(ref _margin, value); }
        public double BarWidth { get => _barWidth; set => Set(ref _barWidth, value); }
        /// <summary>Height of the colour bar.</summary>
        public double BarHeight { get => _barHeight; set => Set(ref _barHeight, value); }
        public double TextSize { get => _textSize; set => Set(ref _textSize, value); }
        /// <summary>Gap between the bar and its labels.</summary>
        public double LabelSpacing { get => _labelSpacing; set => Set(ref _labelSpacing, value); }
        public double TickSize { get => _tickSize; set => Set(ref _tickSize, value); }
        /// <summary>Number of intervals between the legend's labels (and between isocontours).</summary>
        public int TickCount { get => _tickCount; set => Set(ref _tickCount, value); }
        /// <summary>The colour ramp for every mode; null lets each mode use its own.</summary>
        public Colormap? ColorMap { get => _colorMap; set => Set(ref _colorMap, value); }
        public bool ShowCondensationRisk { get => _showCondensationRisk; set => Set(ref _showCondensationRisk, value); }
        public bool ShowIsocontours { get => _showIsocontours; set => Set(ref _showIsocontours, value); }
        public bool ShowRulers { get => _showRulers; set => Set(ref _showRulers, value); }
        public double RulerTextSize { get => _rulerTextSize; set => Set(ref _rulerTextSize, value); }
        public double RulerTickSize { get => _rulerTickSize; set => Set(ref _rulerTickSize, value); }
        /// <summary>Gap between the picture and its rulers.</summary>
        public double RulerOffset { get => _rulerOffset; set => Set(ref _rulerOffset, value); }

        /// <summary>Fixed temperature range ends, °C (null = the data's).</summary>
        public double? ThermalMin { get => _thermalMin; set => Set(ref _thermalMin, value); }
        public double? ThermalMax { get => _thermalMax; set => Set(ref _thermalMax, value); }
        /// <summary>Fixed heat-flux range ends, W/m² (null = the data's).</summary>
        public double? FluxMin { get => _fluxMin; set => Set(ref _fluxMin, value); }
        public double? FluxMax { get => _fluxMax; set => Set(ref _fluxMax, value); }
        /// <summary>Fixed relative-humidity range ends, % (null = the mode's default).</summary>
        public double? RhMin { get => _rhMin; set => Set(ref _rhMin, value); }
        public double? RhMax { get => _rhMax; set => Set(ref _rhMax, value); }

        /// <summary>
        /// Restores the default appearance and rulers; the colour ramp, check boxes and range
        /// overrides are kept. <paramref name="renderScale"/> is the pixels per metre the picture is
        /// drawn at (0 or less means 800); since the sizes are fractions of the picture's extent,
        /// the same defaults read well at every scale.
        /// </summary>
        public void ResetToDefaults(float renderScale)
        {
            Margin = 0.05;
            BarWidth = 0.05;
            BarHeight = 0.6;
            TextSize = 0.03;
            LabelSpacing = 0.02;
            TickSize = 0.015;
            TickCount = 5;
            RulerTextSize = 0.025;
            RulerTickSize = 0.015;
            RulerOffset = 0.03;
        }

        /// <summary>The range overrides that belong to <paramref name="mode"/> (none for geometry).</summary>
        public void GetOverrides(VisualizationType mode, out double? min, out double? max)
        {
            (min, max) = mode switch
            {
                VisualizationType.Temperature => (ThermalMin, ThermalMax),
                VisualizationType.HeatFlux => (FluxMin, FluxMax),
                VisualizationType.Humidity => (RhMin, RhMax),
                _ => ((double?)null, (double?)null)
            };
        }

        private void Set<T>(ref T field, T value)
        {
            if (Equals(field, value)) return;
            field = value;
            OnChanged?.Invoke();
        }
    }
}
