/*
 * Hosts a FarPoint spreadsheet inside a control, loads and saves it as FarPoint XML or Excel, and
 * throttles its recalculation. Data notifications enter through SpreadDataUpdated, are moved onto
 * the UI thread through the AceBar control, and are either run at once by DoCalculate or deferred
 * with a single one-shot timer until m_NextRecalcAt. DoCalculate runs the active sheet's
 * RecalculateAll between the executer's BeforeRecalc and AfterRecalc hooks, then pushes
 * m_NextRecalcAt forward by an interval that grows with how long the last recalc took.
 * SuspendUpdates and ResumeUpdates wrap loads, saves, pastes and undos so that no recalc runs
 * halfway through, and ResumeUpdates forces a recalc at the end. The paste action class checks
 * clipboard text for a serialized field-and-cluster pair before it falls back to an ordinary
 * paste.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Threading;

using FarPoint.Excel;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;

using Lanralin;
using Lanralin.SpreadSheet;
using Solvelin.Ace.Excel;
using Lanralin.CoreClient;
using Mzi;

namespace Solvelin.Ace.UI
{
  [MziControlAttribute(false)]
  public class FRSpreadBase : AceRTControlBase, ISpreadFuncsExcuterHolder
  {
    /// <summary>
    /// File kinds chosen by extension in GetFileType; None is for an empty name and Unidentified
    /// for any other extension.
    /// </summary>
    public enum SpreadFileType { None, FarPoint, Excel2003, Excel2007, Unidentified };

    /// <summary>
    /// Created in the constructor and shared with the custom formula functions; it supplies the
    /// BeforeRecalc and AfterRecalc hooks and the NotAllArrived flag that shortens the next recalc
    /// delay.
    /// </summary>
    protected SpreadFuncsExecuterClient m_FuncsExecuter;
    /// <summary>
    /// Minimum row and column counts that InitAfterLoad gives every sheet after a load.
    /// </summary>
    const int DefaultRowNo = 100;
    const int DefaultColumnNo = 100;

    /// <summary>
    /// Fixed delay in milliseconds between recalcs; when it is above zero it replaces the default
    /// delay of 100 or 1000 ms in DoCalculate.
    /// </summary>
    protected int m_ForceRecalcInterval;
    object m_RecalcSynchObj = new object();

    /// <summary>
    /// One-shot timer for a deferred recalc; it is non-null only while a deferred recalc is
    /// pending, and that is how repeated requests collapse into one.
    /// </summary>
    System.Threading.Timer m_RecalcTimer;
    bool m_HoldDataUpdates;

    FarPoint.Win.Spread.FpSpread m_FpSpread;
    string m_LoadedFileName;
    Stopwatch m_RecalcSw = new Stopwatch();

    /// <summary>
    /// Earliest time the next recalc may run; DateTime.MinValue means a recalc may run at once.
    /// </summary>
    DateTime m_NextRecalcAt = DateTime.MinValue;
    /// <summary>
    /// Duration in milliseconds of the last RecalculateAll run, used to stretch the delay after
    /// slow recalcs.
    /// </summary>
    int m_LastDoRecalcTook;
    /// <summary>
    /// True while DoCalculate is running; a notification that arrives then is retried 100 ms later.
    /// </summary>
    volatile bool m_OnDoRecalc;

    protected FRSpreadBase()
      : base()
    {
      var core = Lanralin.CoreClient.CoreClient.Instance;

      m_FuncsExecuter = new SpreadFuncsExecuterClient(core, this, Lanralin.CoreClient.CoreClient.Instance.SpreadNicDuration);
    }

    /// <summary>
    /// Stores the fixed interval and, when it is positive, runs a recalc at once; zero or a
    /// negative value only clears the override.
    /// </summary>
    protected void SetFixedCalculateInterval(int interval)
    {
      m_ForceRecalcInterval = interval;

      Lanralin.Logger.WriteLine($"Set Spread Control interval  to {interval}");


      if (m_ForceRecalcInterval > 0)
        DoCalculate(nextImmediate: true);
    }

    /// <summary>
    /// Entry point for the data executer when new values arrive; it does not recalc directly but
    /// goes through the throttle.
    /// </summary>
    public void SpreadDataUpdated()
    {
      DoRecalcSpreadOnTime();
    }
    /// <summary>
    /// Decides whether a recalc runs now, after the remaining delay, or after 100 ms when one is
    /// already in progress; if the AceBar lookup throws, the request is dropped.
    /// </summary>
    protected void DoRecalcSpreadOnTime()
    {
      XMziBar mg = null;
      try
      {
        mg = MziGui.Application.AceBar;

        // Timer callbacks arrive on a thread-pool thread, so the call is re-posted to the UI
        // thread before it touches the sheet.
        if (mg != null && mg.InvokeRequired)
        {
          Action a = delegate ()
          {
            DoRecalcSpreadOnTime();
          };
          mg.BeginInvoke(a);
          return;
        }
      }
      catch
      {
        return;
      }

      if (m_OnDoRecalc)
      {
        DoRecalcSpreadOnTimer(100);
        return;
      }

      // Example: when m_NextRecalcAt is still MinValue after ClearCalcStateParams, this test
      // always passes and the recalc runs at once.
      if (DateTime.Now >= m_NextRecalcAt)
      {
        DoCalculate(nextImmediate: false);
        return;
      }

      // Remaining delay until m_NextRecalcAt, floored at zero; the timer method ignores it while
      // another timer is pending.
      int interval = Math.Max((int)(m_NextRecalcAt - DateTime.Now).TotalMilliseconds, 0);
      DoRecalcSpreadOnTimer(interval);
    }

    /// <summary>
    /// Starts a one-shot timer (a period of -1 means it does not repeat) only when none is pending,
    /// so a burst of notifications gives a single deferred recalc.
    /// </summary>
    protected void DoRecalcSpreadOnTimer(int interval)
    {
      if (m_RecalcTimer != null)
        return;

      m_RecalcTimer = new System.Threading.Timer(RecalcTimerCallback);
      m_RecalcTimer.Change(interval, -1);
    }
    /// <summary>
    /// Clears the timer slot before it re-enters the throttle, so DoRecalcSpreadOnTime can arm a
    /// new timer if the recalc is still not due.
    /// </summary>
    void RecalcTimerCallback(object state)
    {
      if (m_RecalcTimer != null)
        m_RecalcTimer.Dispose();
      m_RecalcTimer = null;

      DoRecalcSpreadOnTime();
    }

    /// <summary>
    /// Resets the throttle so the next notification recalcs at once; used after a sheet is loaded.
    /// </summary>
    protected void ClearCalcStateParams()
    {
      m_OnDoRecalc = false;
      m_LastDoRecalcTook = 0;
      m_NextRecalcAt = DateTime.MinValue;
    }

    internal SpreadFuncsExecuterClient FuncsExecuter { get { return m_FuncsExecuter; } }

    protected bool HoldDataUpdates { get { return m_HoldDataUpdates; } set { m_HoldDataUpdates = value; } }

    /// <summary>
    /// Setting the spread control registers the custom functions on its sheets right away, so the
    /// executer must already exist.
    /// </summary>
    public FarPoint.Win.Spread.FpSpread FpSpread
    {
      get { return m_FpSpread; }
      protected set
      {
        m_FpSpread = value;
        AddCustomFunctions();
      }
    }

    [Saveable()]
    [DefaultValue(true)]
    public bool UpdateFromToren
    {
      // Forwards to the executer; with no executer it reads as false and writes are ignored.
      get
      {
        if (m_FuncsExecuter == null)
          return false;
        return m_FuncsExecuter.UpdateFromToren;
      }
      set
      {
        if (m_FuncsExecuter == null)
          return;
        m_FuncsExecuter.UpdateFromToren = value;
      }
    }

    [Saveable()]
    [DefaultValue(null)]
    public string LoadedFileName
    {
      get { return m_LoadedFileName; }
      // The caption change is raised only when the name actually changes.
      set
      {
        if (m_LoadedFileName == value)
          return;
        m_LoadedFileName = value;
        OnCaptionChanged();
      }
    }
    public bool IsSysFile { get { return string.IsNullOrEmpty(LoadedFileName) ? false : AceFile.Instance.IsSysPath(LoadedFileName); } }

    /// <summary>
    /// Example: "a.ACE" gives FarPoint, "b.xlsx" matches the four-letter pattern and gives
    /// Excel2007, "c.xls" gives Excel2003, and "d.csv" gives Unidentified.
    /// </summary>
    public SpreadFileType GetFileType(string file)
    {
      if (string.IsNullOrEmpty(file))
        return SpreadFileType.None;

      if (Regex.IsMatch(file, @"\.(xml|ace)$", RegexOptions.IgnoreCase))
        return SpreadFileType.FarPoint;
      if (Regex.IsMatch(file, @".xl[sta](\w)$", RegexOptions.IgnoreCase))
        return SpreadFileType.Excel2007;
      if (Regex.IsMatch(file, @".xl[sta]$", RegexOptions.IgnoreCase))
        return SpreadFileType.Excel2003;

      return SpreadFileType.Unidentified;
    }

    

    /// <summary>
    /// Must be paired with ResumeUpdates; while the hold is set, DoCalculate returns without
    /// recalculating.
    /// </summary>
    public void SuspendUpdates()
    {
      HoldDataUpdates = true;
      FpSpread.SuspendLayout();
    }

    /// <summary>
    /// Releases the layout and the hold and then forces a recalc, so the changes made while
    /// suspended show up at once.
    /// </summary>
    public void ResumeUpdates()
    {
      FpSpread.ResumeLayout(true);
      HoldDataUpdates = false;
      DoCalculate(true);
    }

    public bool OnDoRecalc { get { return m_OnDoRecalc; } }
    /// <summary>
    /// Runs one recalc on the UI thread and sets when the next one may run; nextImmediate asks for
    /// the short 100 ms follow-up interval.
    /// </summary>
    protected void DoCalculate(bool nextImmediate = true)
    {
      try
      {
        XMziBar mg = MziGui.Application.AceBar;

        if (mg != null && mg.InvokeRequired)
        {
          Action a = delegate ()
           {
             DoCalculate(nextImmediate);
           };
          mg.BeginInvoke(a);
          return;
        }
      }
      catch
      {
        return;
      }


      try
      {
        if (HoldDataUpdates)
          return;

        m_OnDoRecalc = true;

        InternalDoRecalculate();

        // A short follow-up is kept while the caller asks for one or the executer reports that not
        // all data has arrived yet.
        bool bContinueChecking = nextImmediate || (m_FuncsExecuter != null && m_FuncsExecuter.NotAllArrived);
        if (m_NextRecalcAt == DateTime.MinValue)
          m_NextRecalcAt = DateTime.Now;

        // A positive fixed interval replaces both defaults.
        double extraInterval = bContinueChecking ? 100 : 1000;
        if (m_ForceRecalcInterval > 0)
          extraInterval = m_ForceRecalcInterval;

        // Slow recalcs stretch the delay. Example: a 300 ms recalc gives max(600, 100) = 600 ms
        // when still checking, or max(3000, 1000) = 3000 ms otherwise; a 5000 ms recalc without
        // checking is capped at 30000 ms.
        if (m_LastDoRecalcTook > 200)
          extraInterval = Math.Max(Math.Min(m_LastDoRecalcTook * (bContinueChecking ? 2 : 10), 30000), extraInterval);

        m_NextRecalcAt = DateTime.Now.AddMilliseconds(extraInterval);
      }
      finally
      {
        m_OnDoRecalc = false;
      }
    }

    /// <summary>
    /// Recalculates only the active sheet and times it for the throttle; exceptions are logged and
    /// leave m_LastDoRecalcTook unchanged.
    /// </summary>
    private void InternalDoRecalculate()
    {
      try
      {
        if (m_FpSpread == null || m_FpSpread.ActiveSheet == null)
          return;
        m_RecalcSw.Restart();

        SheetView sheet = m_FpSpread.ActiveSheet;

        BeforeRecalc(sheet);

        sheet.RecalculateAll();

        AfterRecalc(sheet);

        m_RecalcSw.Stop();

        m_LastDoRecalcTook = (int)m_RecalcSw.ElapsedMilliseconds;
      }
      catch (Exception x)
      {
        Logger.WriteError("Spread recalc exceotion: {0}", x.Message);
      }
    }

    protected virtual void BeforeRecalc(SheetView sheet)
    {
      if (m_FuncsExecuter != null)
        m_FuncsExecuter.BeforeRecalc();
    }
    protected virtual void AfterRecalc(SheetView sheet)
    {
      if (m_FuncsExecuter != null)
        m_FuncsExecuter.AfterRecalc();
    }

    public int GetLastNonEmptyRow()
    {
      return m_FpSpread.ActiveSheet.GetLastNonEmptyRow(NonEmptyItemFlag.Data);
    }

    public int GetLastNonEmptyColumn()
    {
      return m_FpSpread.ActiveSheet.GetLastNonEmptyColumn(NonEmptyItemFlag.Data);
    }

    /// <summary>
    /// Scans from column 0 and returns the column before the first empty cell, so -1 when the row's
    /// first cell is empty; with no empty cell it returns the last column index.
    /// </summary>
    public int GetLastNonEmptyColumn(int rowIndex)
    {
      for (int i = 0; i < m_FpSpread.ActiveSheet.Columns.Count; i++)
      {
        if (m_FpSpread.ActiveSheet.Cells[rowIndex, i].Value == null)
        {
          return i - 1;
        }
      }
      return m_FpSpread.ActiveSheet.Columns.Count - 1;
    }

    public void AddEmptyRow()
    {
      m_FpSpread.ActiveSheet.AddRows(m_FpSpread.ActiveSheet.Rows.Count, 1);
    }

    public void AddEmptyColumn()
    {
      m_FpSpread.ActiveSheet.AddColumns(m_FpSpread.ActiveSheet.Columns.Count, 1);
    }

    /// <summary>
    /// Example: with 100 rows and data ending at row 40, 99 &gt; 40 gives true.
    /// </summary>
    public bool IsLastRowEmpty()
    {
      if (m_FpSpread.ActiveSheet.Rows.Count - 1 > GetLastNonEmptyRow())
        return true;
      return false;
    }

    public bool IsLastColumnEmpty()
    {
      if (m_FpSpread.ActiveSheet.Columns.Count - 1 > GetLastNonEmptyColumn())
        return true;
      return false;
    }

    public void SetCellFormula(CellLocation cellPos, string formula)
    {
      SetCellFormula(cellPos.Row, cellPos.Column, formula);
    }

    public void SetCellFormula(int row, int column, string formula)
    {
      m_FpSpread.ActiveSheet.SetFormula(row, column, formula);
    }

    public FarPoint.Win.Spread.Cell GetCellBelow(FarPoint.Win.Spread.Cell cell)
    {
      return GetCellBelow(new CellLocation(cell.Row.Index, cell.Column.Index));
    }

    /// <summary>
    /// Walks down from the given cell until it finds a cell with no value, adding rows as needed.
    /// Example: starting at row 3 with rows 4 and 5 filled, it returns the cell in row 6.
    /// </summary>
    public FarPoint.Win.Spread.Cell GetCellBelow(CellLocation cellPos)
    {
      // Makes sure the row below exists before it is indexed; at the last row the count grows by
      // one.
      if (cellPos.Row >= FpSpread.ActiveSheet.Rows.Count - 1)
        FpSpread.ActiveSheet.Rows.Count = cellPos.Row + 2;

      FarPoint.Win.Spread.Cell cell = FpSpread.ActiveSheet.Cells[cellPos.Row + 1, cellPos.Column];
      if (cell.Value != null)
        return GetCellBelow(new CellLocation(cell.Row.Index, cell.Column.Index));
      else
        return cell;
    }

    public string GetCellName(int row, int column)
    {
      FarPoint.Win.Spread.Cell curCell = FpSpread.ActiveSheet.Cells[row, column];
      return GetCellName(curCell);
    }
    public string GetCellName(Cell cell)
    {
      return cell.Column.Label + cell.Row.Label;
    }

    public bool IsFormulaCell(FarPoint.Win.Spread.Cell cell)
    {
      return cell != null && !string.IsNullOrEmpty(cell.Formula);
    }

    private void ClearCache()
    {
    }



    /// <summary>
    /// Sets the hold first, so any recalc already posted to the UI thread returns early, then stops
    /// the timer, the executer updates and the spread control.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        ClearCache();

        HoldDataUpdates = true;

        if (m_RecalcTimer != null)
        {
          m_RecalcTimer.Dispose();
          m_RecalcTimer = null;
        }

        if (m_FuncsExecuter != null)
          m_FuncsExecuter.StopUpdates();

        if (m_FpSpread != null)
          m_FpSpread.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Changing the context triggers an immediate recalc so the formulas see the new context.
    /// </summary>
    protected void SetContext(Lanralin.Core.Context context)
    {
      this.Context = context;
      DoCalculate(true);
    }

    /// <summary>
    /// Always starts with a space, followed by the loaded file's name without its folder when there
    /// is one.
    /// </summary>
    public override string Caption
    {
      get
      {
        StringBuilder sBuilder = new StringBuilder(" ");

        if (!string.IsNullOrEmpty(LoadedFileName))
          sBuilder.Append(Path.GetFileName(LoadedFileName));

        return sBuilder.ToString();
      }
    }



    /// <summary>
    /// Returns true only when InternalLoadFromFile returns null or empty; exceptions are logged
    /// with the file name and give false.
    /// </summary>
    public virtual bool LoadFromFile(string filename)
    {
      try
      {
        string error = InternalLoadFromFile(filename);

        if (!string.IsNullOrEmpty(error))
        {
          Logger.WriteError(error);
          // A non-empty message is a warning or error text that has been logged; the load is
          // reported as failed, as FRSpread.LoadFromFile does.
          return false;
        }

        return true;
      }
      catch (Exception x)
      {
        Logger.WriteException(x, string.Format("Failed to load FRSpread from file '{0}'.", filename));
      }
      return false;
    }

    /// <summary>
    /// Returns null on success, an error text on failure, or a warning text when only a copy of the
    /// file could be opened. Every return inside the try block still runs ResumeUpdates.
    /// </summary>
    protected string InternalLoadFromFile(string filename)
    {
      // A missing file returns before SuspendUpdates, so no resume is needed on this path.
      if (!File.Exists(filename))
        return " קובץ לא קיים" + filename;

      string warningMessage = null;
      try
      {
        SuspendUpdates();

        if (GetFileType(filename) == SpreadFileType.FarPoint)
        {
          XmlDocument doc = new XmlDocument();
          // With no resolver, external entities and DTDs referenced by the file are not fetched
          // while it is loaded.
          doc.XmlResolver = null;
          doc.Load(filename);
          // The root is rebuilt into a separate document before its assembly attributes are
          // rewritten and serialized.
          XmlElement spreadNode = CloneElement(doc.DocumentElement);
          XmlNode spread = null;

          if (spreadNode.Name == "Spread")
            spread = spreadNode;
          else
            spread = doc.SelectSingleNode("Spread");

          if (spread == null)
            return "שגיאה בפתוח קובץ???";


          // Assembly names in the layout are rewritten before the XML reaches FpSpread.Open.
          FixOldLayout(spread);
          string xml = spread.OuterXml;


          if (string.IsNullOrEmpty(xml))
            return "שגיאה בפתיחת קובץ - קובץ לא מכיל חלון אקסל???";

          MemoryStream ms = new MemoryStream();
          StreamWriter writer = new StreamWriter(ms);
          writer.Write(xml);
          writer.Flush();

          ms.Seek(0, SeekOrigin.Begin);
          if (!m_FpSpread.Open(ms))
            return "לא ניתן היה לפתוח קובץ???";

          LoadedFileName = filename;

          InitAfterLoad(false);
        }
        else
        {
          //xls or xlsx

          var rtl = m_FpSpread.RightToLeft;

          ExcelWarningList warnings = new ExcelWarningList();

          string workingFilename = filename;
          try
          {
            // On success the original path becomes LoadedFileName, so later saves go back to it.
            if (!m_FpSpread.OpenExcel(workingFilename, ExcelOpenFlags.DefaultValues | ExcelOpenFlags.UseOoxmlReader, warnings))
              return "לא ניתן היה לפתוח קובץ???";
          }
          catch (Exception)
          {
            // Any open failure, such as the file being locked by another process, leads to opening
            // a copy under a new name; LoadedFileName then points at the copy.
            Trace.Assert(File.Exists(filename));

            //For the case the file was in use we try to open a copy. In this case changes cannot be saved.
            workingFilename = AceFile.Instance.GetNewFileName(null, filename, null);
            // The copy overwrites any file already at the generated name.
            File.Copy(filename, workingFilename, true);
            if (!m_FpSpread.OpenExcel(workingFilename, ExcelOpenFlags.UseOoxmlReader, warnings))
              return "לא ניתן היה לפתוח קובץ???";

            warningMessage = "הקובץ בשימוש. שים לב - שמירה תעדכן עותק של הקובץ ולא את קובץ המקור";
          }

          foreach (SheetView sheet in m_FpSpread.Sheets)
            PrepareFromExcel(sheet);
          // The RightToLeft value read before the Excel import is put back, so an imported
          // workbook does not change the control's direction.
          m_FpSpread.RightToLeft = rtl;
          // OpenExcel can replace the sheets, so the hold is taken again before InitAfterLoad; the
          // layout stays suspended once. ResumeUpdates in the finally block releases both.
          HoldDataUpdates = true;
          LoadedFileName = workingFilename;
          InitAfterLoad(true);

        }

      }
      finally
      {
        ResumeUpdates();
      }
      return warningMessage;
    }

    /// <summary>
    /// Walks the XML tree and replaces "AceControls" with "SpreadSheetControl" in every assembly
    /// attribute; a node whose attribute already names SpreadSheetControl returns at once, so its
    /// children are left untouched.
    /// </summary>
    protected void FixOldLayout(XmlNode n)
    {
      if (n == null) return;

      if (n.Attributes != null)
        if (n.Attributes["assembly"] != null)
          if (n.Attributes["assembly"].Value != null)
          {
            if (n.Attributes["assembly"].Value.Contains("SpreadSheetControl"))
              return;

            n.Attributes["assembly"].Value = n.Attributes["assembly"].Value.Replace("AceControls", "SpreadSheetControl");
          }

      for (int i = 0; i < n.ChildNodes.Count; i++)
      {
        FixOldLayout(n.ChildNodes[i]);
      }

    }

    public static XElement XmlToXElement(XmlElement element)
    {
      if (element == null)
        return null;
      using (XmlNodeReader reader = new XmlNodeReader(element))
      {
        reader.MoveToContent();
        return XElement.Load(reader);
      }
    }
    public static XmlElement XToXmlElement(XElement element)
    {
      if (element == null)
        return null;
      using (XmlReader reader = element.CreateReader())
      {
        var xDoc = new XmlDocument();
        xDoc.Load(reader);
        return xDoc.DocumentElement;
      }
    }

    /// <summary>
    /// Round-trips through LINQ to XML so that the result belongs to a new XmlDocument and not to
    /// the loaded one.
    /// </summary>
    protected static XmlElement CloneElement(XmlElement element)
    {
      return XToXmlElement(CloneElement(XmlToXElement(element)));
    }

    /// <summary>
    /// Rebuilds the element tree recursively. An element with no child nodes whose markup contains
    /// "image" (in any case) is passed to the new element as it is instead of being rebuilt.
    /// </summary>
    protected static XElement CloneElement(XElement element)
    {
      if (element == null) return null;

      return new XElement(
        element.Name,
        element.Attributes(),
        from n in element.Nodes()
        select ((n is XElement) ? 
          ( (((XElement)n).Nodes().Count() ==0 && ((XElement)n).ToString().ToLower().Contains("image")) ? n :
                                    CloneElement((XElement)n) ) : n));
    }

    /// <summary>
    /// Strips the "_xll." prefix that Excel add-in functions carry, so that, for example,
    /// _xll.AceParam("x") becomes AceParam("x") and binds to the registered custom function. Only
    /// the used range of each sheet is scanned.
    /// </summary>
    private void PrepareFromExcel(SheetView sheet)
    {
      int iRows = sheet.GetLastNonEmptyRow(NonEmptyItemFlag.Data) + 1;
      int iCols = sheet.GetLastNonEmptyColumn(NonEmptyItemFlag.Data) + 1;
      for (int i = 0; i < iCols; i++)
      {
        for (int j = 0; j < iRows; j++)
        {
          Cell cell = sheet.Cells[j, i];
          string strFormula = cell.Formula;
          if (!string.IsNullOrEmpty(strFormula))
          {
            cell.Formula = strFormula.Replace("_xll.", "");
          }
        }
      }
    }

    /// <summary>
    /// Turns off automatic calculation so that recalcs happen only through DoCalculate, resets the
    /// throttle, and registers the custom functions again on the sheets that were just loaded.
    /// </summary>
    protected virtual void InitAfterLoad(bool isExcelFile)
    {
      foreach (SheetView sv in FpSpread.Sheets)
      {
        sv.AutoCalculation = false;
        // Example: 250 used rows give 251 rows, and 10 used rows give the minimum of 100.
        sv.RowCount = Math.Max(sv.NonEmptyRowCount + 1, DefaultRowNo);
        sv.ColumnCount = Math.Max(sv.NonEmptyColumnCount + 1, DefaultColumnNo);
        if (sv.AutoUpdateNotes)
          sv.AutoUpdateNotes = false;
      }

      ClearCalcStateParams();
      ClearCache();
      AddCustomFunctions();
    }

    /// <summary>
    /// Unidentified returns false; FarPoint is saved directly as XML; any other type, None
    /// included, goes through Excel, with the OOXML format only for Excel2007.
    /// </summary>
    public bool SaveToFile(string fileName, SpreadFileType ftype)
    {
      if (ftype == SpreadFileType.Unidentified)
        return false;
      if (ftype == SpreadFileType.FarPoint)
      {
        return SaveToFarPointXml(fileName);
      }
      string extension = Path.GetExtension(fileName);
      string tmpFile = MakeTmpFilename(extension);

      // Saving to a temporary file first means the existing target is deleted only after the Excel
      // export has succeeded.
      if (!SaveToTempExcel(tmpFile, ftype))
        return false;

      try
      {
        if (File.Exists(fileName))
          File.Delete(fileName);
        File.Move(tmpFile, fileName);
        LoadedFileName = fileName;
      }
      catch (Exception x)
      {
        Logger.WriteException(x, string.Format("Failed to save to{0}.", fileName));
        return false;
      }
      return true;
    }

    /// <summary>
    /// Holds recalcs during the save; the finally block releases them and recalcs at once even when
    /// the save fails.
    /// </summary>
    protected bool SaveToFarPointXml(string fileName)
    {
      try
      {
        HoldDataUpdates = true;
        m_FpSpread.Save(fileName, false);
        LoadedFileName = fileName;
        return true;
      }
      catch (Exception x)
      {
        Logger.WriteException(x, string.Format("Failed to save to{0}.", fileName));
        return false;
      }
      finally
      {
        HoldDataUpdates = false;
        DoCalculate(nextImmediate: true);
      }
    }

    /// <summary>
    /// Can be overridden; it returns false after logging when SaveExcel throws, and it releases the
    /// hold and recalcs in every case.
    /// </summary>
    protected virtual bool SaveToTempExcel(string fileName, SpreadFileType ftype)
    {
      try
      {
        HoldDataUpdates = true;

        // Saves values as displayed, in an exchangeable form, with cell protection kept.
        ExcelSaveFlags flags = ExcelSaveFlags.SaveAsViewed | ExcelSaveFlags.Exchangeable | ExcelSaveFlags.ProtectCells;
        if (ftype == SpreadFileType.Excel2007)
          flags |= ExcelSaveFlags.UseOOXMLFormat;

        m_FpSpread.SaveExcel(fileName, flags);
      }
      catch (Exception x)
      {
        Logger.WriteException(x, string.Format("Failed to save to{0}.", fileName));
        return false;
      }
      finally
      {
        HoldDataUpdates = false;
        DoCalculate(nextImmediate: true);
      }
      return true;
    }

    /// <summary>
    /// Builds a time-stamped name in the application startup folder; an empty extension falls back
    /// to the default Excel extension.
    /// </summary>
    protected string MakeTmpFilename(string extension)
    {
      string xtension = extension;
      if (string.IsNullOrEmpty(xtension))
        xtension = ExcelUtil.DefaultExcelExtension;

      string dir = System.Windows.Forms.Application.StartupPath;
      string filename = string.Format("tmp_{0:yy_mm_dd_hh_MM_ss}.{1}", DateTime.Now, xtension);
      return dir + "\\" + filename;
    }

    /// <summary>
    /// Scans down from rowStartIndex and returns the row before the first cell with no value.
    /// Example: starting at 2 with rows 2 to 4 filled gives 4; an empty start cell gives
    /// rowStartIndex - 1.
    /// </summary>
    public int GetLastNonEmptyRow(int colIndex, int rowStartIndex)
    {
      for (int row = rowStartIndex; row < m_FpSpread.ActiveSheet.Rows.Count; row++)
      {
        if (m_FpSpread.ActiveSheet.Cells[row, colIndex].Value == null)
        {
          return row - 1;
        }
      }
      return m_FpSpread.ActiveSheet.Rows.Count - 1;
    }

    public void SetCellValue(int row, int column, string value)
    {
      SetCellValue(null, row, column, value);
    }
    public void SetCellValue(string sheet, string cellName, string value)
    {
      FarPoint.Win.Spread.Cell cell = FpSpread.Sheets[sheet].Cells[cellName];
      SetCellValue(sheet, cell.Row.Index, cell.Column.Index, value);
    }

    /// <summary>
    /// A null or empty sheet name means the active sheet. The formula is cleared first so the next
    /// recalc does not overwrite the stored value.
    /// </summary>
    public void SetCellValue(string sheet, int row, int column, string value)
    {
      GetSheet(sheet).SetFormula(row, column, string.Empty);
      GetSheet(sheet).SetValue(row, column, value);
    }

    public object GetCellValue(int row, int column)
    {
      return GetCellValue(null, row, column);
    }


    public object GetCellValue(string sheet, int row, int column)
    {
      return GetSheet(sheet).Cells[row, column].Value;
    }

    internal FarPoint.Win.Spread.Cell GetCell(string sheet, string cellName)
    {
      SheetView activeSheet = GetSheet(sheet);

      return activeSheet.Cells[cellName];
    }

    internal int GetRowsCount(string sheet)
    {
      SheetView activeSheet = GetSheet(sheet);
      return activeSheet.Rows.Count;
    }

    /// <summary>
    /// Resolves a column name through its cell in row 1. Example: "C" becomes "C1", which gives the
    /// zero-based index 2.
    /// </summary>
    internal int GetColumnIndex(string sheet, string columnName)
    {
      return GetCell(sheet, string.Format("{0}{1}", columnName, 1)).Column.Index;
    }

    /// <summary>
    /// A null or empty name selects the active sheet; any other name is looked up in the Sheets
    /// collection.
    /// </summary>
    private FarPoint.Win.Spread.SheetView GetSheet(string sheet)
    {
      if (string.IsNullOrEmpty(sheet))
        return FpSpread.ActiveSheet;
      return FpSpread.Sheets[sheet];
    }

    #region Model custom access functions
    /// <summary>
    /// Enables user formulas, loads the custom functions into each sheet's data model, and then
    /// lets the executer bind its cell functions to this control.
    /// </summary>
    protected virtual void AddCustomFunctions()
    {
      m_FpSpread.AllowUserFormulas = true;
      foreach (SheetView sheet in m_FpSpread.Sheets)
      {
        SetCustomFunctions(sheet);
      }

      FuncsExecuter.SetCellFuncs(this);
    }

    protected virtual void SetCustomFunctions(SheetView sv)
    {
      SpreadFuncsFactory.LoadCustomFunctions(sv.Models.Data as DefaultSheetDataModel, FuncsExecuter);
    }

    /// <summary>
    /// Builds an aceStat formula with four quoted arguments; it throws when any argument is null
    /// and returns null when the field has no full symbol.
    /// </summary>
    public string GetAceStatFormula(Lanralin.Core.ItemFooter footer, Lanralin.Core.Cluster cluster, Lanralin.Core.FieldInfo aceCol)
    {
      //footer at item scope
      if (footer == null || cluster == null || aceCol == null)
        throw new AceException("Bad paramters for GetAceStatFormula");

      if (string.IsNullOrEmpty(aceCol.FullSymbol))
        return null;

      string arena = cluster.ToString();
      string source = aceCol.Symbol;
      string func = "";

      // With AggFunc.None the function argument stays an empty string; otherwise it is the enum
      // member's name.
      if (aceCol.AggFunc != Lanralin.Core.AggFunc.None)
        func = aceCol.AggFunc.ToString();

      string wfield = "";
      if (aceCol.WavgField != null)
        wfield = aceCol.WavgField.Symbol;

      return string.Format("aceStat(\"{0}\",\"{1}\",\"{2}\",\"{3}\")", arena, source, func, wfield);
    }

    /// <summary>
    /// The field symbol is inserted without quotes. Example: ("c1", 2, 10, "X") gives
    /// AceGrid("c1",2,10,X).
    /// </summary>
    public string GetListFormula(string chainId, int itemNo, int totalNo, string fieldSymbol)
    {
      return string.Format("AceGrid(\"{0}\",{1},{2},{3})", chainId, itemNo, totalNo, fieldSymbol);
    }

    public string GetAceParamFormula(AceParamArguments aceParam)
    {
      if (string.IsNullOrEmpty(aceParam.Id))
        throw new AceException("Bad AceParamArguments - no id");

      // The path is used only when both the group id and the path are set, giving
      // AceParam("path/id"); in every other case only the id is quoted.
      if (!string.IsNullOrEmpty(aceParam.GroupId))
      {
        if (string.IsNullOrEmpty(aceParam.Path))
          return string.Format("AceParam(\"{0}\")", aceParam.Id);
        else
          return string.Format("AceParam(\"{0}/{1}\")", aceParam.Path, aceParam.Id);
      }
      else
      {
        return string.Format("AceParam(\"{0}\")", aceParam.Id);
      }
    }

    /// <summary>
    /// A cell reference is inserted as it is so the formula reads the cell, while a field symbol is
    /// quoted as a string literal.
    /// </summary>
    public string GetFieldCaptionFormula(string fieldOrCell, bool isCell)
    {
      if (isCell)
      {
        return string.Format("acecaption({0})", fieldOrCell);
      }
      else
      {
        return string.Format("acecaption(\"{0}\")", fieldOrCell);
      }

    }

    #endregion

    public static string EscapeFunctionParam(string paramString)
    {
      return Lanralin.SpreadSheet.Worksheet.EscapeFunctionParam(paramString);
    }


  }

  /// <summary>
  /// Paste action that first checks whether the clipboard holds a serialized field and cluster, and
  /// otherwise runs the ordinary FarPoint paste with recalcs held.
  /// </summary>
  public class SpreadPasteAction : FarPoint.Win.Spread.UndoRedo.ClipboardPasteUndoAction
  {
    FRSpread m_FrSpread;
    public SpreadPasteAction(FRSpread frSpread)
      : base(ClipboardPasteOptions.All)
    {

      m_FrSpread = frSpread;
    }

    public override bool PerformUndoAction(object sender)
    {
      // On a protected sheet it reports success without pasting anything.
      if (m_FrSpread.ProtectSheet)
        return true;

      // A negative result ends with false and a positive one with true; only zero, meaning
      // ordinary clipboard content, goes on to the base paste.
      int res = PasteColumn();
      if (res < 0)
        return false;
      if (res > 0)
        return true;

      try
      {
        m_FrSpread.SuspendUpdates();
        return base.PerformUndoAction(sender);
      }
      finally
      {
        m_FrSpread.ResumeUpdates();
      }
    }

    const string m_ClipSeparator = "@@:@@";

    int PasteColumn()
    {
      XmlElement columnEl, itemsEl;
      var result = GetPasteColumnData(out columnEl, out itemsEl);
      if (result <= 0)
        return result;
      return -1;
    }

    /// <summary>
    /// Returns 0 when the clipboard text is not this kind of data, -1 when it is malformed, and 1
    /// when the first section's root is a FieldInfo and the second's is a Cluster.
    /// </summary>
    public int GetPasteColumnData(out XmlElement columnEl, out XmlElement itemsEl)
    {
      columnEl = itemsEl = null;
      string data = (string)Clipboard.GetData(DataFormats.Text);
      if (string.IsNullOrEmpty(data))
        return 0;

      // Quick pre-check: text with no '<' or without the FieldInfo type name is treated as an
      // ordinary paste.
      if (!data.Contains("<") || !data.Contains(typeof(Lanralin.Core.FieldInfo).FullName))
        return 0;

      // Empty sections are dropped, so text that starts with the separator still yields its two
      // sections.
      var sections = data.Split(new string[] { m_ClipSeparator }, StringSplitOptions.RemoveEmptyEntries);
      XmlDocument xmlDoc = new XmlDocument();
      xmlDoc.XmlResolver = null;
      try
      {
        if (sections.Length < 2)
          throw new Lanralin.AceException("Paste data should contain two sections, separated by " + m_ClipSeparator);
        xmlDoc.LoadXml(sections[0]);
      }
      catch (Exception x)
      {
        Lanralin.Logger.WriteException(x, "failed to paste column");
        return -1;
      }
      columnEl = xmlDoc.DocumentElement;
      // The root element must carry the full FieldInfo type name exactly.
      if (columnEl == null || columnEl.Name != typeof(Lanralin.Core.FieldInfo).FullName)
        return -1;

      try
      {
        xmlDoc.LoadXml(sections[1]);
      }
      catch
      {
        return -1;
      }
      itemsEl = xmlDoc.DocumentElement;
      if (itemsEl == null || itemsEl.Name != typeof(Lanralin.Core.Cluster).FullName)
        return -1;

      return 1;
    }


    /// <summary>
    /// Wraps the base undo in a suspend and resume pair, so the restored cells are recalculated
    /// once, after the undo has finished.
    /// </summary>
    public override bool Undo(object sender)
    {
      bool res = false;
      try
      {
        m_FrSpread.SuspendUpdates();
        res = base.Undo(sender);
      }
      finally
      {
        m_FrSpread.ResumeUpdates();
      }
      return res;
    }
  }
}
