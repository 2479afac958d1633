/*
 * Takes a panel layout as JSON text or as a path to a JSON file, splits its panels into strings of
 * two lengths and returns the chosen layout as JSON. run pads the grid with a border of zeros,
 * records extremes and enclosed gaps with locateExtremes, then runs up to zMax rounds. In each
 * round Parallel.For starts one worker per extreme, which lays the strings in shuffled order
 * through RalreLioMini.miniCode and merges each string's numbers into its own grid. A finished
 * layout scoring below the best so far replaces it under bestLock, and the best grid, with input
 * ids, string lengths and metrics, becomes the JsonData output.
 */
namespace Stringer
{
    using System.Collections.Generic;
    using System;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using System.Linq;
    using System.IO;
    using System.Diagnostics;

    public class RalreLio
    {
        // This describes the Input JSON
        #nullable enable
        public class MatrixData
        {
            /// <summary>
            /// Newtonsoft.Json builds the input through this constructor, matching the JSON
            /// properties Dwgname, Sequences and Rows to the parameters by name.
            /// </summary>
            [JsonConstructor]
            public MatrixData(string Dwgname, int[] Sequences, Row[] Rows)
            {
                this.Dwgname = Dwgname;
                this.Sequences = Sequences;
                this.Rows = Rows;
            }

            /// <summary>
            /// Builds input from a bare grid of codes, as run does in its CSV test path; every
            /// panel gets an empty Id and Seq 0, one Row per grid row.
            /// </summary>
            public MatrixData(string Dwgname, int[] Sequences, int[,] data)
            {
                this.Dwgname = Dwgname;
                this.Sequences = Sequences;
                Rows = new Row[data.GetLength(0)];
                for (int i = 0; i < data.GetLength(0); i++)
                {
                    Panel[] panels = new Panel[data.GetLength(1)];
                    for (int j = 0; j < data.GetLength(1); j++)
                    {
                        panels[j] = new Panel(data[i, j], "", 0);
                    }
                    Rows[i] = new Row(panels);
                }
            }

            public string Dwgname { get; set; }
            public int[] Sequences { get; set; }
            public Row[] Rows { get; set; }

            public class Row
            {
                public Row(Panel[] panels)
                {
                    this.Panels = panels;
                }
                public Panel[] Panels { get; set; }
            }

            public class Panel
            {
                public Panel(int code, string id, int seq)
                {
                    this.Code = code;
                    this.Id = id;
                    this.Seq = seq;
                }
                public int Code { get; set; }
                public string Id { get; set; }
                public int Seq { get; set; }
            }

            public override string ToString()
            {
                string str = "";
                // Only Sequences[0] is printed, followed by each row's codes with a comma after
                // every one, the last included.
                str += "Sequences: " + Sequences[0] + "\n";
                foreach (Row row in Rows)
                {
                    foreach (Panel panel in row.Panels)
                    {
                        str += panel.Code + ",";
                    }
                    str += "\n";
                }
                return str;
            }
        }

        // This describes the Output JSON
        public class JsonData
        {
            /// <summary>
            /// solAry is the padded working grid, so its first and last rows and columns are
            /// dropped and cell [i, j] maps to input panel [i - 1, j - 1]; a 7x9 solAry gives 5
            /// rows of 7 panels. data must have those same dimensions for the Id lookup.
            /// </summary>
            public JsonData(int[,] solAry, MatrixData data, int[] stringLengths, int totalPanels, int numPanels, PerformanceMetrics metricData)
            {
                Dwgname = data.Dwgname;
                Sequences = stringLengths;
                Rows = new Row[solAry.GetLength(0) - 2];
                Modify = new int[2];
                Metrics = new MetricsJson(metricData);
                for (int i = 1; i < solAry.GetLength(0) - 1; i++)
                {
                    Panel[] panels = new Panel[solAry.GetLength(1) - 2];
                    for (int j = 1; j < solAry.GetLength(1) - 1; j++)
                    {
                        // Code marks any numbered cell as a panel, while Seq keeps the raw
                        // sequence number, which is 0 for an empty cell.
                        int code = solAry[i, j] == 0 ? 0 : 1;
                        string id = data.Rows[i - 1].Panels[j - 1].Id;
                        int seq = solAry[i, j];
                        Panel a = new Panel(code, id, seq);
                        panels[j - 1] = a;
                    }
                    Rows[i - 1] = new Row(panels);
                }
                // Example: totalPanels 30 and numPanels 14 give leftOver 2 and Modify [12, 2]; a
                // numPanels of 0 throws DivideByZeroException. run passes its counted panels as
                // totalPanels and Sequences[0] as numPanels.
                int leftOver = totalPanels % numPanels;
                Modify[0] = numPanels - leftOver; // add one
                Modify[1] = leftOver;
            }

            /// <summary>
            /// Builds a metrics-only result, with Dwgname set to "NA" and the layout fields left
            /// null.
            /// </summary>
            public JsonData(PerformanceMetrics metrics)
            {
                Dwgname = "NA";
                Sequences = null;
                Rows = null;
                Modify = null;
                Metrics = new MetricsJson(metrics);
            }

            public string Dwgname { get; set; }
            public int[] Sequences { get; set; }
            public Row[] Rows { get; set; }

            // Tells how much a (left, right)
            public int[] Modify { get; set; }

            public MetricsJson Metrics { get; set; }

            public class Row
            {
                public Row(Panel[] panels)
                {
                    this.Panels = panels;
                }
                public Panel[] Panels { get; set; }
            }

            public class Panel
            {
                public Panel(int code, string id, int seq)
                {
                    this.Code = code;
                    this.Id = id;
                    this.Seq = seq;
                }
                public int Code { get; set; }
                public string Id { get; set; }
                public int Seq { get; set; }
            }

            public override string ToString()
            {
                string str = "";
                str += "Sequences: " + Sequences[0] + "\n";
                foreach (Row row in Rows)
                {
                    foreach (Panel panel in row.Panels)
                    {
                        str += panel.Code + ",";
                    }
                    str += "\n";
                }
                return str;
            }
        }
        #nullable disable

        /// <summary>
        /// Because ExtremeData is a struct, locateExtremes receives a copy. Cells it adds to the
        /// three lists reach the caller, since the lists are shared references, but the counters
        /// and copySizeAry it sets stay in the copy.
        /// </summary>
        public struct ExtremeData {  
            public ExtremeData(int[, ] ary1) {
                this.ary1 = ary1;
                this.extremeHolder = new List<int[]>();
                this.goodJumpHolder = new List<int[]>();
                this.greatJumpHolder = new List<int[]>();
                goodJumpCounter = 0;
                greatJumpCounter = 0;
                extremeCounter = 0;
                copySizeAry = null;
            }
            public int[, ] ary1 {  get; }
            public List<int[]> extremeHolder {  get; set; }
            public List<int[]> goodJumpHolder {  get; set; }
            public List<int[]> greatJumpHolder {  get; set; }
            public int goodJumpCounter {  get; set; }
            public int greatJumpCounter {  get; set; }
            public int extremeCounter {  get; set; }
            public int[] copySizeAry {  get; set; }
        }

        /// <summary>
        /// suppressZigZag is only forwarded to RalreLioMini.miniCode on each string placement.
        /// </summary>
        public static string run(string jsonString, bool suppressZigZag = false){
            // Set up Timer
            Stopwatch sw = new Stopwatch();
            sw.Start();
            
            // Performance Metrics
            PerformanceMetrics metrics = new PerformanceMetrics(0);

            // A nonzero isTestingMediumProjects replaces the input grid with one read from a CSV
            // file and sets the single sequence value to shapeAttempts.
            int isTestingMediumProjects = 0;
            int shapeAttempts = 17;

            // check if jsonString is json or a path
            if (!jsonString.TrimStart().StartsWith("{"))
            {
                jsonString = File.ReadAllText(jsonString);
            }
            string result;
            int savex = -1;
            int savey = -1;

            // earlyFinalAnswer is not reassigned in run, so every comparison with it at the end is
            // against Int32.MaxValue.
            int earlyFinalAnswer = Int32.MaxValue;
            int[,] stringCombos = null; // number of each string and length of strings

            int numPanels = 14;

            // Read from csv file if needed
            MatrixData holder = null;
            MatrixData data = Newtonsoft.Json.JsonConvert.DeserializeObject<MatrixData>(jsonString);
            if (isTestingMediumProjects != 0) {
                data = new MatrixData(data.Dwgname, new int[]{shapeAttempts}, parseCSV("Stringer/sample_csv_7.csv"));
                jsonString = Newtonsoft.Json.JsonConvert.SerializeObject(data);
            }

            int zMax = 15;
            int jumpCheck = 5;
            int[,] goodArySave = null;
            int goodAryUpdownSave = Int32.MaxValue;
            int[] stringLengths = null;

            // Concurrent variables
            double bestSolutionScore = double.MaxValue;
            // Parallel workers write the best score and the values saved with it (goodArySave,
            // goodAryUpdownSave, stringLengths, savex, savey) only inside lock (bestLock).
            object bestLock = new object();
            // zEnd goes to miniCode on every call; it becomes 1 and then 2 in the last rounds if
            // no layout has been saved yet.
            int zEnd = 0;

            // Sequences[0] is the string length target handed to
            // StringNumFinderExperiment.stringer; only the first entry is read.
            int totalNumPanels = data.Sequences[0];
            int numPanelsrep = data.Sequences[0];

            // Counts empty panels and, for every cell whatever its code, adds one point per
            // in-bounds up, down, left or right neighbour with code 1. A single row [1, 1] scores
            // 2, and [1, 0, 1] also scores 2, both from the middle cell. Each row must be as long
            // as the row above, since Rows[i - 1].Panels[j] is read.
            for (int i = 0; i < data.Rows.Count(); i++)
            {
                for (int j = 0; j < data.Rows[i].Panels.Count(); j++)
                {
                    if (data.Rows[i].Panels[j].Code == 0)
                    {
                        metrics.numEmptyPanels++;
                    }
                    if (i>0 && data.Rows[i-1].Panels[j].Code == 1)
                    {
                        metrics.surfaceAreaScore++;
                    }
                    if (i<data.Rows.Count()-1 && data.Rows[i+1].Panels[j].Code == 1)
                    {
                        metrics.surfaceAreaScore++;
                    }
                    if (j>0 && data.Rows[i].Panels[j-1].Code == 1)
                    {
                        metrics.surfaceAreaScore++;
                    }
                    if (j<data.Rows[i].Panels.Count()-1 && data.Rows[i].Panels[j+1].Code == 1)
                    {
                        metrics.surfaceAreaScore++;
                    }
                }
            }


            // Every round starts again from the input grid with fresh shuffles, and zEnd can
            // differ in late rounds.
            for (int z = 0; z < zMax; z++)
            {
                metrics.outerZ++;
                var numRows = data.Rows.Length;
                metrics.matrixSizeY = numRows;
                var numCols = data.Rows[0].Panels.Length;
                metrics.matrixSizeX = numCols;

                // initialize a new grid of data to avoid "seams" in the solution
                int[,] ary1 = new int[numRows + 2, numCols + 2];
                for (int y = 0; y < numRows; y++)
                {
                    for (int x = 0; x < numCols; x++)
                    {
                        ary1[y + 1, x + 1] = data.Rows[y].Panels[x].Code;
                    }
                }

                // This is the sum of all codes, which equals the panel count while codes are 0 or
                // 1.
                numPanels = ary1.Cast<int>().Sum();
                int totalProjectPanels = numPanels;
                metrics.numPanels = numPanels;

                // As used below, row 0 of stringCombos holds the two string lengths and row 1
                // holds how many strings there are of each.
                stringCombos = StringNumFinderExperiment.stringer(totalNumPanels, numPanels);

                // makes a boolean array that indicates if a value is (T) or is not (F) = stringValue choose x, where x is the number of number of strings
                int stringNum = stringCombos[1, 0] + stringCombos[1, 1];
                bool[] fullString = new bool[stringNum];
                var randomNum = new Random();

                // Sets exactly stringCombos[1, 0] distinct flags to true by drawing random indices
                // until unset ones turn up. true means a string of length stringCombos[0, 0] and
                // false one of length stringCombos[0, 1]; with counts 2 and 1, the three flags
                // hold two trues in random places.
                for (int x = 0; x < stringCombos[1, 0];)
                {
                    var swap = randomNum.Next(0, fullString.Length);
                    if (fullString[swap] == false)
                    {
                        fullString[swap] = true;
                        x++;
                    }
                }

                // locates Extremes, Jumps, and Great Jumps
                int sumAry = numPanels;

                ExtremeData extremeData = new ExtremeData(ary1);
                locateExtremes(extremeData);
                metrics.numExtremes = extremeData.extremeHolder.Count();

                // These are the padded grid's dimensions, two more than the input in each
                // direction.
                var copySizeAry = new int[] { ary1.GetLength(0), ary1.GetLength(1) }; // panel matrix dimensions
                var goodJH = extremeData.goodJumpHolder;
                var greatJH = extremeData.greatJumpHolder;
                int goodJHSize = goodJH.Count;
                int greatJHSize = greatJH.Count;

                if (extremeData.goodJumpCounter == 2 && goodJHSize == 2) {
                    goodJHSize = 1; // I don't know why this is here?
                }

                /////////////// Alter array for string algorithm////////////////////

                int[,] copyAry = Common.DeepCopy2D(extremeData.ary1); //copy of ary1 that will resets after double j loop
                // Shuffling the extremes changes which start cell each worker index m receives in
                // this round.
                Common.Shuffle(fullString);
                Common.Shuffle(extremeData.extremeHolder);
                var extremeHolder = extremeData.extremeHolder;
                int sizeEH = extremeHolder.Count;
                // One state object per extreme keeps the workers' positions and counters apart;
                // with no extremes Parallel.For runs no worker and the round saves nothing.
                CommonValues[] cvArray = new CommonValues[sizeEH];
                for (int hh = 0; hh < sizeEH; hh++) {
                    cvArray[hh] = new CommonValues();
                    cvArray[hh].ary1 = ary1;
                    cvArray[hh].numPanels = totalNumPanels;
                    cvArray[hh].stringNum = stringNum;
                    cvArray[hh].copySizeAry = copySizeAry;
                    cvArray[hh].copyAry = Common.DeepCopy2D(copyAry);
                    cvArray[hh].lastDcopyAry = null;
                    cvArray[hh].lastDmatrix = new int[1, 7];
                    cvArray[hh].a = 0;
                    cvArray[hh].bestupdown = 0;
                    cvArray[hh].firstx = -1;
                    cvArray[hh].firsty = -1;
                    cvArray[hh].lastD = 0;
                    cvArray[hh].lastDsumAryCopy = 0;
                    cvArray[hh].lastDxpos = 0;
                    cvArray[hh].lastDypos = 0;
                    cvArray[hh].LRskip = 0;
                    cvArray[hh].numPanelsrep = numPanelsrep;
                    cvArray[hh].skipextreme = 0;
                    cvArray[hh].strHldrx = 0;
                    cvArray[hh].strHldry = 0;
                    cvArray[hh].stringValue = 0;
                    cvArray[hh].sumAryCopy = 0;
                    cvArray[hh].udfinal = 0;
                    cvArray[hh].updownoverride = 0;
                    cvArray[hh].wheretonextskip = 0;
                    cvArray[hh].xpos = 0;
                    cvArray[hh].ypos = 0;
                    cvArray[hh].updowncounter = 0;
                }

                ////////////////start of massive q loop
            
                Parallel.For(0, sizeEH, m =>
                {
                    metrics.outerM++;
                    CommonValues cv = cvArray[m];
                    cv.copyAry = Common.DeepCopy2D(ary1);
                    int countGJ = 0;
                    int jVal = 0;
                    int jCountVal = 0;
                    int upDownVal = 0;
                    double sol = 0;
                    int checkVal = 1;

                    // Each worker shuffles its own copy of the flags, so workers try different
                    // string orders from the same counts.
                    bool[] fullStringCopy = new bool[fullString.Length];
                    Array.Copy(fullString, fullStringCopy, fullString.Length);
                    cv.Shuffle(fullStringCopy);

                    if (goodJH.Any())
                    {
                        for (int gj = 0; gj < goodJH.Count; gj++)
                        {
                            jVal = goodJH[countGJ][1];
                            jCountVal = goodJH[countGJ][0];
                            cv.copyAry[jCountVal, jVal] = 1;
                            countGJ++;
                        }
                    }

                    // reinitialize varibales
                    cv.strHldrx = 0;
                    cv.strHldry = 0;
                    // Holder entries are [row, column], so index 1 is x and index 0 is y.
                    cv.xpos = extremeHolder[m][1];
                    cv.ypos = extremeHolder[m][0];
                    cv.lastDypos = 0;
                    cv.lastDxpos = 0;
                    cv.lastDsumAryCopy = 0;
                    cv.lastD = 0;
                    cv.sumAryCopy = sumAry;
                    upDownVal = 0;
                    sol = 0;
                    checkVal = 0;
                    cv.copyAry = Common.DeepCopy2D(ary1);

                    int lastEndX = 0;
                    int upDownVal2 = 0;
                    double sol2 = 0;
                    // condAry is the grid miniCode sees: 0 for empty, 1 for a free panel, -2 for a
                    // panel already numbered by an earlier string.
                    int[,] condAry = new int[cv.copyAry.GetLength(0), cv.copyAry.GetLength(1)];
                    int lastEndY = 0;

                    // Loops through every piece of the string (iterate along diagonal of the copyAry)
                    for (int i = 0; i < stringNum; i++)
                    {
                        metrics.outerI++;

                        // Establish the current string's length
                        int stringLength = fullStringCopy[i] ? (stringCombos[0,0]) : stringCombos[0, 1];

                        // currentLocation is the sequence number where this string starts: 1 plus
                        // the lengths of all earlier strings. With lengths 14 (true) and 13
                        // (false) and flags [true, false, ...], it is 1 + 14 + 13 = 28 for i = 2.
                        int currentLocation = 1;
                        if (i != 0) {
                            for (int j = 0; j < i; j++)
                            {
                                currentLocation += (fullStringCopy[j] ? stringCombos[0,0] : stringCombos[0, 1]);
                            }
                        }

                        for (int ii = 1; ii < cv.copySizeAry[0]; ii++)
                        {
                            for (int jj = 1; jj < cv.copySizeAry[1]; jj++)
                            {
                                // condAry is rebuilt before each string so that numbers written by
                                // earlier strings show as -2 rather than as their sequence values.
                                condAry[ii, jj] = (cv.copyAry[ii, jj] > 1) ? -2 : cv.copyAry[ii, jj];
                            }
                        }

                        // The returned tuple holds, in order, the updated grid, the end x and y,
                        // the up-down score, the solution score and the metrics object.
                        var miniOut = RalreLioMini.miniCode(stringLength, currentLocation, condAry, goodJH, greatJH, extremeData.goodJumpCounter, 
                                            lastEndX, lastEndY, totalProjectPanels, zEnd, metrics, cv, suppressZigZag);
                        lastEndX = miniOut.Item2;
                        condAry = miniOut.Item1;
                        lastEndY = miniOut.Item3;
                        upDownVal2 = miniOut.Item4;
                        sol2 = miniOut.Item5;
                        metrics = miniOut.Item6;
                        // miniCode hands back 0 for lastEndX and lastEndY when it kept no layout
                        if (lastEndX == 0 && lastEndY == 0) break; 
                        // Both scores add up across the strings; the lower total sol wins at the
                        // comparison below.
                        upDownVal += upDownVal2;
                        sol += sol2;

                        // Combine condAry with copyAry
                        for (int ii = 1; ii < cv.copySizeAry[0]; ii++)
                        {
                            for (int jj = 1; jj < cv.copySizeAry[1]; jj++)
                            {
                                // Only cells still holding 1 in copyAry take a number from
                                // condAry, so numbers set by earlier strings are never
                                // overwritten.
                                if (cv.copyAry[ii, jj] == 1 && condAry[ii, jj] > 1) {cv.copyAry[ii, jj] = condAry[ii, jj];}
                            }
                        }
                        
                        // checkVal enters the first pass as 0 and later passes as 1, while
                        // fullStringCopy.Length is at least 1 inside the loop, so this line always
                        // sets it to 1. The layout therefore counts as finished only when the scan
                        // below finds no cell still holding 1.
                        checkVal = (checkVal == fullStringCopy.Length) ? 0 : 1;

                        bool anyEqualsOne = false;
                        for(int row=0;row<cv.copyAry.GetLength(0);row++){for(int col=0;col<cv.copyAry.GetLength(1);col++){if(cv.copyAry[row,col] == 1){anyEqualsOne = true;}}}
                        if (!anyEqualsOne) {checkVal = 0;}

                        /////Final Output
                        if (checkVal == 0)
                        {
                            metrics.doneCheckMainCounter++;
                            int[,] condAry2;
                            condAry2 = Common.DeepCopy2D(cv.copyAry);
                            lock (bestLock) {
                                // Only a strictly lower score replaces the best, so among equal
                                // scores the first one recorded stays.
                                if (sol < bestSolutionScore) {
                                    metrics.overwriteSol++;
                                    goodArySave = Common.DeepCopy2D(condAry2);
                                    goodAryUpdownSave = upDownVal;
                                    bestSolutionScore = sol;
                                    stringLengths = new int[stringNum];
                                    // These are the first-cell coordinates kept with the best
                                    // grid; the output step later sets that cell to 1.
                                    savex = cv.firstx;
                                    savey = cv.firsty;
                                    
                                    metrics.solScore = bestSolutionScore;
                                    metrics.upScore = upDownVal2;
                                    // The lengths follow this worker's shuffled flags, so they
                                    // list the strings in the order they were laid.
                                    for (int k = 0; k < fullStringCopy.Length; k++)
                                    {
                                        stringLengths[k] = fullStringCopy[k] ? stringCombos[0,0] : stringCombos[0, 1];
                                    }
                                    Console.WriteLine(String.Format("GoodAryUpdownSave: {0}", goodAryUpdownSave));
                                    Console.WriteLine(String.Format("BestSolutionScore: {0}", bestSolutionScore));
                                }
                            }
                            // A worker stops after its first finished layout.
                            break;
                        }
                    }
                    return;
                });

                // If completed copyAry equals goodArySave and goodAryUpdownSave has been initialized, we have succeeded and will end the shaping
                bool shouldTryDifferentShape = (goodAryUpdownSave == Int32.MaxValue);

                // With zMax 15 and jumpCheck 5, the loop stops at the first round z ≥ 6 that has a
                // saved layout, so at least seven rounds run. Without one, round 12 sets zEnd to 1
                // and round 13 sets it to 2 for the rounds that follow, and round 14 is the last.
                if (goodArySave != null && z > jumpCheck)
                {
                    metrics.zEnd0++;
                    break;
                } else if (z == zMax - 3 && shouldTryDifferentShape)
                {
                    metrics.zEnd1++;
                    zEnd = 1;
                } else if (z == zMax - 2 && shouldTryDifferentShape)
                {
                    metrics.zEnd2++;
                    zEnd = 2;
                }
            }

            // Output "good" array final version
            sw.Stop();
            TimeSpan ts = sw.Elapsed;
            // Format and display the TimeSpan value.
            string elapsedTime = String.Format("{0:00}:{1:00}:{2:00}.{3:00}", ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds / 10);
            metrics.timeElapsed = elapsedTime;

            // With no saved layout, this throws an exception carrying the metrics in
            // Data["metrics"]; since earlyFinalAnswer is Int32.MaxValue, a saved layout scoring
            // below it takes the third branch.
            if (goodAryUpdownSave == Int32.MaxValue && earlyFinalAnswer == Int32.MaxValue)
            {
                var excp = new Exception("No Solution Found");
                excp.Data["metrics"] = metrics;
                throw excp;
            } else if (goodAryUpdownSave == earlyFinalAnswer)
            {
                var excp = new Exception("No Solution Found");
                excp.Data["metrics"] = metrics;
                throw excp;
            } else if (bestSolutionScore < earlyFinalAnswer)
            {
                // The recorded first cell is set to 1 in the output grid before the grid is turned
                // into JsonData.
                goodArySave[savey, savex] = 1;
                JsonData jd = new JsonData(goodArySave, data, stringLengths, numPanels, numPanelsrep, metrics);
                result = JsonConvert.SerializeObject(jd);
                Console.Write(jd.Modify[0] + "," + jd.Modify[1] + "\n");
            }
            else
            {
                int[] stringLengths2 = new int[stringCombos[1, 0] + stringCombos[1, 1]];
                for (int x = 0; x < stringLengths2.Length; x++)
                {
                    stringLengths2[x] = x < stringCombos[1, 0] ? stringCombos[0, 0] : stringCombos[0, 1];
                }
                Console.WriteLine("Old solution used");
                holder.Sequences = stringLengths;
                result = JsonConvert.SerializeObject(holder);
            }
            // Prints the saved grid row by row, border included.
            for (int j = 0; j < goodArySave.GetLength(0); j++)
            {
                for (int i = 0; i < goodArySave.GetLength(1); i++)
                {
                    Console.Write(goodArySave[j, i] + ",");
                }
                Console.Write("\n");
            }
            return result;
        }
        /// <summary>
        /// The column count comes from the first line. A later line with fewer fields throws
        /// IndexOutOfRangeException, and a non-integer field throws FormatException. Each value is
        /// also echoed to the console.
        /// </summary>
        private static int[, ] parseCSV(string filePath) {
            string[] lines = File.ReadAllLines(filePath);
            int rowCount = lines.Length;
            int columnCount = lines[0].Split(',').Length;
            int[, ] result = new int[rowCount, columnCount];
            for (int y = 0; y < rowCount; y++)
            {
                string[] values = lines[y].Split(',');
                for (int x = 0; x < columnCount; x++)
                {
                    result[y, x] = int.Parse(values[x]);
                    Console.Write(result[y, x]);
                }
                Console.Write("\n");
            }
            return result;

        }

        // Solution order (from top to bottom)
        private static int[] OrderStringsFromTopToBottom(int[,] mat, int[] lengths)
        {
            // GenerateNewSequence fills newLengths with the string lengths in their new order; the
            // loop then rewrites mat in place with the new sequence numbers.
            int[] newLengths = new int[lengths.Length];

            foreach (var item in GenerateNewSequence(mat, lengths, newLengths))
            {
                var key = item.Key;
                int row = key[0];
                int column = key[1];

                mat[row, column] = item.Value;
            }

            return newLengths;
        }
        /// <summary>
        /// Renumbers the strings so they run top to bottom by their first cell. mat must hold each
        /// nonzero sequence number only once, because Dictionary.Add throws on a repeat, and
        /// lengths must list the strings in their current order.
        /// </summary>
        private static Dictionary<int[], int> GenerateNewSequence(int[,] mat, int[] lengths, int[] newLengths)
        {
            Dictionary<int, int[]> cellBySeq = new Dictionary<int, int[]>();
            Dictionary<int[], int[]> indexToSeq = new Dictionary<int[], int[]>();
            int rowSize = mat.GetLength(0), columnSize = mat.GetLength(1);

            for (int i = 0; i < rowSize; i++)
            {
                for (int j = 0; j < columnSize; j++)
                {
                    if (mat[i, j] != 0)
                    {
                        int[] indexKey = new int[] { i, j };
                        cellBySeq.Add(mat[i, j], indexKey);
                    }
                }
            }

            // Generate Dictionary unsorted
            int N = cellBySeq.Count;

            // Walks sequence numbers 1 to N - 1. At each string start (1, then 1 plus each length
            // in turn) it records the start cell with its old start number and length; lengths [3,
            // 2] give starts 1 and 4.
            int counter = 1, row = 0;
            for (int i = 1; i < N; i++)
            {
                if (i == counter)
                {
                    int[] value = cellBySeq[i];
                    int[] newSequenceValue = new int[] { i, lengths[row] };
                    indexToSeq.Add(value, newSequenceValue);

                    counter += lengths[row];
                    row += 1;
                }
            }

            // Get ordered by key tuple
            List<KeyValuePair<int[], int[]>> orderedIndexToSeq = new List<KeyValuePair<int[], int[]>>(indexToSeq);

            // Orders string starts by row, then by column, so the string whose first cell is
            // highest, and leftmost among ties, comes first.
            orderedIndexToSeq.Sort(delegate (KeyValuePair<int[], int[]> x, KeyValuePair<int[], int[]> y)
            {
                return (x.Key[0] == y.Key[0]) ? x.Key[1].CompareTo(y.Key[1]) : x.Key[0].CompareTo(y.Key[0]);
            });

            // Numbers cells consecutively from 1 in the sorted string order. Example: with lengths
            // [3, 2] and the second string starting on a higher row, its cells get 1 and 2, the
            // first string's cells get 3 to 5, and newLengths is [2, 3].
            int currCount = 1;
            // Keys are the coordinate arrays from cellBySeq and compare by reference, so the
            // result is read by enumeration; a new int[] with the same coordinates would find no
            // entry.
            Dictionary<int[], int> indexToNewSequence = new Dictionary<int[], int>();
            int lengthRow = 0;
            foreach (var item in orderedIndexToSeq)
            {
                int[] newSeqLength = item.Value;
                int seq = newSeqLength[0], length = newSeqLength[1];

                newLengths[lengthRow] = length;
                for (int i = 0; i < length; i++)
                {
                    int[] oldIndex = cellBySeq[seq + i];
                    indexToNewSequence.Add(oldIndex, currCount);
                    currCount += 1;
                }
                lengthRow++;
            }

            return indexToNewSequence;
        }

        // Try catching the extremes
        private static void locateExtremes(ExtremeData data)
        {
            int goodJmpCounter2 = 0;
            // check1 is only ever set to 0, so every check1 != 1 test below holds.
            int check1 = 0;
            data.copySizeAry = new int[] { data.ary1.GetLength(0), data.ary1.GetLength(1) }; // panel matrix dimension
            int[] copySizeAry = data.copySizeAry;
            // k covers rows 1 to rows - 2 only, so the k == 0 and last-row branches below never
            // match; kk covers every column, borders included.
            for (int k = 1; k < copySizeAry[0] - 1; k++)
            {
                int above = 0;
                int below = 0;
                int left = 0;
                int right = 0;
                for (int kk = 0; kk < copySizeAry[1]; kk++)
                {
                    int cell = data.ary1[k, kk];
                    // The reads at kk - 1 and kk + 1 need panels to lie off the first and last
                    // columns, which the zero border built in run provides.
                    if (cell == 1)
                    {
                        above = data.ary1[k - 1, kk];
                        below = data.ary1[k + 1, kk];
                        left = data.ary1[k, kk - 1];
                        right = data.ary1[k, kk + 1];
                        // A panel with at most two occupied neighbours counts as an extreme: the
                        // end of a line (1), a corner (2), and also a cell in the middle of a
                        // straight line (2).
                        if ((above + below + left + right) <= 2)
                        {
                            data.extremeHolder.Add(new int[2]);
                            data.extremeHolder[data.extremeCounter][0] = k;
                            data.extremeHolder[data.extremeCounter][1] = kk;
                            data.extremeCounter += 1;
                        }
                    }
                    if (cell == 0)
                    {
                        if ((k != 0 || kk != 0) && (k != copySizeAry[0] - 1 || kk != copySizeAry[1] - 1))
                        {
                            if ((k == 0) && (check1 != 1) && (kk != copySizeAry[1] - 1))
                            {
                                above = 0;
                                below = data.ary1[k + 1, kk];
                                left = data.ary1[k, kk - 1];
                                right = data.ary1[k, kk + 1];
                            }
                            else if ((kk == 0) && (check1 != 1) && (k != copySizeAry[0] - 1))
                            {
                                // Border columns treat the missing side as empty: left is 0 in the
                                // first column, and right is 0 in the last column in the branch
                                // below.
                                above = data.ary1[k - 1, kk];
                                below = data.ary1[k + 1, kk];
                                left = 0;
                                right = data.ary1[k, kk + 1];
                            }
                            else if ((k == copySizeAry[0] - 1) && (check1 != 1))
                            {
                                if (kk == 0) {continue;}
                                above = data.ary1[k-1,kk];below=0; left=data.ary1[k,kk-1]; right=data.ary1[k,kk+1];}
                                else if ( (kk==copySizeAry[1]-1) &&(check1!=1)){above=data.ary1[k-1,kk];below=data.ary1[k+1,kk]; left=data.ary1[k,kk-1];right=0;}
                            else if (check1 != 1)
                            {
                                above = data.ary1[k - 1, kk];
                                below = data.ary1[k + 1, kk];
                                left = data.ary1[k, kk - 1];
                                right = data.ary1[k, kk + 1];
                            }

                            // An empty cell whose four neighbours are all panels is stored as a
                            // great jump; an outside side counts as empty, so border cells never
                            // qualify.
                            int neighbourSum = above + below + left + right;
                            check1 = 0;
                            if (neighbourSum == 4)
                            {
                                data.greatJumpHolder.Add(new int[2]);
                                data.greatJumpHolder[data.greatJumpCounter][0] = k;
                                data.greatJumpHolder[data.greatJumpCounter][1] = kk;
                                data.greatJumpCounter += 1;
                            }
                        }
                    }
                }
            }
        }
    }
}
