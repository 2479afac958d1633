using System;
using System.Collections.Generic;

namespace ObteVio
{
    public partial class BranchCmd
    {
        // The cloud batch CallBatchStringer is gathering: its piece payloads and labels (set as it
        // starts), and the per-piece truncation and accepted-without-answer records it sizes.
        // SolveOneAsync, ReportPieceWait and GetPanelGroupNameForPiece read them while the pieces
        // of a batch run.
        private List<string> jsonStrings;
        private IReadOnlyList<string> pieceLabels;
        private Tuple<List<int>, int, List<int>, int>[] truncationInfo;
        private CloudSolveAcceptedNoAnswerException[] acceptedNoAnswerPieces;

        /// <summary>
        /// Panel-group label of a cloud piece for messages and telemetry. Falls back to a 1-based
        /// label, such as "piece 3" for index 2, when labels are missing, too short, or null.
        /// </summary>
        private string GetPanelGroupNameForPiece(int piece)
        {
            return pieceLabels == null || piece >= pieceLabels.Count
                ? $"piece {piece + 1}"
                : pieceLabels[piece] ?? $"piece {piece + 1}";
        }
    }
}
