/*
 * Builds an AutoCAD WinForms dialog that lists the circuits' homerun cables with their lengths.
 * From the same circuits it derives equipment, inverter, string and cable-sizing schedules, and it
 * exports them to Excel or hands them off for table insertion. The constructor does all heavy work
 * behind a progress bar. It gets circuits from StringCalculations, builds the zone lookups,
 * pre-builds the homerun rows, parses circuits into StringRecords, loads the selected equipment
 * and string sizer results, and runs cable sizing. The Load handler then only adds columns, fills
 * the lists and restores the saved sort and selection. The Excel writers and the view-only tabs
 * all read the same records, equipment and sizing report, so sheets and tabs show matching
 * figures. Static fields outlive the form: the last sort, view and selected handle, and the
 * Pending tables that the static Insert methods consume after the form closes with Retry or Abort.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using PelneTor;
using ObteVio.CableSizing;
using Newtonsoft.Json;
using OfficeOpenXml;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObteVio
{
   /// <summary>
   /// The constructor computes every result and keeps it in fields. The event handlers read those
   /// fields, and only the view toggle, the sort clicks and the insert and zoom handlers change
   /// state.
   /// </summary>
   public class StringHomerunExportForm : Test1.BaseForm
   {
      /// <summary>
      /// Kept in statics so the next instance of the form restores the same selection, sort and
      /// view.
      /// </summary>
      static string LastSelectedHandle = null;
      /// <summary>
      /// Index 1 is the Circuit column in the order the Load handler adds columns, so a first
      /// opening sorts by string number. The Load handler ignores a saved index that is outside the
      /// current column count, and that count changes when the zone columns come or go.
      /// </summary>
      static int LastSortColumn = 1;
      static SortOrder LastSortOrder = SortOrder.Ascending;
      /// <summary>
      /// Read back at the end of the constructor, before the Load handler fills the list, so the
      /// first fill already uses the remembered view.
      /// </summary>
      static bool LastShowDetailedView = true;

      /// <summary>
      /// Matches the normalized tag "+&lt;string&gt;/&lt;inverter&gt;&lt;mppt...&gt;". For "+12/3b"
      /// group 1 is "12" and group 2 is "b". Only the first character of group 2 is used as the
      /// MPPT letter.
      /// </summary>
      static readonly Regex CircuitRegex = new Regex(@"\+(\d+)/\d+([a-zA-Z].*)", RegexOptions.Compiled);

      /// <summary>
      /// Holds one inner list per circuit, each with that circuit's cables as StringCalculations
      /// returned them. Record building, row building and cable sizing each walk this same list, so
      /// they agree on which cable is the string cable.
      /// </summary>
      private List<List<Cable>> mCables;
      /// <summary>
      /// Full drawing path. Both export buttons derive the save folder and the default file name
      /// from it.
      /// </summary>
      string mFullDwgname;
      /// <summary>
      /// Set only after the user confirms the Export All save dialog. The link label opens this
      /// path, and it stays null until the first confirmed export.
      /// </summary>
      string mExportFilename;
      /// <summary>
      /// Wraps mListView. Its mColumnSorter is the sorter used when the saved sort is restored and
      /// when PopulateListView reattaches sorting after a bulk load.
      /// </summary>
      ListViewUtils mListViewUtils;

      /// <summary>
      /// Orders two list rows by the text of one sub-item. The column index and the direction are
      /// fixed when the comparer is constructed.
      /// </summary>
      class ListViewItemComparer : IComparer
      {
         private int col;
         private SortOrder order;

         public ListViewItemComparer(int column, SortOrder order)
         {
            this.col = column;
            this.order = order;
         }

         /// <summary>
         /// Dashes are checked before any parsing. In ascending order a "12" against a "-" returns
         /// -1 because val2 is the dash, so 12 comes first.
         /// </summary>
         public int Compare(object x, object y)
         {
            ListViewItem item1 = (ListViewItem)x;
            ListViewItem item2 = (ListViewItem)y;

            string val1 = item1.SubItems[col].Text;
            string val2 = item2.SubItems[col].Text;

            // A "-" always sorts after real values, in either direction.
            if (val1 == "-")
               return order == SortOrder.Ascending ? 1 : -1;

            if (val2 == "-")
               return order == SortOrder.Ascending ? -1 : 1;

            // Numeric comparison for Circuit column
            if (col == 1 && int.TryParse(val1, out int num1) && int.TryParse(val2, out int num2))
            {
               // Integer parsing makes 9 sort before 10. A plain string comparison would put "10"
               // first. When either value fails to parse, the code falls through to the
               // ordinal-free string compare below.
               return order == SortOrder.Ascending
                 ? num1.CompareTo(num2)
                 : num2.CompareTo(num1);
            }

            // Default string comparison
            return order == SortOrder.Ascending
              ? string.Compare(val1, val2)
              : string.Compare(val2, val1);
         }
      }

      public string SelectedObjectHandle { get; private set; }

      /// <summary>
      /// Adds no members. It only gives the form a private name for the shared record type, and
      /// ToExportRecords turns the list back into the base type for the shared schedule builders.
      /// </summary>
      private class StringRecord : StringExportRecord { }

      /// <summary>
      /// One record per circuit whose string cable has an inverter and whose tag parses. The list
      /// is sorted by inverter, MPPT and string number. After construction it is filled in further
      /// by EnrichRecordsWithStringSizerData and RunCableSizingForExport.
      /// </summary>
      private List<StringRecord> mStringRecords;
      /// <summary>
      /// The constructor loads this from the catalog by the model name stored in settings. It stays
      /// null when no model is selected or the lookup throws, and every schedule checks for null
      /// before using it.
      /// </summary>
      private StringSizeForm.InverterData mInverterData;
      private PVModule mModule;
      private OptimizerData mOptimizer;
      /// <summary>
      /// Maps an uppercase string-cable handle to its elevation zone. BuildZoneLookup fills it, and
      /// when a handle appears in several zones the first zone wins.
      /// </summary>
      private Dictionary<string, ElevationZone> mZoneLookup = new Dictionary<string, ElevationZone>();
      /// <summary>
      /// Maps an uppercase panel handle to its electrical zone name. A zone with no name is stored
      /// as an empty string, not null.
      /// </summary>
      private Dictionary<string, string> mElecZoneLookup = new Dictionary<string, string>();
      /// <summary>
      /// Holds "City, State", or the state alone, or null when the drawing has no state. The
      /// equipment schedule adds its location line only when this is set.
      /// </summary>
      private string mProjectLocation;
      /// <summary>
      /// Clamped to at least 1 once the settings block completes. It feeds the inverter, disconnect
      /// quantities and the "INV-1..n" tag.
      /// </summary>
      private int mInverterCount;
      /// <summary>
      /// Used unless a latitude/longitude or zip lookup returns a temperature.
      /// </summary>
      private double mDesignMinTempC = -40.0;
      /// <summary>
      /// Chooses which pre-built row set PopulateListView shows. The toggle flips it and copies the
      /// new value into LastShowDetailedView.
      /// </summary>
      private bool mShowDetailedView = true;
      /// <summary>
      /// The working arrays are what PopulateListView adds to the list. Once an array has been
      /// shown, it is replaced by a fresh clone of its master on the next show.
      /// </summary>
      private ListViewItem[] mDetailedViewItemsArray;
      private ListViewItem[] mCondensedViewItemsArray;
      /// <summary>
      /// The master arrays are built once in PreCalculateViewItems, sorted by string number. They
      /// are never added to a ListView themselves; they are only cloned.
      /// </summary>
      private ListViewItem[] mDetailedViewMaster;
      private ListViewItem[] mCondensedViewMaster;
      /// <summary>
      /// Set by the Build*Lookup methods before PreCalculateViewItems runs, because
      /// CreateListViewItem sizes each row from these flags. The Load handler adds the matching
      /// columns from the same flags.
      /// </summary>
      private bool mHasZones;
      private bool mHasElecZones;
      /// <summary>
      /// Global string sizer result. It is loaded only when no electrical zone supplied its own
      /// result, and it may stay null.
      /// </summary>
      private FunctionResults mFunctionResults;
      /// <summary>
      /// Per-zone string sizer results keyed by electrical zone name. GetFunctionResultsForZone
      /// looks here first.
      /// </summary>
      private Dictionary<string, FunctionResults> mZoneFunctionResults;
      /// <summary>
      /// Stays null when sizing is skipped or refused. Both the sheet and the tab then show no
      /// sizing data, and records keep CableSizingSuccess false.
      /// </summary>
      private ObteVio.CableSizing.CableSizingReport mCableSizingReport;
      /// <summary>
      /// These flags record whether a view's working array has already been handed to the ListView.
      /// Once true, the next show of that view clones its master again.
      /// </summary>
      private bool mDetailedArrayUsed;
      private bool mCondensedArrayUsed;

      /// <summary>
      /// Designer container. The Dispose override releases it.
      /// </summary>
      private System.ComponentModel.IContainer components = null;
      private System.Windows.Forms.TabControl mTabControl;
      private System.Windows.Forms.TabPage mHomerunsTab;
      private System.Windows.Forms.ListView mListView;
      private System.Windows.Forms.TabPage mEquipmentTab;
      private System.Windows.Forms.ListView mEquipmentListView;
      private System.Windows.Forms.TabPage mInverterScheduleTab;
      private System.Windows.Forms.ListView mInverterListView;
      private System.Windows.Forms.TabPage mStringScheduleTab;
      private System.Windows.Forms.ListView mStringListView;
      private System.Windows.Forms.TabPage mCableSizingTab;
      private System.Windows.Forms.ListView mCableSizingListView;
      private System.Windows.Forms.Button mCloseButton;
      private System.Windows.Forms.Button mExportButton;
      private System.Windows.Forms.Button mExportTabButton;
      private System.Windows.Forms.LinkLabel mExportLinkLabel;
      private System.Windows.Forms.Label d_export;
      private System.Windows.Forms.Label d_excel;
      private System.Windows.Forms.Label d_close;
      private System.Windows.Forms.Button mToggleViewButton;
      private System.Windows.Forms.Button mInsertTableButton;
      private System.Windows.Forms.Button mInsertAllButton;

      /// <summary>
      /// Step order matters. The zone lookups must exist before rows and records are built. Records
      /// must exist before enrichment and sizing, and sizing also needs mModule, which is loaded
      /// before it. InitializeComponent runs last, so nothing before it touches a control.
      /// </summary>
      public StringHomerunExportForm(List<Cable> homeruns, string fulldwgname, bool demo = false)
      {
         // The progress bar stays open across construction and the first fill. The finally block
         // of the Load handler closes it.
         ProgressHelper.Show("Gathering lengths and sizing cables...");

         StringCalculations stringCalculations = new StringCalculations();
         // Each returned inner list is one circuit, and every later step that walks mCables relies
         // on that grouping.
         this.mCables = stringCalculations.performCalc(null);

         // Both lookups read DrawingProperties. Their flags decide the column count used when the
         // rows are pre-built just below.
         BuildZoneLookup();
         BuildElecZoneLookup();

         // Pre-compute list view items while progress bar is visible (avoids freeze on tab late-load)
         ProgressHelper.Update("Preparing views...");
         // Rows are built while the progress bar is visible, before the form is shown.
         PreCalculateViewItems();

         ProgressHelper.Update("Loading schedule data...");
         // Parses the same tagging settings as PreCalculateViewItems, so a circuit that shows as
         // valid in the list also yields a schedule record.
         mStringRecords = BuildStringRecords();
         // Each catalog lookup has its own empty catch, so one failed lookup does not stop the
         // others. The field left null makes the schedules omit or dash the dependent rows.
         try
         {
            string inverterModel = ObteVio.Properties.Settings.Default.InverterSelection;
            if (!string.IsNullOrEmpty(inverterModel))
            {
               mInverterData = DBUtils.GetInverterFromDB(inverterModel);
            }
         }
         catch { }
         try
         {
            string moduleModel = ObteVio.Properties.Settings.Default.ModuleSelection;
            if (!string.IsNullOrEmpty(moduleModel))
            {
               mModule = DBUtils.GetModuleFromDB(moduleModel);
            }
         }
         catch { }
         try
         {
            string optimizerModel = ObteVio.Properties.Settings.Default.OptimizerModel;
            if (!string.IsNullOrEmpty(optimizerModel))
            {
               mOptimizer = DBUtils.GetOptimizerFromDB(optimizerModel);
            }
         }
         catch { }
         try
         {
            // Drawing-level project data. Location, design temperature and the inverter count are
            // read in one try block, so an exception skips whatever follows it, including the
            // inverter count clamp.
            var config = new DrawingProperties();
            if (config.Default != null)
            {
               string city = config.Default.ProjectCity;
               string state = config.Default.ProjectState;
               if (!string.IsNullOrEmpty(city) && !string.IsNullOrEmpty(state))
               {
                  mProjectLocation = city + ", " + state;
               }
               else if (!string.IsNullOrEmpty(state))
               {
                  mProjectLocation = state;
               }
               // Look up design temperature from zip code / geocode
               double? tempC = ObteVio.Engineering.DesignTemperatureLookup.GetMinTempC(
                  config.Default.ProjectLatitude, config.Default.ProjectLongitude);
               // Coordinates are tried first. The zip code is used only when they give no value.
               if (tempC.HasValue)
                  mDesignMinTempC = tempC.Value;
               else if (!string.IsNullOrEmpty(config.Default.ProjectZipCode))
               {
                  double? tempFromZip = ObteVio.Engineering.DesignTemperatureLookup.GetMinTempC(config.Default.ProjectZipCode);
                  if (tempFromZip.HasValue)
                     mDesignMinTempC = tempFromZip.Value;
               }
            }
            // Taken from user settings, not from the drawing. Its value is repeated as the
            // quantity of inverters and of both disconnects.
            mInverterCount = Properties.Settings.Default.SuggestedInverterCount;
            // At least one inverter is always assumed, so quantities and AC totals never use 0.
            if (mInverterCount <= 0) mInverterCount = 1;
         }
         catch { }

         // LoadStringSizerData has to come before the enrichment that reads its results. Cable
         // sizing comes last because it writes onto the same records.
         ProgressHelper.Update("Loading electrical data...");
         LoadStringSizerData();
         EnrichRecordsWithStringSizerData();
         RunCableSizingForExport();
         mFullDwgname = fulldwgname;

         // Controls are created only here, after all the data work, so the pre-built ListViewItems
         // are not attached to any ListView until PopulateListView adds them.
         this.InitializeComponent();
         mListViewUtils = new ListViewUtils(mListView, true);
         // The designer also wires this button to the empty button1_Click. A click runs both
         // handlers, and only this one does any work.
         mToggleViewButton.Click += new EventHandler(this.mToggleViewButton_Click);

         // Restore the user's view toggle choice
         mShowDetailedView = LastShowDetailedView;
         // Demo mode shows the d_ prompt labels in turn: Export, then the Excel link, then Close.
         d_export.Visible = demo;
      }

      /// <summary>
      /// Adds the homerun columns in the index order that CreateListViewItem fills. It then fills
      /// the list, restores sort and selection, and builds the four schedule tabs, all while the
      /// progress bar from the constructor is still open.
      /// </summary>
      private void StringHomerunExportForm_Load(object sender, EventArgs e)
      {
         try
         {
            ProgressHelper.Update("Loading table...");
            // The first seven columns are always present. ListViewItemCircuitComparer reads index
            // 1, and WriteHomerunsSheet copies these headers as shown.
            mListViewUtils.ColumnAdd("Inverter/MPPT", 100, LVCS_DataType.Integer);
            mListViewUtils.ColumnAdd("Circuit", 100, LVCS_DataType.Integer);
            mListViewUtils.ColumnAdd("Which", 100, LVCS_DataType.Alpha);
            mListViewUtils.ColumnAdd("Mod / String", 100, LVCS_DataType.Alpha);
            mListViewUtils.ColumnAdd("Length (ft)", 100, LVCS_DataType.Numeric);
            mListViewUtils.ColumnAdd("Circuit Length (ft)", 100, LVCS_DataType.Numeric);
            mListViewUtils.ColumnAdd("One-Way Length (ft)", 100, LVCS_DataType.Numeric);
            // Zone columns are appended only when lookups found handles. Rows were sized from the
            // same flags, so headers and cells stay aligned.
            if (mHasZones)
            {
               mListViewUtils.ColumnAdd("Zone", 100, LVCS_DataType.Alpha);
               mListViewUtils.ColumnAdd("Elev. Offset*", 80, LVCS_DataType.Numeric);
               mListViewUtils.ColumnAdd("Adj. Circuit Length (ft)*", 120, LVCS_DataType.Numeric);
            }
            if (mHasElecZones)
            {
               mListViewUtils.ColumnAdd("Elec. Zone", 100, LVCS_DataType.Alpha);
            }

            // Called directly so column widths are set from the new headers before the rows
            // arrive.
            StringHomerunExportForm_Resize(null, null);
            PopulateListView();

            // Restore last sort order
            if (LastSortColumn >= 0 && LastSortColumn < mListView.Columns.Count)
            {
               // Writes the saved column and order into the shared sorter, then sorts once. Row
               // order therefore matches the previous session's last column click.
               mListViewUtils.mColumnSorter.SortColumn = LastSortColumn;
               mListViewUtils.mColumnSorter.Order = LastSortOrder;
               mListView.Sort();
            }

            // Reselects the row whose polyline handle matches the remembered one. Only the first
            // match is selected and scrolled into view.
            if (!string.IsNullOrEmpty(LastSelectedHandle))
            {
               foreach (ListViewItem item in mListView.Items)
               {
                  var cable = item.Tag as Cable;
                  if (cable != null && cable.mCableData != null &&
                      cable.mCableData.mPolylineHandle == LastSelectedHandle)
                  {
                     item.Selected = true;
                     item.EnsureVisible();
                     break;
                  }
               }
            }
            // Centers only after the list is filled and sized.
            CenterToParent();

            // Populate schedule tabs
            PopulateScheduleTabs();
         }
         finally
         {
            // Runs even when loading throws, so the progress bar opened in the constructor never
            // stays on screen.
            ProgressHelper.Close();
         }
      }

      /// <summary>
      /// Records the dialog size as it closes. Save writes the settings at once instead of waiting
      /// for application exit.
      /// </summary>
      private void StringHomerunExportForm_FormClosing(object sender, FormClosingEventArgs e)
      {
         // Save the size to settings when the form is closed
         ObteVio.Properties.Settings.Default.HomeRunExportDialogWidth = this.Width;
         ObteVio.Properties.Settings.Default.HomeRunExportDialogHeight = this.Height;
         ObteVio.Properties.Settings.Default.Save();
      }

      private void mCloseButton_Click(object sender, EventArgs e)
      {
         Close();
      }

      /// <summary>
      /// Example: a 700 px list with 7 columns gives each column 100 px. A header whose text
      /// measures 110 px gets 130 px, so the columns together can be wider than the list.
      /// </summary>
      private void StringHomerunExportForm_Resize(object sender, EventArgs e)
      {
         // The designer wires Resize, so this can run before any column exists. The check also
         // avoids dividing by zero.
         if (mListView.Columns.Count > 0)
         {
            // Set the width based on available space
            int width = mListView.Width / mListView.Columns.Count;
            using (var g = mListView.CreateGraphics())
            {
               for (int i = 0; i < mListView.Columns.Count; i++)
               {
                  // Columns take an equal share of the width but never less than their header text
                  // plus 20 px.
                  int textWidth = (int)g.MeasureString(mListView.Columns[i].Text, mListView.Font).Width + 20;
                  mListView.Columns[i].Width = Math.Max(width, textWidth);
               }
            }
         }
      }

      /// <summary>
      /// Opens a save dialog and, if the user confirms, writes the full workbook through
      /// WriteExcelFile.
      /// </summary>
      private void mExportButton_Click(object sender, EventArgs e)
      {
         // Demo progression: the Export prompt turns green and the next prompt, the Excel link,
         // appears.
         if (d_export.Visible)
         {
            d_export.ForeColor = ZalvaBex.GreenOnLight;
            d_excel.Visible = true;
         }

         // Start file dialog box at same dir as drawing file
         using (var saveFileDialog = new SaveFileDialog())
         {
            // For a drawing named "Site A.dwg" the default name becomes "Site A Homeruns.xlsx" in
            // the drawing's folder.
            var dirPath = Path.GetDirectoryName(mFullDwgname);
            var filename = Path.GetFileNameWithoutExtension(mFullDwgname);
            var filenameExcel = filename + " Homeruns.xlsx";
            saveFileDialog.Title = "Contoso Design - Homerun Export";
            saveFileDialog.Filter = "Excel Files (*.xlsx) | *.xlsx";
            saveFileDialog.DefaultExt = ".xlsx";
            saveFileDialog.InitialDirectory = dirPath;
            saveFileDialog.FileName = filenameExcel;

            // A cancelled dialog returns before mExportFilename changes, so the link still points
            // at the previous export, if there was one.
            if (saveFileDialog.ShowDialog() != DialogResult.OK) return;
            mExportFilename = saveFileDialog.FileName;
            WriteExcelFile();
         }
      }

      /// <summary>
      /// Returns true whenever a temp name was obtained, including when the save failed and a
      /// warning was shown. False means only that no temp name was available.
      /// </summary>
      private bool WriteExcelFile()
      {
         ExcelPackage xlPckg = null;
         ExcelWorkbook xlWb = null;

         // Use a temp file since it's easier and faster to write then move it using File.Copy
         var tempFname = TempFile.GetTempFileName("xlsx");
         // Without a temp file name nothing is written, and the method returns false.
         if (tempFname != null)
         {
            // The package starts empty on the temp path. SaveAs below writes it to the chosen file
            // instead.
            xlPckg = new ExcelPackage(new FileInfo(tempFname));
            xlWb = xlPckg.Workbook;

            // The Homeruns sheet is always added. The schedule writers each return without a sheet
            // when they have nothing to show, so the workbook may hold only some of the sheets.
            WriteHomerunsSheet(xlWb);
            WriteCDSchedules(xlWb);
            // The feeder sheet is added only when L2 collectors are enabled.
            if (ObteVio.Properties.Settings.Default.UseL2Collectors)
               WriteFeederSchedule(xlWb);

            try
            {
               // The file is deleted first. If it still exists afterwards, for example because it
               // is open elsewhere, the save is refused with a warning.
               if (File.Exists(mExportFilename))
                  File.Delete(mExportFilename);
               // Checked again after the delete, because a file that is locked can survive the
               // delete and must not be overwritten.
               if (!File.Exists(mExportFilename))
               {
                  var file = new FileInfo(mExportFilename);
                  xlPckg.SaveAs(file);
                  MessageBox.Show("Excel saved to: " + mExportFilename, "Contoso Design", MessageBoxButtons.OK, MessageBoxIcon.Information);
                  // The link shows only the file name, but clicking it opens the full
                  // mExportFilename path.
                  mExportLinkLabel.Text = Path.GetFileName(mExportFilename);
                  mExportLinkLabel.Visible = true;
               }
               else
               {
                  MessageBox.Show("Unable to overwrite " + mExportFilename, "Contoso Design", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                  mExportLinkLabel.Visible = false;
               }
            }
            catch (Exception ex)
            {
               MessageBox.Show("Unable to save to " + mExportFilename + "\n\n" + ex.Message, "Contoso Design", MessageBoxButtons.OK, MessageBoxIcon.Warning);
               mExportLinkLabel.Visible = false;
            }

            // Not sure why but it seems we need to call GC if we try to delete the file right away
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // Disposed after the save attempt in every branch, including after a failed save.
            xlWb.Dispose();
            xlPckg.Dispose();

            return true;
         }
         return false;
      }

      // --- New schedule sheet helpers ---

      private static void ApplyHeaderStyle(ExcelRange range)
      {
         // Grey fill of RGB 217, bold text and a thin bottom border. Every schedule sheet uses
         // this for its column header row and its section titles.
         range.Style.Font.Bold = true;
         range.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
         range.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(217, 217, 217));
         range.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
      }

      /// <summary>
      /// Bold with a thin top border, so subtotal and total rows stand apart from the data above
      /// them.
      /// </summary>
      private static void ApplyTotalsRowStyle(ExcelRange range)
      {
         range.Style.Font.Bold = true;
         range.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
      }

      /// <summary>
      /// Thin border on all four sides of each cell in the range, used on every data row.
      /// </summary>
      private static void ApplyAllBorders(ExcelRange range)
      {
         range.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
         range.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
         range.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
         range.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
      }

      /// <summary>
      /// Null, empty and unparsable text all give defaultValue. Parsing follows the current
      /// culture, as double.TryParse does without a provider.
      /// </summary>
      private static double SafeParseDouble(string value, double defaultValue = 0)
      {
         if (string.IsNullOrEmpty(value)) return defaultValue;
         return double.TryParse(value, out double result) ? result : defaultValue;
      }

      /// <summary>
      /// Same rule as SafeParseDouble, for whole numbers such as input and tracker counts.
      /// </summary>
      private static int SafeParseInt(string value, int defaultValue = 0)
      {
         if (string.IsNullOrEmpty(value)) return defaultValue;
         return int.TryParse(value, out int result) ? result : defaultValue;
      }

      /// <summary>
      /// Walks each circuit, sums its cable lengths, and finds its string cable. It rebuilds the
      /// cable's tag into "+string/inverter mppt" form and reads the string number and MPPT letter
      /// from it. Each circuit that passes becomes one record with its zones attached.
      /// </summary>
      private List<StringRecord> BuildStringRecords()
      {
         var records = new List<StringRecord>();
         // Returns an empty list, never null, so callers can count and sum without a null check.
         if (mCables == null)
            return records;

         // Get tagging info for circuit parsing (same logic as PopulateListView)
         BranchSettings.TaggingInformation taggingInfo = ObteVio.Properties.Settings.Default.TaggingInformation;
         // An index of -1 means that tag is not configured, and its token is left empty in the
         // rebuilt tag.
         char[] delimiters = null;
         int stringIdx = -1, invIdx = -1, mpptIdx = -1;
         if (taggingInfo != null)
         {
            // Only the first character of each delimiter setting is used for splitting.
            delimiters = new char[] { taggingInfo.Delim1[0], taggingInfo.Delim2[0] };
            string[] tags = new string[] { taggingInfo.FirstTag, taggingInfo.SecondTag, taggingInfo.ThirdTag };
            for (int i = 0; i < tags.Length; i++)
            {
               // Matched against exact label text. A tag with any other text gets no index.
               if (tags[i] == "String #") stringIdx = i;
               else if (tags[i] == "Inv. #") invIdx = i;
               else if (tags[i] == "MPPT #") mpptIdx = i;
            }
         }

         foreach (var circuit in mCables)
         {
            // When a circuit has more than one string cable, the last one in the list is kept.
            Cable stringCable = null;
            double totalPerimeter = 0;
            foreach (var cable in circuit)
            {
               // Lengths are summed in drawing inches across every cable in the circuit. Schedules
               // divide by 12 to get feet.
               totalPerimeter += cable.mLength;
               // Only this type marks the string cable. Any other type contributes length only.
               if (cable.mCableData != null && cable.mCableData.mCableType == AppConstants.String)
                  stringCable = cable;
            }
            // Circuits with no string cable, or with no inverter assigned (number 0 or less),
            // produce no schedule record.
            if (stringCable == null || stringCable.mInverterNumber <= 0)
               continue;

            // Build tag string and parse circuit number to get MPPT letter and string number
            string tagStr = stringCable.mCircuit ?? "";
            // Example: tags ordered Inv., MPPT, String, with "-" and "." as delimiters. The tag
            // "3-b.12" splits to 3, b and 12 and is rebuilt as "+12/3b". The regex then yields
            // string 12 and MPPT "B".
            if (taggingInfo != null && delimiters != null)
            {
               string[] tokens = tagStr.Split(delimiters);
               // With fewer than three tokens the raw text is matched as is. It parses only if it
               // is already in "+n/n letter" form.
               if (tokens.Length >= 3)
               {
                  // Tokens are reordered into the "+string/inverter mppt" shape the regex expects,
                  // whatever tag order the user configured. This must match the rebuilding done in
                  // PreCalculateViewItems.
                  tagStr = "+" + (stringIdx >= 0 ? tokens[stringIdx] : "") + "/" + (invIdx >= 0 ? tokens[invIdx] : "") + (mpptIdx >= 0 ? tokens[mpptIdx] : "");
               }
            }

            Match match = CircuitRegex.Match(tagStr);
            // A tag that still does not match yields no record, even though the circuit may still
            // appear in the homerun list with dashes.
            if (!match.Success)
               continue;

            int moduleCount = 0;
            // An unparsable panel count leaves ModuleCount at 0. The record is still added, so it
            // counts as a string with no modules.
            int.TryParse(stringCable.mCableData.mNumPanels, out moduleCount);
            int stringNum = 0;
            int.TryParse(match.Groups[1].Value, out stringNum);
            string mpptLetter = match.Groups[2].Value;
            // The letter is uppercased here. The homerun list shows the letter as written in the
            // tag.
            if (mpptLetter.Length > 0)
               mpptLetter = mpptLetter.Substring(0, 1).ToUpper();

            // Both lookups take the first string cable in the circuit that has a zone. An empty
            // zone name is stored as "".
            ElevationZone zone = LookupZoneForCircuit(circuit);
            string elecZone = LookupElecZoneForCircuit(circuit);

            // HomerunLengthInches is the whole circuit's summed length. CircuitLabel keeps the raw
            // tag, which is later the join key for the cable sizing results.
            records.Add(new StringRecord
            {
               InverterNumber = stringCable.mInverterNumber,
               MpptLetter = mpptLetter,
               StringNumber = stringNum,
               ModuleCount = moduleCount,
               HomerunLengthInches = totalPerimeter,
               ZoneName = zone != null ? zone.Name : "",
               ZoneOffsetDrawingUnits = zone?.Offset ?? 0,
               ElecZoneName = elecZone ?? "",
               CircuitLabel = stringCable.mCircuit ?? ""
            });
         }

         // Records are ordered by inverter, then MPPT letter (ordinal), then string number. The
         // schedules group and print in this order.
         records.Sort((a, b) =>
         {
            // Inverter numbers compare numerically and letters ordinally, so "A" precedes "B" and
            // uppercase precedes lowercase.
            int cmp = a.InverterNumber.CompareTo(b.InverterNumber);
            if (cmp != 0) return cmp;
            cmp = string.Compare(a.MpptLetter, b.MpptLetter, StringComparison.Ordinal);
            if (cmp != 0) return cmp;
            return a.StringNumber.CompareTo(b.StringNumber);
         });

         return records;
      }

      /// <summary>
      /// Fills mZoneFunctionResults from the per-zone sizer responses stored in the drawing. The
      /// single global response from settings is read only when no zone produced a usable result.
      /// </summary>
      private void LoadStringSizerData()
      {
         // A new dictionary on each call, so results from an earlier call never leak into this
         // one.
         mZoneFunctionResults = new Dictionary<string, FunctionResults>();
         try
         {
            // Load per-zone StringSizerResponse from DrawingProperties
            DrawingProperties dwgProps = new DrawingProperties();
            if (dwgProps.Default?.ElectricalZones != null)
            {
               foreach (ElectricalZone zone in dwgProps.Default.ElectricalZones)
               {
                  if (!string.IsNullOrEmpty(zone.StringSizerResponse))
                  {
                     try
                     {
                        // A zone whose JSON fails to parse is skipped by the inner catch. The
                        // remaining zones still load.
                        FunctionResults zoneResults = JsonConvert.DeserializeObject<FunctionResults>(zone.StringSizerResponse);
                        // Zones without a name or without simulation results are dropped. Their
                        // records fall back to the global response.
                        if (zoneResults != null && zoneResults.simulation_results != null && !string.IsNullOrEmpty(zone.Name))
                        {
                           // When two zones share a name, the later one in the list replaces the
                           // earlier one.
                           mZoneFunctionResults[zone.Name] = zoneResults;
                        }
                     }
                     catch { /* ignore per-zone deserialization errors */ }
                  }
               }
            }
         }
         catch { }

         // Fall back to single StringSizerResponse if no per-zone data found
         if (mZoneFunctionResults.Count == 0)
         {
            // Reached only when no zone loaded. If even one zone loaded, mFunctionResults stays
            // null, and records in any other zone get no sizer data.
            string resultsJson = ObteVio.Properties.Settings.Default.LastStringSizerResponse;
            if (!string.IsNullOrEmpty(resultsJson))
            {
               try { mFunctionResults = JsonConvert.DeserializeObject<FunctionResults>(resultsJson); }
               catch { }
            }
         }
      }

      /// <summary>
      /// Resolves a record's zone name to the sizer result to use. The caller checks the result for
      /// null before reading it.
      /// </summary>
      private FunctionResults GetFunctionResultsForZone(string zoneName)
      {
         // An unknown or empty zone name falls back to mFunctionResults, which may itself be null.
         if (mZoneFunctionResults != null && !string.IsNullOrEmpty(zoneName)
             && mZoneFunctionResults.TryGetValue(zoneName, out FunctionResults zoneResults))
            return zoneResults;
         return mFunctionResults;
      }

      /// <summary>
      /// Copies the standard-condition values from each record's sizer result onto the record.
      /// Records whose result, simulation results or standard block is missing keep their zero
      /// defaults, and the schedules then compute or dash those cells.
      /// </summary>
      private void EnrichRecordsWithStringSizerData()
      {
         if (mStringRecords == null) return;

         foreach (var rec in mStringRecords)
         {
            FunctionResults zoneResults = GetFunctionResultsForZone(rec.ElecZoneName);
            if (zoneResults != null && zoneResults.simulation_results != null)
            {
               SimulationResult standard = zoneResults.simulation_results.standard;
               if (standard != null)
               {
                  // When this is above 0, both string schedules use it in place of their own
                  // cold-Voc formula.
                  rec.ColdVocPerModule = standard.max_module_voltage;
                  // When this is above 0, it replaces the inverter's catalog max DC voltage in the
                  // string schedules' Vmax and margin columns.
                  rec.InverterVmax = standard.string_design_voltage;
                  // The per-module Vmp from the sizer response is multiplied by the string's
                  // module count. 20 modules at 41.2 V gives 824 V.
                  rec.StringVmp = rec.ModuleCount * zoneResults.vmp;
                  // Isc × 1.25 is the continuous-duty current.
                  rec.Isc125 = zoneResults.isc * 1.25;
                  rec.DesignTempC = standard.cellTemp;
                  rec.DesignStandard = standard.Conditions ?? "Standard";
               }
            }
         }
      }

      /// <summary>
      /// Runs cable sizing for every string homerun via the consolidated
      /// CableSizing pipeline (ProjectCableSizingService) and merges the
      /// results onto the export records so the String Schedule shows
      /// inspectable wire gauge / ampacity / voltage drop.
      /// </summary>
      private void RunCableSizingForExport()
      {
         // Reset first, so an early return below always leaves the report null rather than stale.
         mCableSizingReport = null;
         // Sizing needs the module and the parsed cables. Without them the report stays null and
         // the schedules show dashes.
         if (mModule == null || mCables == null || mStringRecords == null)
            return;

         // Cable sizing defaults from stored settings
         var defaultsResult = CableSizingStoredDefaults.Create();
         // A refusal means the stored defaults cannot be used. The warning is shown and no cable
         // is sized.
         if (defaultsResult.Refusal != null)
         {
            // Shown once, and no circuit is sized. The schedules then show dashes for gauge,
            // ampacity and voltage drop.
            MessageBox.Show(defaultsResult.Refusal, "Contoso Design",
               MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
         }

         // One input per circuit that has a string cable and a positive module count. Circuits
         // without an inverter number or a parsable tag are still sized here, although they have
         // no schedule record to join to.
         var inputs = new List<ObteVio.CableSizing.HomerunCableInput>();
         bool sawIscGap = false;

         // Sums the lengths exactly as BuildStringRecords does, so the sizing length and the
         // schedule's HR length come from the same total.
         foreach (var circuit in mCables)
         {
            Cable stringCable = null;
            double totalPerimeterDrawingIn = 0;
            foreach (var cable in circuit)
            {
               totalPerimeterDrawingIn += cable.mLength;
               if (cable.mCableData != null && cable.mCableData.mCableType == AppConstants.String)
                  stringCable = cable;
            }
            if (stringCable == null)
               continue;

            int moduleCount = 0;
            int.TryParse(stringCable.mCableData.mNumPanels, out moduleCount);
            // A string with no modules has no current to size for, so it is skipped.
            if (moduleCount <= 0)
               continue;

            // Drawing lengths are in inches. 1800 inches is 150 ft.
            double lengthFt = totalPerimeterDrawingIn / 12.0;
            // Computes the continuous current and the system voltage from the module, the optional
            // optimizer and the module count. A false return means no Isc or Imp is available.
            if (!DBUtils.TryCalculateHomerunElectricalInputs(mModule, mOptimizer, moduleCount,
                  out double contCurrentA, out double sysVoltageV, out string missingIsc))
            {
               // A module with no Isc/Imp skips every circuit. The flag makes sure the warning is
               // shown only once, after the loop.
               sawIscGap = true;
               continue;
            }

            // PolylineHandle takes the cable's own handle. Circuit carries the raw tag, which
            // later matches the record's CircuitLabel.
            inputs.Add(new ObteVio.CableSizing.HomerunCableInput
            {
               PolylineHandle = stringCable.mHandle,
               Circuit = stringCable.mCircuit,
               LengthFt = lengthFt,
               ContinuousCurrentA = contCurrentA,
               SystemVoltageV = sysVoltageV,
               StringCount = 1,
            });
         }

         // Shown after the loop, once at most, however many circuits were skipped for lack of Isc.
         if (sawIscGap)
            MessageBox.Show(
               "Cable sizing: " + mModule.FullModuleName +
               " has no Isc or Imp in the module catalog, so no cable was sized. Add the module's Isc.",
               "Contoso Design", MessageBoxButtons.OK, MessageBoxIcon.Warning);

         // When no circuit qualified, the report stays null instead of becoming an empty report.
         if (inputs.Count == 0)
            return;

         // Built from the stored defaults that passed the refusal check above.
         var cableDataManager = new ProjectCableSizingService(defaultsResult.Defaults);
         // 2.0 is the voltage-drop percent budget. The schedules also flag rows above 2%.
         mCableSizingReport = CableSizingPostProcessor.SizeAll(
            inputs, cableDataManager, 2.0);

         // Match sizing results back to string records by circuit label
         var reportByCircuit = new Dictionary<string, CableSizingReportRow>();
         // When two rows share a circuit label, the later row replaces the earlier one.
         foreach (var row in mCableSizingReport.Rows)
         {
            if (!string.IsNullOrEmpty(row.Circuit))
               reportByCircuit[row.Circuit] = row;
         }
         foreach (var rec in mStringRecords)
         {
            // Records are joined to sizing rows by their raw circuit label. A record with no
            // matching row, or with no pick, keeps CableSizingSuccess false.
            if (string.IsNullOrEmpty(rec.CircuitLabel)) continue;
            if (!reportByCircuit.TryGetValue(rec.CircuitLabel, out CableSizingReportRow row)) continue;
            if (row.Pick == null) continue;
            // Only successful picks copy gauge, ampacity, drop, runs and note. A failed pick
            // records the failure and leaves those fields at their defaults.
            rec.CableSizingSuccess = row.Pick.Success;
            if (row.Pick.Success)
            {
               rec.WireGauge = row.Pick.GaugeLabel;
               rec.DeratedAmpacity = row.Pick.DeratedAmpacity;
               rec.VdropPct = row.Pick.VdropPct;
               rec.ParallelRuns = row.Pick.ParallelRuns;
               rec.CableSizingNote = row.Pick.Note;
            }
         }
      }

      /// <summary>
      /// The sheets are added in this order, after the Homeruns sheet. Each writer decides on its
      /// own whether it has data to write.
      /// </summary>
      private void WriteCDSchedules(ExcelWorkbook workbook)
      {
         WriteEquipmentSchedule(workbook, mInverterData, mModule);
         WriteInverterScheduleCD(workbook, mInverterData, mModule, mStringRecords);
         WriteStringSchedule(workbook, mModule, mStringRecords);
         WriteCableSizingSchedule(workbook);
      }

      /// <summary>
      /// Writes one row per feeder cable from ScheduleRegistry. Each row gets a combiner number and
      /// an inverter number from the drawing's L1-to-L2 assignments, the length in feet and the
      /// drawn size. Nothing is written when there are no assignments.
      /// </summary>
      private void WriteFeederSchedule(ExcelWorkbook workbook)
      {
         var config = new DrawingProperties();
         var l1l2 = config.Default.L1ToL2Assignments;
         if (l1l2 == null || l1l2.Count == 0) return;

         var ws = workbook.Worksheets.Add("Feeder Schedule");
         ws.Cells[1, 1].Value = "Combiner Box #";
         ws.Cells[1, 2].Value = "Inverter #";
         ws.Cells[1, 3].Value = "Feeder Length (ft)";
         ws.Cells[1, 4].Value = "Feeder Size";

         using (var headerRange = ws.Cells[1, 1, 1, 4])
            headerRange.Style.Font.Bold = true;

         int row = 2;
         var dcNumbers = ScheduleRegistry.DcCombinerNumbers();
         foreach (var cable in ScheduleRegistry.CurrentFeederCables())
         {
            int combNum = 0;
            int invNum = 0;
            // Each key is looked up as an inverter number in the global inverter list, and it is
            // also printed as the combiner number. The paired value is printed as the inverter
            // number.
            foreach (var kvp in l1l2)
            {
               // The combiner is found by matching the cable's from-handle to an inverter entry.
               // An unmatched cable prints 0 for both numbers.
               var inv = App.gInverterList.Find(x => x.mNumber == kvp.Key);
               if (inv != null && inv.mHandle == cable.mCableData.mFromHandle)
               {
                  combNum = kvp.Key;
                  invNum = kvp.Value;
                  break;
               }
            }

            ws.Cells[row, 1].Value = combNum;
            ws.Cells[row, 2].Value = invNum;
            // Drawing inches to feet, to one decimal. 1830 inches prints 152.5.
            ws.Cells[row, 3].Value = Math.Round(cable.mLength / 12.0, 1);
            ws.Cells[row, 4].Value = ScheduleRegistry.DrawnFeederSize(cable, combNum,
               dcNumbers);

            row++;
         }
         // Column widths follow the longest cell in each column.
         ws.Cells.AutoFitColumns();
      }

      /// <summary>
      /// Writes the equipment rows (module, inverter, optimizer and both disconnects), then a
      /// design-parameters block and an NEC-references block. Each equipment row appears only when
      /// its equipment was loaded.
      /// </summary>
      private void WriteEquipmentSchedule(ExcelWorkbook workbook, StringSizeForm.InverterData inverterData, PVModule module)
      {
         // With neither inverter nor module, no sheet is added. An optimizer alone is not enough.
         if (inverterData == null && module == null) return;

         // Null when the module catalog has no Isc
         double? moduleIsc = ObteVio.CableSizing.CableSizingRefusalText.ModuleIsc(module);

         var ws = workbook.Worksheets.Add("Equipment Schedule");
         ws.TabColor = Color.FromArgb(68, 114, 196);

         // This is the header count below. Every title, parameter and note row is merged across
         // these eight columns.
         int colCount = 8;

         // Title
         ws.Cells[1, 1, 1, colCount].Merge = true;
         ws.Cells[1, 1].Value = "EQUIPMENT SCHEDULE";
         ws.Cells[1, 1].Style.Font.Bold = true;
         ws.Cells[1, 1].Style.Font.Size = 14;

         // Table headers
         string[] headers = { "Tag", "Description", "Manufacturer", "Model", "Qty", "Rating", "Listing", "NEC Ref" };
         // Row 2 is left blank between the title and the header row.
         int row = 3;
         for (int c = 0; c < headers.Length; c++)
            ws.Cells[row, c + 1].Value = headers[c];
         ApplyHeaderStyle(ws.Cells[row, 1, row, colCount]);
         row++;

         // MOD-1
         if (module != null)
         {
            // The module quantity is the sum of modules on every parsed string. Circuits skipped
            // while records were built are not counted.
            int moduleQty = mStringRecords != null ? mStringRecords.Sum(r => r.ModuleCount) : 0;
            // Example: Pmax 400, Voc 49.5 and Isc 10.2 print as "400W, 49.5V Voc, 10.20A Isc".
            string modRating = $"{module.Pmax:N0}W, {module.Voc:N1}V Voc, " +
               (moduleIsc.HasValue ? $"{moduleIsc.Value:N2}A Isc" : "Isc not in catalog");
            ws.Cells[row, 1].Value = "MOD-1";
            ws.Cells[row, 2].Value = "PV Module";
            ws.Cells[row, 3].Value = module.Manufacturer;
            ws.Cells[row, 4].Value = module.Model;
            // A total of 0, which means no records or no parsed module counts, prints as a dash.
            ws.Cells[row, 5].Value = moduleQty > 0 ? moduleQty : "-";
            ws.Cells[row, 6].Value = modRating;
            ws.Cells[row, 7].Value = "UL 61730";
            ws.Cells[row, 8].Value = "690.4";
            ApplyAllBorders(ws.Cells[row, 1, row, colCount]);
            row++;
         }

         // INV-1
         if (inverterData != null)
         {
            string invRating = InverterRating.EquipmentRating(
               inverterData.maxACPower, inverterData.nominalACVoltage, inverterData.maxACCurrent);
            // Three inverters print "INV-1..3". One inverter prints "INV-1".
            string invQty = mInverterCount > 1 ? "INV-1.." + mInverterCount : "INV-1";
            // Only the listing text differs between the optimized and plain inverter cases.
            string invListing = inverterData.solarEdgeOptimized ? "UL 1741 SA" : "UL 1741";
            ws.Cells[row, 1].Value = invQty;
            ws.Cells[row, 2].Value = "String Inverter";
            ws.Cells[row, 3].Value = inverterData.companyName;
            ws.Cells[row, 4].Value = inverterData.modelName;
            ws.Cells[row, 5].Value = mInverterCount;
            ws.Cells[row, 6].Value = invRating;
            ws.Cells[row, 7].Value = invListing;
            ws.Cells[row, 8].Value = "690.4";
            ApplyAllBorders(ws.Cells[row, 1, row, colCount]);
            row++;
         }

         // OPT-1
         if (mOptimizer != null)
         {
            int optQty = 0;
            if (mStringRecords != null && module != null)
            {
               int totalModules = mStringRecords.Sum(r => r.ModuleCount);
               // Optimizers needed, rounded up. 25 modules at 2 per optimizer gives 13. A
               // ModulesPerOptimizer of 0 means one per module.
               optQty = mOptimizer.ModulesPerOptimizer > 0 ? (int)Math.Ceiling((double)totalModules / mOptimizer.ModulesPerOptimizer) : totalModules;
            }
            // The max-voltage part is added only when the optimizer's catalog lists a positive
            // voltage.
            string optRating = $"{mOptimizer.MaxInputPower:N0}W, {mOptimizer.MaxInputIsc:N1}A max Isc";
            if (mOptimizer.MaxInputVoltage > 0)
               optRating += $", {mOptimizer.MaxInputVoltage:0}V max";
            ws.Cells[row, 1].Value = "OPT-1";
            ws.Cells[row, 2].Value = "DC Power Optimizer";
            ws.Cells[row, 3].Value = "SolarEdge";
            ws.Cells[row, 4].Value = mOptimizer.Model;
            ws.Cells[row, 5].Value = optQty > 0 ? optQty : "-";
            ws.Cells[row, 6].Value = optRating;
            ws.Cells[row, 7].Value = "UL 1741";
            ws.Cells[row, 8].Value = "690.4";
            ApplyAllBorders(ws.Cells[row, 1, row, colCount]);
            row++;
         }

         // DC-DISC
         if (inverterData != null)
         {
            // Non-numeric or non-positive catalog values become 0, which shows the "Per inverter
            // spec" text.
            double maxDV = SafeParseDouble(inverterData.maxDCVoltage, 0) is double v && v > 0 ? v : 0;
            // Quantity is one disconnect per inverter, from mInverterCount.
            ws.Cells[row, 1].Value = "DC-DISC";
            ws.Cells[row, 2].Value = "DC Disconnect";
            ws.Cells[row, 3].Value = "(by installer)";
            ws.Cells[row, 4].Value = "-";
            ws.Cells[row, 5].Value = mInverterCount;
            ws.Cells[row, 6].Value = maxDV > 0 ? $"{maxDV:0}V, rating by installer" : "Per inverter spec";
            ws.Cells[row, 7].Value = "UL 98";
            ws.Cells[row, 8].Value = "690.13";
            ApplyAllBorders(ws.Cells[row, 1, row, colCount]);
            row++;
         }

         // AC-DISC
         if (inverterData != null)
         {
            // Both values come from catalog text. Text that does not parse gives 0 and therefore a
            // "0V" or a 0 A based rating.
            double maxV = SafeParseDouble(inverterData.nominalACVoltage);
            double maxA = SafeParseDouble(inverterData.maxACCurrent);
            // Breaker sized at 125% of max AC current and rounded up to the next standard size. 32
            // A gives 40 A, which picks 40. Above 200 A the raw value is rounded up instead.
            double ocpdA = maxA * 1.25;
            int[] standardSizes = { 15, 20, 25, 30, 35, 40, 45, 50, 60, 70, 80, 90, 100, 125, 150, 175, 200 };
            // Picks the smallest standard size at or above the required current. 24 A needs 30 A,
            // which picks exactly 30.
            int oc = standardSizes.FirstOrDefault(s => s >= ocpdA);
            // FirstOrDefault returns 0 when no standard size is large enough.
            if (oc == 0) oc = (int)Math.Ceiling(ocpdA);
            ws.Cells[row, 1].Value = "AC-DISC";
            ws.Cells[row, 2].Value = "AC Disconnect";
            ws.Cells[row, 3].Value = "(by installer)";
            ws.Cells[row, 4].Value = "-";
            ws.Cells[row, 5].Value = mInverterCount;
            // Prints, for example, "240V, 40A".
            ws.Cells[row, 6].Value = $"{maxV:0}V, {oc}A";
            ws.Cells[row, 7].Value = "UL 98";
            ws.Cells[row, 8].Value = "690.54";
            ApplyAllBorders(ws.Cells[row, 1, row, colCount]);
            row++;
         }

         // Design Parameters
         row++;
         // One blank row separates the equipment table from the section title.
         ws.Cells[row, 1, row, colCount].Merge = true;
         ws.Cells[row, 1].Value = "DESIGN PARAMETERS";
         ApplyHeaderStyle(ws.Cells[row, 1, row, colCount]);
         row++;

         // The lambda captures row and advances it itself, so each call writes the next free row
         // without the caller counting.
         Action<string, string> addParam = (label, value) =>
         {
            ws.Cells[row, 1].Value = label;
            ws.Cells[row, 2, row, colCount].Merge = true;
            ws.Cells[row, 2].Value = value;
            ApplyAllBorders(ws.Cells[row, 1, row, colCount]);
            row++;
         };

         // The temperature prints with no decimals, so the default prints as -40.
         addParam("Design Min Temp", $"{mDesignMinTempC:0}°C per NEC 690.7(A)(3)");
         if (!string.IsNullOrEmpty(mProjectLocation))
            addParam("Project Location", mProjectLocation);
         if (module != null)
         {
            addParam("Temp Coeff Voc (βvoc)", $"{module.BVoc:N3} %/°C");
            // When the catalog has no Isc, a small italic note row follows the coefficient line.
            if (!moduleIsc.HasValue)
            {
               ws.Cells[row, 1, row, colCount].Merge = true;
               ws.Cells[row, 1].Value = ObteVio.CableSizing.CableSizingRefusalText.ScheduleIscNote(module.Model);
               ws.Cells[row, 1].Style.Font.Italic = true;
               ws.Cells[row, 1].Style.Font.Size = 9;
               row++;
            }
         }

         // NEC References
         row++;
         ws.Cells[row, 1, row, colCount].Merge = true;
         ws.Cells[row, 1].Value = "NEC REFERENCES";
         ApplyHeaderStyle(ws.Cells[row, 1, row, colCount]);
         row++;

         // Each reference gets its own merged, italic, 9-pt row under the section title.
         string[] necRefs = {
            "690.4 - Installation requirements for PV equipment",
            "690.7(A)(3) - Maximum system voltage: Voc corrected for lowest expected ambient temperature",
            "690.8(A) - Maximum circuit current: Isc × 1.25 for continuous duty",
            "690.13 - DC photovoltaic disconnecting means",
            "690.54 - Interactive system point of interconnection"
         };
         foreach (string refText in necRefs)
         {
            ws.Cells[row, 1, row, colCount].Merge = true;
            ws.Cells[row, 1].Value = refText;
            ws.Cells[row, 1].Style.Font.Italic = true;
            ws.Cells[row, 1].Style.Font.Size = 9;
            row++;
         }

         // Label the NEC edition in use
         var equipEdition = ObteVio.Engineering.NecEdition.Nec2023;
         // Falls back to the 2023 edition when the drawing value is missing or fails to parse.
         try { ObteVio.Engineering.NecEditionProfile.TryParse(
            new DrawingProperties().Default?.NecEdition, out equipEdition); }
         catch { equipEdition = ObteVio.Engineering.NecEdition.Nec2023; }
         // Only these three editions add a verification note. Any other parsed value adds no line.
         if (equipEdition == ObteVio.Engineering.NecEdition.Nec2017 ||
             equipEdition == ObteVio.Engineering.NecEdition.Nec2020 ||
             equipEdition == ObteVio.Engineering.NecEdition.Nec2023)
         {
            ws.Cells[row, 1, row, colCount].Merge = true;
            ws.Cells[row, 1].Value = ObteVio.Engineering.NecTableVerification.NoteFor(equipEdition);
            ws.Cells[row, 1].Style.Font.Italic = true;
            ws.Cells[row, 1].Style.Font.Size = 9;
            row++;
         }

         // Runs after all rows, so merged title rows are written before the widths are fitted.
         ws.Cells.AutoFitColumns();
      }

      /// <summary>
      /// Writes one row per inverter and MPPT with string and module counts, DC kW, worst-case cold
      /// Voc, the inverter limit and Isc×1.25, then a subtotal for each inverter and a grand total
      /// with DC/AC ratios. A status column compares cold Voc with the inverter's max DC voltage.
      /// </summary>
      private void WriteInverterScheduleCD(ExcelWorkbook workbook, StringSizeForm.InverterData inverterData, PVModule module, List<StringRecord> records)
      {
         // With no records no sheet is added, so the workbook simply lacks this tab.
         if (records.Count == 0) return;

         var ws = workbook.Worksheets.Add("Inverter Schedule");
         // A failure to set the tab colour is ignored so that it cannot stop the sheet.
         try { ws.TabColor = Color.FromArgb(112, 173, 71); } catch { }

         // A module with a Voc of 0 counts as missing, so every voltage and power column shows
         // dashes.
         bool hasModule = module != null && module.Voc > 0;
         bool hasInverter = inverterData != null;

         // Headers — per inverter/MPPT rows so Max Isc is visible per subarray
         string[] headers = { "Inverter", "MPPT", "Strings", "Inputs", "Mod/String", "Modules", "DC (kW)",
            "Voc_cold (V)", "Max Vdc", "Isc×1.25 (A)", "Status" };
         for (int c = 0; c < headers.Length; c++)
            ws.Cells[1, c + 1].Value = headers[c];
         ApplyHeaderStyle(ws.Cells[1, 1, 1, headers.Length]);

         // Any of these that is missing or unparsable becomes 0, which hides its column's value or
         // its status.
         double maxDCVoltage = hasInverter ? SafeParseDouble(inverterData.maxDCVoltage) : 0;
         int dcInputs = hasInverter ? SafeParseInt(inverterData.DCInputers) : 0;
         int mpptTrackers = hasInverter ? SafeParseInt(inverterData.numMpptTrackers) : 0;
         // Inputs are spread evenly across trackers and rounded up. 4 inputs on 3 MPPTs gives 2
         // per MPPT.
         int inputsPerMppt = (mpptTrackers > 0 && dcInputs > 0) ? (int)Math.Ceiling((double)dcInputs / mpptTrackers) : 0;

         // Inverter AC rating in kW
         double invKw = hasInverter ? InverterRating.AcKw(inverterData.maxACPower) : 0;
         double panelPower = hasModule ? module.Pmax : 0;
         double vocStc = hasModule ? module.Voc : 0;
         double bvocPct = hasModule ? module.BVoc : 0;

         double? iscValue = ObteVio.CableSizing.CableSizingRefusalText.ModuleIsc(module);
         // A missing Isc renders dashes, never an Isc of 0.
         double isc = iscValue ?? 0;  // total Isc gap: render dashes, never Isc 0
         int row = 2;
         int grandStrings = 0;
         int grandModules = 0;
         double grandKw = 0;

         // This query is deferred. The Count() call at the grand total enumerates it again to
         // count the distinct inverters.
         var byInverter = records
            .GroupBy(r => r.InverterNumber)
            .OrderBy(g => g.Key);

         foreach (var invGroup in byInverter)
         {
            int invNum = invGroup.Key;
            int invModules = 0;
            int invStrings = 0;

            // MPPT groups order by the default string comparison of the letter.
            var byMppt = invGroup
               .GroupBy(r => r.MpptLetter)
               .OrderBy(g => g.Key);

            foreach (var mpptGroup in byMppt)
            {
               var mpptRecords = mpptGroup.ToList();
               int strings = mpptRecords.Count;
               int modules = mpptRecords.Sum(r => r.ModuleCount);
               int maxModsPerStr = mpptRecords.Max(r => r.ModuleCount);
               var distinctSizes = mpptRecords.Select(r => r.ModuleCount).Distinct().ToList();
               // One size prints once. Mixed sizes list every string in record order, for example
               // "10, 10, 11".
               string modStr = distinctSizes.Count == 1 ? distinctSizes[0].ToString() : string.Join(", ", mpptRecords.Select(r => r.ModuleCount));

               // Example: a per-module cold Voc of 58.19 V on a longest string of 10 modules gives
               // 581.9 V.
               double vocColdTotal = 0;
               if (hasModule)
               {
                  // The longest string on the MPPT sets the worst-case cold voltage.
                  vocColdTotal = CalcVocCold(vocStc, bvocPct, mDesignMinTempC) * maxModsPerStr;
               }

               // "3/2" means three strings on an MPPT that has two inputs. Without tracker or
               // input data only the string count prints.
               string inputsStr = inputsPerMppt > 0 ? strings.ToString() + "/" + inputsPerMppt : strings.ToString();

               string status = "";
               // The status stays blank unless module, inverter and a positive max DC voltage are
               // all known. 581.9 V against 600 V is above 570 V, so it shows WARNING.
               if (hasModule && hasInverter && maxDCVoltage > 0)
               {
                  // Cold Voc above the inverter limit fails. Within 5% below the limit it warns:
                  // for 600 V, anything over 570 V.
                  if (vocColdTotal > maxDCVoltage) status = "FAIL: Voc_cold > Max Vdc";
                  else if (vocColdTotal > maxDCVoltage * 0.95) status = "WARNING: within 5%";
                  else status = "OK";
               }

               // Write per MPPT row (Max Isc is per-MPPT, not per-inverter)
               ws.Cells[row, 1].Value = "INV-" + invNum;
               ws.Cells[row, 2].Value = mpptGroup.Key;
               ws.Cells[row, 3].Value = strings;
               ws.Cells[row, 4].Value = inputsStr;
               ws.Cells[row, 5].Value = modStr;
               ws.Cells[row, 6].Value = modules;
               // Modules times Pmax, in kW. 20 modules of 400 W print 8.
               ws.Cells[row, 7].Value = panelPower > 0 ? Math.Round(modules * panelPower / 1000.0, 2) : "-";
               ws.Cells[row, 8].Value = hasModule ? Math.Round(vocColdTotal, 1) : "-";
               ws.Cells[row, 9].Value = maxDCVoltage > 0 ? maxDCVoltage : "-";
               // A single string's continuous current, which does not grow with the number of
               // strings on the MPPT.
               ws.Cells[row, 10].Value = hasModule && iscValue.HasValue ? Math.Round(isc * 1.25, 2) : "-";
               ws.Cells[row, 11].Value = status;
               if (status.StartsWith("FAIL"))
               {
                  ws.Cells[row, 11].Style.Font.Color.SetColor(Color.Red);
                  ws.Cells[row, 11].Style.Font.Bold = true;
               }
               else if (status.StartsWith("WARNING"))
               {
                  ws.Cells[row, 11].Style.Font.Color.SetColor(Color.DarkOrange);
               }
               ApplyAllBorders(ws.Cells[row, 1, row, headers.Length]);

               invStrings += strings;
               invModules += modules;
               row++;
            }

            // Inverter subtotal row
            double invStrKw = panelPower > 0 ? (invModules * panelPower) / 1000.0 : 0;
            // DC/AC ratio. 9.5 kW DC on a 7.6 kW inverter gives 1.25.
            string invStrDcAc = (invStrKw > 0 && invKw > 0) ? Math.Round(invStrKw / invKw, 2).ToString() : "-";
            // The subtotal leaves the MPPT and per-string columns empty. The status column carries
            // the DC/AC ratio instead.
            ws.Cells[row, 1].Value = "INV-" + invNum + " Total";
            ws.Cells[row, 3].Value = invStrings;
            ws.Cells[row, 6].Value = invModules;
            ws.Cells[row, 7].Value = panelPower > 0 ? Math.Round(invStrKw, 2) : "-";
            ws.Cells[row, 11].Value = invKw > 0 ? "DC/AC: " + invStrDcAc : "";
            ApplyTotalsRowStyle(ws.Cells[row, 1, row, headers.Length]);
            ApplyAllBorders(ws.Cells[row, 1, row, headers.Length]);
            grandStrings += invStrings;
            grandModules += invModules;
            grandKw += invStrKw;
            row++;
         }

         // Grand total row
         row++;
         // Every inverter is assumed to share the one selected AC rating. 3 inverters of 7.6 kW
         // give 22.8 kW AC.
         double totalAcKw = invKw * byInverter.Count();
         // Uses the grand DC sum over the AC total. It shows a dash when either one is 0.
         string grandDcAc = (grandKw > 0 && totalAcKw > 0) ? Math.Round(grandKw / totalAcKw, 2).ToString() : "-";
         ws.Cells[row, 1].Value = "GRAND TOTAL";
         ws.Cells[row, 3].Value = grandStrings;
         ws.Cells[row, 6].Value = grandModules;
         ws.Cells[row, 7].Value = panelPower > 0 ? Math.Round(grandKw, 2) : "-";
         ws.Cells[row, 11].Value = totalAcKw > 0 ? "DC/AC: " + grandDcAc : "";
         ApplyTotalsRowStyle(ws.Cells[row, 1, row, headers.Length]);
         ApplyAllBorders(ws.Cells[row, 1, row, headers.Length]);

         // The note is printed only when a module was selected but has no Isc in the catalog.
         if (module != null && !iscValue.HasValue)
         {
            row++;
            ws.Cells[row, 1, row, headers.Length].Merge = true;
            ws.Cells[row, 1].Value = ObteVio.CableSizing.CableSizingRefusalText.ScheduleIscNote(module.Model);
            ws.Cells[row, 1].Style.Font.Italic = true;
            ws.Cells[row, 1].Style.Font.Size = 9;
         }

         // Leaves one blank row before the formula footnote.
         row += 2;
         ws.Cells[row, 1, row, headers.Length].Merge = true;
         // The footnote prints the design temperature the rows above were computed with, with no
         // decimals.
         ws.Cells[row, 1].Value = "Voc_cold calculated per NEC 690.7(A)(3): Voc × (1 + βvoc/100 × (Tmin − 25°C)), Tmin = " + mDesignMinTempC.ToString("0") + "°C";
         ws.Cells[row, 1].Style.Font.Italic = true;
         ws.Cells[row, 1].Style.Font.Size = 9;

         ws.Cells.AutoFitColumns();
      }

      /// <summary>
      /// Writes one row per string record with its voltages, margin, currents, power, homerun
      /// length and cable data, then totals and footnotes. Cold-Voc and margin cells turn red above
      /// the limit and orange within 5% of it, and voltage drops over 2% turn red.
      /// </summary>
      private void WriteStringSchedule(ExcelWorkbook workbook, PVModule module, List<StringRecord> records)
      {
         if (records.Count == 0) return;

         var ws = workbook.Worksheets.Add("String Schedule");
         try { ws.TabColor = Color.FromArgb(237, 125, 49); } catch { }

         bool hasModule = module != null && module.Voc > 0;
         // Reads the form's inverter field directly, not a parameter. It is used only when the
         // sizer gave no design voltage.
         double maxDCVoltage = mInverterData != null ? SafeParseDouble(mInverterData.maxDCVoltage) : 0;

         // 18 columns. The totals row writes into column 5 (Modules) and column 13 (Power), so
         // inserting a header moves those positions.
         string[] headers = { "String ID", "Inv", "MPPT", "Elec Zone", "Modules", "Voc (V)", "Voc_cold (V)",
            "Inv Vmax (V)", "Margin (V)", "Vmp (V)", "Isc (A)", "Isc×1.25 (A)", "Power (W)", "HR Length (ft)",
            "Wire Gauge", "Ampacity (A)", "Vdrop (%)", "Design Std" };
         for (int c = 0; c < headers.Length; c++)
            ws.Cells[1, c + 1].Value = headers[c];
         ApplyHeaderStyle(ws.Cells[1, 1, 1, headers.Length]);

         double vocStc = hasModule ? module.Voc : 0;
         double? iscValue = ObteVio.CableSizing.CableSizingRefusalText.ModuleIsc(module);
         double isc = iscValue ?? 0;
         double panelPower = hasModule ? module.Pmax : 0;
         double vmp = hasModule ? module.VpMax : 0;
         double bvocPct = hasModule ? module.BVoc : 0;

         // Drawn string cable data by circuit, used when the cable sizing pipeline has no result
         var cableDataByCircuit = new Dictionary<string, CableData>();
         // This table is used only for records whose sizing did not succeed.
         if (mCables != null)
         {
            foreach (var circuit in mCables)
            {
               foreach (var cable in circuit)
               {
                  if (cable.mCableData != null && !string.IsNullOrEmpty(cable.mCableData.mCircuit) &&
                      cable.mCableData.mCableType == "String")
                  {
                     // Keys are trimmed but keep their case, so the lookup below matches only
                     // drawn text in exactly the rebuilt form.
                     string key = cable.mCableData.mCircuit.Trim();
                     // The first drawn string cable wins for each trimmed circuit label.
                     if (!cableDataByCircuit.ContainsKey(key))
                        cableDataByCircuit[key] = cable.mCableData;
                  }
               }
            }
         }

         int row = 2;
         int totalModules = 0;
         double totalPower = 0;

         foreach (var rec in records)
         {
            // Inverter 3, MPPT "B" and string 12 give "S3-B12".
            string strName = "S" + rec.InverterNumber + "-" + rec.MpptLetter + rec.StringNumber;
            // Records with no module and no sizer value keep 0, which prints as a dash and skips
            // the colouring.
            double vocCold = 0;
            // The sizer's per-module cold Voc takes precedence. The locally computed value is used
            // only when the sizer gave none.
            if (rec.ColdVocPerModule > 0)
               vocCold = rec.ModuleCount * rec.ColdVocPerModule;
            else if (hasModule)
               vocCold = CalcVocCold(vocStc, bvocPct, mDesignMinTempC) * rec.ModuleCount;

            // The sizer's design voltage takes precedence over the catalog max DC voltage. The
            // catalog value is truncated to int.
            int appliedVmax = rec.InverterVmax > 0 ? rec.InverterVmax : (int)maxDCVoltage;

            // A vdPct of -1 marks "no drop known", so the red highlight below cannot trigger.
            string gauge = "-";
            string amp = "-";
            string vd = "-";
            double vdPct = -1;
            if (rec.CableSizingSuccess)
            {
               gauge = rec.WireGauge ?? "-";
               amp = Math.Round(rec.DeratedAmpacity, 1).ToString();
               vd = Math.Round(rec.VdropPct, 2).ToString();
               vdPct = rec.VdropPct;
            }
            else
            {
               // Rebuilds the "inverter/mppt string" key in lowercase, for example 3/b12, to match
               // a drawn cable's own circuit text when sizing has no result.
               string circuitKey = rec.InverterNumber + "/" + rec.MpptLetter.ToLower() + rec.StringNumber;
               // Both a drawn gauge and a drawn drop are optional. Each one replaces its dash only
               // when its text is present.
               if (cableDataByCircuit.TryGetValue(circuitKey, out CableData cableData) && cableData.vdResults != null)
               {
                  if (!string.IsNullOrEmpty(cableData.vdResults.sizeAWG))
                     gauge = cableData.vdResults.sizeAWG;
                  if (!string.IsNullOrEmpty(cableData.vdResults.vdPercentage))
                  {
                     vd = cableData.vdResults.vdPercentage + "%";
                     // The drawn text is shown with a % sign. The parsed number drives the red
                     // highlight above 2%.
                     double.TryParse(cableData.vdResults.vdPercentage, out vdPct);
                  }
               }
            }

            // col advances after each cell. The margin branch advances it separately below, so
            // both of its branches end on the same column.
            int col = 1;
            ws.Cells[row, col++].Value = strName;
            ws.Cells[row, col++].Value = rec.InverterNumber;
            ws.Cells[row, col++].Value = rec.MpptLetter;
            ws.Cells[row, col++].Value = !string.IsNullOrEmpty(rec.ElecZoneName) ? rec.ElecZoneName : "-";
            ws.Cells[row, col++].Value = rec.ModuleCount;
            ws.Cells[row, col++].Value = hasModule ? Math.Round(vocStc, 1) : "-";
            // The column is remembered so it can be coloured after the row is written.
            int vocColdCol = col;
            ws.Cells[row, col++].Value = vocCold > 0 ? Math.Round(vocCold, 1) : "-";
            ws.Cells[row, col++].Value = appliedVmax > 0 ? appliedVmax : "-";
            // Example: a 600 V limit and 581.9 V cold Voc leave 18.1 V. That is below the 30 V
            // that 5% of 600 gives, so the margin turns orange.
            if (vocCold > 0 && appliedVmax > 0)
            {
               double margin = appliedVmax - vocCold;
               ws.Cells[row, col].Value = Math.Round(margin, 1);
               if (margin < 0)
               {
                  ws.Cells[row, col].Style.Font.Color.SetColor(Color.Red);
                  ws.Cells[row, col].Style.Font.Bold = true;
               }
               else if (margin < appliedVmax * 0.05)
               {
                  ws.Cells[row, col].Style.Font.Color.SetColor(Color.DarkOrange);
               }
            }
            else
            {
               ws.Cells[row, col].Value = "-";
            }
            col++;
            // Module Vmp times the module count. The catalog VpMax is used here, not the sizer's
            // vmp.
            ws.Cells[row, col++].Value = hasModule ? Math.Round(rec.ModuleCount * vmp, 1) : "-";
            ws.Cells[row, col++].Value = hasModule && iscValue.HasValue ? Math.Round(isc, 2) : "-";
            ws.Cells[row, col++].Value = hasModule && iscValue.HasValue ? Math.Round(isc * 1.25, 2) : "-";
            ws.Cells[row, col++].Value = hasModule ? Math.Round(rec.ModuleCount * panelPower, 0) : "-";
            // Drawing inches to feet. 1800 inches prints 150.0.
            ws.Cells[row, col++].Value = Math.Round(rec.HomerunLengthInches / 12.0, 1);
            ws.Cells[row, col++].Value = gauge;
            ws.Cells[row, col++].Value = amp;
            ws.Cells[row, col].Value = vd;
            if (vdPct > 2.0)
               ws.Cells[row, col].Style.Font.Color.SetColor(Color.Red);
            col++;
            ws.Cells[row, col++].Value = !string.IsNullOrEmpty(rec.DesignStandard) ? rec.DesignStandard : "-";

            // Uses the same thresholds as the margin cell, but colours the Voc_cold column
            // remembered earlier.
            if (vocCold > 0 && appliedVmax > 0)
            {
               if (vocCold > appliedVmax)
               {
                  ws.Cells[row, vocColdCol].Style.Font.Color.SetColor(Color.Red);
                  ws.Cells[row, vocColdCol].Style.Font.Bold = true;
               }
               else if (vocCold > appliedVmax * 0.95)
               {
                  ws.Cells[row, vocColdCol].Style.Font.Color.SetColor(Color.DarkOrange);
               }
            }
            ApplyAllBorders(ws.Cells[row, 1, row, headers.Length]);

            // Power is added even when there is no module, but then panelPower is 0 and the total
            // is not printed.
            totalModules += rec.ModuleCount;
            totalPower += rec.ModuleCount * panelPower;
            row++;
         }

         // Totals row
         row++;
         ws.Cells[row, 1].Value = "TOTAL";
         // Column 5 is Modules and column 13 is Power (W), as laid out in the headers.
         ws.Cells[row, 5].Value = totalModules;
         if (hasModule)
            ws.Cells[row, 13].Value = Math.Round(totalPower, 0);
         // The string count goes in the MPPT column as text, for example "24 strings".
         ws.Cells[row, 3].Value = records.Count + " strings";
         ApplyTotalsRowStyle(ws.Cells[row, 1, row, headers.Length]);
         ApplyAllBorders(ws.Cells[row, 1, row, headers.Length]);

         if (module != null && !iscValue.HasValue)
         {
            row++;
            ws.Cells[row, 1, row, headers.Length].Merge = true;
            ws.Cells[row, 1].Value = ObteVio.CableSizing.CableSizingRefusalText.ScheduleIscNote(module.Model);
            ws.Cells[row, 1].Style.Font.Italic = true;
            ws.Cells[row, 1].Style.Font.Size = 9;
         }

         row += 2;
         ws.Cells[row, 1, row, headers.Length].Merge = true;
         ws.Cells[row, 1].Value = "Voc_cold per NEC 690.7(A)(3): Voc × (1 + βvoc/100 × (Tmin − 25°C)), Tmin = " + mDesignMinTempC.ToString("0") + "°C | Isc×1.25 per NEC 690.8(A)(1) continuous duty";
         ws.Cells[row, 1].Style.Font.Italic = true;
         ws.Cells[row, 1].Style.Font.Size = 9;
         row++;
         ws.Cells[row, 1, row, headers.Length].Merge = true;
         ws.Cells[row, 1].Value = "Cable sizing per NEC 310.16 (ampacity) + NEC 210.19 FPN (voltage drop ≤ 2% recommended)";
         ws.Cells[row, 1].Style.Font.Italic = true;
         ws.Cells[row, 1].Style.Font.Size = 9;

         ws.Cells.AutoFitColumns();
      }

      /// <summary>
      /// Lists every row of the sizing report with its inputs and pick. A successful pick's drop is
      /// compared with the 2% budget, and a failed pick shows its note and FAILED. A one-line
      /// summary from the report closes the sheet.
      /// </summary>
      private void WriteCableSizingSchedule(ExcelWorkbook workbook)
      {
         if (mCableSizingReport == null || mCableSizingReport.Rows.Count == 0) return;

         var ws = workbook.Worksheets.Add("Cable Sizing Schedule");
         try { ws.TabColor = Color.FromArgb(112, 173, 71); } catch { }

         string[] headers = { "Circuit", "Type", "Length (ft)", "Continuous (A)", "System V (V)", "Wire Gauge",
            "Ampacity (A)", "Vdrop (%)", "Parallel Runs", "NEC Note", "Status" };
         for (int c = 0; c < headers.Length; c++)
            ws.Cells[1, c + 1].Value = headers[c];
         ApplyHeaderStyle(ws.Cells[1, 1, 1, headers.Length]);

         int row = 2;
         // There is one row per sizing input, which can include circuits that have no string
         // record.
         foreach (var sizingRow in mCableSizingReport.Rows)
         {
            ws.Cells[row, 1].Value = sizingRow.Circuit ?? "";
            ws.Cells[row, 2].Value = "String Homerun";
            ws.Cells[row, 3].Value = Math.Round(sizingRow.LengthFt, 1);
            ws.Cells[row, 4].Value = Math.Round(sizingRow.ContinuousCurrentA, 2);
            ws.Cells[row, 5].Value = Math.Round(sizingRow.SystemVoltageV, 0);
            if (sizingRow.Pick != null && sizingRow.Pick.Success)
            {
               ws.Cells[row, 6].Value = sizingRow.Pick.GaugeLabel;
               ws.Cells[row, 7].Value = Math.Round(sizingRow.Pick.DeratedAmpacity, 1);
               ws.Cells[row, 8].Value = Math.Round(sizingRow.Pick.VdropPct, 2);
               ws.Cells[row, 9].Value = sizingRow.Pick.ParallelRuns;
               ws.Cells[row, 10].Value = sizingRow.Pick.Note;
               // The same 2% threshold as the budget passed to SizeAll. A pick can succeed and
               // still exceed it.
               if (sizingRow.Pick.VdropPct > 2.0)
               {
                  ws.Cells[row, 11].Value = "OVER BUDGET";
                  ws.Cells[row, 11].Style.Font.Color.SetColor(Color.DarkOrange);
               }
               else
               {
                  ws.Cells[row, 11].Value = "OK";
                  ws.Cells[row, 11].Style.Font.Color.SetColor(Color.FromArgb(16, 124, 16));
               }
            }
            else
            {
               ws.Cells[row, 6].Value = "-";
               ws.Cells[row, 7].Value = "-";
               ws.Cells[row, 8].Value = "-";
               ws.Cells[row, 9].Value = "-";
               // A failed pick still shows its note when one exists, which explains why no size
               // was chosen.
               ws.Cells[row, 10].Value = sizingRow.Pick != null ? sizingRow.Pick.Note : "-";
               ws.Cells[row, 11].Value = "FAILED";
               ws.Cells[row, 11].Style.Font.Color.SetColor(Color.Red);
            }
            ApplyAllBorders(ws.Cells[row, 1, row, headers.Length]);
            row++;
         }

         // Summary row
         row++;
         ws.Cells[row, 1].Value = "SUMMARY";
         ws.Cells[row, 2, row, headers.Length].Merge = true;
         // The report's own one-line summary, merged across the remaining columns.
         ws.Cells[row, 2].Value = mCableSizingReport.OneLine;
         ApplyTotalsRowStyle(ws.Cells[row, 1, row, headers.Length]);
         ApplyAllBorders(ws.Cells[row, 1, row, headers.Length]);

         row += 2;
         ws.Cells[row, 1, row, headers.Length].Merge = true;
         ws.Cells[row, 1].Value = "Ampacity per NEC 310.16 | Continuous current per NEC 690.8(A)(1) = Isc × 1.25 | Vdrop budget ≤ 2% recommended per NEC 210.19 FPN";
         ws.Cells[row, 1].Style.Font.Italic = true;
         ws.Cells[row, 1].Style.Font.Size = 9;

         ws.Cells.AutoFitColumns();
      }

      /// <summary>
      /// Voc at the minimum temperature. 49.5 V with βvoc −0.27 %/°C at −40 °C gives ΔT = −65, a
      /// factor of 1.1755 and 58.19 V.
      /// </summary>
      private double CalcVocCold(double vocStc, double bvocPct, double tminC)
      {
         // The coefficient is a percent per °C. With Tmin below 25 °C, a negative coefficient
         // makes the factor above 1, raising the voltage.
         double bvocFrac = bvocPct / 100.0;
         double deltaT = tminC - 25.0;
         return vocStc * (1.0 + bvocFrac * deltaT);
      }

      // --- View-only schedule tabs ---

      private void PopulateScheduleTabs()
      {
         // Each tab method adds its own columns, so this is meant to run once. The Load handler
         // calls it after the homerun list is filled.
         PopulateEquipmentTab();
         PopulateInverterScheduleTab();
         PopulateStringScheduleTab();
         PopulateCableSizingTab();
      }

      /// <summary>
      /// Mirrors the equipment sheet's rows and rating rules in a list view. It adds only the
      /// design-parameter lines, with no Isc note, NEC references or edition note.
      /// </summary>
      private void PopulateEquipmentTab()
      {
         mEquipmentListView.Columns.Add("Tag", 90);
         mEquipmentListView.Columns.Add("Description", 150);
         mEquipmentListView.Columns.Add("Manufacturer", 120);
         mEquipmentListView.Columns.Add("Model", 140);
         mEquipmentListView.Columns.Add("Qty", 40);
         mEquipmentListView.Columns.Add("Rating", 160);
         mEquipmentListView.Columns.Add("Listing", 80);
         mEquipmentListView.Columns.Add("NEC Ref", 100);

         if (mInverterData == null && mModule == null)
         {
            // A single placeholder row fills all eight columns. The Insert Table button copies it
            // like any data row.
            mEquipmentListView.Items.Add(new ListViewItem(new[] { "-", "No equipment selected", "", "Configure in Branch Options", "", "", "", "" }));
            return;
         }

         if (mModule != null)
         {
            int moduleQty = 0;
            if (mStringRecords != null)
               moduleQty = mStringRecords.Sum(r => r.ModuleCount);
            double? modIsc = ObteVio.CableSizing.CableSizingRefusalText.ModuleIsc(mModule);
            string modRating = $"{mModule.Pmax:N0}W, {mModule.Voc:N1}V Voc, " +
               (modIsc.HasValue ? $"{modIsc.Value:N2}A Isc" : "Isc not in catalog");
            mEquipmentListView.Items.Add(new ListViewItem(new[]
            {
               "MOD-1", "PV Module", mModule.Manufacturer ?? "", mModule.Model ?? "",
               moduleQty > 0 ? moduleQty.ToString() : "-", modRating, "UL 61730", "690.4"
            }));
         }
         if (mInverterData != null)
         {
            string invRating = InverterRating.EquipmentRating(
               mInverterData.maxACPower, mInverterData.nominalACVoltage, mInverterData.maxACCurrent);
            string invQty = mInverterCount > 1 ? "INV-1.." + mInverterCount : "INV-1";
            string invListing = (mInverterData.solarEdgeOptimized) ? "UL 1741 SA" : "UL 1741";
            mEquipmentListView.Items.Add(new ListViewItem(new[]
            {
               invQty, "String Inverter",
               mInverterData.companyName ?? "", mInverterData.modelName ?? "",
               mInverterCount.ToString(), invRating, invListing, "690.4"
            }));
         }
         if (mOptimizer != null)
         {
            int optQty = 0;
            if (mStringRecords != null && mModule != null)
            {
               int totalModules = mStringRecords.Sum(r => r.ModuleCount);
               optQty = mOptimizer.ModulesPerOptimizer > 0
                  ? (int)Math.Ceiling((double)totalModules / mOptimizer.ModulesPerOptimizer)
                  : totalModules;
            }
            string optRating = $"{mOptimizer.MaxInputPower:N0}W, {mOptimizer.MaxInputIsc:N1}A max Isc";
            if (mOptimizer.MaxInputVoltage > 0)
               optRating += $", {mOptimizer.MaxInputVoltage:0}V max";
            mEquipmentListView.Items.Add(new ListViewItem(new[]
            {
               "OPT-1", "DC Power Optimizer", "SolarEdge",
               mOptimizer.Model ?? "", optQty > 0 ? optQty.ToString() : "-", optRating, "UL 1741", "690.4"
            }));
         }
         if (mInverterData != null)
         {
            double maxDC = SafeParseDouble(mInverterData.maxDCVoltage, 0);
            string dcRating = maxDC > 0 ? $"{maxDC:0}V, rating by installer" : "Per inverter spec";
            mEquipmentListView.Items.Add(new ListViewItem(new[]
            {
               "DC-DISC", "DC Disconnect", "(by installer)", "-",
               mInverterCount.ToString(), dcRating, "UL 98", "690.13"
            }));
         }
         if (mInverterData != null)
         {
            double maxV = SafeParseDouble(mInverterData.nominalACVoltage, 0);
            double maxA = SafeParseDouble(mInverterData.maxACCurrent, 0);
            double ocpdA = maxA * 1.25;
            int[] standardSizes = { 15, 20, 25, 30, 35, 40, 45, 50, 60, 70, 80, 90, 100, 125, 150, 175, 200 };
            int oc = standardSizes.FirstOrDefault(s => s >= ocpdA);
            if (oc == 0) oc = (int)Math.Ceiling(ocpdA);
            string acRating = $"{maxV:0}V, {oc}A";
            mEquipmentListView.Items.Add(new ListViewItem(new[]
            {
               "AC-DISC", "AC Disconnect", "(by installer)", "-",
               mInverterCount.ToString(), acRating, "UL 98", "690.54"
            }));
         }
         // Only the parameter rows are put in this group, so they display under their own heading.
         var paramGroup = new ListViewGroup("DESIGN PARAMETERS", HorizontalAlignment.Left);
         mEquipmentListView.Groups.Add(paramGroup);
         Action<string, string> addParam = (label, value) =>
         {
            // The label goes in the Description column and the value in the Model column, to use
            // the wider cells.
            var param = new ListViewItem(new[] { "", label, "", value, "", "", "", "" });
            param.Group = paramGroup;
            mEquipmentListView.Items.Add(param);
         };

         addParam("Design Min Temperature", $"{mDesignMinTempC:0}°C per NEC 690.7(A)(3)");
         if (!string.IsNullOrEmpty(mProjectLocation))
            addParam("Project Location", mProjectLocation);
         if (mModule != null)
         {
            addParam("Temp Coeff Voc (βvoc)", $"{mModule.BVoc:N3} %/°C");
         }
      }

      /// <summary>
      /// Mirrors the inverter sheet row for row with text values. Unlike the sheet, the status here
      /// is "OK" when the inverter's max DC voltage is missing, because each threshold test checks
      /// for it on its own.
      /// </summary>
      private void PopulateInverterScheduleTab()
      {
         bool hasModule = mModule != null && mModule.Voc > 0;
         bool hasInverter = mInverterData != null;
         double maxDCVoltage = hasInverter ? SafeParseDouble(mInverterData.maxDCVoltage) : 0;
         int dcInputs = hasInverter ? SafeParseInt(mInverterData.DCInputers) : 0;
         int mpptTrackers = hasInverter ? SafeParseInt(mInverterData.numMpptTrackers) : 0;
         int inputsPerMppt = (mpptTrackers > 0 && dcInputs > 0) ? (int)Math.Ceiling((double)dcInputs / mpptTrackers) : 0;

         string[] headers = { "Inverter", "MPPT", "Strings", "Inputs", "Mod/String", "Modules", "DC (kW)",
            "Voc_cold (V)", "Max Vdc", "Isc×1.25 (A)", "Status" };
         // One width per header, in the same order. The two arrays must stay the same length.
         int[] widths = { 75, 50, 50, 55, 70, 60, 65, 85, 60, 80, 110 };
         for (int i = 0; i < headers.Length; i++)
            mInverterListView.Columns.Add(headers[i], widths[i]);

         // The column headers are already added, so the placeholder row lines up under them.
         if (mStringRecords == null || mStringRecords.Count == 0)
         {
            mInverterListView.Items.Add(new ListViewItem(new[]
            {
               "No string data", "", "", "", "", "", "", "", "", "", ""
            }));
            return;
         }

         // Inverter AC rating in kW
         double invKw = hasInverter ? InverterRating.AcKw(mInverterData.maxACPower) : 0;
         double panelPower = hasModule ? mModule.Pmax : 0;
         double vocStc = hasModule ? mModule.Voc : 0;
         double bvocPct = hasModule ? mModule.BVoc : 0;
         double? iscValue = ObteVio.CableSizing.CableSizingRefusalText.ModuleIsc(mModule);
         double isc = iscValue ?? 0;
         int grandStrings = 0, grandModules = 0;
         double grandKw = 0;

         var byInverter = mStringRecords
            .GroupBy(r => r.InverterNumber)
            .OrderBy(g => g.Key);

         foreach (var invGroup in byInverter)
         {
            int invNum = invGroup.Key;
            int invModules = 0, invStrings = 0;

            var byMppt = invGroup
               .GroupBy(r => r.MpptLetter)
               .OrderBy(g => g.Key);

            foreach (var mpptGroup in byMppt)
            {
               var mpptRecords = mpptGroup.ToList();
               int strings = mpptRecords.Count;
               int modules = mpptRecords.Sum(r => r.ModuleCount);
               int maxModsPerStr = mpptRecords.Max(r => r.ModuleCount);
               var distinctSizes = mpptRecords.Select(r => r.ModuleCount).Distinct().ToList();
               string modStr = distinctSizes.Count == 1 ? distinctSizes[0].ToString() :
                  string.Join(", ", mpptRecords.Select(r => r.ModuleCount));

               // N2 groups thousands, so 12,000 W prints "12.00" and 1,250 kW prints "1,250.00".
               string kwStr = panelPower > 0 ? (modules * panelPower / 1000.0).ToString("N2") : "-";

               string vocCold = "-";
               double vocColdTotal = 0;
               if (hasModule)
               {
                  vocColdTotal = CalcVocCold(vocStc, bvocPct, mDesignMinTempC) * maxModsPerStr;
                  vocCold = vocColdTotal.ToString("N1");
               }

               string iscX125 = (hasModule && iscValue.HasValue) ? (isc * 1.25).ToString("N2") : "-";
               string inputsStr = inputsPerMppt > 0 ? strings + "/" + inputsPerMppt : strings.ToString();

               string status = "";
               if (hasModule && hasInverter)
               {
                  if (maxDCVoltage > 0 && vocColdTotal > maxDCVoltage)
                     status = "✖ Voc_cold > Max Vdc";
                  else if (maxDCVoltage > 0 && vocColdTotal > maxDCVoltage * 0.95)
                     status = "⚠ Voc_cold within 5%";
                  else
                     status = "✔ OK";
               }

               // The field order follows the headers. The status is last, which the colouring
               // below addresses as headers.Length - 1.
               var row = new ListViewItem(new[]
               {
                  "INV-" + invNum, mpptGroup.Key, strings.ToString(), inputsStr, modStr,
                  modules.ToString(), kwStr, vocCold, maxDCVoltage > 0 ? maxDCVoltage.ToString("0") : "-", iscX125, status
               });

               // Colours follow the status symbol. UseItemStyleForSubItems must be false for
               // sub-item colours to show.
               if (status.StartsWith("✖")) row.SubItems[headers.Length - 1].ForeColor = Color.Red;
               else if (status.StartsWith("⚠")) row.SubItems[headers.Length - 1].ForeColor = Color.DarkOrange;
               else if (status.StartsWith("✔")) row.SubItems[headers.Length - 1].ForeColor = ZalvaBex.GreenOnLight;

               row.UseItemStyleForSubItems = false;
               mInverterListView.Items.Add(row);

               invStrings += strings;
               invModules += modules;
            }

            // Inverter subtotal
            double invTotalKw = panelPower > 0 ? invModules * panelPower / 1000.0 : 0;
            string invTotalKwStr = invTotalKw > 0 && invKw > 0 ? (invTotalKw / invKw).ToString("N2") : "-";

            var invTotalRow = new ListViewItem(new[]
            {
               "INV-" + invNum + " Total", "", invStrings.ToString(), "", "", invModules.ToString(),
               panelPower > 0 ? invTotalKw.ToString("N2") : "-", "", "", "", invKw > 0 ? "DC/AC: " + invTotalKwStr : ""
            });
            // Bold marks subtotal rows, because the list view has no row styles like the sheet's
            // border rules.
            invTotalRow.Font = new Font(mInverterListView.Font, FontStyle.Bold);
            mInverterListView.Items.Add(invTotalRow);

            grandStrings += invStrings;
            grandModules += invModules;
            grandKw += invTotalKw;
         }

         // Grand total
         double totalAcKw = invKw * byInverter.Count();
         // The same ratio as the sheet's grand total, formatted with two decimals.
         string grandDcAc = (grandKw > 0 && totalAcKw > 0) ? (grandKw / totalAcKw).ToString("N2") : "-";
         var grandTotalRow = new ListViewItem(new[]
         {
            "GRAND TOTAL", "", grandStrings.ToString(), "", "", grandModules.ToString(),
            panelPower > 0 ? grandKw.ToString("N2") : "-", "", "", "", totalAcKw > 0 ? "DC/AC: " + grandDcAc : ""
         });
         grandTotalRow.Font = new Font(mInverterListView.Font, FontStyle.Bold);
         mInverterListView.Items.Add(grandTotalRow);
      }

      /// <summary>
      /// Mirrors the string sheet in a list view. It shows sizing results only when sizing
      /// succeeded and has no fallback to the drawn cable's voltage-drop text, so those cells can
      /// show dashes here where the sheet shows drawn values.
      /// </summary>
      private void PopulateStringScheduleTab()
      {
         string[] headers = { "String ID", "Inv", "MPPT", "Zone", "Modules", "Voc (V)", "Voc_cold (V)",
            "Vmax (V)", "Margin (V)", "Vmp (V)", "Isc (A)", "Isc×1.25", "Power (W)", "HR (ft)", "Gauge", "Amp (A)", "Vd (%)", "Std" };
         int[] widths = { 70, 35, 45, 60, 45, 50, 70, 60, 55, 55, 50, 60, 60, 60, 60, 55, 50, 55 };
         for (int i = 0; i < headers.Length; i++)
            mStringListView.Columns.Add(headers[i], widths[i]);

         if (mStringRecords == null || mStringRecords.Count == 0)
         {
            mStringListView.Items.Add(new ListViewItem(new[]
            {
               "No string data", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", ""
            }));
            return;
         }

         // Read once outside the loop, because every row uses the same module and inverter values.
         bool hasModule = mModule != null && mModule.Voc > 0;
         double vocStc = hasModule ? mModule.Voc : 0;
         double? iscValue = ObteVio.CableSizing.CableSizingRefusalText.ModuleIsc(mModule);
         double isc = iscValue ?? 0;
         double panelPower = hasModule ? mModule.Pmax : 0;
         double vmp = hasModule ? mModule.VpMax : 0;
         double bvocPct = hasModule ? mModule.BVoc : 0;
         double maxDCVoltage = mInverterData != null ? SafeParseDouble(mInverterData.maxDCVoltage) : 0;

         int totalModules = 0;
         double totalPower = 0;

         foreach (var rec in mStringRecords)
         {
            string strName = "S" + rec.InverterNumber + "-" + rec.MpptLetter + rec.StringNumber;
            double vocCold = 0;
            if (rec.ColdVocPerModule > 0)
               vocCold = rec.ModuleCount * rec.ColdVocPerModule;
            else if (hasModule)
               vocCold = CalcVocCold(vocStc, bvocPct, mDesignMinTempC) * rec.ModuleCount;

            // The sizer's design voltage is preferred. The catalog value is truncated to int, just
            // as in the sheet.
            int appliedVmax = rec.InverterVmax > 0 ? rec.InverterVmax : (int)maxDCVoltage;
            // A margin of 0 here only fills the variable. The cell shows a dash whenever the
            // margin was not computed.
            double margin = vocCold > 0 && appliedVmax > 0 ? appliedVmax - vocCold : 0;

            string gauge = rec.CableSizingSuccess ? (rec.WireGauge ?? "-") : "-";
            string amp = rec.CableSizingSuccess ? Math.Round(rec.DeratedAmpacity, 1).ToString() : "-";
            string vd = rec.CableSizingSuccess ? Math.Round(rec.VdropPct, 2).ToString() : "-";

            // 18 fields in header order. The colouring below addresses Voc_cold as index 6, Margin
            // as 8 and Vd as 16.
            var row = new ListViewItem(new[]
            {
               strName, rec.InverterNumber.ToString(), rec.MpptLetter, !string.IsNullOrEmpty(rec.ElecZoneName) ? rec.ElecZoneName : "-",
               rec.ModuleCount.ToString(), hasModule ? vocStc.ToString("N1") : "-",
               vocCold > 0 ? vocCold.ToString("N1") : "-",
               appliedVmax > 0 ? appliedVmax.ToString() : "-",
               vocCold > 0 && appliedVmax > 0 ? margin.ToString("N1") : "-",
               hasModule ? (rec.ModuleCount * vmp).ToString("N1") : "-",
               hasModule && iscValue.HasValue ? isc.ToString("N2") : "-",
               hasModule && iscValue.HasValue ? (isc * 1.25).ToString("N2") : "-",
               hasModule ? (rec.ModuleCount * panelPower).ToString("N0") : "-",
               (rec.HomerunLengthInches / 12.0).ToString("N1"), gauge, amp, vd,
               !string.IsNullOrEmpty(rec.DesignStandard) ? rec.DesignStandard : "-"
            });

            if (vocCold > 0 && appliedVmax > 0)
            {
               row.UseItemStyleForSubItems = false;
               // The same thresholds as the sheet: red above the limit, orange above 95% of it.
               if (vocCold > appliedVmax) row.SubItems[6].ForeColor = Color.Red;
               else if (vocCold > appliedVmax * 0.95) row.SubItems[6].ForeColor = Color.DarkOrange;
               if (margin < 0) row.SubItems[8].ForeColor = Color.Red;
            }
            // Voltage drop above the 2% budget is drawn in red.
            if (rec.CableSizingSuccess && rec.VdropPct > 2.0)
               row.SubItems[16].ForeColor = Color.Red;

            mStringListView.Items.Add(row);
            totalModules += rec.ModuleCount;
            totalPower += rec.ModuleCount * panelPower;
         }

         // "n strings" goes in the MPPT column and the module total in Modules, matching the
         // sheet's totals row.
         var totalRow = new ListViewItem(new[]
         {
            "TOTAL", "", mStringRecords.Count + " strings", "", totalModules.ToString(),
            "", "", "", "", "", "", "", hasModule ? totalPower.ToString("N0") : "-", "", "", "", "", ""
         });
         totalRow.Font = new Font(mStringListView.Font, FontStyle.Bold);
         mStringListView.Items.Add(totalRow);
      }

      /// <summary>
      /// Shows each sizing report row with a three-way status of OK, OVER or FAIL. The whole row is
      /// coloured by that status, and a summary row follows.
      /// </summary>
      private void PopulateCableSizingTab()
      {
         string[] headers = { "Circuit", "Type", "Length (ft)", "Cont (A)", "Sys V (V)", "Gauge", "Amp (A)", "Vd (%)", "Runs", "Status" };
         int[] widths = { 80, 80, 65, 60, 60, 70, 55, 50, 40, 65 };
         for (int i = 0; i < headers.Length; i++)
            mCableSizingListView.Columns.Add(headers[i], widths[i]);

         if (mCableSizingReport == null || mCableSizingReport.Rows.Count == 0)
         {
            mCableSizingListView.Items.Add(new ListViewItem(new[]
            {
               "No cable sizing data", "", "", "", "", "", "", "", "", ""
            }));
            return;
         }

         foreach (var row in mCableSizingReport.Rows)
         {
            // ok needs both a pick and a successful pick, so a row with no pick is a failure.
            bool ok = row.Pick != null && row.Pick.Success;
            // OVER means sizing succeeded but the voltage drop is over 2%.
            string status = ok ? (row.Pick.VdropPct > 2.0 ? "OVER" : "OK") : "FAIL";
            var item = new ListViewItem(new[]
            {
               row.Circuit ?? "",
               "String HR",
               Math.Round(row.LengthFt, 1).ToString(),
               Math.Round(row.ContinuousCurrentA, 2).ToString(),
               Math.Round(row.SystemVoltageV, 0).ToString(),
               ok ? row.Pick.GaugeLabel : "-",
               ok ? Math.Round(row.Pick.DeratedAmpacity, 1).ToString() : "-",
               ok ? Math.Round(row.Pick.VdropPct, 2).ToString() : "-",
               ok ? row.Pick.ParallelRuns.ToString() : "-",
               status
            });
            // UseItemStyleForSubItems is left at its default, so this colour applies to the whole
            // row.
            if (!ok)
               item.ForeColor = Color.Red;
            else if (row.Pick.VdropPct > 2.0)
               item.ForeColor = Color.DarkOrange;
            else
               item.ForeColor = ZalvaBex.GreenOnLight;
            mCableSizingListView.Items.Add(item);
         }

         // Summary row
         var summaryRow = new ListViewItem(new[]
         {
            "SUMMARY", mCableSizingReport.OneLine, "", "", "", "", "", "", "", ""
         });
         summaryRow.Font = new Font(mCableSizingListView.Font, FontStyle.Bold);
         mCableSizingListView.Items.Add(summaryRow);
      }

      /// <summary>
      /// The view toggle only affects the homerun list, so it is hidden on every other tab.
      /// </summary>
      private void mTabControl_SelectedIndexChanged(object sender, EventArgs e)
      {
         mToggleViewButton.Visible = (mTabControl.SelectedIndex == 0);
      }

      /// <summary>
      /// Exports only the selected tab as its own workbook. The default name is "&lt;drawing&gt;
      /// &lt;tab text&gt;.xlsx", for example "Site A Inverter Schedule.xlsx". It writes with the
      /// same sheet writers as Export All, so the data matches.
      /// </summary>
      private void mExportTabButton_Click(object sender, EventArgs e)
      {
         var selectedTab = mTabControl.SelectedTab;
         string tabName = selectedTab.Text;
         string filenameBase = Path.GetFileNameWithoutExtension(mFullDwgname);
         string filenameTab = filenameBase + " " + tabName + ".xlsx";

         using (var saveFileDialog = new SaveFileDialog())
         {
            saveFileDialog.Title = "Contoso Design - Export " + tabName;
            saveFileDialog.Filter = "Excel Files (*.xlsx)|*.xlsx";
            saveFileDialog.DefaultExt = ".xlsx";
            saveFileDialog.InitialDirectory = Path.GetDirectoryName(mFullDwgname);
            saveFileDialog.FileName = filenameTab;

            if (saveFileDialog.ShowDialog() != DialogResult.OK) return;

            // Without a temp name the export ends silently, after the user has already chosen a
            // file.
            var tempFname = TempFile.GetTempFileName("xlsx");
            if (tempFname == null) return;

            try
            {
               // The using block disposes the package after SaveAs, on success or failure. Any
               // exception reaches the catch, which shows the message.
               using (var xlPckg = new ExcelPackage(new FileInfo(tempFname)))
               {
                  // Case indices follow the order in which the tabs are added to mTabControl.
                  switch (mTabControl.SelectedIndex)
                  {
                     case 0:
                        WriteHomerunsSheet(xlPckg.Workbook);
                        break;
                     case 1:
                        WriteEquipmentSchedule(xlPckg.Workbook, mInverterData, mModule);
                        break;
                     case 2:
                        WriteInverterScheduleCD(xlPckg.Workbook, mInverterData, mModule, mStringRecords);
                        break;
                     case 3:
                        WriteStringSchedule(xlPckg.Workbook, mModule, mStringRecords);
                        break;
                     case 4:
                        WriteCableSizingSchedule(xlPckg.Workbook);
                        break;
                  }

                  // The existing file is removed first so SaveAs writes a new file.
                  if (File.Exists(saveFileDialog.FileName))
                     File.Delete(saveFileDialog.FileName);
                  xlPckg.SaveAs(new FileInfo(saveFileDialog.FileName));
                  MessageBox.Show("Exported to: " + saveFileDialog.FileName, "Contoso Design", MessageBoxButtons.OK, MessageBoxIcon.Information);
               }
            }
            catch (Exception ex)
            {
               MessageBox.Show("Unable to export: " + ex.Message, "Contoso Design", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
         }
      }

      /// <summary>
      /// Copies the homerun list's headers and every visible row. Cells receive the sub-item text,
      /// so numeric columns arrive in Excel as text.
      /// </summary>
      private void WriteHomerunsSheet(ExcelWorkbook workbook)
      {
         var ws = workbook.Worksheets.Add("Homeruns");
         ws.Row(1).Style.Font.Bold = true;
         int col = 1;
         // Exports exactly what the homerun list shows, in the current view and sort order.
         foreach (ColumnHeader colHeader in mListView.Columns)
            ws.Cells[1, col++].Value = colHeader.Text;
         int row = 2;
         foreach (ListViewItem item in mListView.Items)
         {
            for (col = 0; col < item.SubItems.Count; col++)
            {
               string text = item.SubItems[col].Text ?? "";
               ws.Cells[row, col + 1].Value = text;
            }
            row++;
         }
         // The filter covers the header row through one row past the last data row.
         ws.Cells[1, 1, row, mListView.Columns.Count].AutoFilter = true;
         // Runs after the filter is set, so the widths allow for the filter buttons in the header.
         ws.Cells.AutoFitColumns();
      }

      /// <summary>
      /// Opens the last exported workbook with the application that the shell has registered for
      /// it.
      /// </summary>
      private void mExportLinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
      {
         if (d_export.Visible)
         {
            d_excel.ForeColor = ZalvaBex.GreenOnLight;
            d_close.Visible = true;
         }

         // Empty until a successful Export All. Before that, the click does nothing beyond the
         // demo prompts.
         string excelPath = mExportFilename;
         if (string.IsNullOrEmpty(excelPath))
            return;
         Process.Start(new ProcessStartInfo
         {
            UseShellExecute = true,
            FileName = excelPath
         });
      }

      /// <summary>
      /// ListViewUtils chooses the new column and order from the click. Those results are copied
      /// into the statics so the next form opens with the same sort.
      /// </summary>
      private void mListView_ColumnClick(object sender, ColumnClickEventArgs e)
      {
         mListViewUtils.SortColumn(e.Column, SortOrder.None);

         LastSortColumn = mListViewUtils.mColumnSorter.SortColumn;
         LastSortOrder = mListViewUtils.mColumnSorter.Order;
      }

      /// <summary>
      /// Double-clicking a row with a zoomable cable remembers its polyline handle, queues the zoom
      /// and command sequence, and closes the form with OK.
      /// </summary>
      private void mListView_DoubleClick(object sender, EventArgs e)
      {
         if (mListView.SelectedItems.Count > 0)
         {
            var data = mListView.SelectedItems[0].Tag as Cable;
            // Only cables with a to-handle can be zoomed. The handle is stored before DialogResult
            // closes the form.
            if (data != null && data.mCableData != null && !string.IsNullOrEmpty(data.mCableData.mToHandle))
            {
               try
               {
                  LastSelectedHandle = data.mCableData.mPolylineHandle;
                  SetupZoomActions(LastSelectedHandle);
                  // Setting DialogResult on a modal form closes it. The timers queued just before
                  // still fire after the close, because they run on the UI thread.
                  DialogResult = System.Windows.Forms.DialogResult.OK;
               }
               catch (System.Exception ex)
               {
                  System.Windows.Forms.MessageBox.Show($"Error selecting object: {ex.Message}", "Contoso Design", MessageBoxButtons.OK, MessageBoxIcon.Hand);
               }
            }
         }
      }

      /// <summary>
      /// Runs a delayed sequence on the UI thread: after 200 ms it logs, raises HandleSelected and
      /// zooms, then after another 500 ms it runs StringExportCmd. The handle is captured in the
      /// closure, so a later change to LastSelectedHandle does not affect it.
      /// </summary>
      private void SetupZoomActions(string handleToZoom)
      {
         if (string.IsNullOrEmpty(handleToZoom)) return;

         // Use a timer to give the ribbon a chance to fully open before zooming
         var timer = new System.Windows.Forms.Timer();
         // The delay gives the ribbon a chance to fully open before zooming.
         timer.Interval = 200; // 200ms delay before zooming
         timer.Tick += (s, args) =>
         {
            // Each timer stops and disposes itself on its first tick, so it fires exactly once.
            timer.Stop();
            timer.Dispose();

            try
            {
               Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor
                  .WriteMessage("\nProcessing handle: " + handleToZoom);
            }
            catch { }

            // Publish the handle via the public event
            HandleSelected?.Invoke(null, handleToZoom);

            // Call the zoom function
            ZoomToHandle(handleToZoom);

            // Add a slight delay after zooming before StringExportCmd processes
            var zoomWaitTimer = new System.Windows.Forms.Timer();
            // StringExportCmd runs only after the zoom command has had time to be processed.
            zoomWaitTimer.Interval = 500; // 500ms delay after zoom
            zoomWaitTimer.Tick += (sz, argz) =>
            {
               zoomWaitTimer.Stop();
               zoomWaitTimer.Dispose();

               StringExportCmd cmd = new StringExportCmd();
               cmd.Run(false, DemoCmd.demoActive);
            };
            zoomWaitTimer.Start();
         };
         timer.Start();
      }

      /// <summary>
      /// Static, so subscribers are not tied to any form instance. It is raised with a null sender
      /// and the handle string as the argument.
      /// </summary>
      public static event EventHandler<string> HandleSelected;

      /// <summary>
      /// When raised, this runs the same log, event, zoom and command sequence as SetupZoomActions,
      /// after a 100 ms wait. It also clears LastSelectedHandle before zooming.
      /// </summary>
      private void StringHomerunExportForm_FormClosed(object sender, FormClosedEventArgs e)
      {
         // This must run after the form is fully closed
         if (!string.IsNullOrEmpty(LastSelectedHandle))
         {
            try
            {
               // Add a timer to allow the form and any modal dialogs to fully close
               var timer = new System.Windows.Forms.Timer();
               timer.Interval = 100; // 100ms delay after form closes

               timer.Tick += (s, args) =>
               {
                  timer.Stop();
                  timer.Dispose();

                  // Log that we're attempting to zoom
                  try
                  {
                     Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor
                        .WriteMessage("\nForm closed with handle: " + LastSelectedHandle);
                  }
                  catch { }

                  // Publish the handle via the public event
                  HandleSelected?.Invoke(null, LastSelectedHandle);

                  // The handle is copied and cleared before zooming, so a later close does not
                  // zoom again.
                  var HandleToZoom = LastSelectedHandle;
                  // Forget the handle
                  LastSelectedHandle = null;
                  // Call the zoom function
                  ZoomToHandle(HandleToZoom);

                  // Add a slight delay after zooming before StringExportCmd processes
                  var zoomWaitTimer = new System.Windows.Forms.Timer();
                  zoomWaitTimer.Interval = 500; // 500ms delay after zoom
                  zoomWaitTimer.Tick += (sz, argz) =>
                  {
                     zoomWaitTimer.Stop();
                     zoomWaitTimer.Dispose();

                     StringExportCmd cmd = new StringExportCmd();
                     cmd.Run(false, DemoCmd.demoActive);
                  };
                  zoomWaitTimer.Start();
               };

               timer.Start();
            }
            catch (System.Exception)
            {
               // Suppress errors during cleanup
            }
         }
      }

      /// <summary>
      /// Resolves the handle to an entity, zooms the editor to the entity's padded extents and
      /// leaves the entity selected. Any failure is written to the command line instead of being
      /// thrown.
      /// </summary>
      private static void ZoomToHandle(string handleString)
      {
         try
         {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var db = doc.Database;

            // The document lock lets this code, which runs from a UI callback rather than a
            // command, open the database in a transaction.
            using (doc.LockDocument())
            {
               using (var tr = db.TransactionManager.StartTransaction())
               {
                  // A handle that does not resolve yields a null or invalid id, and the method
                  // then only commits the empty transaction.
                  ObjectId objId = HandleResolver.GetObjectIdFromHandle(db, handleString);

                  if (!objId.IsNull && objId.IsValid)
                  {
                     var entity = tr.GetObject(objId, OpenMode.ForRead) as Entity;
                     if (entity != null)
                     {
                        // Example: extents from 0,0 to 100,40 give 10 units of padding. The zoom
                        // window is then -10,-10 to 110,50.
                        var extents = entity.GeometricExtents;
                        // Pads by 10% of the larger extent on every side. A 100 × 40 entity gets
                        // 10 units of padding.
                        double padding = Math.Max(
                            extents.MaxPoint.X - extents.MinPoint.X,
                            extents.MaxPoint.Y - extents.MinPoint.Y
                        ) * 0.1;

                        Point3d minPoint = new Point3d(
                            extents.MinPoint.X - padding,
                            extents.MinPoint.Y - padding,
                            extents.MinPoint.Z
                        );

                        Point3d maxPoint = new Point3d(
                            extents.MaxPoint.X + padding,
                            extents.MaxPoint.Y + padding,
                            extents.MaxPoint.Z
                        );

                        // The zoom is queued as a command string, so it runs after this
                        // transaction ends. Selection and the message happen immediately.
                        doc.SendStringToExecute("_.ZOOM _W " + $"{minPoint.X},{minPoint.Y} {maxPoint.X},{maxPoint.Y} ",
                                 true, false, false);

                        // The entity becomes the implied pickfirst selection, so the command that
                        // runs afterwards can act on it.
                        doc.Editor.SetImpliedSelection(new ObjectId[] { objId });
                        doc.Editor.WriteMessage("\nZoomed to object with handle: " + handleString);

                     }
                  }

                  // The transaction only read the entity, and committing ends it normally.
                  tr.Commit();
               }
            }
         }
         catch (System.Exception ex)
         {
            try
            {
               Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor
                  .WriteMessage("\nError zooming to object: " + ex.Message);
            }
            catch { }
         }
      }
      /// <summary>
      /// Copies the current tab's rows into the static Pending fields, then closes the form with
      /// Retry. On the Cable Sizing tab nothing is built, so the "No data" message shows instead.
      /// </summary>
      private void mInsertTableButton_Click(object sender, EventArgs e)
      {
         // Build table data from the current tab
         BuildTableDataFromCurrentTab();
         if (PendingTableHeaders == null || PendingTableRows == null || PendingTableRows.Count == 0)
         {
            MessageBox.Show("No data to insert.", "Contoso Design", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
         }

         // The insertion happens after the form closes, so hand the
         // built table to the post-close insert path.
         DialogResult = DialogResult.Retry;
      }

      /// <summary>
      /// Builds every schedule from the form's records, list and report and keeps only the
      /// non-empty ones. The resulting list order is the order handed to InsertAll after the form
      /// closes with Abort.
      /// </summary>
      private void mInsertAllButton_Click(object sender, EventArgs e)
      {
         // Build all available schedules from exportable table data
         var schedules = new List<ScheduleTableBuilder>();

         // ToExportRecords is called once per builder. Each call makes a new list, but over the
         // same record objects.
         var eqBuilder = ScheduleRegistry.EquipmentSchedule(mInverterData, mModule, ToExportRecords(mStringRecords));
         // Empty schedules are left out so no blank tables are inserted.
         if (eqBuilder.Rows.Count > 0)
            schedules.Add(eqBuilder);

         var invBuilder = ScheduleRegistry.InverterSchedule(mInverterData, mModule, ToExportRecords(mStringRecords));
         if (invBuilder.Rows.Count > 0)
            schedules.Add(invBuilder);

         var strBuilder = ScheduleRegistry.StringSchedule(mModule, ToExportRecords(mStringRecords));
         if (strBuilder.Rows.Count > 0)
            schedules.Add(strBuilder);

         // Built from the homerun list as it stands, so the current view and sort order are kept.
         var homrunBuilder = ScheduleRegistry.HomerunScheduleFromListView(mListView);
         if (homrunBuilder.Rows.Count > 0)
            schedules.Add(homrunBuilder);

         // Added whenever it has rows. Unlike Export All, it does not check the L2 collector
         // setting.
         var l2Feeder = ScheduleRegistry.FeederSchedule();
         if (l2Feeder.Rows.Count > 0)
            schedules.Add(l2Feeder);

         var csBuilder = ScheduleRegistry.CableSizingSchedule(mCableSizingReport);
         if (csBuilder.Rows.Count > 0)
            schedules.Add(csBuilder);

         if (schedules.Count == 0)
         {
            MessageBox.Show("No schedule data to insert.", "Contoso Design", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
         }

         // Store for the post-close insert and close
         PendingAllSchedules = schedules;
         // Abort tells the caller to run InsertAllPendingSchedules.
         DialogResult = DialogResult.Abort;
      }

      // Collapses the private display record onto the shared export record;
      // its fields are exactly StringExportRecord's. The shared Excel
      // exporters take the base type.
      private static List<StringExportRecord> ToExportRecords(List<StringRecord> records)
      {
         // A null input gives an empty list, so the builders always receive a list.
         if (records == null) return new List<StringExportRecord>();
         // A plain upcast. Each StringRecord stays the same object.
         return records.ConvertAll(r => (StringExportRecord)r);
      }

      // Populate PendingTableHeaders/PendingTableRows from the current tab
      private void BuildTableDataFromCurrentTab()
      {
         // Cleared first, so a tab that builds nothing cannot leave behind rows from an earlier
         // click.
         PendingTableHeaders = null;
         PendingTableRows = null;
         PendingTableTitle = null;

         // Indices follow the tab order: Homeruns, Equipment, Inverter Schedule and String
         // Schedule. Index 4, Cable Sizing, has no case and builds nothing.
         switch (mTabControl.SelectedIndex)
         {
            case 0: BuildTableFromListView(mListView, "HOMERUN SCHEDULE"); break;
            case 1: BuildEquipmentTableData(); break;
            case 2: BuildTableFromListView(mInverterListView, "INVERTER SCHEDULE"); break;
            case 3: BuildTableFromListView(mStringListView, "STRING SCHEDULE"); break;
         }
      }

      /// <summary>
      /// Copies the headers and every row's text from a list view into the Pending fields.
      /// Placeholder rows such as "No string data" are items too, so they are copied like data.
      /// </summary>
      private void BuildTableFromListView(System.Windows.Forms.ListView lv, string title)
      {
         if (lv.Columns.Count == 0 || lv.Items.Count == 0) return;
         // The title is set only after the empty check, so an empty list leaves all three fields
         // null.
         PendingTableTitle = title;
         PendingTableHeaders = new string[lv.Columns.Count];
         for (int i = 0; i < lv.Columns.Count; i++)
            PendingTableHeaders[i] = lv.Columns[i].Text;
         PendingTableRows = new List<string[]>();
         foreach (ListViewItem item in lv.Items)
         {
            string[] row = new string[item.SubItems.Count];
            for (int i = 0; i < item.SubItems.Count; i++)
               row[i] = item.SubItems[i].Text ?? "";
            PendingTableRows.Add(row);
         }
      }

      /// <summary>
      /// The equipment tab is copied the same way as the other lists, including its
      /// design-parameter rows.
      /// </summary>
      private void BuildEquipmentTableData()
      {
         // Reuse equipment list view data
         BuildTableFromListView(mEquipmentListView, "EQUIPMENT SCHEDULE");
      }

      // Inserts the table built before the form closed
      internal static void InsertPendingTable()
      {
         // The Pending* fields are cleared in finally, so each build is inserted at most once,
         // even if the insert fails.
         if (PendingTableHeaders == null || PendingTableRows == null) return;
         try
         {
            var builder = new ScheduleTableBuilder
            {
               Title = PendingTableTitle ?? "SCHEDULE",
               Headers = PendingTableHeaders,
               Rows = PendingTableRows
            };
            ScheduleTableBuilder.InsertSingle(builder);
         }
         catch (System.Exception ex)
         {
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
               .Editor.WriteMessage("\nError inserting table: " + ex.Message); } catch { }
         }
         finally
         {
            PendingTableHeaders = null;
            PendingTableRows = null;
            PendingTableTitle = null;
         }
      }

      // Inserts all schedules built before the form closed
      internal static void InsertAllPendingSchedules()
      {
         // Static for the same reason as InsertPendingTable. The finally block clears the list, so
         // each build is inserted at most once.
         if (PendingAllSchedules == null || PendingAllSchedules.Count == 0) return;
         try
         {
            ScheduleTableBuilder.InsertAll(PendingAllSchedules);
         }
         catch (System.Exception ex)
         {
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument
               .Editor.WriteMessage("\nError inserting schedules: " + ex.Message); } catch { }
         }
         finally
         {
            PendingAllSchedules = null;
         }
      }

      // Statics carried from the form closure to the post-close path
      static string[] PendingTableHeaders;
      /// <summary>
      /// BuildTableFromListView sets these together with the title. InsertPendingTable needs both
      /// headers and rows to be non-null.
      /// </summary>
      static List<string[]> PendingTableRows;
      static string PendingTableTitle;
      /// <summary>
      /// Internal, so code elsewhere in the assembly can check whether an insert-all is pending.
      /// </summary>
      internal static List<ScheduleTableBuilder> PendingAllSchedules;

      private void button1_Click(object sender, EventArgs e)
      {
      }

      /// <summary>
      /// Maps each string handle of each elevation zone to its zone. An exception part-way leaves
      /// mHasZones false, so no zone columns appear even if some handles were already added.
      /// </summary>
      private void BuildZoneLookup()
      {
         mZoneLookup.Clear();
         mHasZones = false;
         try
         {
            var config = new DrawingProperties();
            var zones = config.Default.ElevationZones;
            if (zones == null || zones.Count == 0)
               return;

            foreach (var zone in zones)
            {
               // A handle listed in several zones keeps its first zone, by the ContainsKey check
               // below.
               foreach (var handle in zone.StringHandles)
               {
                  // Normalize handle to uppercase for consistent lookup
                  string normalizedHandle = handle.ToUpper();
                  // If a handle is in multiple zones, first zone wins
                  if (!mZoneLookup.ContainsKey(normalizedHandle))
                     mZoneLookup[normalizedHandle] = zone;
               }
            }
            // Set only when at least one handle was added. A zone list with no handles gives no
            // zone columns.
            mHasZones = mZoneLookup.Count > 0;
         }
         catch { }
      }

      /// <summary>
      /// Returns the elevation zone for one cable's own handle, or null when zones are off or the
      /// cable has no data.
      /// </summary>
      private ElevationZone LookupZoneForCable(Cable cable)
      {
         if (!mHasZones || cable == null || cable.mCableData == null)
            return null;
         // Match using the cable's own handle
         string handle = cable.mHandle;
         if (mZoneLookup.TryGetValue(handle, out ElevationZone zone))
            return zone;
         return null;
      }

      /// <summary>
      /// Checks only string cables, in circuit order, and returns the first zone found.
      /// </summary>
      private ElevationZone LookupZoneForCircuit(List<Cable> circuit)
      {
         if (!mHasZones)
            return null;
         // Find the string cable in the circuit and look up its zone
         foreach (var cable in circuit)
         {
            if (cable.mCableData != null && cable.mCableData.mCableType == AppConstants.String)
            {
               var zone = LookupZoneForCable(cable);
               if (zone != null)
                  return zone;
            }
         }
         return null;
      }

      /// <summary>
      /// Maps each panel handle of each electrical zone to the zone name. The first zone listing a
      /// handle keeps it, and null handles or missing handle lists are skipped.
      /// </summary>
      private void BuildElecZoneLookup()
      {
         mElecZoneLookup.Clear();
         mHasElecZones = false;
         try
         {
            var config = new DrawingProperties();
            var zones = config.Default.ElectricalZones;
            if (zones == null || zones.Count == 0)
               return;
            foreach (var zone in zones)
            {
               if (zone.PanelHandles == null) continue;
               foreach (var handle in zone.PanelHandles)
               {
                  if (handle == null) continue;
                  // Handles are stored uppercase so lookups ignore case.
                  var normalized = handle.ToUpperInvariant();
                  if (!mElecZoneLookup.ContainsKey(normalized))
                     mElecZoneLookup[normalized] = zone.Name ?? "";
               }
            }
            mHasElecZones = mElecZoneLookup.Count > 0;
         }
         catch { }
      }

      /// <summary>
      /// Resolves one cable to an electrical zone name through either end's panel handle.
      /// </summary>
      private string LookupElecZoneForCable(Cable cable)
      {
         if (!mHasElecZones || cable == null || cable.mCableData == null)
            return null;
         // The from-panel is checked before the to-panel, so a cable between two zones takes its
         // from-side zone.
         var fromHandle = cable.mCableData.mFromHandle;
         if (!string.IsNullOrEmpty(fromHandle))
         {
            var normalized = fromHandle.ToUpperInvariant();
            if (mElecZoneLookup.TryGetValue(normalized, out var zoneName))
               return zoneName;
         }
         var toHandle = cable.mCableData.mToHandle;
         if (!string.IsNullOrEmpty(toHandle))
         {
            var normalized = toHandle.ToUpperInvariant();
            if (mElecZoneLookup.TryGetValue(normalized, out var zoneName))
               return zoneName;
         }
         return null;
      }

      /// <summary>
      /// Checks only string cables, in circuit order. The first non-null zone name ends the search.
      /// </summary>
      private string LookupElecZoneForCircuit(List<Cable> circuit)
      {
         if (!mHasElecZones)
            return null;
         foreach (var cable in circuit)
         {
            if (cable.mCableData != null && cable.mCableData.mCableType == AppConstants.String)
            {
               var zoneName = LookupElecZoneForCable(cable);
               if (zoneName != null)
                  return zoneName;
            }
         }
         return null;
      }

      /// <summary>
      /// Compares rows by the integer in the Circuit sub-item's Tag only, which is the string
      /// number. List.Sort is not stable, so rows with equal numbers, such as the cables of one
      /// circuit, can come out in any order.
      /// </summary>
      private class ListViewItemCircuitComparer : IComparer<ListViewItem>
      {
         public int Compare(ListViewItem x, ListViewItem y)
         {
            // A missing or non-int tag counts as int.MaxValue, which puts unparsed rows last in
            // the default sort.
            int ix = (x.SubItems[1].Tag as int?) ?? int.MaxValue;
            int iy = (y.SubItems[1].Tag as int?) ?? int.MaxValue;
            return ix.CompareTo(iy);
         }
      }

      /// <summary>
      /// Builds both row sets once, before the form shows. The detailed set has a row per cable
      /// with data, and the condensed set has a row per string cable. Both are sorted into masters,
      /// and the first working copies are cloned from them.
      /// </summary>
      private void PreCalculateViewItems()
      {
         var detailedItems = new List<ListViewItem>();
         var condensedItems = new List<ListViewItem>();

         // Extract tagging information for string number parsing
         BranchSettings.TaggingInformation taggingInfo = ObteVio.Properties.Settings.Default.TaggingInformation;
         char[] delimiters = null;
         int stringTagIndex = -1;
         int inverterTagIndex = -1;
         int mpptTagIndex = -1;

         if (taggingInfo != null)
         {
            // As in BuildStringRecords, only the first character of each delimiter setting is
            // used.
            delimiters = new char[] { taggingInfo.Delim1[0], taggingInfo.Delim2[0] };

            // Find which tag is which
            string[] tags = new string[] { taggingInfo.FirstTag, taggingInfo.SecondTag, taggingInfo.ThirdTag };
            for (int i = 0; i < tags.Length; i++)
            {
               if (tags[i] == "String #")
                  stringTagIndex = i;
               else if (tags[i] == "Inv. #")
                  inverterTagIndex = i;
               else if (tags[i] == "MPPT #")
                  mpptTagIndex = i;
            }
         }

         // Every cable of a circuit gets a detailed row. The circuit-wide totals are computed
         // first so each row can show them.
         foreach (var circuit in mCables)
         {
            double totalFeet = 0;
            double totalPerimeter = 0;

            foreach (Cable hr in circuit)
            {
               // For the string cable, mNumPanels is parsed into totalFeet. That value is passed
               // on as numPanels.
               if (hr.mCableData != null && hr.mCableData.mCableType == AppConstants.String)
                  double.TryParse(hr.mCableData.mNumPanels, out totalFeet);
               totalPerimeter += hr.mLength;
            }

            // Look up elevation zone for this circuit
            ElevationZone zone = LookupZoneForCircuit(circuit);

            // Look up electrical zone for this circuit
            string elecZoneName = LookupElecZoneForCircuit(circuit);

            // A second pass, because each row needs the circuit total computed by the first pass.
            foreach (Cable hr in circuit)
            {
               // A cable without data gets no row in either view.
               if (hr.mCableData == null)
                  continue;
               // Convert circuit string to expected format using AutoCAD-tagger tokens
               string circuitToMatch = hr.mCircuit ?? "";
               if (taggingInfo != null)
               {
                  // Parse the circuit string using the delimiters
                  string[] circuitTokens = circuitToMatch.Split(delimiters);
                  if (circuitTokens.Length >= 3)
                  {
                     // Build the circuit string in expected format: +Stringtoken/Invertertoken(MPPT)
                     circuitToMatch = "+" +
                         (stringTagIndex >= 0 ? circuitTokens[stringTagIndex] : "") +
                         "/" +
                         (inverterTagIndex >= 0 ? circuitTokens[inverterTagIndex] : "") +
                         (mpptTagIndex >= 0 ? circuitTokens[mpptTagIndex] : "");
                  }
               }

               Match match = CircuitRegex.Match(circuitToMatch);
               bool isValidCircuit = match.Success;

               // The detailed row shows this cable's own length as Length. Circuit length columns
               // show the whole circuit's total.
               var detailedItem = CreateListViewItem(hr, totalFeet, hr.mLength, totalPerimeter, isValidCircuit, match, zone, elecZoneName);
               detailedItems.Add(detailedItem);

               // Example: a 600-inch string cable and a 1200-inch extension give detailed rows of
               // 50.00 and 100.00 ft. The condensed string row shows 150.00 ft.
               if (hr.mCableData.mCableType == AppConstants.String)
               {
                  // The condensed view shows one row per circuit, the string cable, with the whole
                  // circuit length as its display length.
                  var condensedItem = CreateListViewItem(hr, totalFeet, totalPerimeter, totalPerimeter, isValidCircuit, match, zone, elecZoneName);
                  condensedItems.Add(condensedItem);
               }
            }
         }

         // Apply default sort and store master lists
         var comparer = new ListViewItemCircuitComparer();
         // Both sets get the same string-number order, which is the order shown before any column
         // click.
         detailedItems.Sort(comparer);
         condensedItems.Sort(comparer);

         mDetailedViewMaster = detailedItems.ToArray();
         mCondensedViewMaster = condensedItems.ToArray();

         // Initial items are complete copies of master (will be copied back after first use)
         mDetailedViewItemsArray = CloneItemArray(mDetailedViewMaster);
         // The first show of each view can use these clones directly. Later shows clone the master
         // again.
         mCondensedViewItemsArray = CloneItemArray(mCondensedViewMaster);
      }

      /// <summary>
      /// Makes a new array of cloned rows, so the master rows are never added to a ListView.
      /// </summary>
      private ListViewItem[] CloneItemArray(ListViewItem[] master)
      {
         ListViewItem[] clone = new ListViewItem[master.Length];
         for (int i = 0; i < master.Length; i++)
         {
            var src = master[i];
            var item = (ListViewItem)src.Clone();
            item.Tag = src.Tag;
            item.SubItems[0].Tag = src.SubItems[0].Tag;
            item.SubItems[1].Tag = src.SubItems[1].Tag;
            // Clone() does not carry the Tag values that sorting and the view toggle depend on, so
            // they are copied by hand.
            item.SubItems[3].Tag = src.SubItems[3].Tag; // Store original length for view toggle
            clone[i] = item;
         }
         return clone;
      }

      /// <summary>
      /// Builds one homerun row. For a parsed circuit it fills the Inverter/MPPT and Circuit
      /// columns, the display length, the circuit and one-way lengths, and the optional zone
      /// columns. It stores integer sort keys in the Tags of sub-items 0 and 1, and the cable's own
      /// length in the Tag of sub-item 3.
      /// </summary>
      private ListViewItem CreateListViewItem(Cable hr, double numPanels, double displayLength, double circuitLength, bool isValidCircuit, Match match, ElevationZone zone = null, string elecZoneName = null)
      {
         // There are 7 fixed columns, plus Zone / Elev. Offset / Adj. Length when elevation zones
         // exist, plus Elec. Zone. The order must match the ColumnAdd calls in the Load handler.
         var itemFields = new string[7 + (mHasZones ? 3 : 0) + (mHasElecZones ? 1 : 0)];

         // An unparsed circuit shows dashes and "N/A" lengths, but it still gets a row.
         if (isValidCircuit)
         {
            string stringNumber = match.Groups[1].Value;
            string mpptLetter = match.Groups[2].Value;
            // "+12/3b" on inverter 3 shows "3 - b" and "12". The letter is shown as written, not
            // uppercased as in the schedules.
            itemFields[0] = hr.mInverterNumber.ToString() + " - " + mpptLetter;
            itemFields[1] = stringNumber;
         }
         else
         {
            itemFields[0] = "-";
            itemFields[1] = "-";
         }

         itemFields[2] = hr.mCableData.mCableType;
         itemFields[3] = hr.mCableData.mNumPanels;
         // Inches to feet with two decimals. 1800 inches shows "150.00".
         itemFields[4] = (displayLength / 12.0).ToString("F2"); // Length

         // Always show circuit length as "one leg x 2" (one-way x 2)
         if (isValidCircuit)
         {
            double totalFeet = circuitLength / 12.0;
            // Circuit length is the full loop, so one-way is half of it. A 2400-inch loop is 200
            // ft, or 100 ft one way.
            double oneWay = totalFeet / 2.0;
            itemFields[5] = totalFeet.ToString("F2");
            itemFields[6] = oneWay.ToString("F2");
         }
         else
         {
            itemFields[5] = "N/A";
            itemFields[6] = "N/A";
         }

         // Add zone columns if zones exist
         if (mHasZones)
         {
            if (zone != null)
            {
               itemFields[7] = zone.Name;
               // The offset is shown as stored, with two decimals. Its unit is not converted.
               itemFields[8] = zone.Offset.ToString("F2");
               // Circuit length adjusted for the zone's elevation offset
               if (isValidCircuit)
               {
                  double totalFeetAdj = circuitLength / 12.0;
                  // The zone offset is added once for each end of the home run.
                  int homerunCount = 2;
                  // The adjusted length comes from the shared zone offset helper, given the
                  // circuit feet, the offset and the count of two ends.
                  double adjCircuitLength = ZoneCircuitOffset.AdjustedCircuitFeet(totalFeetAdj, zone.Offset, homerunCount);
                  itemFields[9] = adjCircuitLength.ToString("F2");
               }
               else
               {
                  itemFields[9] = "N/A";
               }
            }
            else
            {
               itemFields[7] = "-";
               itemFields[8] = "-";
               // With no zone there is no elevation adjustment, so the adjusted length repeats the
               // plain circuit length.
               itemFields[9] = isValidCircuit ? itemFields[5] : "N/A";
            }
         }

         // Add electrical zone column at the end if electrical zones exist
         if (mHasElecZones)
         {
            // The electrical zone is always the last column. It lands at index 7, or at index 10
            // when the three elevation-zone columns come before it.
            int elecZoneIndex = 7 + (mHasZones ? 3 : 0);
            itemFields[elecZoneIndex] = !string.IsNullOrEmpty(elecZoneName) ? elecZoneName : "-";
         }

         var item = new ListViewItem(itemFields);
         item.Tag = hr;

         if (isValidCircuit)
         {
            // The inverter number is the cable's own, not the inverter token parsed from the tag.
            int inverterNumber = Convert.ToInt32(hr.mInverterNumber);
            // Convert the MPPT letter to a number for easier sorting
            string mpptLetter = match.Groups[2].Value;
            // The key is the letter's character code. Inverter 3 with "b" (98) gives 3098, while
            // an uppercase "B" (66) would give 3066.
            int mpptNumber = !string.IsNullOrEmpty(mpptLetter) ? mpptLetter[0] : 0;

            // Combine inverter and MPPT into a single sortable value
            item.SubItems[0].Tag = (inverterNumber * 1000) + mpptNumber;
            // Group 1 is digits only, so Convert.ToInt32 succeeds unless the value overflows int.
            item.SubItems[1].Tag = Convert.ToInt32(match.Groups[1].Value);
         }
         else
         {
            // Rows with an unparsable circuit get int.MaxValue so they sort after every valid
            // circuit.
            item.SubItems[0].Tag = int.MaxValue;
            item.SubItems[1].Tag = int.MaxValue;
         }

         // Store original length on SubItems[3] for view toggle calculations
         item.SubItems[3].Tag = hr.mLength;

         // Both views rely on the three Tags set above. CloneItemArray copies them into every
         // clone.
         return item;
      }

      /// <summary>
      /// Refills the homerun list with a fresh working array for the current view, keeping the
      /// sorter detached during the load. It also sets the toggle's caption and publishes the row
      /// count for the demo.
      /// </summary>
      private void PopulateListView()
      {
         // Temporarily disable the sorter to prevent re-sort during bulk load
         mListView.ListViewItemSorter = null;
         mListView.BeginUpdate();
         // Cleared inside BeginUpdate, so the list repaints once, at EndUpdate.
         mListView.Items.Clear();

         // Use a cloned array - Items.AddRange may move items between lists,
         // so we must clone next time to get a fresh array
         var itemsToShow = mShowDetailedView ?
             (mDetailedArrayUsed ? mDetailedViewItemsArray = CloneItemArray(mDetailedViewMaster) : mDetailedViewItemsArray) :
             (mCondensedArrayUsed ? mCondensedViewItemsArray = CloneItemArray(mCondensedViewMaster) : mCondensedViewItemsArray);
         // The flags are set after the array is chosen. The first show of each view uses its
         // pre-built clone, and every later show pays for a new clone.
         if (mShowDetailedView)
            mDetailedArrayUsed = true;
         else
            mCondensedArrayUsed = true;
         // The sorter is detached, so rows arrive in the master's string-number order.
         mListView.Items.AddRange(itemsToShow);
         // Publishes the number of rows shown for the demo flow.
         DemoCmd.numCablesSized = mListView.Items.Count;

         // The caption names the view that a click will switch to.
         mToggleViewButton.Text = mShowDetailedView ? "Show Condensed View" : "Show Detailed View";

         // Reattaching the sorter after EndUpdate sorts the list again by the sorter's current
         // column and order. That keeps the user's sort across view toggles.
         mListView.EndUpdate();
         // Restore the sorter so runtime column clicks work
         mListView.ListViewItemSorter = mListViewUtils.mColumnSorter;
      }

      /// <summary>
      /// Flips the view, refills the list and tries to reselect the previously selected cable by
      /// its polyline handle.
      /// </summary>
      private void mToggleViewButton_Click(object sender, EventArgs e)
      {
         // Save the currently selected item's handle
         string selectedHandle = null;
         if (mListView.SelectedItems.Count > 0)
         {
            var selectedCable = mListView.SelectedItems[0].Tag as Cable;
            if (selectedCable != null && selectedCable.mCableData != null)
            {
               selectedHandle = selectedCable.mCableData.mPolylineHandle;
            }
         }

         mShowDetailedView = !mShowDetailedView;
         // Stored at once, so the next form opens in the view chosen here.
         LastShowDetailedView = mShowDetailedView;

         // A view that was shown before must be cloned again, which is slow; show a placeholder meanwhile
         bool needsClone = mShowDetailedView ? mDetailedArrayUsed : mCondensedArrayUsed;
         // Only a view that has been shown before needs a new clone. The first switch to the other
         // view uses its ready clone and skips the placeholder.
         if (needsClone)
         {
            // Placeholder label shown in place of the button during the blocking work
            Label yieldLabel = new Label
            {
               Text = "Switching view...",
               Bounds = mToggleViewButton.Bounds,
               Anchor = mToggleViewButton.Anchor,
               TextAlign = ContentAlignment.MiddleLeft,
            };

            // The using block disposes the label after the finally block has removed it from the
            // parent.
            using (yieldLabel)
            {
               var parent = mToggleViewButton.Parent;
               var savedCursor = this.Cursor;
               // The label takes the button's bounds and anchor, so it appears exactly where the
               // button was.
               parent.Controls.Add(yieldLabel);
               mToggleViewButton.Visible = false;

               try
               {
                  this.Cursor = Cursors.WaitCursor;
                  yieldLabel.BringToFront();
                  // Refresh paints the label right away, because PopulateListView blocks the
                  // message loop until it finishes.
                  yieldLabel.Refresh();

                  PopulateListView();
               }
               finally
               {
                  parent.Controls.Remove(yieldLabel);
                  mToggleViewButton.Visible = true;
                  // Restored in finally, so the button and cursor come back even if the refill
                  // throws.
                  this.Cursor = savedCursor;
               }
            }
         }
         else
         {
            PopulateListView();
         }

         // Try to restore selection to the most recently selected item
         if (!string.IsNullOrEmpty(selectedHandle))
         {
            // Find the corresponding item in the current view by handle
            foreach (ListViewItem item in mListView.Items)
            {
               // In the condensed view only string cables have rows, so a selected extension cable
               // finds no match and nothing is selected.
               var cable = item.Tag as Cable;
               if (cable != null && cable.mCableData != null &&
                   cable.mCableData.mPolylineHandle == selectedHandle)
               {
                  item.Selected = true;
                  item.EnsureVisible();
                  break;
               }
            }
         }
      }

      /// <summary>
      /// Disposes the designer container before the base form disposes its controls.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         if (disposing && (components != null))
         {
            components.Dispose();
         }
         base.Dispose(disposing);
      }

      /// <summary>
      /// Designer layout. The five tabs are added in the order Homeruns, Equipment, Inverter
      /// Schedule, String Schedule and Cable Sizing, and the export and insert switches depend on
      /// those indices. The homerun list's events, the tab change and the form's Load, Resize and
      /// FormClosing events are wired here.
      /// </summary>
      private void InitializeComponent()
      {
         System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(StringHomerunExportForm));
         this.mTabControl = new System.Windows.Forms.TabControl();
         this.mHomerunsTab = new System.Windows.Forms.TabPage();
         this.mListView = new System.Windows.Forms.ListView();
         this.mEquipmentTab = new System.Windows.Forms.TabPage();
         this.mEquipmentListView = new System.Windows.Forms.ListView();
         this.mInverterScheduleTab = new System.Windows.Forms.TabPage();
         this.mInverterListView = new System.Windows.Forms.ListView();
         this.mStringScheduleTab = new System.Windows.Forms.TabPage();
         this.mStringListView = new System.Windows.Forms.ListView();
         this.mCableSizingTab = new System.Windows.Forms.TabPage();
         this.mCableSizingListView = new System.Windows.Forms.ListView();
         this.mCloseButton = new System.Windows.Forms.Button();
         this.mExportButton = new System.Windows.Forms.Button();
         this.mExportTabButton = new System.Windows.Forms.Button();
         this.mExportLinkLabel = new System.Windows.Forms.LinkLabel();
         this.d_export = new System.Windows.Forms.Label();
         this.d_excel = new System.Windows.Forms.Label();
         this.d_close = new System.Windows.Forms.Label();
         this.mToggleViewButton = new System.Windows.Forms.Button();
         this.mInsertTableButton = new System.Windows.Forms.Button();
         this.mInsertAllButton = new System.Windows.Forms.Button();
         this.mTabControl.SuspendLayout();
         this.mHomerunsTab.SuspendLayout();
         this.mEquipmentTab.SuspendLayout();
         this.mInverterScheduleTab.SuspendLayout();
         this.mStringScheduleTab.SuspendLayout();
         this.mCableSizingTab.SuspendLayout();
         this.SuspendLayout();
         // 
         // mTabControl
         // 
         this.mTabControl.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right);
         this.mTabControl.Controls.Add(this.mHomerunsTab);
         this.mTabControl.Controls.Add(this.mEquipmentTab);
         this.mTabControl.Controls.Add(this.mInverterScheduleTab);
         this.mTabControl.Controls.Add(this.mStringScheduleTab);
         this.mTabControl.Controls.Add(this.mCableSizingTab);
         this.mTabControl.Location = new System.Drawing.Point(12, 12);
         this.mTabControl.Name = "mTabControl";
         this.mTabControl.SelectedIndex = 0;
         this.mTabControl.Size = new System.Drawing.Size(708, 341);
         this.mTabControl.TabIndex = 0;
         this.mTabControl.SelectedIndexChanged += new System.EventHandler(this.mTabControl_SelectedIndexChanged);
         // 
         // mHomerunsTab
         // 
         this.mHomerunsTab.Controls.Add(this.mListView);
         this.mHomerunsTab.Location = new System.Drawing.Point(4, 22);
         this.mHomerunsTab.Name = "mHomerunsTab";
         this.mHomerunsTab.Padding = new System.Windows.Forms.Padding(3);
         this.mHomerunsTab.Size = new System.Drawing.Size(700, 315);
         this.mHomerunsTab.TabIndex = 0;
         this.mHomerunsTab.Text = "Homeruns";
         this.mHomerunsTab.UseVisualStyleBackColor = true;
         // 
         // mListView
         // 
         this.mListView.Dock = System.Windows.Forms.DockStyle.Fill;
         this.mListView.FullRowSelect = true;
         this.mListView.GridLines = true;
         this.mListView.HideSelection = false;
         this.mListView.Location = new System.Drawing.Point(3, 3);
         this.mListView.Name = "mListView";
         this.mListView.Size = new System.Drawing.Size(694, 309);
         this.mListView.Sorting = System.Windows.Forms.SortOrder.Ascending;
         this.mListView.TabIndex = 0;
         this.mListView.UseCompatibleStateImageBehavior = false;
         this.mListView.View = System.Windows.Forms.View.Details;
         this.mListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.mListView_ColumnClick);
         this.mListView.DoubleClick += new System.EventHandler(this.mListView_DoubleClick);
         // 
         // mEquipmentTab
         // 
         this.mEquipmentTab.Controls.Add(this.mEquipmentListView);
         this.mEquipmentTab.Location = new System.Drawing.Point(4, 22);
         this.mEquipmentTab.Name = "mEquipmentTab";
         this.mEquipmentTab.Padding = new System.Windows.Forms.Padding(3);
         this.mEquipmentTab.Size = new System.Drawing.Size(700, 315);
         this.mEquipmentTab.TabIndex = 1;
         this.mEquipmentTab.Text = "Equipment";
         this.mEquipmentTab.UseVisualStyleBackColor = true;
         // 
         // mEquipmentListView
         // 
         this.mEquipmentListView.Dock = System.Windows.Forms.DockStyle.Fill;
         this.mEquipmentListView.FullRowSelect = true;
         this.mEquipmentListView.GridLines = true;
         this.mEquipmentListView.HideSelection = false;
         this.mEquipmentListView.Location = new System.Drawing.Point(3, 3);
         this.mEquipmentListView.Name = "mEquipmentListView";
         this.mEquipmentListView.Size = new System.Drawing.Size(694, 309);
         this.mEquipmentListView.TabIndex = 0;
         this.mEquipmentListView.UseCompatibleStateImageBehavior = false;
         this.mEquipmentListView.View = System.Windows.Forms.View.Details;
         // 
         // mInverterScheduleTab
         // 
         this.mInverterScheduleTab.Controls.Add(this.mInverterListView);
         this.mInverterScheduleTab.Location = new System.Drawing.Point(4, 22);
         this.mInverterScheduleTab.Name = "mInverterScheduleTab";
         this.mInverterScheduleTab.Padding = new System.Windows.Forms.Padding(3);
         this.mInverterScheduleTab.Size = new System.Drawing.Size(700, 315);
         this.mInverterScheduleTab.TabIndex = 2;
         this.mInverterScheduleTab.Text = "Inverter Schedule";
         this.mInverterScheduleTab.UseVisualStyleBackColor = true;
         // 
         // mInverterListView
         // 
         this.mInverterListView.Dock = System.Windows.Forms.DockStyle.Fill;
         this.mInverterListView.FullRowSelect = true;
         this.mInverterListView.GridLines = true;
         this.mInverterListView.HideSelection = false;
         this.mInverterListView.Location = new System.Drawing.Point(3, 3);
         this.mInverterListView.Name = "mInverterListView";
         this.mInverterListView.Size = new System.Drawing.Size(694, 309);
         this.mInverterListView.TabIndex = 0;
         this.mInverterListView.UseCompatibleStateImageBehavior = false;
         this.mInverterListView.View = System.Windows.Forms.View.Details;
         // 
         // mStringScheduleTab
         // 
         this.mStringScheduleTab.Controls.Add(this.mStringListView);
         this.mStringScheduleTab.Location = new System.Drawing.Point(4, 22);
         this.mStringScheduleTab.Name = "mStringScheduleTab";
         this.mStringScheduleTab.Padding = new System.Windows.Forms.Padding(3);
         this.mStringScheduleTab.Size = new System.Drawing.Size(700, 315);
         this.mStringScheduleTab.TabIndex = 3;
         this.mStringScheduleTab.Text = "String Schedule";
         this.mStringScheduleTab.UseVisualStyleBackColor = true;
         // 
         // mStringListView
         // 
         this.mStringListView.Dock = System.Windows.Forms.DockStyle.Fill;
         this.mStringListView.FullRowSelect = true;
         this.mStringListView.GridLines = true;
         this.mStringListView.HideSelection = false;
         this.mStringListView.Location = new System.Drawing.Point(3, 3);
         this.mStringListView.Name = "mStringListView";
         this.mStringListView.Size = new System.Drawing.Size(694, 309);
         this.mStringListView.TabIndex = 0;
         this.mStringListView.UseCompatibleStateImageBehavior = false;
         this.mStringListView.View = System.Windows.Forms.View.Details;
         // 
         // mCableSizingTab
         // 
         this.mCableSizingTab.Controls.Add(this.mCableSizingListView);
         this.mCableSizingTab.Location = new System.Drawing.Point(4, 22);
         this.mCableSizingTab.Name = "mCableSizingTab";
         this.mCableSizingTab.Padding = new System.Windows.Forms.Padding(3);
         this.mCableSizingTab.Size = new System.Drawing.Size(700, 315);
         this.mCableSizingTab.TabIndex = 4;
         this.mCableSizingTab.Text = "Cable Sizing";
         this.mCableSizingTab.UseVisualStyleBackColor = true;
         // 
         // mCableSizingListView
         // 
         this.mCableSizingListView.Dock = System.Windows.Forms.DockStyle.Fill;
         this.mCableSizingListView.FullRowSelect = true;
         this.mCableSizingListView.GridLines = true;
         this.mCableSizingListView.HideSelection = false;
         this.mCableSizingListView.Location = new System.Drawing.Point(3, 3);
         this.mCableSizingListView.Name = "mCableSizingListView";
         this.mCableSizingListView.Size = new System.Drawing.Size(694, 309);
         this.mCableSizingListView.TabIndex = 0;
         this.mCableSizingListView.UseCompatibleStateImageBehavior = false;
         this.mCableSizingListView.View = System.Windows.Forms.View.Details;
         // 
         // mCloseButton
         // 
         this.mCloseButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
         this.mCloseButton.Location = new System.Drawing.Point(645, 372);
         this.mCloseButton.Name = "mCloseButton";
         this.mCloseButton.Size = new System.Drawing.Size(75, 23);
         this.mCloseButton.TabIndex = 1;
         this.mCloseButton.Text = "Close";
         this.mCloseButton.UseVisualStyleBackColor = true;
         this.mCloseButton.Click += new System.EventHandler(this.mCloseButton_Click);
         // 
         // mExportButton
         // 
         this.mExportButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
         this.mExportButton.Location = new System.Drawing.Point(181, 372);
         this.mExportButton.Name = "mExportButton";
         this.mExportButton.Size = new System.Drawing.Size(110, 23);
         this.mExportButton.TabIndex = 2;
         this.mExportButton.Text = "Export All";
         this.mExportButton.UseVisualStyleBackColor = true;
         this.mExportButton.Click += new System.EventHandler(this.mExportButton_Click);
         // 
         // mExportTabButton
         // 
         this.mExportTabButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
         this.mExportTabButton.Location = new System.Drawing.Point(297, 372);
         this.mExportTabButton.Name = "mExportTabButton";
         this.mExportTabButton.Size = new System.Drawing.Size(110, 23);
         this.mExportTabButton.TabIndex = 3;
         this.mExportTabButton.Text = "Export Tab";
         this.mExportTabButton.UseVisualStyleBackColor = true;
         this.mExportTabButton.Click += new System.EventHandler(this.mExportTabButton_Click);
         // 
         // mExportLinkLabel
         // 
         this.mExportLinkLabel.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
         this.mExportLinkLabel.AutoSize = true;
         this.mExportLinkLabel.Location = new System.Drawing.Point(535, 377);
         this.mExportLinkLabel.Name = "mExportLinkLabel";
         this.mExportLinkLabel.Size = new System.Drawing.Size(72, 13);
         this.mExportLinkLabel.TabIndex = 101;
         this.mExportLinkLabel.TabStop = true;
         this.mExportLinkLabel.Text = "<Export Link>";
         this.mExportLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.mExportLinkLabel_LinkClicked);
         // 
         // d_export
         // 
         this.d_export.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
         this.d_export.AutoSize = true;
         this.d_export.ForeColor = System.Drawing.Color.Red;
         this.d_export.Location = new System.Drawing.Point(181, 359);
         this.d_export.Name = "d_export";
         this.d_export.Size = new System.Drawing.Size(82, 13);
         this.d_export.TabIndex = 102;
         this.d_export.Text = "Click *Export* ⌄";
         this.d_export.Visible = false;
         // 
         // d_excel
         // 
         this.d_excel.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
         this.d_excel.AutoSize = true;
         this.d_excel.ForeColor = System.Drawing.Color.Red;
         this.d_excel.Location = new System.Drawing.Point(535, 359);
         this.d_excel.Name = "d_excel";
         this.d_excel.Size = new System.Drawing.Size(89, 13);
         this.d_excel.TabIndex = 103;
         this.d_excel.Text = "Click Excel link ⌄";
         this.d_excel.Visible = false;
         // 
         // d_close
         // 
         this.d_close.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
         this.d_close.AutoSize = true;
         this.d_close.ForeColor = System.Drawing.Color.Red;
         this.d_close.Location = new System.Drawing.Point(609, 359);
         this.d_close.Name = "d_close";
         this.d_close.Size = new System.Drawing.Size(78, 13);
         this.d_close.TabIndex = 104;
         this.d_close.Text = "Click *Close* ⌄";
         this.d_close.Visible = false;
         // 
         // mToggleViewButton
         // 
         this.mToggleViewButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
         this.mToggleViewButton.Location = new System.Drawing.Point(9, 372);
         this.mToggleViewButton.Name = "mToggleViewButton";
         this.mToggleViewButton.Size = new System.Drawing.Size(154, 23);
         this.mToggleViewButton.TabIndex = 105;
         this.mToggleViewButton.Text = "Homeruns On/Off";
         this.mToggleViewButton.UseVisualStyleBackColor = true;
         this.mToggleViewButton.Click += new System.EventHandler(this.button1_Click);
         // 
         // mInsertTableButton
         // 
         this.mInsertTableButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
         this.mInsertTableButton.Location = new System.Drawing.Point(413, 372);
         this.mInsertTableButton.Name = "mInsertTableButton";
         this.mInsertTableButton.Size = new System.Drawing.Size(110, 23);
         this.mInsertTableButton.TabIndex = 106;
         this.mInsertTableButton.Text = "Insert Table";
         this.mInsertTableButton.UseVisualStyleBackColor = true;
         this.mInsertTableButton.Click += new System.EventHandler(this.mInsertTableButton_Click);
         // 
         // mInsertAllButton
         // 
         this.mInsertAllButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
         this.mInsertAllButton.Location = new System.Drawing.Point(529, 372);
         this.mInsertAllButton.Name = "mInsertAllButton";
         this.mInsertAllButton.Size = new System.Drawing.Size(130, 23);
         this.mInsertAllButton.TabIndex = 107;
         this.mInsertAllButton.Text = "Insert All Schedules";
         this.mInsertAllButton.UseVisualStyleBackColor = true;
         this.mInsertAllButton.Click += new System.EventHandler(this.mInsertAllButton_Click);
         // 
         // StringHomerunExportForm
         // 
         this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
         this.ClientSize = new System.Drawing.Size(732, 407);
         this.Controls.Add(this.mInsertAllButton);
         this.Controls.Add(this.mInsertTableButton);
         this.Controls.Add(this.mToggleViewButton);
         this.Controls.Add(this.d_close);
         this.Controls.Add(this.d_excel);
         this.Controls.Add(this.d_export);
         this.Controls.Add(this.mExportLinkLabel);
         this.Controls.Add(this.mExportTabButton);
         this.Controls.Add(this.mExportButton);
         this.Controls.Add(this.mCloseButton);
         this.Controls.Add(this.mTabControl);
         this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
         this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
         this.MaximizeBox = false;
         this.MinimizeBox = false;
         this.MinimumSize = new System.Drawing.Size(500, 250);
         this.Name = "StringHomerunExportForm";
         this.Text = "Branch - String Export";
         this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.StringHomerunExportForm_FormClosing);
         this.Load += new System.EventHandler(this.StringHomerunExportForm_Load);
         this.Resize += new System.EventHandler(this.StringHomerunExportForm_Resize);
         this.mTabControl.ResumeLayout(false);
         this.mHomerunsTab.ResumeLayout(false);
         this.mEquipmentTab.ResumeLayout(false);
         this.mInverterScheduleTab.ResumeLayout(false);
         this.mStringScheduleTab.ResumeLayout(false);
         this.mCableSizingTab.ResumeLayout(false);
         this.ResumeLayout(false);
         this.PerformLayout();
      }
   }
}
