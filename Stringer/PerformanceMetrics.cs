/*
 * Counts what happens during a miniCode search. miniCode takes one instance and increments innerZ,
 * innerM, zzSup, funcBreakCount, doneMiniTotal, done1 to done3, and one counter for each checker
 * routine it calls. It then returns that same instance in its result tuple, so counts add up
 * across calls for as long as the caller keeps passing the same object. MetricsJson copies these
 * properties for output.
 */
namespace Stringer
{
    public class PerformanceMetrics
    {
        public int outerZ { get; set; }
        public int outerM { get; set; }
        public int outerI { get; set; }
        public int miniCall { get; set; }
        public int zEnd0 { get; set; }
        public int zEnd1 { get; set; }
        public int zEnd2 { get; set; }
        public int overwriteSol { get; set; }
        public double solScore { get; set; }
        public int upScore { get; set; }
        public string timeElapsed { get; set; }
        public int doneCheckMainCounter { get; set; }
        public int numExtremes { get; set; }
        public int numPanels { get; set; }
        public int matrixSizeX { get; set; }
        public int matrixSizeY { get; set; }
        public int numEmptyPanels { get; set; }
        public int surfaceAreaScore { get; set; }
        /// <summary>
        /// Rises when the grid's free-cell count equals the string length, which forces zig-zag
        /// suppression for that miniCode call.
        /// </summary>
        public int zzSup { get; set; }
        public int innerM { get; set; }
        public int innerZ { get; set; }
        /// <summary>
        /// Rises each time miniCode abandons a walk because sumAryCopy has grown to 1.3 times the
        /// project panel count.
        /// </summary>
        public int funcBreakCount { get; set; }
        public int done1 { get; set; }
        public int done2 { get; set; }
        public int done3 { get; set; }
        public int doneMiniTotal { get; set; }
        public int deadEndCount { get; set; }
        public int diagCheckerCount { get; set; }
        public int leftRightCount { get; set; }
        public int runItBackCount { get; set; }
        public int stickyStringCount { get; set; }
        public int stickyStringDiagCount { get; set; }
        public int stickyStringGreatCount { get; set; }
        public int whereToNextCount { get; set; }
        public int upDownCheckerCount { get; set; }
        /// <summary>
        /// Every numeric counter starts at defaultValue, so the parameterless form gives all zeros.
        /// solScore takes the same value widened to double, and timeElapsed is set to the empty
        /// string whatever defaultValue is.
        /// </summary>
        public PerformanceMetrics(int defaultValue = 0)
        {
            outerM = defaultValue;
            outerZ = defaultValue;
            outerI = defaultValue;
            miniCall = defaultValue;
            zEnd0 = defaultValue;
            zEnd1 = defaultValue;
            zEnd2 = defaultValue;
            overwriteSol = defaultValue;
            solScore = defaultValue;
            upScore = defaultValue;
            timeElapsed = "";
            doneCheckMainCounter = defaultValue;
            numExtremes = defaultValue;
            numPanels = defaultValue;
            matrixSizeX = defaultValue;
            matrixSizeY = defaultValue;
            numEmptyPanels = defaultValue;
            surfaceAreaScore = defaultValue;
            zzSup = defaultValue;
            innerM = defaultValue;
            innerZ = defaultValue;
            funcBreakCount = defaultValue;
            done1 = defaultValue;
            done2 = defaultValue;
            done3 = defaultValue;
            doneMiniTotal = defaultValue;
            deadEndCount = defaultValue;
            diagCheckerCount = defaultValue;
            leftRightCount = defaultValue;
            runItBackCount = defaultValue;
            stickyStringCount = defaultValue;
            stickyStringDiagCount = defaultValue;
            stickyStringGreatCount = defaultValue;
            whereToNextCount = defaultValue;
            upDownCheckerCount = defaultValue;
        }
    }
}
