using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

namespace KoalaSolver
{
    /// <summary>A point of a 3-D model, m.</summary>
    public struct Vector3
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public Vector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    /// <summary>One triangle of a closed mesh.</summary>
    public class MeshFace
    {
        public Vector3 V1 { get; set; }
        public Vector3 V2 { get; set; }
        public Vector3 V3 { get; set; }
    }

    /// <summary>
    /// The triangles of one closed body, with the box around the vertices passed to UpdateBounds.
    /// </summary>
    public class MeshGroup
    {
        public string Name { get; set; }
        public List<MeshFace> Faces { get; set; } = new List<MeshFace>();
        public Vector3 Min { get; private set; } = new Vector3(double.MaxValue, double.MaxValue, double.MaxValue);
        public Vector3 Max { get; private set; } = new Vector3(double.MinValue, double.MinValue, double.MinValue);

        public void UpdateBounds(Vector3 v)
        {
            Min = new Vector3(Math.Min(Min.X, v.X), Math.Min(Min.Y, v.Y), Math.Min(Min.Z, v.Z));
            Max = new Vector3(Math.Max(Max.X, v.X), Math.Max(Max.Y, v.Y), Math.Max(Max.Z, v.Z));
        }
    }

    /// <summary>
    /// What fills a voxel: a material that conducts, or a boundary condition (air at a given
    /// temperature and humidity behind its surface resistance).
    /// </summary>
    public class VoxelContent
    {
        public Material? Material { get; }
        public BoundaryCondition BoundaryCondition { get; }

        public VoxelContent(Material material) => Material = material;

        public VoxelContent(BoundaryCondition boundaryCondition) => BoundaryCondition = boundaryCondition;

        public bool IsMaterial => Material.HasValue;
        public bool IsBoundaryCondition => BoundaryCondition != null;
        public string Name => IsMaterial ? Material.Value.Name : BoundaryCondition?.Name;
        /// <summary>Hex colour such as "#B5523B".</summary>
        public string Color => IsMaterial ? Material.Value.Color : BoundaryCondition?.Color;

        public override string ToString() => Name;
    }

    /// <summary>
    /// A closed mesh filled with one content. Where volumes overlap, the higher priority wins.
    /// </summary>
    public class KoalaVolume
    {
        public string Name { get; set; }
        public VoxelContent Content { get; set; }
        public MeshGroup Mesh { get; set; }
        public int Priority { get; set; }

        public KoalaVolume(string name, VoxelContent content, MeshGroup mesh, int priority)
        {
            Name = name;
            Content = content;
            Mesh = mesh;
            Priority = priority;
        }
    }

    /// <summary>The normal of a slice plane.</summary>
    public enum Axis { X, Y, Z }

    /// <summary>
    /// One plane of voxels. Cell (i, j): for a Z slice i runs along X and j along Y, for a Y slice
    /// along X and Z, for an X slice along Y and Z. Node arrays hold the values at cell corners
    /// (Nx + 1 by Ny + 1): the mean of the touching material cells that have a value, else of the
    /// touching cells with a value, else −999 (no value).
    /// </summary>
    public class SliceData
    {
        public Axis Axis { get; set; }
        public int Index { get; set; }
        public int Nx { get; set; }
        public int Ny { get; set; }
        /// <summary>Extent along i and along j, m.</summary>
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>Content id per cell: 0 empty, else Palette[id − 1].</summary>
        public ushort[,] ContentIndices { get; set; }
        public List<VoxelContent> Palette { get; set; }
        /// <summary>°C at the corners.</summary>
        public double[,] NodeTemperatures { get; set; }
        /// <summary>Relative humidity at the corners, %.</summary>
        public double[,] NodeRh { get; set; }
        /// <summary>Heat-flux magnitude per cell, W/m² (0 for empty and boundary cells).</summary>
        public double[,] FluxMagnitudes { get; set; }
        /// <summary>The grid's U-value (W/m²K) and interior contact area (m²), for captions.</summary>
        public double UValue { get; set; }
        public double ContactArea { get; set; }
    }

    /// <summary>
    /// A regular grid of cubic voxels and the results on it. Voxel (i, j, k) has its centre at
    /// Min + (index + 0.5)·VoxelSize and is stored at i + Nx·(j + Ny·k).
    /// </summary>
    public class VoxelGrid
    {
        /// <summary>Per-voxel values at or below this mean "no value".</summary>
        public const double NoValue = -999;
        private const string Magic = "KVOX";
        private const int FileVersion = 1;

        public int Nx { get; }
        public int Ny { get; }
        public int Nz { get; }
        public double MinX { get; }
        public double MinY { get; }
        public double MinZ { get; }
        /// <summary>Edge of a voxel, m.</summary>
        public double VoxelSize { get; }

        /// <summary>Content id per voxel: 0 empty, else ContentPalette[id − 1].</summary>
        public ushort[] Contents { get; }
        public List<VoxelContent> ContentPalette { get; } = new List<VoxelContent>();
        /// <summary>°C per voxel (boundary voxels hold their air temperature); ≤ −200: no value.</summary>
        public double[] Temperatures { get; }
        /// <summary>Relative humidity per voxel, %; ≤ −200: no value.</summary>
        public double[] Rh { get; }
        /// <summary>Heat-flux magnitude per voxel, W/m².</summary>
        public double[] FluxMagnitudes { get; }

        /// <summary>W/m²K, as computed by Solver3D.CalculateUValue.</summary>
        public double UValue { get; set; }
        /// <summary>Area of the faces between material voxels and interior boundary voxels, m².</summary>
        public double ContactArea { get; set; }
        /// <summary>The interior and exterior boundary conditions of the palette.</summary>
        public List<BoundaryCondition> BcsIn { get; set; } = new List<BoundaryCondition>();
        public List<BoundaryCondition> BcsOut { get; set; } = new List<BoundaryCondition>();

        public VoxelGrid(int nx, int ny, int nz, double minX, double minY, double minZ, double voxelSize)
        {
            if (nx < 1 || ny < 1 || nz < 1) throw new ArgumentException("A grid needs at least one voxel along each axis.");
            Nx = nx; Ny = ny; Nz = nz;
            MinX = minX; MinY = minY; MinZ = minZ;
            VoxelSize = voxelSize;
            int n = checked(nx * ny * nz);
            Contents = new ushort[n];
            Temperatures = new double[n];
            Rh = new double[n];
            FluxMagnitudes = new double[n];
            Array.Fill(Temperatures, NoValue);
            Array.Fill(Rh, NoValue);
        }

        public int Count => Contents.Length;

        public int Index(int i, int j, int k) => i + Nx * (j + Ny * k);

        /// <summary>The content of a voxel, null where it is empty.</summary>
        public VoxelContent ContentAt(int index)
        {
            int id = Contents[index];
            return id == 0 || id > ContentPalette.Count ? null : ContentPalette[id - 1];
        }

        /// <summary>Fills BcsIn and BcsOut from the palette's boundary conditions by zone.</summary>
        public void UpdateBoundaryLists()
        {
            BcsIn = new List<BoundaryCondition>();
            BcsOut = new List<BoundaryCondition>();
            foreach (var c in ContentPalette)
                if (c.IsBoundaryCondition)
                    (c.BoundaryCondition.Zone == BoundaryZone.Interior ? BcsIn : BcsOut).Add(c.BoundaryCondition);
        }

        /// <summary>
        /// The plane of voxels at <paramref name="index"/> along <paramref name="axis"/> (clamped
        /// to the grid).
        /// </summary>
        public SliceData GetSlice(Axis axis, int index)
        {
            int n1 = axis == Axis.X ? Ny : Nx;
            int n2 = axis == Axis.Z ? Ny : Nz;
            int nAxis = axis == Axis.X ? Nx : axis == Axis.Y ? Ny : Nz;
            index = Math.Clamp(index, 0, nAxis - 1);

            var s = new SliceData
            {
                Axis = axis, Index = index, Nx = n1, Ny = n2,
                Width = n1 * VoxelSize, Height = n2 * VoxelSize,
                ContentIndices = new ushort[n1, n2], Palette = ContentPalette,
                FluxMagnitudes = new double[n1, n2],
                UValue = UValue, ContactArea = ContactArea
            };
            var t = new double[n1, n2];
            var rh = new double[n1, n2];
            var material = new bool[n1, n2];
            for (int j = 0; j < n2; j++)
                for (int i = 0; i < n1; i++)
                {
                    int v = axis == Axis.Z ? Index(i, j, index) : axis == Axis.Y ? Index(i, index, j) : Index(index, i, j);
                    s.ContentIndices[i, j] = Contents[v];
                    s.FluxMagnitudes[i, j] = FluxMagnitudes[v];
                    t[i, j] = Temperatures[v];
                    rh[i, j] = Rh[v];
                    material[i, j] = ContentAt(v)?.IsMaterial == true;
                }
            s.NodeTemperatures = Corners(t, material);
            s.NodeRh = Corners(rh, material);
            return s;
        }

        private static double[,] Corners(double[,] cells, bool[,] material)
        {
            int n1 = cells.GetLength(0), n2 = cells.GetLength(1);
            var nodes = new double[n1 + 1, n2 + 1];
            for (int b = 0; b <= n2; b++)
                for (int a = 0; a <= n1; a++)
                {
                    double sumM = 0, sumAll = 0;
                    int cM = 0, cAll = 0;
                    for (int j = b - 1; j <= b; j++)
                        for (int i = a - 1; i <= a; i++)
                        {
                            if (i < 0 || j < 0 || i >= n1 || j >= n2 || cells[i, j] <= -200) continue;
                            sumAll += cells[i, j]; cAll++;
                            if (material[i, j]) { sumM += cells[i, j]; cM++; }
                        }
                    nodes[a, b] = cM > 0 ? sumM / cM : cAll > 0 ? sumAll / cAll : NoValue;
                }
            return nodes;
        }

        /// <summary>
        /// Writes the .kvox file: gzip around "KVOX", version, sizes, origin, voxel size, U-value,
        /// contact area, the palette, the content id of every voxel, then temperature, RH and flux
        /// of the filled voxels only (in voxel order). Little-endian.
        /// </summary>
        public void Save(string path)
        {
            using var file = File.Create(path);
            using var gz = new GZipStream(file, CompressionLevel.Optimal);
            using var w = new BinaryWriter(gz, Encoding.UTF8);
            w.Write(Encoding.ASCII.GetBytes(Magic));
            w.Write(FileVersion);
            w.Write(Nx); w.Write(Ny); w.Write(Nz);
            w.Write(MinX); w.Write(MinY); w.Write(MinZ); w.Write(VoxelSize);
            w.Write(UValue); w.Write(ContactArea);
            w.Write(ContentPalette.Count);
            foreach (var c in ContentPalette)
            {
                w.Write(c.IsMaterial);
                if (c.IsMaterial)
                {
                    var m = c.Material.Value;
                    WriteString(w, m.Name); w.Write(m.Conductivity); w.Write(m.Density); w.Write(m.SpecificHeat);
                    WriteString(w, m.Color); WriteString(w, m.Key); w.Write((int)m.HatchStyle); w.Write(m.Mu);
                }
                else
                {
                    var b = c.BoundaryCondition;
                    WriteString(w, b.Name); w.Write(b.Temperature); w.Write(b.SurfaceResistance); w.Write(b.RelativeHumidity);
                    WriteString(w, b.Color); w.Write((int)b.Zone); WriteString(w, b.Description);
                }
            }
            w.Write(MemoryMarshal.AsBytes(Contents.AsSpan()));
            var filled = new List<double>();
            foreach (var values in new[] { Temperatures, Rh, FluxMagnitudes })
            {
                filled.Clear();
                for (int v = 0; v < Count; v++)
                    if (Contents[v] != 0) filled.Add(values[v]);
                w.Write(MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(filled)));
            }
        }

        /// <summary>Reads a .kvox file; null when the file is not one.</summary>
        public static VoxelGrid Load(string path)
        {
            using var file = File.OpenRead(path);
            using var gz = new GZipStream(file, CompressionMode.Decompress);
            using var r = new BinaryReader(gz, Encoding.UTF8);
            try
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != Magic || r.ReadInt32() != FileVersion) return null;
            }
            catch (InvalidDataException) { return null; }
            catch (EndOfStreamException) { return null; }

            int nx = r.ReadInt32(), ny = r.ReadInt32(), nz = r.ReadInt32();
            var g = new VoxelGrid(nx, ny, nz, r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), r.ReadDouble());
            g.UValue = r.ReadDouble();
            g.ContactArea = r.ReadDouble();
            int count = r.ReadInt32();
            for (int p = 0; p < count; p++)
            {
                if (r.ReadBoolean())
                    g.ContentPalette.Add(new VoxelContent(new Material(ReadString(r), r.ReadDouble(), r.ReadDouble(), r.ReadDouble(),
                        ReadString(r), ReadString(r), (HatchStyle)r.ReadInt32(), r.ReadDouble())));
                else
                    g.ContentPalette.Add(new VoxelContent(new BoundaryCondition(ReadString(r), r.ReadDouble(), r.ReadDouble(), r.ReadDouble(), ReadString(r))
                    {
                        Zone = (BoundaryZone)r.ReadInt32(),
                        Description = ReadString(r)
                    }));
            }
            r.BaseStream.ReadExactly(MemoryMarshal.AsBytes(g.Contents.AsSpan()));
            int filled = 0;
            foreach (ushort c in g.Contents) if (c != 0) filled++;
            var buffer = new double[filled];
            foreach (var values in new[] { g.Temperatures, g.Rh, g.FluxMagnitudes })
            {
                r.BaseStream.ReadExactly(MemoryMarshal.AsBytes(buffer.AsSpan()));
                for (int v = 0, f = 0; v < g.Count; v++)
                    if (g.Contents[v] != 0) values[v] = buffer[f++];
            }
            g.UpdateBoundaryLists();
            return g;
        }

        private static void WriteString(BinaryWriter w, string s)
        {
            w.Write(s != null);
            if (s != null) w.Write(s);
        }

        private static string ReadString(BinaryReader r) => r.ReadBoolean() ? r.ReadString() : null;
    }

    /// <summary>What VoxelDataExtractor colours the points by.</summary>
    public enum PtsType { Material, Temperature, Flux, Vapor }

    /// <summary>A voxel centre (m) and its colour.</summary>
    public struct VoxelPoint
    {
        public double X, Y, Z;
        public byte R, G, B;
    }

    /// <summary>
    /// One coloured point per filled voxel: by content colour, or by temperature (Rainbow over the
    /// grid's range), flux magnitude (Bones over the material voxels' range) or relative humidity
    /// (Bluescale over 0–100 %). Voxels without a value are grey.
    /// </summary>
    public static class VoxelDataExtractor
    {
        public static List<VoxelPoint> Extract(VoxelGrid grid, PtsType type)
        {
            var points = new List<VoxelPoint>();
            if (grid == null) return points;
            double[] values = type == PtsType.Temperature ? grid.Temperatures : type == PtsType.Flux ? grid.FluxMagnitudes : grid.Rh;
            double min = 0, max = 100;
            if (type == PtsType.Temperature || type == PtsType.Flux)
            {
                min = double.MaxValue; max = double.MinValue;
                for (int v = 0; v < grid.Count; v++)
                {
                    var c = grid.ContentAt(v);
                    if (c == null || values[v] <= -200 || (type == PtsType.Flux && !c.IsMaterial)) continue;
                    min = Math.Min(min, values[v]);
                    max = Math.Max(max, values[v]);
                }
            }
            var map = type == PtsType.Temperature ? Colormap.Rainbow : type == PtsType.Flux ? Colormap.Bones : Colormap.Bluescale;
            double h = grid.VoxelSize;
            for (int k = 0, v = 0; k < grid.Nz; k++)
                for (int j = 0; j < grid.Ny; j++)
                    for (int i = 0; i < grid.Nx; i++, v++)
                    {
                        var content = grid.ContentAt(v);
                        if (content == null) continue;
                        var p = new VoxelPoint { X = grid.MinX + (i + 0.5) * h, Y = grid.MinY + (j + 0.5) * h, Z = grid.MinZ + (k + 0.5) * h };
                        var color = type == PtsType.Material ? ParseColor(content.Color)
                            : values[v] <= -200 ? new SkiaSharp.SKColor(128, 128, 128)
                            : ColorMapper.GetColor(values[v], min, max, map);
                        p.R = color.Red; p.G = color.Green; p.B = color.Blue;
                        points.Add(p);
                    }
            return points;
        }

        /// <summary>"#RRGGBB" or "RRGGBB"; anything else is grey.</summary>
        public static SkiaSharp.SKColor ParseColor(string hex)
        {
            if (hex != null && hex.StartsWith("#")) hex = hex.Substring(1);
            return hex != null && hex.Length == 6 && uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out uint rgb)
                ? new SkiaSharp.SKColor((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)
                : new SkiaSharp.SKColor(128, 128, 128);
        }
    }
}
