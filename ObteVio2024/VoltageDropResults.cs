/*
 * Groups the outputs of a voltage-drop sizing check into one object whose every property, numeric
 * values included, is a string, so any arithmetic on them needs parsing first.
 */
namespace ObteVio
{
    public class VoltageDropResults
    {
        public string vdPercentage { get; set; }
        public string LMax { get; set; }
        public string sizeAWG { get; set; }
        public string sizeCmil { get; set; }
        public string resistance { get; set; }
        public string currentCarryingCapacity { get; set; }
        public string suggestedResult { get; set; }
        public string totalDerate { get; set; }
        public string material { get; set; }
        public string cableType { get; set; }
        public string installationMethod { get; set; }
    }
}
