/*
 * Keeps per-column widths and data-type-aware sorting for a WinForms ListView. ListViewUtils wraps
 * the view and one dictionary of widths. That dictionary is filled from tab-separated name and
 * width strings, applied when columns are added or on request, and read back from the live columns
 * into the same string form. When sorting is on, it installs a ListViewColumnSorter as the view's
 * item sorter and registers each column's data type with it by header text. It then sets the
 * sorter's column and order before asking the view to re-sort, and the sorter compares items by
 * the column's text or its subitem Tag, as the registered type decides. Widths loaded before
 * ColumnAdd are used as each column is created, while loading afterwards resets every existing
 * column, using 100 for headers with no entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Collections.Specialized;

namespace ObteVio
{
    /// <summary>
    /// pass full project's list view and then do the following:
    /// mListViewUtils.ColumnAdd("colname", 50, LVCS_DataType.DateTime)
    /// mListViewUtils.SetColumnWidthsToDefaults(myStringCollection)
    /// 
    /// where myStringCollection = sc.Add("TaskName\t100");  etc
    /// 
    /// and in the column click handler callback: mListViewUtils.SortColumn(e.Column, SortOrder.None);
    /// 
    /// and in app close,  myStringCollection = mListViewUtils.SaveColumnWidths();
    /// </summary>
    public class ListViewUtils
    {
        // data for project managment tool sorting and width save
        Dictionary<string, int> mColumnWidthDictionary;

        /// <summary>
        /// The view whose columns and items every method here reads and writes; the sorter built in
        /// SetSorting holds the same reference.
        /// </summary>
        private ListView mListView;

        // new column sorting by data type
        public ListViewColumnSorter mColumnSorter = null;

        /// <summary>
        /// Sorting defaults to on, so a sorter is installed during construction, before any columns
        /// exist. The width dictionary is created first so ColumnAdd can consult it even when
        /// nothing has been loaded.
        /// </summary>
        public ListViewUtils(ListView lv, bool sorting = true) {
            mListView = lv;
            mColumnWidthDictionary = new Dictionary<string, int>();
            SetSorting( sorting ); 
        }

        /// <summary>
        /// Turning sorting on always builds a fresh sorter, so data types registered by earlier
        /// ColumnAdd calls are not carried over and the sort state returns to column 0 ascending.
        /// Turning it off clears the view's item sorter, makes SortColumn return at once and makes
        /// ColumnAdd skip type registration.
        /// </summary>
        public void SetSorting( bool sorting ) {
            if ( sorting) { 
                mColumnSorter = new ListViewColumnSorter(mListView);
                // Assigning the sorter as ListViewItemSorter is what makes the view use its
                // Compare method when sorting.
                mListView.ListViewItemSorter = mColumnSorter;
            } else {
                mColumnSorter = null;
                mListView.ListViewItemSorter = null;
            }
        }

        /// <summary>
        /// With SortOrder.None the call acts like a header click: the same column flips its order
        /// and a different column starts ascending. Any other value sets column and order directly.
        /// Example: starting on column 0, two calls for column 2 give column 2 ascending, then
        /// column 2 descending.
        /// </summary>
        public void SortColumn(int colnum, SortOrder sortOrderOverride ) {
            
            if ( mColumnSorter == null) { return; }

            if (sortOrderOverride == SortOrder.None)
            {
                // The toggle compares against the sorter's stored column, so it also matches a
                // column chosen earlier through an override.
                if (colnum == mColumnSorter.SortColumn)
                {
                    // Only Ascending flips to Descending; any other stored order becomes
                    // Ascending.
                    if (mColumnSorter.Order == SortOrder.Ascending)
                    {
                        mColumnSorter.Order = SortOrder.Descending;
                    }
                    else
                    {
                        mColumnSorter.Order = SortOrder.Ascending;
                    }
                }
                else
                {
                    mColumnSorter.SortColumn = colnum;
                    mColumnSorter.Order = SortOrder.Ascending;
                }
            }
            else {
                mColumnSorter.SortColumn = colnum;
                mColumnSorter.Order = sortOrderOverride;
            }
            // The view is sorted only after column and order are both updated, because Compare
            // reads them for every pair of items.
            mListView.Sort();
        }

        /// <summary>
        /// The width comes from a stored entry with the same header text when one exists, else from
        /// defWidth, so SetColumnWidthsToDefaults must run before this call for loaded widths to
        /// apply here. The data type is registered under the header text, so columns sharing a name
        /// share the last type given.
        /// </summary>
        public void ColumnAdd( string name, int defWidth, LVCS_DataType dataType) {
            int colWidth = defWidth;
            if ( mColumnWidthDictionary.ContainsKey( name )) {
                colWidth= mColumnWidthDictionary[name];
            }
            mListView.Columns.Add(name, colWidth);

            if ( mColumnSorter != null)
            {
                mColumnSorter.AddColumnDataType(name, dataType);
            }
        }

        /// <summary>
        /// Each string must split on tabs into exactly two parts, a name and an integer width; both
        /// are trimmed, and a later entry for the same name replaces an earlier one. Lines with any
        /// other number of tabs are ignored. A null collection skips loading and only reapplies
        /// stored widths. Example: "TaskName", a tab, then " 120 " stores TaskName as 120.
        /// </summary>
        public void SetColumnWidthsToDefaults( StringCollection strCol )
        {
            // build dictionary of default intial values
            if ( strCol != null)
            {
                foreach (string s in strCol)
                {
                    // TaskName   102
                    string[] a = s.Split('\t');
                    if (a.Length == 2)
                    {
                        string colname = a[0].Trim();
                        try
                        {
                            // Convert.ToInt32 throws on text that is not an integer or is out of
                            // Int32 range; the empty catch drops that line and moves on.
                            int width = Convert.ToInt32(a[1].Trim());
                            if (mColumnWidthDictionary.ContainsKey(colname))
                            {
                                mColumnWidthDictionary[colname] = width;
                            }
                            else
                            {
                                mColumnWidthDictionary.Add(colname, width);
                            }
                        }
                        catch { }
                    }
                }
            }

            // set column widths
            foreach ( ColumnHeader ch in mListView.Columns)
            {
                // A column whose header has no stored entry gets 100, even if ColumnAdd gave it a
                // different width.
                int colWidth = 100;
                if (mColumnWidthDictionary.ContainsKey( ch.Text) )
                {
                    colWidth = mColumnWidthDictionary[ch.Text];
                }
                ch.Width = colWidth;
            }
        }

        /// <summary>
        /// The current width of each column overwrites its stored entry, while entries for headers
        /// not now in the view are kept, so the returned collection can be passed back to
        /// SetColumnWidthsToDefaults later. Each output line is the name, a tab, then the width.
        /// </summary>
        public StringCollection SaveColumnWidths()
        {
            // update dictionary with (possibly) changed widths
            foreach (ColumnHeader ch in mListView.Columns)
            {
                string colname = ch.Text;
                if (mColumnWidthDictionary.ContainsKey(colname))
                {
                    mColumnWidthDictionary[colname] = ch.Width;
                }
                else
                {
                    mColumnWidthDictionary.Add(colname, ch.Width);
                }
            }

            // convert dictionary to string collection and return it
            StringCollection sc = new StringCollection(); 
            // The output holds every dictionary entry, not only the columns currently in the view.
            foreach ( KeyValuePair<string, int> kvp in mColumnWidthDictionary)
            {
                string colname = kvp.Key;
                int width = kvp.Value;

                sc.Add( string.Format("{0}\t{1}", colname, width) );
            }

            return sc;  
        }


        // overload these methods to allow duplicate
        // column names...use column
        // index as the dictionary key
        public void SetColumnWidthsToDefaultsByIndex(StringCollection strCol)
        {
            // build dictionary of default intial values
            if (strCol != null)
            {
                // Parsing matches SetColumnWidthsToDefaults; here the names are expected to be
                // column positions written as text, such as "0" or "3".
                foreach (string s in strCol)
                {
                    // TaskName   102
                    string[] a = s.Split('\t');
                    if (a.Length == 2)
                    {
                        string colname = a[0].Trim();
                        try
                        {
                            int width = Convert.ToInt32(a[1].Trim());
                            if (mColumnWidthDictionary.ContainsKey(colname))
                            {
                                mColumnWidthDictionary[colname] = width;
                            }
                            else
                            {
                                mColumnWidthDictionary.Add(colname, width);
                            }
                        }
                        catch { }
                    }
                }
            }

            // colNum counts columns in view order, so the first column's key is "0" and a stored
            // entry "2" with width 80 sets the third column to 80. Keys match as text, so "02"
            // would not match column 2.
            int colNum = 0;
            // set column widths
            foreach (ColumnHeader ch in mListView.Columns)
            {
                string colname= $"{colNum}";
                int colWidth = 100;
                // Name-keyed and index-keyed entries share one dictionary; ColumnAdd looks up
                // header text, so index entries take effect only when this method applies them.
                if (mColumnWidthDictionary.ContainsKey( colname ))
                {
                    colWidth = mColumnWidthDictionary[ colname ];
                }
                ch.Width = colWidth;
                colNum++;
            }
        }

        /// <summary>
        /// Mirrors SaveColumnWidths but keys each width by position, so columns with duplicate
        /// headers keep separate widths. Any name-keyed entries already in the shared dictionary
        /// are written out as well.
        /// </summary>
        public StringCollection SaveColumnWidthsByIndex()
        {
            int colNum = 0;
            // update dictionary with (possibly) changed widths
            foreach (ColumnHeader ch in mListView.Columns)
            {
                string colname = $"{colNum}"; // instead of text
                if (mColumnWidthDictionary.ContainsKey(colname))
                {
                    mColumnWidthDictionary[colname] = ch.Width;
                }
                else
                {
                    mColumnWidthDictionary.Add(colname, ch.Width);
                }
                colNum++;
            }

            // convert dictionary to string collection and return it
            StringCollection sc = new StringCollection();
            foreach (KeyValuePair<string, int> kvp in mColumnWidthDictionary)
            {
                string colname = kvp.Key;
                int width = kvp.Value;

                sc.Add(string.Format("{0}\t{1}", colname, width));
            }

            return sc;
        }

        /// <summary>
        /// Returns the position of the first column at or after startColNum whose header text
        /// equals name exactly, case included, or -1 if none does. Example: headers A, B, A with
        /// startColNum 1 give 2 for "A"; a start past the last column gives -1.
        /// </summary>
        public int ColumnNum( string name, int startColNum = 0)
        {
            int colNum = 0;
            foreach ( ColumnHeader ch in mListView.Columns)
            {
                if ( colNum >= startColNum ) { 
                    if ( ch.Text.Equals( name ))
                    {
                        return colNum; 
                    }
                }
                colNum++;
            }
            return -1;  // unknown column numnber
        }

        /// <summary>
        /// Sets the check state of every item in the view to the same value.
        /// </summary>
        public void CheckAll(bool chk)
        {
            foreach (ListViewItem lvi in mListView.Items)
            {
                lvi.Checked = chk;
            }
        }
    }

    /// <summary>
    /// This class is an implementation of the 'IComparer' interface.
    /// </summary>
    public class ListViewColumnSorter : IComparer
    {
        /// <summary>
        /// Specifies the column to be sorted
        /// </summary>
        private int mColumnNumber;
        /// <summary>
        /// Specifies the order in which to sort (i.e. 'Ascending').
        /// </summary>
        private SortOrder mSortOrder;
        /// <summary>
        /// Case insensitive comparer object
        /// </summary>
        private CaseInsensitiveComparer mComparer;

        /// <summary>
        /// Kept so Compare can read the header text of the current sort column and look up its data
        /// type.
        /// </summary>
        private ListView mTheListView;

        /// <summary>
        /// Data types keyed by header text and filled by AddColumnDataType; a header with no entry
        /// is compared as Alpha.
        /// </summary>
        private Dictionary<string, LVCS_DataType> mDataTypeDictionary;
      
        /// <summary>
        /// Starts at column 0, ascending, with an empty type table.
        /// </summary>
        public ListViewColumnSorter( ListView lv )
        {
            // Initialize the column to '0'
            mColumnNumber = 0;
            // Initialize the sort order to 'ascending'
            mSortOrder = SortOrder.Ascending;
            // Initialize the CaseInsensitiveComparer object
            mComparer = new CaseInsensitiveComparer();
            mTheListView = lv;

            mDataTypeDictionary = new Dictionary<string, LVCS_DataType>();
        }

        /// <summary>
        /// Adds or replaces the type for a header, so the last call for a name wins.
        /// </summary>
        public void AddColumnDataType(string colHeader, LVCS_DataType dt)
        {
            if (!mDataTypeDictionary.ContainsKey(colHeader))
            {
                mDataTypeDictionary.Add(colHeader, dt);
            }
            else
            {
                mDataTypeDictionary[colHeader] = dt;
            }
        }
       

        /// <summary>
        /// The view calls this for pairs of items. Each call reads the current column and order,
        /// picks a comparison by the header's data type, and returns negative, zero or positive.
        /// Every branch reverses the result when the order is not Ascending, so an order of None
        /// sorts like Descending.
        /// </summary>
        public int Compare(Object o1, Object o2)
        {
            // The sort column must be a valid index into the view's columns when sorting runs.
            string header = mTheListView.Columns[mColumnNumber].Text;
            LVCS_DataType lvcsType = LVCS_DataType.Alpha;

            if ( mDataTypeDictionary.ContainsKey(header)) {
                lvcsType = mDataTypeDictionary[header];
            }

            // Cast the objects to be compared to ListViewItem objects
            ListViewItem listviewX = (ListViewItem)o1;
            ListViewItem listviewY = (ListViewItem)o2;

            if (lvcsType == LVCS_DataType.Alpha)
            {
                // Compare the two items as strings (alphabetic)
                int compareResult = mComparer.Compare(listviewX.SubItems[mColumnNumber].Text, listviewY.SubItems[mColumnNumber].Text);
                
                if ( mSortOrder == SortOrder.Ascending )
                {
                    return compareResult;
                }
                else
                {
                    return -compareResult;
                }
            }
            else if ( lvcsType == LVCS_DataType.DateTime)
            {
                // compare by Tag Date/Time
                try
                {
                    // DateTime columns sort on the subitem's Tag, not its text, and the Tag must
                    // hold a DateTime. If either Tag is null or of another type, the cast throws
                    // and the pair is reported equal.
                    DateTime dtX = (DateTime)listviewX.SubItems[mColumnNumber].Tag;
                    DateTime dtY = (DateTime)listviewY.SubItems[mColumnNumber].Tag;

                    int compareResult = DateTime.Compare(dtX, dtY);
                

                    if (mSortOrder == SortOrder.Ascending)
                    {
                        return compareResult;
                    }
                    else
                    {
                        return -compareResult;
                    }
                }
                catch
                {
                    // either x or y cannot be parsed (tag is null?)
                    return 0;
                }
            }
            else if (lvcsType == LVCS_DataType.Integer)
            {
                // compare by Tag Integer
                try
                {
                    // Integer Tags must hold a boxed int; a null or a boxed long fails the cast
                    // and the pair compares equal. Otherwise the result is -1 when X is smaller
                    // and 1 in every other case, including equal values.
                    int intX = (int)listviewX.SubItems[mColumnNumber].Tag;
                    int intY = (int)listviewY.SubItems[mColumnNumber].Tag;


                    if (mSortOrder == SortOrder.Ascending)
                    {
                        return intX < intY ? -1 : 1;
                    }
                    else
                    {
                        return intX < intY ? 1 : -1;
                    }
                }
                catch
                {
                    // either x or y cannot be parsed
                    return 0;
                }
            } else if ( lvcsType == LVCS_DataType.FileSize)
            {
                // compare by Tag Long
                try
                {
                    // FileSize Tags must hold a boxed long. A null Tag counts as size 0, while a
                    // Tag of another type fails the cast and makes the pair equal. Example: null
                    // against 2048 puts the null item first when ascending.
                    long longX = 0;
                    long longY = 0;

                    if (listviewX.SubItems[mColumnNumber].Tag != null ) { 
                        longX = (long)listviewX.SubItems[mColumnNumber].Tag;
                    }

                    if (listviewY.SubItems[mColumnNumber].Tag != null)
                    {
                        longY = (long)listviewY.SubItems[mColumnNumber].Tag;
                    }

                    if (mSortOrder == SortOrder.Ascending)
                    {
                        return longX < longY ? -1 : 1;
                    }
                    else
                    {
                        return longX < longY ? 1 : -1;
                    }
                }
                catch
                {
                    // either x or y cannot be parsed
                    return 0;
                }
            }
            else
            {
                // check to see if strings can be converted to doubles
                double x = -1;
                // Any other type parses the displayed text as a double under the current culture.
                // Empty text, "N/A" and text that fails to parse all become -1, so when ascending
                // they land before zero and positive values. Example: "12" against "N/A" gives x =
                // 12 and y = -1, returning 1, so "12" sorts after.
                string sx = listviewX.SubItems[mColumnNumber].Text.Trim();
                if ( !sx.Equals("") && sx != "N/A" )
                {
                    if (!double.TryParse(sx, out x))
                    {
                        x = -1;
                    }
                }
                
                double y = -1;
                string sy = listviewY.SubItems[mColumnNumber].Text.Trim();

                if (!sy.Equals("") && sy != "N/A")
                {
                    if (!double.TryParse(sy, out y))
                    {
                        y = -1;
                    }
                }

                // As in the Integer branch, equal values return 1 when ascending and -1 otherwise,
                // never 0.
                if (mSortOrder == SortOrder.Ascending)
                {
                    if (x < y)
                    {
                        // x is less than y
                        return -1;
                    }
                    else
                    {
                        return 1;
                    }
                }
                else
                {
                    if (x < y)
                    {
                        // x is less than y
                        return 1;
                    }
                    else
                    {
                        return -1;
                    }
                }
            }
        }
        /// <summary>
        /// Gets or sets the order of sorting to apply (for example, 'Ascending' or 'Descending').
        /// </summary>
        public SortOrder Order
        {
            // Setting Order only stores it; nothing is re-sorted until the view's Sort runs, as
            // ListViewUtils.SortColumn does.
            set
            {
                mSortOrder = value;
            }
            get
            {
                return mSortOrder;
            }
        }
        /// <summary>
        /// Gets or sets the numeric column to be sorted (for example, 0 for the first column).
        /// </summary>
        public int SortColumn
        {
            // Setting SortColumn does not re-sort either; the value must index the view's columns
            // and every item's subitems when Compare runs.
            set
            {
                mColumnNumber = value;
            }
            get
            {
                return mColumnNumber;
            }
        }
    }
}
