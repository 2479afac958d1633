// Validation entry point: LEAFHORIZONMATHDEMO.
//
// Emits 11 `HorizonProfileCalculator` probe outputs to
// $env:TEMP/leafhorizonmath_probes.json. JSON array. Each probe carries
// "name" and "mode" plus either
//     "actual": [<HorizonSample>, ...]  -- list probes (generate_*)
//   OR
//     "is_below": <bool>                -- bool probes (sun_*)

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// Validation entry from within AutoCAD:
    ///     LEAFHORIZONMATHDEMO
    /// Runs HorizonProfileCalculator (Generate + IsSunBelowHorizon) across an
    /// 11-case probe surface and emits the outputs as JSON to
    /// $env:TEMP/leafhorizonmath_probes.json. Probes are list-probes (Generate)
    /// or bool-probes (IsSunBelowHorizon). No UI side effects; outputs
    /// go to debug file + cmdline summary.
    /// </summary>
    public class HorizonMathDemoCommand
    {
        /// <summary>
        /// Emit probe outputs of HorizonProfileCalculator's Generate
        /// + IsSunBelowHorizon across an 11-case matrix and write them as JSON
        /// to $env:TEMP/leafhorizonmath_probes.json.
        ///
        /// Probe coverage: 5 generate (flat / peak / ramp / observer-height /
        /// coarse-step) + 6 sun-query (null / empty / wrap / interp / below / above).
        /// </summary>
        [CommandMethod("LEAFHORIZONMATHDEMO")]
        public void LeafHorizonMathDemoCommand()
        {
            // With no active document, ed is null and every message below is skipped, but the JSON
            // file is still written.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;
            try
            {
                var probes = new List<object>();

                // Probe 1: flat terrain = 5x5 grid at 100 spanning 40 units.
                //           Site centre (20, 20). Observer height 0,
                //           10 deg azimuth step, 1 unit ray step.
                {
                    // A 5x5 grid over 0..40 in X and Y puts the nodes 10 units apart, so (20, 20)
                    // is the centre node; the last argument is passed as 1.0 where the calculator
                    // reads MetersPerUnit.
                    var interpTerrain = new TerrainGridInterpolator(
                        Enumerable.Repeat(100.0, 25).ToArray(), 5, 5,
                        0.0, 40.0, 0.0, 40.0, 1.0);
                    var profile = HorizonProfileCalculator.Generate(interpTerrain, 20.0, 20.0,
                        observerHeightM: 0.0, azimuthStepDeg: 10.0);
                    // The observerHeight field holds 10.0 even though this run used an observer
                    // height of 0; it only labels the JSON and never feeds the calculation.
                    probes.Add(new { name = "generate_flat", mode = "generate_flat",
                                     observerHeight = 10.0, actual = profile });
                }

                // Probe 2: peak = 5x5 zero grid with a 40 rise at index 14.
                //           Site centre (20, 20). Observer height 0,
                //           10 deg azimuth step.
                {
                    var arr = new double[25];
                    // With rows of 5, index 14 is row 2, column 4, the node at x = 40 on the
                    // centre row, 20 units east of the site; expectedPeakAz = 90 records that
                    // bearing.
                    arr[14] = 40.0;
                    var interpTerrain = new TerrainGridInterpolator(arr, 5, 5,
                        0.0, 40.0, 0.0, 40.0, 1.0);
                    var profile = HorizonProfileCalculator.Generate(interpTerrain, 20.0, 20.0,
                        observerHeightM: 0.0, azimuthStepDeg: 10.0);
                    probes.Add(new { name = "generate_peak", mode = "generate_peak",
                                     observerHeight = 10.0, expectedPeakAz = 90.0,
                                     actual = profile });
                }

                // Probe 3: ramp Z = 20 at column 0 falling to Z = 0 at column 4.
                //           Site centre (20, 20). Observer height 0,
                //           10 deg azimuth step.
                {
                    var arr = new double[25];
                    for (int r = 0; r < 5; r++)
                    {
                        for (int c = 0; c < 5; c++)
                        {
                            // The value falls 5 per column: column 0 is 20, column 2 (the site) is
                            // 10, and column 4 is 0, so the ground rises to the west and falls to
                            // the east.
                            arr[r * 5 + c] = (4 - c) * 5.0;
                        }
                    }
                    var interpTerrain = new TerrainGridInterpolator(arr, 5, 5,
                        0.0, 40.0, 0.0, 40.0, 1.0);
                    var profile = HorizonProfileCalculator.Generate(interpTerrain, 20.0, 20.0,
                        observerHeightM: 0.0, azimuthStepDeg: 10.0);
                    probes.Add(new { name = "generate_ramp", mode = "generate_ramp",
                                     observerHeight = 10.0, actual = profile });
                }

                // Probe 4: observer height test. Site centre (20, 20),
                //           terrain flat at 0.0 with a 40 rise at index 14.
                //           Generate with observer height 0 and observer
                //           height 10, 10 deg azimuth step.
                {
                    var arr = Enumerable.Repeat(0.0, 25).ToArray();
                    arr[14] = 40.0;
                    var interpTerrain = new TerrainGridInterpolator(arr, 5, 5,
                        0.0, 40.0, 0.0, 40.0, 1.0);
                    // The same terrain is profiled at two eye heights. Raising the eye lowers
                    // every elevation angle, because dz shrinks by the added height.
                    var pZero = HorizonProfileCalculator.Generate(interpTerrain, 20.0, 20.0, observerHeightM: 0.0, azimuthStepDeg: 10.0);
                    var pTen = HorizonProfileCalculator.Generate(interpTerrain, 20.0, 20.0, observerHeightM: 10.0, azimuthStepDeg: 10.0);
                    // Only the peak of the zero-height run is kept, for comparison with the full
                    // ten-metre profile.
                    double maxZero = pZero.Select(s => s.ElevationDeg).Max();
                    probes.Add(new { name = "generate_observer_raised", mode = "generate_observer_raised",
                                     observerHeight = 10.0, observer0PeakElev = maxZero,
                                     actual = pTen });
                }

                // Probe 5: coarse azimuth step test. Site centre (20, 20) flat
                //           at 50. Generate with azimuthStepDeg = 30.0.
                //           Expected result length == 12 (360 / 30 = 12)
                //           and result[i].AzimuthDeg == i * 30.0.
                {
                    var interpTerrain = new TerrainGridInterpolator(
                        Enumerable.Repeat(50.0, 25).ToArray(), 5, 5,
                        0.0, 40.0, 0.0, 40.0, 1.0);
                    // A 30-degree step gives Math.Round(360 / 30) = 12 samples at azimuths 0, 30,
                    // ..., 330.
                    var profile = HorizonProfileCalculator.Generate(interpTerrain, 20.0, 20.0,
                        observerHeightM: 0.0, azimuthStepDeg: 30.0);
                    probes.Add(new { name = "generate_coarse_step", mode = "generate_coarse_step",
                                     step = 30.0, actual = profile });
                }

                // Sun-query probes: 4-row profile with known elevations
                // at each of 4 azimuths.

                var sunProfile = new List<HorizonSample>
                {
                    new HorizonSample { AzimuthDeg = 0.0,   ElevationDeg = 10.0 },
                    new HorizonSample { AzimuthDeg = 90.0,  ElevationDeg = 20.0 },
                    new HorizonSample { AzimuthDeg = 180.0, ElevationDeg = 30.0 },
                    new HorizonSample { AzimuthDeg = 270.0, ElevationDeg = 40.0 },
                };

                // Probe 6: null profile -> IsSunBelowHorizon returns false (I8).
                {
                    // A typed null is kept only so the JSON shows "profile": null; the call itself
                    // passes a literal null.
                    List<HorizonSample> nullProfile = null;
                    bool result = HorizonProfileCalculator.IsSunBelowHorizon(null, sunAzimuthDeg: 45.0, sunElevationDeg: 5.0);
                    probes.Add(new { name = "sun_null", mode = "sun_null", profile = nullProfile,
                                     sunAz = 45.0, sunEl = 5.0, is_below = result });
                }

                // Probe 7: empty profile -> IsSunBelowHorizon returns false (I9).
                {
                    bool result = HorizonProfileCalculator.IsSunBelowHorizon(new List<HorizonSample>(), sunAzimuthDeg: 45.0, sunElevationDeg: 5.0);
                    probes.Add(new { name = "sun_empty", mode = "sun_empty", profile = new List<HorizonSample>(),
                                     sunAz = 45.0, sunEl = 5.0, is_below = result });
                }

                // Probe 8: azimuth wraparound test (Az=720 + Az=0 agree per I10).
                {
                    // 720 % 360 is 0, so both calls must land on the same sample, index 0, at 10
                    // deg; with 5 deg of sun elevation, both should report below.
                    bool isBelowWrap = HorizonProfileCalculator.IsSunBelowHorizon(sunProfile,
                        sunAzimuthDeg: 720.0, sunElevationDeg: 5.0);
                    bool isBelowOrig = HorizonProfileCalculator.IsSunBelowHorizon(sunProfile,
                        sunAzimuthDeg: 0.0, sunElevationDeg: 5.0);
                    probes.Add(new { name = "sun_wrap", mode = "sun_wrap", profile = sunProfile,
                                     sunAz = 720.0, sunEl = 5.0,
                                     isBelowOrig = isBelowOrig, isBelowWrap = isBelowWrap });
                }

                // Probe 9: linear-interp test. Sun Az=45 (midway between 0
                //           and 90), El=14.99, just below the interpolated
                //           15 deg horizon at that azimuth.
                {
                    double sunAz = 45.0;
                    int n = sunProfile.Count;
                    // This repeats IsSunBelowHorizon's own index arithmetic, so the JSON shows the
                    // intermediate values. Here position = 45 / 90 = 0.5, the indices are 0 and 1,
                    // and the interpolated value is 0.5 * 10 + 0.5 * 20 = 15.
                    double stepDeg = 360.0 / n;
                    double position = sunAz / stepDeg;
                    int index0 = (int)Math.Floor(position) % n;
                    int index1 = (index0 + 1) % n;
                    double fraction = position - Math.Floor(position);
                    double interpolatedElev = (1.0 - fraction) * sunProfile[index0].ElevationDeg
                                            + fraction * sunProfile[index1].ElevationDeg;
                    // 14.99 sits just under the interpolated 15, so the strict "<" comparison must
                    // return true.
                    bool below = HorizonProfileCalculator.IsSunBelowHorizon(sunProfile, sunAz, 14.99);
                    probes.Add(new { name = "sun_interp", mode = "sun_interp", profile = sunProfile,
                                     sunAz = sunAz, sunEl = 14.99,
                                     interp_index0 = index0, interp_index1 = index1,
                                     interp_fraction = fraction, interp_value = interpolatedElev,
                                     is_below = below });
                }

                // Probe 10: below-isolated test. Sun Az=180 El=1.0 (well
                //           below the 30-deg elevation at that azimuth).
                {
                    bool below = HorizonProfileCalculator.IsSunBelowHorizon(sunProfile, 180.0, 1.0);
                    probes.Add(new { name = "sun_below", mode = "sun_below", profile = sunProfile,
                                     sunAz = 180.0, sunEl = 1.0,
                                     is_below = below });
                }

                // Probe 11: above-isolated test. Sun Az=0 El=45.0 (well
                //           above the 10-deg elevation at that azimuth).
                {
                    bool below = HorizonProfileCalculator.IsSunBelowHorizon(sunProfile, 0.0, 45.0);
                    probes.Add(new { name = "sun_above", mode = "sun_above", profile = sunProfile,
                                     sunAz = 0.0, sunEl = 45.0,
                                     is_below = below });
                }

                string json = JsonConvert.SerializeObject(probes, Formatting.Indented);
                string tempPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"),
                    "leafhorizonmath_probes.json");
                File.WriteAllText(tempPath, json);

                ed?.WriteMessage($"\nLEAFHORIZONMATHDEMO: emitted {probes.Count} HorizonProfileCalculator probes to {tempPath}");
                ed?.WriteMessage("\n  Invariants: I1 length / I2 az-grid / I3 non-neg / I4 flat=0 / I5 peak-location / I6 observer-height / I7 coarse-step / I8 null->false / I9 empty->false / I10 az wraparound / I11 linear interp / I12 sun below -> true / I13 sun above -> false / I14 py-reimpl IsSunBelowHorizon byte-exact.");
            }
            catch (System.Exception ex)
            {
                // The error prefix reads LEAFHORIZONDEMO, not the command name, so search logs for
                // that text.
                ed?.WriteMessage($"\nLEAFHORIZONDEMO error: {ex.Message}");
            }
        }
    }
}
