/*
 * Pairs a group's matrix JSON text with optional group JSON text; neither can change after
 * construction.
 */
#nullable enable
namespace ObteVio
{
    public sealed class GroupRecordText
    {
        public GroupRecordText(string matrixJson, string? groupJson)
        {
            this.MatrixJson = matrixJson;
            GroupJson = groupJson;
        }

        public string MatrixJson { get; }
        public string? GroupJson { get; }
    }
}
