/*
 * Copies a PerformanceMetrics instance into a parallel set of properties, one per counter. The
 * constructor is the only place values arrive, so later changes to the source counters are not
 * reflected here. Under Newtonsoft.Json's default settings, a serialized instance uses these
 * property names as its keys, exactly as written. Most of them are capitalised, but numExtremes,
 * numPanels, matrixSizeX, matrixSizeY, numEmptyPanels and surfaceAreaScore keep a lowercase first
 * letter.
 */
using Newtonsoft.Json;


namespace Stringer
{
    public class MetricsJson
    {
        public int OuterZ { get; set; }
        public int OuterM { get; set; }
        public int OuterI { get; set; }
        public int MiniCall { get; set; }
        public int ZEnd0 { get; set; }
        public int ZEnd1 { get; set; }
        public int ZEnd2 { get; set; }
        public int OverwriteSol { get; set; }
        /// <summary>
        /// SolScore is the one double here; every other numeric property is an int.
        /// </summary>
        public double SolScore { get; set; }
        public int UpScore { get; set; }
        /// <summary>
        /// The empty default is overwritten in the constructor by data.timeElapsed, so this ends up
        /// null if the source holds null.
        /// </summary>
        public string TimeElapsed { get; set; } = "";
        public int DoneCheckMainCounter { get; set; }
        public int numExtremes { get; set; }
        public int numPanels { get; set; }
        public int matrixSizeX { get; set; }
        public int matrixSizeY { get; set; }
        public int numEmptyPanels { get; set; }
        public int surfaceAreaScore { get; set; }
        public int ZzSup { get; set; }
        public int InnerM { get; set; }
        public int InnerZ { get; set; }
        public int FuncBreakCount { get; set; }
        public int Done1 { get; set; }
        public int Done2 { get; set; }
        public int Done3 { get; set; }
        public int DoneMiniTotal { get; set; }
        public int DeadEndCount { get; set; }
        public int DiagCheckerCount { get; set; }
        public int LeftRightCount { get; set; }
        public int RunItBackCount { get; set; }
        public int StickyStringCount { get; set; }
        public int StickyStringDiagCount { get; set; }
        public int StickyStringGreatCount { get; set; }
        public int WhereToNextCount { get; set; }
        public int UpDownCheckerCount { get; set; }
        /// <summary>
        /// Copies each property one for one from data; passing null throws NullReferenceException
        /// on the first read.
        /// </summary>
        public MetricsJson(PerformanceMetrics data)
        {
            OuterZ = data.outerZ;
            OuterM = data.outerM;
            OuterI = data.outerI;
            MiniCall = data.miniCall;
            ZEnd0 = data.zEnd0;
            ZEnd1 = data.zEnd1;
            ZEnd2 = data.zEnd2;
            OverwriteSol = data.overwriteSol;
            SolScore = data.solScore;
            UpScore = data.upScore;
            TimeElapsed = data.timeElapsed;
            DoneCheckMainCounter = data.doneCheckMainCounter;
            numExtremes = data.numExtremes;
            numPanels = data.numPanels;
            matrixSizeX = data.matrixSizeX;
            matrixSizeY = data.matrixSizeY;
            numEmptyPanels = data.numEmptyPanels;
            surfaceAreaScore = data.surfaceAreaScore;
            ZzSup = data.zzSup;
            InnerM = data.innerM;
            InnerZ = data.innerZ;
            FuncBreakCount = data.funcBreakCount;
            Done1 = data.done1;
            Done2 = data.done2;
            Done3 = data.done3;
            DoneMiniTotal = data.doneMiniTotal;
            DeadEndCount = data.deadEndCount;
            DiagCheckerCount = data.diagCheckerCount;
            LeftRightCount = data.leftRightCount;
            RunItBackCount = data.runItBackCount;
            StickyStringCount = data.stickyStringCount;
            StickyStringDiagCount = data.stickyStringDiagCount;
            StickyStringGreatCount = data.stickyStringGreatCount;
            WhereToNextCount = data.whereToNextCount;
            UpDownCheckerCount = data.upDownCheckerCount;
        }
    }
}
