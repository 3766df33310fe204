/*
 * Draws a voxel simulation slice in Rhino viewports as a per-cell colored mesh, with a color
 * legend, tick labels, summary stats and optional isocontour lines, and can bake the same geometry
 * into the document. Callers push a grid and slice choice per document through UpdateSlice, which
 * only stores it and sets a dirty flag. The next PostDrawObjects or BakeToDocument rebuilds the
 * slice mesh first and the legend second, because the legend is sized and placed from the slice
 * mesh's bounding box. State is kept per document serial number, while one LegendConfiguration is
 * shared by all documents, and its OnChanged event marks every document dirty. GetMinMax supplies
 * the value range that colors the cells, labels the legend and spaces the contours.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using KoalaSolver;

namespace KoalaRh
{

    /// <summary>
    /// Handles visualization of Koala simulation results (False Color Mesh).
    /// </summary>
    public class KoalaDisplayConduit : DisplayConduit
    {
        // State per document
        class DocumentState
        {
            /// <summary>
            /// Source of the slice data; null means the conduit skips rebuilding and draws nothing
            /// for this document.
            /// </summary>
            public VoxelGrid Grid;
            public int SliceIndex;
            public Axis Axis;
            public VisualizationType Mode;
            /// <summary>
            /// Slice geometry: one separately colored quad per non-empty cell, in model units; also
            /// the reference for legend size and placement.
            /// </summary>
            public Mesh CachedMesh;
            public Mesh LegendMesh;
            public List<Text3d> LegendLabels = new List<Text3d>();
            public List<Line> ContourLines = new List<Line>();
            /// <summary>
            /// Starts true so the first draw builds geometry; set again by every input or settings
            /// change and cleared only after a rebuild in PostDrawObjects.
            /// </summary>
            public bool Dirty = true;
        }

        /// <summary>
        /// Keyed by RhinoDoc.RuntimeSerialNumber, so each open document keeps its own slice, cache
        /// and legend.
        /// </summary>
        private Dictionary<uint, DocumentState> _states = new Dictionary<uint, DocumentState>();
        private KoalaSolver.LegendConfiguration _settings;

        /// <summary>
        /// Swapping the configuration moves the OnChanged subscription from the old object to the
        /// new one, so edits to a replaced configuration no longer mark documents dirty.
        /// </summary>
        public KoalaSolver.LegendConfiguration Settings
        {
            get { return _settings; }
            set 
            {
                if (_settings != value)
                {
                    if (_settings != null) _settings.OnChanged -= OnSettingsChanged;
                    _settings = value;
                    if (_settings != null) _settings.OnChanged += OnSettingsChanged;
                    
                    MarkAllDirty();
                }
            }
        }

        private void OnSettingsChanged()
        {
            MarkAllDirty();
        }

        /// <summary>
        /// Only flags the caches as stale; geometry is rebuilt lazily on the next draw or bake of
        /// each document, not here.
        /// </summary>
        public void MarkAllDirty()
        {
            foreach (var state in _states.Values) state.Dirty = true;
        }

        /// <summary>
        /// Starts with a default configuration so Settings is not null when the rebuild code reads
        /// it, unless a caller later assigns null.
        /// </summary>
        public KoalaDisplayConduit()
        {
            Settings = new KoalaSolver.LegendConfiguration();
        }

        /// <summary>
        /// Creates the document's state on first use and overwrites all slice inputs; no geometry
        /// is built until the next draw or bake.
        /// </summary>
        public void UpdateSlice(uint docSerialNumber, VoxelGrid grid, Axis axis, int index, VisualizationType mode)
        {
            if (!_states.TryGetValue(docSerialNumber, out var state))
            {
                state = new DocumentState();
                _states[docSerialNumber] = state;
            }

            state.Grid = grid;
            state.Axis = axis;
            state.SliceIndex = index;
            state.Mode = mode;
            state.Dirty = true;
        }

        /// <summary>
        /// Keeps the document's entry but drops the grid and the cached slice and legend, so
        /// PostDrawObjects returns early until UpdateSlice supplies a new grid.
        /// </summary>
        public void Clear(uint docSerialNumber)
        {
            if (_states.TryGetValue(docSerialNumber, out var state))
            {
                state.Grid = null;
                state.CachedMesh = null;
                state.LegendMesh = null;
                state.LegendLabels.Clear();
                state.Dirty = true;
            }
        }

        /// <summary>
        /// Discards everything stored for the document; a later UpdateSlice starts from a fresh,
        /// dirty state.
        /// </summary>
        public void RemoveDocument(uint docSerialNumber)
        {
            _states.Remove(docSerialNumber);
        }

        /// <summary>
        /// Widens the viewport bounding box by the cached slice, legend and labels so Rhino does
        /// not clip them or leave them out of zoom extents. It reads the caches as they stand, so
        /// right after a change it reflects the previous build until the next draw rebuilds.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            if (e.RhinoDoc == null) return;
            if (!_states.TryGetValue(e.RhinoDoc.RuntimeSerialNumber, out var state)) return;

            // Include slice and legend in bounding box
            if (state.CachedMesh != null && state.CachedMesh.IsValid) e.IncludeBoundingBox(state.CachedMesh.GetBoundingBox(false));
            if (state.LegendMesh != null && state.LegendMesh.IsValid) e.IncludeBoundingBox(state.LegendMesh.GetBoundingBox(false));
            if (state.LegendLabels != null) foreach (var t in state.LegendLabels) if (t != null) e.IncludeBoundingBox(t.BoundingBox);
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (e.RhinoDoc == null) return;
            if (!_states.TryGetValue(e.RhinoDoc.RuntimeSerialNumber, out var state)) return;
            // No grid means the document was cleared or never set, so nothing is built or drawn.
            if (state.Grid == null) return;

            // Mesh must be rebuilt before the legend, because RebuildLegend sizes and places
            // itself from the new slice mesh's bounding box.
            if (state.Dirty)
            {
                RebuildMesh(e.RhinoDoc, state);
                RebuildLegend(e.RhinoDoc, state);
                state.Dirty = false;
            }

            if (state.CachedMesh != null && state.CachedMesh.IsValid)
            {
                // DrawMeshFalseColors uses the per-vertex colors, which is why every mesh here
                // fills VertexColors alongside Vertices.
                e.Display.DrawMeshFalseColors(state.CachedMesh);
            }

            if (state.LegendMesh != null && state.LegendMesh.IsValid)
            {
                e.Display.DrawMeshFalseColors(state.LegendMesh);
            }


            foreach (var t in state.LegendLabels)
            {
                e.Display.Draw3dText(t, System.Drawing.Color.Black);
            }

            // Draw Contour Lines
            if (state.ContourLines != null)
            {
                foreach (var line in state.ContourLines)
                {
                    // Alpha 100 of 255 keeps the one-pixel contour lines faint over the colored
                    // cells.
                    e.Display.DrawLine(line, System.Drawing.Color.FromArgb(100, 0, 0, 0), 1);
                }
            }
        }

        /// <summary>
        /// Rebuilds the slice quads and, when enabled, the contour lines; the legend is built
        /// separately afterwards.
        /// </summary>
        private void RebuildMesh(RhinoDoc doc, DocumentState state)
        {
            if (state.Grid == null) return;

            state.CachedMesh = new Mesh();
            state.ContourLines.Clear();
            var slice = state.Grid.GetSlice(state.Axis, state.SliceIndex);

            // Grid coordinates are treated as meters; the factor converts them to model units,
            // e.g. 1000 when the model is in millimeters.
            double scale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

            double x0 = state.Grid.MinX * scale;
            double y0 = state.Grid.MinY * scale;
            double z0 = state.Grid.MinZ * scale;
            // Voxel edge length in model units. The slice plane is then shifted SliceIndex voxels
            // along its axis from the grid minimum: with MinX 0, VoxelSize 0.01 m, a millimeter
            // model and index 5 on the X axis, h is 10 and x0 becomes 50.
            double h = state.Grid.VoxelSize * scale;

            // Apply Slice Offset
            if (state.Axis == Axis.X) x0 += state.SliceIndex * h;
            else if (state.Axis == Axis.Y) y0 += state.SliceIndex * h;
            else if (state.Axis == Axis.Z) z0 += state.SliceIndex * h;

            // The same range colors every cell and, when enabled, seeds the contour levels, so
            // slice and contours agree.
            GetMinMax(state, out double minVal, out double maxVal);

            // Create Faces
            for (int j = 0; j < slice.Ny; j++)
            {
                for (int i = 0; i < slice.Nx; i++)
                {
                    double val = 0;
                    bool isBlock = false;
                    Color c = Color.Gray;

                    // Palette ids are 1-based; 0 marks empty space, which gets no quad and leaves
                    // a hole in the mesh.
                    ushort id = slice.ContentIndices[i, j];
                    if (id == 0) continue; // Empty Space - Skip drawing

                    // An id past the end of the palette yields no content, so Density shows gray
                    // and the value modes fall back to node data.
                    VoxelContent content = (id <= slice.Palette.Count) ? slice.Palette[id - 1] : null;

                    // An explicit ColorMap in the settings wins; otherwise the mode chooses
                    // Bluescale for humidity, Bones for heat flux and Rainbow for the rest.
                    // BuildGradientLegend repeats this choice so the legend matches the cells.
                    Colormap cmap = KoalaSolver.Colormap.Rainbow;
                    if (Settings.ColorMap.HasValue) cmap = Settings.ColorMap.Value;
                    else if (state.Mode == VisualizationType.RelativeHumidity) cmap = KoalaSolver.Colormap.Bluescale;
                    else if (state.Mode == VisualizationType.HeatFlux) cmap = KoalaSolver.Colormap.Bones;
                    else cmap = KoalaSolver.Colormap.Rainbow;

                    switch (state.Mode)
                    {
                        // Density shows each material's own palette color rather than a mapped
                        // value.
                        case VisualizationType.Density: 
                            if (content != null) c = ParseColor(content.Color);
                            isBlock = true;
                            break;
                        case VisualizationType.Temperature:
                            double tVal;
                            // Boundary-condition cells show their fixed temperature; other cells
                            // average their four corner nodes, e.g. corners 10, 12, 14 and 16 give
                            // 13. The node arrays therefore need one more entry than the cells in
                            // each direction.
                            if (content != null && content.IsBoundaryCondition)
                                tVal = content.BoundaryCondition.Temperature;
                            else
                                // Average corners for single cell color
                                tVal = 0.25 * (
                                    slice.NodeTemperatures[i, j] + slice.NodeTemperatures[i + 1, j] +
                                    slice.NodeTemperatures[i, j + 1] + slice.NodeTemperatures[i + 1, j + 1]
                                );
                            
                            c = MapColor(tVal, minVal, maxVal, cmap);
                            isBlock = true;
                            break;
                        case VisualizationType.RelativeHumidity:
                            double rhVal;
                            if (content != null && content.IsBoundaryCondition)
                                rhVal = content.BoundaryCondition.RelativeHumidity;
                            else
                                rhVal = 0.25 * (
                                    slice.NodeRh[i, j] + slice.NodeRh[i + 1, j] +
                                    slice.NodeRh[i, j + 1] + slice.NodeRh[i + 1, j + 1]
                                );
                            c = MapColor(rhVal, minVal, maxVal, cmap);
                            // Cells at or above 99.9 % RH are overdrawn in magenta when
                            // condensation risk display is on, whatever the colormap gives.
                            if (Settings.ShowCondensationRisk && rhVal >= 99.9)
                                c = Color.Magenta;
                            isBlock = true;
                            break;
                        case VisualizationType.HeatFlux:
                            // Boundary-condition cells are colored as zero flux; other cells use
                            // the per-cell flux magnitude directly, with no corner averaging.
                            val = (content != null && content.IsBoundaryCondition) ? 0.0 : slice.FluxMagnitudes[i, j];
                            c = MapColor(val, minVal, maxVal, cmap); 
                            isBlock = true;
                            break;
                    }

                    if (isBlock)
                    {
                        AddQuad(state.CachedMesh, state.Axis, x0, y0, z0, i, j, h, c);
                    }
                }
            }
            
            state.CachedMesh.Normals.ComputeNormals();
            state.CachedMesh.Compact();

            // --- Isocontours Calculation ---
            if (Settings.ShowIsocontours && state.Mode != VisualizationType.Density)
            {
                // Density mode has no scalar field, so contours are only traced for the value
                // modes.
                RebuildContours(state, slice, doc, x0, y0, z0, h, minVal, maxVal);
            }
        }

        /// <summary>
        /// Lays out the legend beside the slice mesh: a material list for Density, otherwise a
        /// gradient bar with ticks, title and stats, plus a magenta condensation entry for humidity
        /// when that display is on. With no valid slice mesh it leaves an empty legend.
        /// </summary>
        private void RebuildLegend(RhinoDoc doc, DocumentState state)
        {
            state.LegendMesh = new Mesh();
            state.LegendLabels.Clear();
            double scale = RhinoMath.UnitScale(UnitSystem.Meters, doc.ModelUnitSystem);

            // scale is needed only for the extent fallback below.
            if (state.CachedMesh == null || !state.CachedMesh.IsValid) return;
            
            BoundingBox bbox = state.CachedMesh.GetBoundingBox(false);
            if (!bbox.IsValid) return;

            // Determine extents (width/height of the map)
            double extent = 0;
            // The legend is scaled to the slice's extent along the legend's up direction: Y for a
            // Z slice, Z for X and Y slices. A near-zero extent falls back to one meter in model
            // units.
            if (state.Axis == Axis.Z) extent = bbox.Max.Y - bbox.Min.Y;
            else extent = bbox.Max.Z - bbox.Min.Z;

            if (extent < 1e-6) extent = 1.0 * scale; // Fallback

            // Setup Orientation
            SetupLegendOrientation(state.Axis, bbox, extent, out Vector3d right, out Vector3d up, out Point3d mapOrigin);

            // Density legend lists materials instead of a value bar and adds no condensation
            // entry.
            if (state.Mode == VisualizationType.Density)
            {
                BuildGeometryLegend(state, extent, right, up, mapOrigin);
                return;
            }

            // Gradient Legend (Stacked)
            double barH = extent * Settings.BarHeight;
            // The bar is centered on the map's height: with extent 2 and BarHeight 0.6 the bar is
            // 1.2 tall and starts 0.4 above the map's bottom.
            double barBottom = (extent - barH) / 2.0;
            Point3d gradientOrigin = mapOrigin + up * barBottom;
            
            BuildGradientLegend(doc, state, extent, right, up, gradientOrigin, barH);

            // Secondary Legend for Condensation Risk (Only for RH Mode)
            if (state.Mode == VisualizationType.RelativeHumidity && Settings.ShowCondensationRisk)
            {
                double margin = 0.05 * extent;
                // The condensation entry sits below the bar's bottom by 0.15 of the extent, and
                // BuildCondensationLegend moves it down by one more row and padding.
                Point3d origin = gradientOrigin - up * (margin + 0.1 * extent);
                BuildCondensationLegend(state, extent, right, up, origin);
            }
        }

        /// <summary>
        /// Picks the legend plane and start point just past the slice on its positive side: beyond
        /// max X for Z and Y slices, beyond max Y for X slices, offset by Margin times the map
        /// height and starting at the box's minimum along up.
        /// </summary>
        private void SetupLegendOrientation(Axis axis, BoundingBox bbox, double height, out Vector3d right, out Vector3d up, out Point3d origin)
        {
            right = Vector3d.XAxis;
            up = Vector3d.YAxis;
            Point3d max = bbox.Max;
            Point3d min = bbox.Min;
            double marginVal = Settings.Margin * height;

            if (axis == Axis.Z) {
                right = Vector3d.XAxis; 
                up = Vector3d.YAxis;
                origin = new Point3d(max.X + marginVal, min.Y, min.Z);
            } else if (axis == Axis.Y) {
                right = Vector3d.XAxis;
                up = Vector3d.ZAxis;
                origin = new Point3d(max.X + marginVal, min.Y, min.Z);
            } else {
                right = Vector3d.YAxis;
                up = Vector3d.ZAxis;
                origin = new Point3d(min.X, max.Y + marginVal, min.Z);
            }
        }

        /// <summary>
        /// Lists only the palette materials that occur in this slice, in palette order, each as a
        /// color swatch with its name, stacking rows upward. Rows are 1.5 text heights tall with
        /// half a text height of padding, so with TextSize 0.03 and height 2 each row advances
        /// 0.12.
        /// </summary>
        private void BuildGeometryLegend(DocumentState state, double height, Vector3d right, Vector3d up, Point3d origin)
        {
            if (state.Grid == null) return;
            var slice = state.Grid.GetSlice(state.Axis, state.SliceIndex);

            double textHeight = Settings.TextSize * height;
            double barWidth = Settings.BarWidth * height;
            double spacing = Settings.LabelSpacing * height;

            double rowHeight = textHeight * 1.5;
            double rowPadding = textHeight * 0.5;

            // Id 0 for empty space may land in the set, but the palette loop starts at id 1, so it
            // never becomes a row.
            var usedIndices = new HashSet<ushort>();
            for (int j = 0; j < slice.Ny; j++)
                for (int i = 0; i < slice.Nx; i++)
                    usedIndices.Add(slice.ContentIndices[i, j]);

            int entryIndex = 0;
            for (int m = 0; m < slice.Palette.Count; m++)
            {
                ushort idx = (ushort)(m + 1);
                if (!usedIndices.Contains(idx)) continue;

                var content = slice.Palette[m];
                Color materialColor = ParseColor(content.Color);

                // Row position comes from the count of rows already drawn, not the palette index,
                // so skipped materials leave no gaps.
                Point3d rowStart = origin + up * (entryIndex * (rowHeight + rowPadding));

                Point3d p0 = rowStart;
                Point3d p1 = p0 + right * barWidth;
                Point3d p2 = p1 + up * rowHeight;
                Point3d p3 = p0 + up * rowHeight;

                int vIdx = state.LegendMesh.Vertices.Count;
                state.LegendMesh.Vertices.Add(p0);
                state.LegendMesh.Vertices.Add(p1);
                state.LegendMesh.Vertices.Add(p2);
                state.LegendMesh.Vertices.Add(p3);
                state.LegendMesh.VertexColors.Add(materialColor);
                state.LegendMesh.VertexColors.Add(materialColor);
                state.LegendMesh.VertexColors.Add(materialColor);
                state.LegendMesh.VertexColors.Add(materialColor);
                state.LegendMesh.Faces.AddFace(vIdx, vIdx + 1, vIdx + 2, vIdx + 3);

                // Label starts LabelSpacing to the right of the swatch and a fifth of a row up, on
                // a plane facing the same way as the legend.
                Point3d textPos = p1 + right * spacing + up * (rowHeight * 0.2);
                state.LegendLabels.Add(new Text3d(content.Name, new Plane(textPos, right, up), textHeight));

                entryIndex++;
            }
        }

        /// <summary>
        /// Adds one magenta swatch labeled Condensation Risk, placed one row plus padding below the
        /// given origin so it hangs under the gradient bar.
        /// </summary>
        private void BuildCondensationLegend(DocumentState state, double height, Vector3d right, Vector3d up, Point3d origin)
        {
            double textHeight = Settings.TextSize * height;
            double barWidth = Settings.BarWidth * height;
            double spacing = Settings.LabelSpacing * height;
            double rowHeight = textHeight * 1.5;
            double rowPadding = 0.02 * height;

            Point3d rowStart = origin - up * (rowPadding + rowHeight);
            
            Color c = Color.Magenta;
                
            Point3d p0 = rowStart;
            Point3d p1 = p0 + right * barWidth;
            Point3d p2 = p1 + up * rowHeight;
            Point3d p3 = p0 + up * rowHeight;

            int vIdx = state.LegendMesh.Vertices.Count;
            state.LegendMesh.Vertices.Add(p0);
            state.LegendMesh.Vertices.Add(p1);
            state.LegendMesh.Vertices.Add(p2);
            state.LegendMesh.Vertices.Add(p3);
            state.LegendMesh.VertexColors.Add(c);
            state.LegendMesh.VertexColors.Add(c);
            state.LegendMesh.VertexColors.Add(c);
            state.LegendMesh.VertexColors.Add(c);
            state.LegendMesh.Faces.AddFace(vIdx, vIdx + 1, vIdx + 2, vIdx + 3);

            Point3d textPos = p1 + right * spacing + up * (rowHeight * 0.2);
            state.LegendLabels.Add(new Text3d("Condensation Risk", new Plane(textPos, right, up), textHeight));
        }

        /// <summary>
        /// Builds the gradient bar from the same colormap as the cells, then tickCount+1 tick marks
        /// with value labels, and a title with U-value and contact area rows above the bar. All
        /// sizes are settings fractions of the map height.
        /// </summary>
        private void BuildGradientLegend(RhinoDoc doc, DocumentState state, double height, Vector3d right, Vector3d up, Point3d origin, double barHeight)
        {
            double barW = Settings.BarWidth * height;
            double textH = Settings.TextSize * height;
            double labelSpacing = Settings.LabelSpacing * height;
            double tickSize = Settings.TickSize * height;
            int tickCount = Settings.TickCount;

            // Gradient Mesh
            KoalaSolver.Colormap cmap = KoalaSolver.Colormap.Rainbow;
            if (Settings.ColorMap.HasValue) cmap = Settings.ColorMap.Value;
            else if (state.Mode == VisualizationType.RelativeHumidity) cmap = KoalaSolver.Colormap.Bluescale;
            else if (state.Mode == VisualizationType.HeatFlux) cmap = KoalaSolver.Colormap.Bones;
            else cmap = KoalaSolver.Colormap.Rainbow;
            
            // Twenty bands, each with bottom vertices in the color of its lower value and top
            // vertices in its upper value, so vertex color interpolation gives a continuous
            // gradient. Colors are sampled on 0..1, so the bar always shows the map's full span
            // whatever the data range.
            int steps = 20;
            for (int i = 0; i < steps; i++)
            {
                double v0 = (double)i / steps;
                double v1 = (double)(i+1) / steps;
                
                Color c0 = MapColor(v0, 0.0, 1.0, cmap);
                Color c1 = MapColor(v1, 0.0, 1.0, cmap);
                
                Point3d p0 = origin + up * (v0 * barHeight);         // Bottom Left
                Point3d p1 = p0 + right * barW;                      // Bottom Right
                Point3d p2 = origin + right * barW + up * (v1 * barHeight); // Top Right
                Point3d p3 = origin + up * (v1 * barHeight);         // Top Left
                
                int vIdx = state.LegendMesh.Vertices.Count;
                state.LegendMesh.Vertices.Add(p0);
                state.LegendMesh.Vertices.Add(p1);
                state.LegendMesh.Vertices.Add(p2);
                state.LegendMesh.Vertices.Add(p3);
                state.LegendMesh.VertexColors.Add(c0);
                state.LegendMesh.VertexColors.Add(c0); // Row 0 color for bottom
                state.LegendMesh.VertexColors.Add(c1); // Row 1 color for top
                state.LegendMesh.VertexColors.Add(c1);
                state.LegendMesh.Faces.AddFace(vIdx, vIdx+1, vIdx+2, vIdx+3);
            }

            // Tick Values
            GetMinMax(state, out double minV, out double maxV);
            
            // Overrides are reapplied on top of GetMinMax so any bound the user set appears
            // exactly on the end labels.
            Settings.GetOverrides(state.Mode, out double? o_min, out double? o_max);
            if (o_min.HasValue) minV = o_min.Value;
            if (o_max.HasValue) maxV = o_max.Value;

            bool imperial = KoalaUtils.IsImperial(doc);
            // At least two intervals, giving three labels.
            if (tickCount < 2) tickCount = 2;
            
            // Adaptive Formatting
            string format = Math.Abs(maxV - minV) < 1.0 ? "F2" : "F1";

            // Spans under 1 use two decimals, others one. With tickCount 5 and range 0 to 20,
            // labels read 0.0, 4.0, 8.0, 12.0, 16.0 and 20.0 at fifths of the bar height.
            for (int i = 0; i <= tickCount; i++)
            {
                double n = (double)i / tickCount;
                double val = minV + n * (maxV - minV);

                // Calculate position using explicit height to ensure perfect alignment with the gradient color blocks
                double pos = n * barHeight;

                // Check Unit for label
                if (imperial)
                {
                     // Convert from Metric (assumed base) to Imperial
                    if (state.Mode == VisualizationType.Temperature)
                        val = UnitConversions.CToF(val);
                    else if (state.Mode == VisualizationType.HeatFlux)
                        val = val * 0.316998;
                }
                
                // Tick Box (aligned with the bar, outside)
                // Place at the end of the bar (right side)
                double tickW = barHeight * 0.005; 
                
                // Each tick is a thin black quad, 0.5 % of the bar height thick and centered on
                // its level, reaching TickSize out from the bar's right edge; its label starts
                // LabelSpacing past the tick. Imperial documents get values in Fahrenheit or in
                // the Btu/h·ft² flux unit before formatting.
                Point3d pLeft = origin + right * barW + up * (pos - tickW/2);
                Point3d pRight = pLeft + right * tickSize;
                Point3d pRightTop = pRight + up * tickW;
                Point3d pLeftTop = pLeft + up * tickW;
                
                int vIdx = state.LegendMesh.Vertices.Count;
                state.LegendMesh.Vertices.Add(pLeft);
                state.LegendMesh.Vertices.Add(pRight);
                state.LegendMesh.Vertices.Add(pRightTop);
                state.LegendMesh.Vertices.Add(pLeftTop);
                state.LegendMesh.VertexColors.Add(Color.Black);
                state.LegendMesh.VertexColors.Add(Color.Black);
                state.LegendMesh.VertexColors.Add(Color.Black);
                state.LegendMesh.VertexColors.Add(Color.Black);
                state.LegendMesh.Faces.AddFace(vIdx, vIdx + 1, vIdx + 2, vIdx + 3);

                // Text
                Point3d pText = pRight + right * labelSpacing;
                string txt = val.ToString(format); // Use adaptive format
                state.LegendLabels.Add(new Text3d(txt, new Plane(pText, right, up), textH));
            }

            // Title for Temperature/RH
            string title = "";
            // Density never reaches here, so each mode that does gets a title; it sits two text
            // heights above the bar at 1.2 times the tick text size.
            if (state.Mode == VisualizationType.Temperature)
                title = imperial ? "Temp. [°F]" : "Temp. [°C]";
            else if (state.Mode == VisualizationType.RelativeHumidity)
                title = "RH [%]";
            else if (state.Mode == VisualizationType.HeatFlux)
                title = imperial ? "Heat Flux [Btu/h·ft²]" : "Heat Flux [W/m²]";
            
            if (!string.IsNullOrEmpty(title))
            {
                double titleH = textH * 1.2;
                Point3d titlePos = origin + up * (barHeight + textH * 2.0);
                state.LegendLabels.Add(new Text3d(title, new Plane(titlePos, right, up), titleH));

                // Stats Summary (U-Value/Area)
                if (state.Grid != null)
                {
                    // U-Value (W/m2K)
                    double u_val = state.Grid.UValue;
                    string u_unit = "W/m²K";
                    if (imperial)
                    {
                        u_val = u_val * 0.17611; // Btu/hr-ft2-F
                        u_unit = "Btu/h·ft²·°F";
                    }

                    // Area (m2)
                    double area_val = state.Grid.ContactArea;
                    string area_unit = "m²";
                    if (imperial)
                    {
                        area_val = area_val * 10.76391041670972; // ft2
                        area_unit = "ft²";
                    }

                    // U-value with three decimals and area with four, each row 1.5 title heights
                    // above the one below; imperial documents rescale both to the units in their
                    // strings.
                    string uStr = $"U-Value: {u_val:F3} {u_unit}";
                    Point3d uPos = titlePos + up * (titleH * 1.5);
                    state.LegendLabels.Add(new Text3d(uStr, new Plane(uPos, right, up), titleH));

                    string aStr = $"Int. Surf. Area: {area_val:F4} {area_unit}";
                    Point3d aPos = uPos + up * (titleH * 1.5);
                    state.LegendLabels.Add(new Text3d(aStr, new Plane(aPos, right, up), titleH));
                }
            }
        }

        /// <summary>
        /// Maps slice cell (i, j) to a square of side h in the slice plane: for a Z slice i runs
        /// along X and j along Y, for a Y slice along X and Z, for an X slice along Y and Z.
        /// Vertices go counterclockwise in (i, j).
        /// </summary>
        private void AddQuad(Mesh m, Axis axis, double x0, double y0, double z0, int i, int j, double h, Color c)
        {
            Point3d p0, p1, p2, p3;
            if (axis == Axis.Z)
            {
                p0 = new Point3d(x0 + i * h, y0 + j * h, z0);
                p1 = new Point3d(x0 + (i + 1) * h, y0 + j * h, z0);
                p2 = new Point3d(x0 + (i + 1) * h, y0 + (j + 1) * h, z0);
                p3 = new Point3d(x0 + i * h, y0 + (j + 1) * h, z0);
            }
            else if (axis == Axis.Y)
            {
                p0 = new Point3d(x0 + i * h, y0, z0 + j * h);
                p1 = new Point3d(x0 + (i + 1) * h, y0, z0 + j * h);
                p2 = new Point3d(x0 + (i + 1) * h, y0, z0 + (j + 1) * h);
                p3 = new Point3d(x0 + i * h, y0, z0 + (j + 1) * h);
            }
            else // X
            {
                p0 = new Point3d(x0, y0 + i * h, z0 + j * h);
                p1 = new Point3d(x0, y0 + (i + 1) * h, z0 + j * h);
                p2 = new Point3d(x0, y0 + (i + 1) * h, z0 + (j + 1) * h);
                p3 = new Point3d(x0, y0 + i * h, z0 + (j + 1) * h);
            }

            // Each quad gets its own four vertices instead of sharing them with neighbors, so
            // every cell keeps one flat color rather than blending into adjacent cells.
            int vIdx = m.Vertices.Count;
            m.Vertices.Add(p0);
            m.Vertices.Add(p1);
            m.Vertices.Add(p2);
            m.Vertices.Add(p3);

            m.VertexColors.Add(c);
            m.VertexColors.Add(c);
            m.VertexColors.Add(c);
            m.VertexColors.Add(c);

            m.Faces.AddFace(vIdx, vIdx + 1, vIdx + 2, vIdx + 3);
        }

        /// <summary>
        /// Traces isolines over material cells with marching squares, one pass over the slice per
        /// contour level. Values are converted to display units first so levels fall on round
        /// numbers in the units the legend shows.
        /// </summary>
        private void RebuildContours(DocumentState state, SliceData slice, RhinoDoc doc, double x0, double y0, double z0, double h, double minVal, double maxVal)
        {
            state.ContourLines.Clear();
            bool imperial = KoalaUtils.IsImperial(doc);
            double currentMin = minVal;
            double currentMax = maxVal;
            double step = 0;

            // Value function for cell corners
            Func<int, int, double> getVal;
            // Humidity contours always span 0 to 100 and read node humidities directly.
            if (state.Mode == VisualizationType.RelativeHumidity) {
                currentMin = 0;
                currentMax = 100;
                step = 10.0;
                getVal = (i, j) => slice.NodeRh[i, j];
            } else if (state.Mode == VisualizationType.HeatFlux) {
                currentMin = imperial ? minVal * 0.316998 : minVal;
                currentMax = imperial ? maxVal * 0.316998 : maxVal;
                // Flux is stored per cell, so a node's value is the mean of the up to four
                // surrounding cells that lie inside the slice; node (0, 0) uses cell (0, 0) alone.
                getVal = (i, j) => {
                    double sum = 0; int count = 0;
                    void AddFlux(int cx, int cy) {
                        if (cx >= 0 && cx < slice.Nx && cy >= 0 && cy < slice.Ny) {
                            sum += slice.FluxMagnitudes[cx, cy];
                            count++;
                        }
                    }
                    AddFlux(i-1, j-1);
                    AddFlux(i, j-1);
                    AddFlux(i-1, j);
                    AddFlux(i, j);
                    double flux = (count > 0) ? sum / count : 0.0;
                    if (imperial) flux = flux * 0.316998;
                    return flux;
                };
            } else {
                // Temperature, and any other mode reaching here, contours the node temperatures,
                // in Fahrenheit for imperial documents.
                currentMin = imperial ? UnitConversions.CToF(minVal) : minVal;
                currentMax = imperial ? UnitConversions.CToF(maxVal) : maxVal;
                getVal = (i, j) => {
                    double valC = slice.NodeTemperatures[i, j];
                    return imperial ? UnitConversions.CToF(valC) : valC;
                };
            }

            // Levels divide the range into TickCount intervals; a span too small for that falls
            // back to a step of 1.
            int steps = Settings.TickCount; // Reuse TickCount
            if (steps < 2) steps = 2;
            step = (currentMax - currentMin) / steps;
            if (step <= 1e-6) step = 1.0; // Fallback for uniform

            // Round intervals
            double start = Math.Ceiling(currentMin / step) * step;
            // Levels start at the first multiple of step strictly above the minimum and stop below
            // the maximum, so the range ends get no line. With range 2.3 to 17.8 and five
            // intervals the step is 3.1 and levels are 3.1, 6.2, 9.3, 12.4 and 15.5.
            if (start <= currentMin) start += step;

            for (double contour = start; contour < currentMax; contour += step)
            {
                double cVal = contour;
                for (int j = 0; j < slice.Ny; j++)
                {
                    for (int i = 0; i < slice.Nx; i++)
                    {
                        // Only material cells have contours (not empty space)
                        ushort cid = slice.ContentIndices[i, j];
                        // Empty cells and palette entries not flagged IsMaterial are skipped.
                        if (cid == 0 || !slice.Palette[cid - 1].IsMaterial) continue;

                        // Cell corners in mapped values
                        double v00 = getVal(i, j);
                        double v10 = getVal(i+1, j);
                        double v11 = getVal(i+1, j+1);
                        double v01 = getVal(i, j+1);

                        // Bit 1 is the bottom-left corner, 2 bottom-right, 4 top-right and 8
                        // top-left, each set when the corner is at or above the level; 0 and 15
                        // mean the level misses the cell.
                        int config = 0;
                        if (v00 >= cVal) config |= 1;
                        if (v10 >= cVal) config |= 2;
                        if (v11 >= cVal) config |= 4;
                        if (v01 >= cVal) config |= 8;

                        if (config == 0 || config == 15) continue;

                        // Intersections
                        double tb = Math.Abs(v10 - v00) > 1e-6 ? (cVal - v00) / (v10 - v00) : 0.5;
                        // Along each edge, t is where the level crosses between the two corners;
                        // with 10 and 20 at the ends and level 12, t is 0.2. An edge whose ends
                        // differ by at most 1e-6 uses its midpoint.
                        double tr = Math.Abs(v11 - v10) > 1e-6 ? (cVal - v10) / (v11 - v10) : 0.5;
                        double tt = Math.Abs(v11 - v01) > 1e-6 ? (cVal - v01) / (v11 - v01) : 0.5;
                        double tl = Math.Abs(v01 - v00) > 1e-6 ? (cVal - v00) / (v01 - v00) : 0.5;

                        // Turns a cell fraction (lx, ly) into a model point with the same axis
                        // mapping as AddQuad, so contours lie on the slice quads.
                        Point3d Interpolate(double lx, double ly)
                        {
                            if (state.Axis == Axis.Z)
                                return new Point3d(x0 + (i + lx) * h, y0 + (j + ly) * h, z0);
                            else if (state.Axis == Axis.Y)
                                return new Point3d(x0 + (i + lx) * h, y0, z0 + (j + ly) * h);
                            else // X
                                return new Point3d(x0, y0 + (i + lx) * h, z0 + (j + ly) * h);
                        }

                        Point3d pB = Interpolate(tb, 0.0);
                        Point3d pR = Interpolate(1.0, tr);
                        Point3d pT = Interpolate(tt, 1.0);
                        Point3d pL = Interpolate(0.0, tl);

                        // Each corner pattern joins the two crossed edges; the saddle patterns 5
                        // and 10 emit two segments each, pairing edges the same way every time
                        // without sampling the cell center.
                        switch (config)
                        {
                            case 1: state.ContourLines.Add(new Line(pL, pB)); break;
                            case 2: state.ContourLines.Add(new Line(pB, pR)); break;
                            case 3: state.ContourLines.Add(new Line(pL, pR)); break;
                            case 4: state.ContourLines.Add(new Line(pR, pT)); break;
                            case 5: state.ContourLines.Add(new Line(pL, pT)); state.ContourLines.Add(new Line(pB, pR)); break;
                            case 6: state.ContourLines.Add(new Line(pB, pT)); break;
                            case 7: state.ContourLines.Add(new Line(pL, pT)); break;
                            case 8: state.ContourLines.Add(new Line(pL, pT)); break;
                            case 9: state.ContourLines.Add(new Line(pB, pT)); break;
                            case 10: state.ContourLines.Add(new Line(pL, pB)); state.ContourLines.Add(new Line(pR, pT)); break;
                            case 11: state.ContourLines.Add(new Line(pR, pT)); break;
                            case 12: state.ContourLines.Add(new Line(pL, pR)); break;
                            case 13: state.ContourLines.Add(new Line(pB, pR)); break;
                            case 14: state.ContourLines.Add(new Line(pL, pB)); break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the current slice, legend and contours to the document as ordinary objects on a
        /// KoalaSlice layer, created black if missing. It rebuilds first when the cache is stale
        /// but leaves Dirty as it was.
        /// </summary>
        public void BakeToDocument(RhinoDoc doc)
        {
            if (!_states.TryGetValue(doc.RuntimeSerialNumber, out var state)) return;
            if (state.Grid == null) return;

            // Ensure latest mesh and legend
            if (state.Dirty || state.CachedMesh == null)
            {
                RebuildMesh(doc, state);
                RebuildLegend(doc, state);
            }

            // Defines Layer
            string layerName = "KoalaSlice";
            int layerIdx = doc.Layers.Find(layerName, true);
            if (layerIdx < 0)
            {
                var layer = new Rhino.DocObjects.Layer { Name = layerName, Color = System.Drawing.Color.Black };
                layerIdx = doc.Layers.Add(layer);
            }

            // Add Mesh
            var atts = new Rhino.DocObjects.ObjectAttributes();
            atts.LayerIndex = layerIdx;
            // The slice mesh name encodes axis, index and mode; legend, label and contour objects
            // copy these attributes and set their own names.
            atts.Name = $"Koala_Slice_{state.Axis}_{state.SliceIndex}_{state.Mode}";


            if (state.CachedMesh != null && state.CachedMesh.IsValid) doc.Objects.AddMesh(state.CachedMesh, atts);
            
            // Add Legend Mesh
            if (state.LegendMesh != null && state.LegendMesh.IsValid)
            {
                var legendAtts = atts.Duplicate();
                legendAtts.Name = $"Koala_Legend_Base_{state.Mode}";
                doc.Objects.AddMesh(state.LegendMesh, legendAtts);
            }

            // Add Legend Labels
            if (state.LegendLabels != null)
            {
                foreach (var t in state.LegendLabels)
                {
                    if (t == null) continue;
                    var textAtts = atts.Duplicate();
                    textAtts.Name = "Koala_Legend_Text";
                    
                    // Each Text3d becomes a TextEntity on the same plane and height, anchored
                    // bottom-left at the plane origin.
                    var textEntity = new Rhino.Geometry.TextEntity();
                    textEntity.Plane = t.TextPlane;
                    textEntity.PlainText = t.Text;
                    textEntity.TextHeight = t.Height;
                    textEntity.Justification = TextJustification.BottomLeft;
                       
                    doc.Objects.AddText(textEntity, textAtts);
                }
            }

            // Add Contour Lines
            if (state.ContourLines != null && state.ContourLines.Count > 0)
            {
                var lineAtts = atts.Duplicate();
                lineAtts.Name = $"Koala_Contour";
                // Each segment becomes its own line object.
                foreach (var line in state.ContourLines)
                {
                    doc.Objects.AddLine(line, lineAtts);
                }
            }
        }

        /// <summary>
        /// Finds the value range for coloring, legend and contours. Two overrides are used as is;
        /// humidity without overrides is 0 to 100; otherwise heat flux and temperature come from
        /// the data, then a single override replaces its bound. A null grid returns 0 to 100 before
        /// overrides are applied.
        /// </summary>
        private void GetMinMax(DocumentState state, out double min, out double max)
        {
            min = 0; max = 100;
            Settings.GetOverrides(state.Mode, out double? o_min, out double? o_max);
            bool hasMin = o_min.HasValue;
            bool hasMax = o_max.HasValue;

            if (hasMin && hasMax)
            {
                min = o_min.Value;
                max = o_max.Value;
                return;
            }

            if (state.Mode == VisualizationType.RelativeHumidity && !hasMin && !hasMax)
            {
                min = 0;
                max = 100;
                return;
            }

            if (state.Grid == null) return;
            var slice = state.Grid.GetSlice(state.Axis, state.SliceIndex);
            double scanMin = double.MaxValue;
            double scanMax = double.MinValue;
            bool found = false;

            // Always auto-compute if not bounded, but prioritize user overrides fully or partially
            if (state.Mode == VisualizationType.HeatFlux)
            {
                // Only consider material cells (not empty space)
                for (int i = 0; i < slice.Nx; i++)
                    for (int j = 0; j < slice.Ny; j++)
                    {
                        // Flux range counts only material cells; fluxes 3, 8 and 5 give 3 to 8,
                        // and no material cells give 0 to 10.
                        ushort fid = slice.ContentIndices[i, j];
                        if (fid == 0 || !slice.Palette[fid - 1].IsMaterial) continue;
                        double val = slice.FluxMagnitudes[i, j];
                        if (val < scanMin) scanMin = val;
                        if (val > scanMax) scanMax = val;
                        found = true;
                    }
                if (!found) { min = 0; max = 10; }
                else { min = scanMin; max = scanMax; }
            }
            else if (state.Mode == VisualizationType.Temperature)
            {
                // Priority: boundary condition temperatures from palette
                if (state.Grid != null && state.Grid.ContentPalette != null)
                {
                    // Temperature range comes first from boundary-condition temperatures across
                    // the whole grid palette, not just this slice; a spread under 1 is widened by
                    // 0.5 each way, so two 20 degree conditions give 19.5 to 20.5.
                    foreach (var content in state.Grid.ContentPalette)
                    {
                        if (content.IsBoundaryCondition && content.BoundaryCondition != null)
                        {
                            double t = content.BoundaryCondition.Temperature;
                            if (t < scanMin) scanMin = t;
                            if (t > scanMax) scanMax = t;
                            found = true;
                        }
                    }
                }

                if (found)
                {
                    // Expand a too narrow boundary condition range
                    if (Math.Abs(scanMax - scanMin) < 1.0) 
                    {
                         scanMin -= 0.5;
                         scanMax += 0.5;
                    }
                    min = scanMin;
                    max = scanMax;
                }
                else
                {
                    // Fallback to grid extremes (only material cells)
                    for (int i = 0; i < slice.Nx; i++)
                        for (int j = 0; j < slice.Ny; j++)
                        {
                            // Without boundary conditions, the slice's non-empty cells are scanned
                            // using the same four-corner average the cells are colored with; none
                            // gives 0 to 30.
                            if (slice.ContentIndices[i, j] == 0) continue; // Skip empty
                            double val = 0.25 * (
                                slice.NodeTemperatures[i, j] + slice.NodeTemperatures[i + 1, j] +
                                slice.NodeTemperatures[i, j + 1] + slice.NodeTemperatures[i + 1, j + 1]
                            );
                            if (val < scanMin) scanMin = val;
                            if (val > scanMax) scanMax = val;
                            found = true;
                        }
                    if (!found) { min = 0; max = 30; }
                    else { min = scanMin; max = scanMax; }
                }
            }
            else if (state.Mode == VisualizationType.RelativeHumidity)
            {
                // Humidity with one override starts from 0 to 100 before that bound is replaced;
                // Density keeps the 0 to 100 default.
                min = 0;
                max = 100;
            }

            // Apply overrides
            if (hasMin) min = o_min.Value;
            if (hasMax) max = o_max.Value;
            
            // Prevent divide by zero or negative range
            if (Math.Abs(max - min) < 0.001)
            {
                 // A uniform flux of 3 becomes 2.9 to 3.1. Two overrides returned earlier, so
                 // equal overrides are not widened here.
                 min = min - 0.1; 
                 max = max + 0.1;
            }
        }

        /// <summary>
        /// Converts the library's RGB result into an opaque System.Drawing color.
        /// </summary>
        private Color MapColor(double val, double min, double max, Colormap map)
        {
            var rgb = ColorMapper.GetColor(val, min, max, map);
            return Color.FromArgb(rgb.Red, rgb.Green, rgb.Blue);
        }

        /// <summary>
        /// Accepts six hex digits with or without a leading #, e.g. #FF8000 gives 255, 128, 0;
        /// empty, null, other lengths and bad digits all give gray.
        /// </summary>
        private Color ParseColor(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return Color.Gray;
            try
            {
                if (hex.StartsWith("#")) hex = hex.Substring(1);
                if (hex.Length == 6)
                {
                    int r = Convert.ToInt32(hex.Substring(0, 2), 16);
                    int g = Convert.ToInt32(hex.Substring(2, 2), 16);
                    int b = Convert.ToInt32(hex.Substring(4, 2), 16);
                    return Color.FromArgb(r, g, b);
                }
            }
            catch { }
            return Color.Gray;
        }
    }
}
