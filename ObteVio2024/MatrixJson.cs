using System;
using System.Collections.Generic;
using System.Linq;

namespace ObteVio
{
    #region OVERRIDE PANELS JSON
    /// <summary>
    /// Serializable panel matrix for one drawing, with optional subgrid data that stays null unless
    /// multi-subgrid inverters set it.
    /// </summary>
    public class MatrixJson
    {

        public MatrixJson()
        {
            this.Rows = new List<PanelRowJson>();
            this.Sequences = new List<int>();
            this.Dwgname = "";
            this.Modify = new List<int>();
            this.GridBreakRows = null;
            this.GridBreakCols = null;
            this.SubGrids = null;
            this.BridgeConnections = null;
        }
        public string Dwgname { get; set; }
        public List<int> Sequences { get; set; }
        public List<PanelRowJson> Rows { get; set; }
        public List<int> Modify { get; set; } // original JSON object has no member Modify.
        public List<int> GridBreakRows { get; set; } // grid breaks for multi-subgrid inverters
        public List<int> GridBreakCols { get; set; } // grid breaks for multi-subgrid inverters
        public List<SubGridInfo> SubGrids { get; set; } // sub-grid metadata for multi-subgrid inverters
        public List<BridgeConnection> BridgeConnections { get; set; } // explicit bridge connections for multi-subgrid inverters
        // Optimized serpentine sequence lengths from the C# solver (panels-per-string per run).
        public List<int> SolvedSequenceLengths { get; set; }
        // Suggested per-MPPT target (avg).
        public int SolvedPanelsPerString { get; set; }
        /// <summary>
        /// Joins sequence values with commas, with no spaces; an empty list gives an empty string.
        /// </summary>
        public string SequenceString()
        {
            string sequences = "";
            foreach(int seq in Sequences)
            {
                if (sequences == "") sequences = string.Format("{0}", seq);
                else sequences += string.Format(",{0}", seq);
            }
            return sequences;
        }
        /// <summary>
        /// Returns the first panel whose Id matches the handle ignoring case, or null; assumes
        /// every panel has a non-null Id.
        /// </summary>
        public PanelJson GetPanel(string handle)
        {
            foreach (PanelRowJson row in Rows)
            {
                foreach (PanelJson panel in row.Panels)
                {
                    if (panel.Id.Equals(handle, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return panel;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Count of panels currently listed in the matrix rows. Used by Autofill to
        /// evaluate derate loss over the actual number of panels in the inverter/MPPT,
        /// which can exceed the simulator's baseline when an existing sub-minimum
        /// contiguous run keeps its slots out of the pool.
        /// </summary>
        public int MatrixSize()
        {
            // Rows whose Panels list is null are skipped rather than counted.
            var total = 0;
            foreach (var row in Rows)
            {
                if (row.Panels != null) total += row.Panels.Count;
            }
            return total;
        }

    }

    public class PanelRowJson
    {
        public List<PanelJson> Panels { get; set; }
        public PanelRowJson()
        {
            this.Panels = new List<PanelJson>();
        }
    }

    /// <summary>
    /// Defaults mark a panel as NA with no sequence and no string input.
    /// </summary>
    public class PanelJson
    {
        public int Code { get; set; }  //-1 = NA, 0 = Missing, 1 = Installed, 2 = MLPE, 3 = Manual
        public string Id { get; set; }

        public int Seq { get; set; } // -1 = Unassigned
        public int InverterId { get; set; } // Not really used
        public int StringInputNumber { get; set; } // 0 = Unassigned
        public double X { get; set; }
        public double Y { get; set; }
        public double Angle { get; set; }
        public PanelJson()
        {
            this.Code = -1;
            this.Id = "";
            // The constructor sets Seq to 0, not to the -1 Unassigned marker.
            this.Seq = 0;
            this.InverterId = -1;
            this.StringInputNumber = 0;
        }


    }
    #endregion


    public class SubGridInfo
    {
        public int Id { get; set; }
        public int RowStart { get; set; }
        public int RowEnd { get; set; }
        public int ColStart { get; set; }
        public int ColEnd { get; set; }
        public int PanelCount { get; set; }
        // Cells that actually belong to this subgrid after shading tainting.
        // When non-null, the exported matrix emits only these (row, col) cells instead
        // of walking the full Row/Col range — needed because shading tainting can leave
        // gaps and exclude cells that fall outside the rectangular bounding box.
        public List<int[]> Cells { get; set; } = null;
        /// <summary>
        /// Cells is left null so the exported matrix walks the full row and column range by
        /// default.
        /// </summary>
        public SubGridInfo()
        {
            this.Id = 0;
            this.RowStart = 0;
            this.RowEnd = 0;
            this.ColStart = 0;
            this.ColEnd = 0;
            this.PanelCount = 0;
            this.Cells = null;
        }

    }


    /// <summary>
    /// One explicit link from a cell in one subgrid to a cell in another; all zeros until set.
    /// </summary>
    public class BridgeConnection
    {
        public int FromSubgrid { get; set; }
        public int FromRow { get; set; }
        public int FromCol { get; set; }
        public int ToSubgrid { get; set; }
        public int ToRow { get; set; }
        public int ToCol { get; set; }
        public BridgeConnection()
        {
            this.FromSubgrid = 0;
            this.FromRow = 0;
            this.FromCol = 0;
            this.ToSubgrid = 0;
            this.ToRow = 0;
            this.ToCol = 0;
        }

    }

}
