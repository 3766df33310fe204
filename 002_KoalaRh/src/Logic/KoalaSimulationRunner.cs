/*
 * Runs a thermal simulation of Rhino layer geometry in a fixed order: convert layers to solver
 * volumes, voxelize, solve the thermal field, compute a U-value, then run a Glaser analysis. A
 * single VoxelGrid is created by voxelization and handed to each later phase. The heavy phases run
 * on thread-pool tasks while the method awaits them, and solver messages are posted to the Eto UI
 * thread. Status, log and progress go to three optional callbacks. Cancellation and other errors
 * set a status message and then rethrow.
 */
using System;

using System.Collections.Generic;

using System.Diagnostics;

using System.Linq;

using System.Threading;

using System.Threading.Tasks;

using Rhino;

using KoalaSolver;

using Eto.Forms;



namespace KoalaRh.Logic

{

    /// <summary>

    /// Orchestrates the full simulation pipeline with real-time progress reporting.

    /// </summary>

    public static class KoalaSimulationRunner

    {

        /// <summary>

        /// Runs full simulation: Voxelize → ThermalSolve → UValue → GlaserAnalysis.

        /// Solver progress messages are dispatched to the Eto UI thread.

        /// </summary>

        public static async Task<VoxelGrid?> RunSimulationAsync(

            RhinoDoc doc,

            List<KoalaLayerViewModel> layers,

            double voxelSizeMeters,

            Action<string>? statusCallback,

            Action<string>? logCallback,

            Action<int>? progressCallback,

            CancellationToken cancellationToken = default)

        {

            // A null document returns null before any callback fires, so the caller sees no status
            // change.
            if (doc == null) return null;

            var totalSw = Stopwatch.StartNew();

            // This is restarted after each logged phase, so each log line shows only that phase's
            // time.
            var phaseSw = Stopwatch.StartNew();



            statusCallback?.Invoke("Starting simulation...");

            progressCallback?.Invoke(0);



            try

            {

                // ── Phase 1: Convert Rhino geometry ──

                progressCallback?.Invoke(5);

                statusCallback?.Invoke("Converting geometry...");

                // The delay is cancellable, so an already-cancelled token throws
                // OperationCanceledException here before any conversion work starts.
                await Task.Delay(50, cancellationToken);



                // This is the factor from model units to meters; a model in millimeters gives
                // 0.001.
                double unitScale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);



                // These counts come from the layer list, not from the converted volumes, and are
                // used only in the log line below.
                var materialLayers = layers.Where(l => l.AssignedMaterial.HasValue).Count();

                var boundaryLayers = layers.Where(l => l.AssignedBoundary != null).Count();



                var volumes = RhinoToKoalaConverter.Convert(doc, layers, unitScale);

                progressCallback?.Invoke(15);



                // Empty input is not an error: the method sets a status and returns null, and
                // progress stays at 15.
                if (volumes.Count == 0)

                {

                    statusCallback?.Invoke("No volumes found. Check layer assignments.");

                    return null;

                }



                logCallback?.Invoke($"Found {volumes.Count} volumes ({materialLayers} materials, {boundaryLayers} boundaries) in {phaseSw.ElapsedMilliseconds}ms");

                phaseSw.Restart();



                // ── Phase 2: Voxelize ──

                progressCallback?.Invoke(20);

                statusCallback?.Invoke("Voxelizing...");



                VoxelGrid? grid = null;

                // Solver progress messages are marshalled to the UI thread

                Action<string> internalProgress = msg =>

                {

                    // AsyncInvoke queues the message without blocking the solver thread, and
                    // logCallback is null-checked when the message runs on the UI thread.
                    Application.Instance.AsyncInvoke(() => logCallback?.Invoke(msg));

                };



                await Task.Run(() =>

                {

                    // grid is assigned inside the lambda. An exception thrown here propagates
                    // through the await to the catch blocks.
                    grid = Solver3D.Voxelize(volumes, voxelSizeMeters, internalProgress, cancellationToken);

                }, cancellationToken);



                progressCallback?.Invoke(40);

                // The first dimension is cast to long before multiplying, so 2000×2000×1000 =
                // 4,000,000,000 voxels does not overflow int.
                long totalVoxels = (long)grid!.Nx * grid.Ny * grid.Nz;

                logCallback?.Invoke($"Grid: {grid.Nx}×{grid.Ny}×{grid.Nz} ({totalVoxels:N0} voxels) in {phaseSw.ElapsedMilliseconds}ms");

                phaseSw.Restart();



                // ── Phase 3: Thermal solve ──

                progressCallback?.Invoke(45);

                statusCallback?.Invoke("Solving thermal field...");



                await Task.Run(() =>

                {

                    // No result is captured here, so the U-value and Glaser phases depend on
                    // whatever this call leaves in the grid. They must therefore run after it.
                    Solver3D.SolveThermal(grid, internalProgress, cancellationToken);

                }, cancellationToken);



                progressCallback?.Invoke(70);

                logCallback?.Invoke($"Thermal solve completed in {phaseSw.ElapsedMilliseconds}ms");

                phaseSw.Restart();



                // ── Phase 4: U-Value ──

                progressCallback?.Invoke(72);

                statusCallback?.Invoke("Calculating U-Value...");



                await Task.Run(() =>

                {

                    grid.UValue = Solver3D.CalculateUValue(grid);

                }, cancellationToken);



                progressCallback?.Invoke(75);



                // ── Unit-system-aware U-value display ──

                bool useImperial = KoalaUtils.IsImperial(doc);

                // Only the logged values are converted, and the grid keeps SI values. For example,
                // 0.25 W/m²K displays as 0.044 Btu/h·ft²·°F, and 10.764 converts m² to ft².
                double displayU = useImperial ? grid.UValue * 0.17611 : grid.UValue;

                string displayUUnit = useImperial ? "Btu/h·ft²·°F" : "W/m²K";

                double displayContactArea = useImperial ? grid.ContactArea * 10.76391041670972 : grid.ContactArea;

                string displayAreaUnit = useImperial ? "ft²" : "m²";

                string rUnit = useImperial ? "ft²·°F·h/Btu" : "m²K/W";



                // Helper: convert RSI value from SI (m²K/W) to display unit

                double ConvertRsi(double rsi) => useImperial ? rsi * 5.67826 : rsi;



                // A null or empty list falls back to "Rsi=?" because null?.Count > 0 is false. In
                // imperial mode an Rsi of 0.13 logs as 0.74.
                string bcInStr = grid.BcsIn?.Count > 0

                    ? "Rsi: " + string.Join(", ", grid.BcsIn.Select(bc =>

                        $"{ConvertRsi(bc.SurfaceResistance):F2} {rUnit} ({bc.Name})"))

                    : "Rsi=?";

                string bcOutStr = grid.BcsOut?.Count > 0

                    ? "Rse: " + string.Join(", ", grid.BcsOut.Select(bc =>

                        $"{ConvertRsi(bc.SurfaceResistance):F2} {rUnit} ({bc.Name})"))

                    : "Rse=?";



                logCallback?.Invoke($"U-Value: {displayU:F3} {displayUUnit} | Area: {displayContactArea:F4} {displayAreaUnit} | {bcInStr} | {bcOutStr}");

                // This restart discards the U-value phase's time, which is never logged.
                phaseSw.Restart();



                // ── Phase 5: Glaser ──

                progressCallback?.Invoke(78);

                statusCallback?.Invoke("Running Glaser analysis...");



                await Task.Run(() =>

                {

                    Solver3D.SolveGlaser3D(grid, internalProgress, cancellationToken);

                }, cancellationToken);



                progressCallback?.Invoke(90);

                logCallback?.Invoke($"Glaser analysis completed in {phaseSw.ElapsedMilliseconds}ms");

                // This status is reported just before the grid is returned; the method itself
                // draws nothing.
                progressCallback?.Invoke(95);

                statusCallback?.Invoke("Rendering results...");



                // ── Phase 6: Done ──

                totalSw.Stop();

                double total = totalSw.Elapsed.TotalSeconds;



                statusCallback?.Invoke($"Simulation complete ({total:F1}s)");

                progressCallback?.Invoke(100);



                return grid;

            }

            catch (OperationCanceledException)

            {

                totalSw.Stop();

                statusCallback?.Invoke("Simulation cancelled.");

                // The status is set first, then the rethrow lets the caller see the cancellation
                // instead of a null result.
                throw;

            }

            catch (Exception ex)

            {

                totalSw.Stop();

                statusCallback?.Invoke($"Error: {ex.Message}");

                // The full exception text, including its stack trace, goes to the Rhino command
                // line, while the status shows only the message.
                RhinoApp.WriteLine($"{ex}");

                throw;

            }

        }

    }

}
