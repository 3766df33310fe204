namespace KoalaSolver
{
    /// <summary>
    /// What a picture shows. Each mode stands under two names, one used by the stand-alone program
    /// and one by the plug-in.
    /// </summary>
    public enum VisualizationType
    {
        Geometry = 0,
        Density = Geometry,
        Temperature = 1,
        Thermal = Temperature,
        HeatFlux = 2,
        Flux = HeatFlux,
        Humidity = 3,
        RelativeHumidity = Humidity,
        RH = Humidity
    }

    public enum ExportFormat
    {
        Png = 0,
        PNG = Png,
        Pdf = 1,
        PDF = Pdf,
        Svg = 2,
        SVG = Svg
    }

    public enum Colormap { Viridis, Magma, Humidity, Rainbow, Bluescale, Bones }
}
