using System;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace ObteVio
{
    /// <summary>
    /// LEAFIMPORTLANDXMLDEMO — temporary dev/test command that exercises
    /// <see cref="TerrainImporter.ParseLandXmlPoints"/> against four
    /// representative LandXML fixtures covering the parser's edge cases
    /// (no-ns basic, with-ns root, malformed lines, and document-order
    /// preservation).
    ///
    /// Per-fixture point counts go to the command line, and a full
    /// per-point dump goes to a temp CSV file with a
    /// <c>Fixture,PointIndex,X,Y,Z</c> header, inspection-ready with Excel.
    ///
    /// Pure-parser tests — no Transaction, no terrain persistence, no
    /// drawing modifications.
    /// </summary>
    public class LandXmlImportDemoCommand
    {
        // -------------------------------------------------------------------
        // Fixture 1: basic no-namespace TIN, 4 points
        // -------------------------------------------------------------------
        // Tests the zero-namespace path — element references use bare local
        // names (LandXML/Surfaces/Surface/Definition/Pnts/P).
        private const string Fixture1Xml =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
            "<LandXML>\r\n" +
            "  <Surfaces>\r\n" +
            "    <Surface name=\"demo\">\r\n" +
            "      <Definition surfType=\"TIN\">\r\n" +
            "        <Pnts>\r\n" +
            "          <P id=\"1\">0 0 100</P>\r\n" +
            "          <P id=\"2\">10 0 101</P>\r\n" +
            "          <P id=\"3\">10 10 102</P>\r\n" +
            "          <P id=\"4\">0 10 103</P>\r\n" +
            "        </Pnts>\r\n" +
            "      </Definition>\r\n" +
            "    </Surface>\r\n" +
            "  </Surfaces>\r\n" +
            "</LandXML>";

        // -------------------------------------------------------------------
        // Fixture 2: same 4-point content, with the LandXML 1.2 namespace
        // declared at the root.
        // -------------------------------------------------------------------
        // A namespaced doc and a non-namespaced doc are expected to yield
        // identical parser output.
        private const string Fixture2Xml =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
            "<LandXML xmlns=\"http://www.landxml.org/schema/LandXML-1.2\">\r\n" +
            "  <Surfaces>\r\n" +
            "    <Surface name=\"demo\">\r\n" +
            "      <Definition surfType=\"TIN\">\r\n" +
            "        <Pnts>\r\n" +
            "          <P id=\"1\">0 0 100</P>\r\n" +
            "          <P id=\"2\">10 0 101</P>\r\n" +
            "          <P id=\"3\">10 10 102</P>\r\n" +
            "          <P id=\"4\">0 10 103</P>\r\n" +
            "        </Pnts>\r\n" +
            "      </Definition>\r\n" +
            "    </Surface>\r\n" +
            "  </Surfaces>\r\n" +
            "</LandXML>";

        // -------------------------------------------------------------------
        // Fixture 3: bad-line edge cases — an empty element, a 2-field
        //            line, and a non-numeric line, surrounded by two valid
        //            3-field lines.
        // -------------------------------------------------------------------
        // Tests the per-line skip path.
        // Expected: 2 valid points (the (2,1,50) and (5,4,60) lines).
        private const string Fixture3Xml =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
            "<LandXML>\r\n" +
            "  <Surfaces>\r\n" +
            "    <Surface name=\"bad\">\r\n" +
            "      <Definition surfType=\"TIN\">\r\n" +
            "        <Pnts>\r\n" +
            "          <P id=\"1\">2 1 50</P>\r\n" +
            "          <P id=\"2\"></P>\r\n" +
            "          <P id=\"3\">1 2</P>\r\n" +
            "          <P id=\"4\">foo bar baz</P>\r\n" +
            "          <P id=\"5\">5 4 60</P>\r\n" +
            "        </Pnts>\r\n" +
            "      </Definition>\r\n" +
            "    </Surface>\r\n" +
            "  </Surfaces>\r\n" +
            "</LandXML>";

        // -------------------------------------------------------------------
        // Fixture 4: document-order check — 5 non-monotonic points.
        // -------------------------------------------------------------------
        // Tests that the parser preserves document order rather than
        // sorting.
        private const string Fixture4Xml =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
            "<LandXML>\r\n" +
            "  <Surfaces>\r\n" +
            "    <Surface name=\"order\">\r\n" +
            "      <Definition surfType=\"TIN\">\r\n" +
            "        <Pnts>\r\n" +
            "          <P id=\"1\">0 0 0</P>\r\n" +
            "          <P id=\"2\">5 0 5</P>\r\n" +
            "          <P id=\"3\">5 5 10</P>\r\n" +
            "          <P id=\"4\">0 5 15</P>\r\n" +
            "          <P id=\"5\">2.5 2.5 20</P>\r\n" +
            "        </Pnts>\r\n" +
            "      </Definition>\r\n" +
            "    </Surface>\r\n" +
            "  </Surfaces>\r\n" +
            "</LandXML>";

        [CommandMethod("LEAFIMPORTLANDXMLDEMO")]
        public void LeafImportLandXmlDemoCommand()
        {
            // This demo only parses strings in memory, so only the editor is needed and the
            // drawing is never opened for write.
            Editor ed = Application.DocumentManager.MdiActiveDocument.Editor;

            try
            {
                // -- 1. Run all four fixtures through the parser. -----------
                var fixtures = new[]
                {
                    ("F1_BASIC_NO_NS",     Fixture1Xml),
                    ("F2_WITH_NAMESPACE", Fixture2Xml),
                    ("F3_BAD_LINES",      Fixture3Xml),
                    ("F4_ORDER",           Fixture4Xml),
                };

                // The invariant culture makes the CSV use dots for decimals whatever the machine's
                // locale.
                var inv = CultureInfo.InvariantCulture;
                var sb  = new StringBuilder();
                sb.AppendLine("Fixture,PointIndex,X,Y,Z");
                int sumPoints = 0;
                var countsList = new System.Collections.Generic.List<(string name, int count)>();
                foreach (var f in fixtures)
                {
                    string fname = f.Item1;
                    string xml   = f.Item2;

                    // Each fixture is parsed on its own, so a bad fixture shows up in its own row
                    // count.
                    var pts = TerrainImporter.ParseLandXmlPoints(xml);
                    // The index i is the parser's output position, so rows listed in document
                    // order show that no sorting took place.
                    for (int i = 0; i < pts.Count; i++)
                    {
                        var p = pts[i];
                        // Format "R" writes doubles that round-trip exactly, so the parsed
                        // coordinates can be compared with the fixture text digit for digit.
                        sb.AppendLine(String.Join(",", new[]
                        {
                            fname,
                            i.ToString(inv),
                            p.X.ToString("R", inv),
                            p.Y.ToString("R", inv),
                            p.Z.ToString("R", inv),
                        }));
                    }
                    countsList.Add((fname, pts.Count));
                    sumPoints += pts.Count;
                }

                // -- 2. Write the merged CSV to %TEMP%. ---------------------
                string tempPath = Path.Combine(
                    Path.GetTempPath(), "leafimportlandxml_demo.csv");
                // UTF-8 without a BOM keeps the header's first cell reading exactly "Fixture".
                File.WriteAllText(tempPath, sb.ToString(),
                    new UTF8Encoding(false));
                // The size is read back from disk, so the reported byte count reflects the file
                // that was actually written.
                var info = new FileInfo(tempPath);

                // -- 3. Headline + per-fixture line on the command line. ----
                ed.WriteMessage(
                    $"\nLEAFIMPORTLANDXMLDEMO -- wrote {info.Length} bytes " +
                    $"to {tempPath} ({sumPoints} parsed points across " +
                    $"{fixtures.Length} XML fixtures).");

                foreach (var c in countsList)
                    ed.WriteMessage(
                        $"\n  [{c.name}] {c.count} points parsed");

                // These labels are printed only as reminders; this command checks none of them and
                // just reports counts.
                ed.WriteMessage(
                    "\n  Invariants: POINT_COUNT / XYZ_ORDER / NAMESPACE_STRIP / " +
                    "BAD_LINE_SKIP / DOC_ORDER / EXACT_COORDINATES.");
            }
            catch (System.Exception ex)
            {
                ed.WriteMessage("\nLEAFIMPORTLANDXMLDEMO error: " + ex.Message);
            }
        }
    }
}
