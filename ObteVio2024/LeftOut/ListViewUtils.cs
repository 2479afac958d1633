/*
 * Wraps a WinForms ListView to handle column sorting, column creation and column widths saved
 * between sessions. Sorting goes through a ListViewColumnSorter that this class installs as the
 * ListView's item sorter. Column widths are kept in one dictionary. Two method pairs save and
 * restore that dictionary as tab-separated "key\twidth" lines in a StringCollection: one pair keys
 * by header text and the other by column index. A restore call should come before ColumnAdd so
 * that stored widths override the defaults given there.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows.Forms;

namespace ObteVio
{
    public class ListViewUtils
    {
        private ListView mListView;
        /// <summary>
        /// Holds header-text keys and index-string keys such as "0" together, so both save methods
        /// write out whatever either kind has put in.
        /// </summary>
        private Dictionary<string, int> mColumnWidthDictionary;
        /// <summary>
        /// Null while sorting is off; callers using it directly must check for that.
        /// </summary>
        public ListViewColumnSorter mColumnSorter;

        public ListViewUtils(ListView lv, bool sorting = true)
        {
            this.mListView = lv;
            this.mColumnWidthDictionary = new Dictionary<string, int>();
            this.SetSorting(sorting);
        }

        /// <summary>
        /// Turning sorting on always creates a fresh sorter, discarding any column types already
        /// registered, so this must run before ColumnAdd calls.
        /// </summary>
        public void SetSorting(bool sorting)
        {
            if (sorting)
            {
                this.mColumnSorter = new ListViewColumnSorter(this.mListView);
                this.mListView.ListViewItemSorter = this.mColumnSorter;
            }
            else
            {
                this.mColumnSorter = null;
                this.mListView.ListViewItemSorter = null;
            }

        }

        /// <summary>
        /// A sortOrderOverride other than None sets the column and order directly. With None,
        /// clicking the current column flips its order, and any other column starts ascending. For
        /// example, with column 2 ascending, SortColumn(2, None) gives column 2 descending, while
        /// SortColumn(3, None) gives column 3 ascending.
        /// </summary>
        public void SortColumn(int colnum, SortOrder sortOrderOverride)
        {
            if (this.mColumnSorter == null)
                return;

            if (sortOrderOverride != SortOrder.None)
            {
                this.mColumnSorter.SortColumn = colnum;
                this.mColumnSorter.Order = sortOrderOverride;
            }
            else
            {
                if (colnum == this.mColumnSorter.SortColumn)
                {
                    if (this.mColumnSorter.Order == SortOrder.Ascending)
                        this.mColumnSorter.Order = SortOrder.Descending;
                    else
                        this.mColumnSorter.Order = SortOrder.Ascending;
                }
                else
                {
                    this.mColumnSorter.SortColumn = colnum;
                    this.mColumnSorter.Order = SortOrder.Ascending;
                }
            }
            // Re-sorting is needed because changing the sorter's properties alone does not reorder
            // the items.
            mListView.Sort();
        }

        /// <summary>
        /// A width restored earlier under this header name takes precedence over defWidth. The data
        /// type is registered only when sorting is on.
        /// </summary>
        public void ColumnAdd(string name, int defWidth, LVCS_DataType dataType)
        {
            int width = defWidth;
            if (this.mColumnWidthDictionary.ContainsKey(name))
                width = this.mColumnWidthDictionary[name];
            this.mListView.Columns.Add(name, width);
            if (this.mColumnSorter != null)
                this.mColumnSorter.AddColumnDataType(name, dataType);
        }

        /// <summary>
        /// Each entry must split on a tab into exactly two fields. Entries with another field count
        /// are ignored, and so are entries whose width does not parse as an int, which the empty
        /// catch swallows.
        /// </summary>
        public void SetColumnWidthsToDefaults(StringCollection strCol)
        {
            if (strCol != null)
            {
                foreach (string s in strCol)
                {
                    string[] fields = s.Split('\t');
                    if (fields.Length == 2)
                    {
                        string name = fields[0].Trim();
                        try
                        {
                            int width = Convert.ToInt32(fields[1].Trim());
                            if (this.mColumnWidthDictionary.ContainsKey(name))
                                this.mColumnWidthDictionary[name] = width;
                            else
                                this.mColumnWidthDictionary.Add(name, width);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            // A column with no stored width is reset to 100, including one sized by ColumnAdd, so
            // this overrides defWidth.
            foreach(ColumnHeader ch in this.mListView.Columns)
            {
                int w = 100;
                if (this.mColumnWidthDictionary.ContainsKey(ch.Text))
                    w = this.mColumnWidthDictionary[ch.Text];
                ch.Width = w;
            }

        }

        /// <summary>
        /// Merges the current widths into the dictionary before writing it out, so entries for
        /// columns not shown now are still saved.
        /// </summary>
        public StringCollection SaveColumnWidths()
        {
            foreach (ColumnHeader ch in this.mListView.Columns)
            {
                string nam = ch.Text;
                if (this.mColumnWidthDictionary.ContainsKey(nam))
                    this.mColumnWidthDictionary[nam] = ch.Width;
                else
                    this.mColumnWidthDictionary.Add(nam, ch.Width); 
            }
            StringCollection strCol = new StringCollection();
            foreach(KeyValuePair<string, int> kvp in this.mColumnWidthDictionary)
            {
                string nam = kvp.Key;
                int wid = kvp.Value;
                strCol.Add(string.Format("{0}\t{1}", nam, wid));
            }
            return strCol;
        }


        /// <summary>
        /// Parses the same format as SetColumnWidthsToDefaults, but only keys that match a column
        /// position are applied.
        /// </summary>
        public void SetColumnWidthsToDefaultsByIndex(StringCollection strCol)
        {
            if (strCol != null)
            {
                foreach (string s in strCol)
                {
                    string[] fields = s.Split('\t');
                    if (fields.Length == 2)
                    {
                        string name = fields[0].Trim();
                        try
                        {
                            int width = Convert.ToInt32(fields[1].Trim());
                            if (this.mColumnWidthDictionary.ContainsKey(name))
                                this.mColumnWidthDictionary[name] = width;
                            else
                                this.mColumnWidthDictionary.Add(name, width);
                        }
                        catch
                        {
                        }
                    }
                }
            }


            for (int colnum = 0; colnum < this.mListView.Columns.Count; colnum++)
            {
                // The key is the column's position as a string, so widths follow positions even if
                // header text changes.
                string nam = string.Format("{0}", colnum);
                int wid = 100;
                if (this.mColumnWidthDictionary.ContainsKey(nam))
                    wid = this.mColumnWidthDictionary[nam];

                this.mListView.Columns[colnum].Width = wid;

            }

        }

        /// <summary>
        /// Writes the whole shared dictionary, so header-name entries loaded earlier are also saved
        /// alongside the index entries.
        /// </summary>
        public StringCollection SaveColumnWidthsByIndex()
        {
            for (int colnum = 0; colnum < this.mListView.Columns.Count; colnum++)
            {
                ColumnHeader ch = this.mListView.Columns[colnum];
                string nam = string.Format("{0}", colnum);
                if (this.mColumnWidthDictionary.ContainsKey(nam))
                    this.mColumnWidthDictionary[nam] = ch.Width;
                else
                    this.mColumnWidthDictionary.Add(nam, ch.Width);
            }
            StringCollection strCol = new StringCollection();
            foreach (KeyValuePair<string, int> kvp in this.mColumnWidthDictionary)
            {
                string nam = kvp.Key;
                int wid = kvp.Value;
                strCol.Add(string.Format("{0}\t{1}", nam, wid));
            }
            return strCol;
        }

        /// <summary>
        /// Returns the index of the first column at or after startColNum whose header text matches
        /// exactly, or -1 if none matches. For headers A, B, A, ColumnNum("A", 1) returns 2.
        /// </summary>
        public int ColumnNum(string name, int startColNum = 0)
        {
            int msgColNum = 0;
            foreach (ColumnHeader colHeader in this.mListView.Columns)
            {
                if (msgColNum >= startColNum && colHeader.Text.Equals(name))
                    return msgColNum;
                msgColNum++;
            }
            return -1;
        }

        public void CheckAll(bool chk)
        {
            foreach(ListViewItem lvi in this.mListView.Items)
            {
                lvi.Checked = chk;
            }
        }

    }

}
