/*
 * Keeps a running panel count as entities are added to or removed from a selection, and shows it
 * against the target string length. dvi adds and dvj subtracts by the same rules. A block with no
 * group data counts as its biggest group of extracted rectangles (at least one) when
 * extractPanelsFromRackBlocks is on, and as one otherwise. A block that has group data counts as
 * nothing. Any other polyline counts as one. Both methods return early when string-combo feedback
 * is off, which leaves currentPanelCount unchanged.
 */
using System.Net.Http;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Leaf.Branch.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows = System.Windows;
using DrawingSize = System.Drawing.Size;

namespace ObteVio
{
    using Test1.Telemetry;

    public partial class BranchCmd
    {
        private sealed partial class le
        {
            /// <summary>
            /// Each call opens its own transaction on the command's database to read the added ids.
            /// The total builds up in currentPanelCount across calls, so the display reflects every
            /// addition so far minus every removal.
            /// </summary>
            internal void dvi(ObjectId[] addedIds)
            {
                if (!(dvh.showStringComboFeedback))
                {
                    return;
                }
                using (var transaction = dvh.dvf.mDb.TransactionManager.StartTransaction())
                {
                    foreach (var id in addedIds)
                    {
                        // Both casts are tried on the same object. Block references are handled
                        // first, and entity types that are neither, such as lines, add nothing.
                        var blockRef = transaction.GetObject(id, OpenMode.ForRead) as BlockReference;
                        var polyline = transaction.GetObject(id, OpenMode.ForRead) as Polyline;

                        if (blockRef != null)
                        {
                            // For parent blocks, check if it's a rack group and count individual panels
                            var blockGroupData = dvh.dvf.ReadBlockGroupData(transaction, id);
                            if (blockGroupData == null)
                            {
                                if (extractPanelsFromRackBlocks)
                                {
                                    var rects = dvh.dvf.ExtractRectanglesFromBlock(transaction, blockRef, blockRef.Handle.ToString(), null);
                                    // Only the largest rectangle group counts; e.g. a block whose
                                    // biggest group has 12 rectangles adds 12, and a block
                                    // yielding no rectangles still adds 1.
                                    rects = dvh.dvf.FilterForBiggestGroup(rects);
                                    currentPanelCount += rects.Count > 0 ? rects.Count : 1;
                                }
                                else
                                {
                                    currentPanelCount++;
                                }
                            }
                            // If this is a rack (parent block), don't count it as a panel itself - its children will be counted individually
                        }
                        else if (polyline != null)
                        {
                            currentPanelCount++;
                        }
                    }
                }

                // Feedback runs once per batch of added ids, after the read transaction is
                // disposed.
                dvh.dvf.DisplayStringComboFeedback(currentPanelCount, targetStringLen);
            }

            /// <summary>
            /// Mirror of dvi: removed ids are read again and classified by the same rules, so the
            /// subtraction follows the same counting as the addition.
            /// </summary>
            internal void dvj(ObjectId[] removedIds)
            {
                if (!(dvh.showStringComboFeedback))
                {
                    return;
                }
                using (var transaction = dvh.dvf.mDb.TransactionManager.StartTransaction())
                {
                    foreach (var id in removedIds)
                    {
                        var blockRef = transaction.GetObject(id, OpenMode.ForRead) as BlockReference;
                        var polyline = transaction.GetObject(id, OpenMode.ForRead) as Polyline;

                        if (blockRef != null)
                        {
                            // For parent blocks, check if it's a rack group and subtract individual panels
                            var blockGroupData = dvh.dvf.ReadBlockGroupData(transaction, id);
                            if (blockGroupData == null)
                            {
                                if (extractPanelsFromRackBlocks)
                                {
                                    var rects = dvh.dvf.ExtractRectanglesFromBlock(transaction, blockRef, blockRef.Handle.ToString(), null);
                                    rects = dvh.dvf.FilterForBiggestGroup(rects);
                                    // Subtracts the same biggest-group count, or 1 when no
                                    // rectangles are found.
                                    currentPanelCount -= rects.Count > 0 ? rects.Count : 1;
                                }
                                else
                                {
                                    currentPanelCount--;
                                }
                            }
                            // If this is a rack (parent block), don't subtract it as a panel itself - its children were counted individually
                        }
                        else if (polyline != null)
                        {
                            currentPanelCount--;
                        }
                    }
                }
                // Clamps the count at zero; e.g. removing a polyline while the count is 0 would
                // give -1, and 0 is shown instead.
                if (currentPanelCount < 0)
                {
                    currentPanelCount = 0;
                }
                dvh.dvf.DisplayStringComboFeedback(currentPanelCount, targetStringLen);
            }
        }
    }
}
