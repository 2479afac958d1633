/*
 * Sorts the items of a WinForms ListView by one column, choosing how to compare each pair from a
 * data type registered against that column's header text. The caller registers types with
 * AddColumnDataType and sets SortColumn and Order. It then makes the ListView re-sort, and the
 * ListView calls Compare for each pair of items. Text columns compare the visible sub-item text.
 * DateTime, Integer and FileSize columns compare typed values stored in each sub-item's Tag.
 * Numeric and Money columns parse the displayed text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ObteVio
{
    /// <summary>
    /// Money has no branch of its own in Compare, so it falls through to the same text parsing as
    /// Numeric.
    /// </summary>
    public enum LVCS_DataType { Alpha, Numeric, DateTime, FileSize, Integer, Money };

    public class ListViewColumnSorter : IComparer
    {
        /// <summary>
        /// Used both as an index into the ListView's Columns and into each item's SubItems, so
        /// every item needs at least that many sub-items.
        /// </summary>
        private int mColumnNumber;
        private SortOrder mSortOrder;
        private CaseInsensitiveComparer mComparer;
        private ListView mTheListView;
        /// <summary>
        /// Keyed by header text rather than column index, so columns sharing a header share one
        /// data type.
        /// </summary>
        private Dictionary<string, LVCS_DataType> mDataTypeDictionary;

        public ListViewColumnSorter(ListView lv)
        {
            this.mColumnNumber = 0;
            this.mSortOrder = SortOrder.Ascending;
            this.mComparer = new CaseInsensitiveComparer();
            this.mTheListView = lv;
            this.mDataTypeDictionary = new Dictionary<string, LVCS_DataType>();
        }

        /// <summary>
        /// Registering the same header again replaces its earlier type instead of throwing.
        /// </summary>
        public void AddColumnDataType(string colHeader, LVCS_DataType dt)
        {

            if (!this.mDataTypeDictionary.ContainsKey(colHeader))
                this.mDataTypeDictionary.Add(colHeader, dt);
            else
                this.mDataTypeDictionary[colHeader] = dt;
        }

        public int Compare(object o1, object o2)
        {
            // The type is looked up on every call from the current header text; an unregistered
            // header falls back to Alpha.
            string  colHdr = this.mTheListView.Columns[this.mColumnNumber].Text;
            LVCS_DataType dt = LVCS_DataType.Alpha;
            if (this.mDataTypeDictionary.ContainsKey(colHdr))
                dt = this.mDataTypeDictionary[colHdr];

            ListViewItem lvi1 = (ListViewItem)o1;
            ListViewItem lvi2 = (ListViewItem)o2;

            if (dt == LVCS_DataType.Alpha)
            {
                // Case-insensitive text comparison; descending order simply negates the result.
                int compareResult = mComparer.Compare(lvi1.SubItems[this.mColumnNumber].Text, lvi2.SubItems[this.mColumnNumber].Text);
                if (this.mSortOrder == SortOrder.Ascending)
                    return compareResult;
                else
                    return -compareResult;
            }
            else if (dt == LVCS_DataType.DateTime)
            {
                try
                {
                    // Values come from the sub-item's Tag, not its text, so the code filling the
                    // list must store a boxed DateTime there; a null or differently typed Tag
                    // makes the cast throw and the pair counts as equal.
                    DateTime d1 = (DateTime)lvi1.SubItems[this.mColumnNumber].Tag;
                    DateTime d2 = (DateTime)lvi2.SubItems[this.mColumnNumber].Tag;
                    int compareResult = DateTime.Compare(d1,d2);
                    if (this.mSortOrder == SortOrder.Ascending)
                        return compareResult;
                    else
                        return -compareResult;
                }
                catch
                {
                    return 0;
                }
            }
            else if (dt == LVCS_DataType.Integer)
            {
                try
                {
                    // The Tag must hold a boxed int; any other boxed type, such as a long, makes
                    // the cast throw and yields 0.
                    int i1 = (int)lvi1.SubItems[this.mColumnNumber].Tag;
                    int i2 = (int)lvi2.SubItems[this.mColumnNumber].Tag;

                    if (this.mSortOrder == SortOrder.Ascending)
                        return i1 < i2 ? -1 : 1;
                    else
                        return i1 < i2 ? 1 : -1;
                }
                catch
                {
                    return 0;
                }
            }
            else if (dt == LVCS_DataType.FileSize)
            {
                try
                {
                    // A null Tag counts as size 0, but a Tag holding a non-long value throws and
                    // the pair is treated as equal.
                    long f1 = 0;
                    long f2 = 0;
                    //0 length files get a 0 and end up sorting at the top of the list when ascending, and may fill the end of the list when descending.
                    if (lvi1.SubItems[this.mColumnNumber].Tag != null)
                        f1 = (long)lvi1.SubItems[this.mColumnNumber].Tag;
                    if (lvi2.SubItems[this.mColumnNumber].Tag != null)
                        f2 = (long)lvi2.SubItems[this.mColumnNumber].Tag;
                    if (this.mSortOrder == SortOrder.Ascending)
                        return f1 < f2 ? -1 : 1;
                    else
                        return f1 < f2 ? 1 : -1;
                }
                catch
                {
                    return 0;
                }
            }
            else
            {
                // numeric
                double dblResult1 = -1;
                // Trimmed text that is empty, "N/A" or unparsable becomes -1, so "N/A" against
                // "3.5" is compared as -1 against 3.5.
                double dblResult2 = -1;
                string test1 = lvi1.SubItems[this.mColumnNumber].Text.Trim();
                if (!test1.Equals("") && test1 != "N/A")
                {
                    if (!double.TryParse(test1, out dblResult1))
                        dblResult1 = -1;
                }
                string test2 = lvi2.SubItems[this.mColumnNumber].Text.Trim();
                if (!test2.Equals("") && test2 != "N/A")
                {
                    if (!double.TryParse(test2, out dblResult2))
                        dblResult2 = -1;
                }
                if (this.mSortOrder == SortOrder.Ascending)
                {
                    if (dblResult1 < dblResult2)
                        return 1;
                    else
                        return -1;
                }
                else
                {
                    if (dblResult1 < dblResult2)
                        return -1;
                    else
                        return 1;
                }
            }

        }

        /// <summary>
        /// Setting this does not re-sort; the ListView must be sorted again afterwards, as
        /// ListViewUtils.SortColumn does.
        /// </summary>
        public SortOrder Order
        {
            set { mSortOrder = value; }
            get { return mSortOrder; }
        }

        public int SortColumn
        {
            set { mColumnNumber = value; }
            get { return mColumnNumber; }
        }

    }

}
