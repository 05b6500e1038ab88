/*
 * Hosts a FarPoint spreadsheet inside the application's article framework and runs its
 * recalculation, cell styling, trading commands and file persistence. Cell edits, drops and
 * in-cell button clicks end in DoCalculate, and the BeforeRecalc/AfterRecalc overrides then redraw
 * buttons, refresh the trading command states and apply acestyle colors in timed batches.
 * Drag-and-drop payloads become undo actions run through the sheet's UndoManager, and the DoDrop*
 * methods write ace formulas or fixed values into a reserved cell range; cluster drops that need
 * values fetch them on a BackgroundWorker first. The sheet is kept either in a workbook file named
 * by LoadedFileName or as XML embedded in the layout element, and editing outside saves a temp
 * workbook, watches it and reloads it when it changes. Outside the designer the child controls are
 * built only on first activation, so most members assume InitializeControl has already run.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using System.Drawing;

using Solvelin.Ace;
using Solvelin.Ace.UI;

using System.Xml;

using FarPoint.Win.Spread;
using FarPoint.Win.Spread.Model;

using System.IO;
using FarPoint.Win.Spread.UndoRedo;
using FarPoint.Win.Spread.CellType;


using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.RegularExpressions;
using Solvelin.Ace.Excel;
using Lanralin.SpreadSheet;
using System.Linq;
using Lanralin.Core;
using Lanralin.CoreClient;
using Lanralin;
using Mzi;
using Solvelin.Ace.Util;

using Timer = System.Windows.Forms.Timer;
using FieldInfo = Lanralin.Core.FieldInfo;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// One SpreadControl (m_SpreadCtrl) is the only child control; FpSpread, m_StyleHelper and
    /// every command are taken from it or built around it in InitializeControl, and the interfaces
    /// listed on the class are served by the persistence, export and IWorkbook members further
    /// down.
    /// </summary>
    [TypeConverter(typeof(MziControlTypeConverter))]
    [MziControl("גיליון אלקטרוני", "גיליון אלקטרוני", "__FRSpread.png", MziControlUsage.All, "כלים", true)]
    [NeededTool("Solvelin.Ace.UI.ItemChooser")]
    [NeededTool("Solvelin.Ace.UI.FieldChooser")]
    [NeededTool("Solvelin.Ace.UI.ParamChooser")]
    [ToolBarLayout("פורמט", true, Edge.Top)]    
    [AceBridge(AceBridgeType.Article)]
    public class FRSpread : FRSpreadBase, IExcelExportControl, IAutoSaveControl, IWorkbook
    {
        #region private data

        /// <summary>
        /// Holds every toolbar and menu command built in InitCommands. The Hebrew, MinimalisticView
        /// and ProtectSheet setters call SetChecked/SetEnable on it, so none of those setters may
        /// run before InitCommands has assigned it.
        /// </summary>
        private AceCommandsManager m_AceCmdManager;
        /// <summary>
        /// The two color pickers feed each other with the cached defaults: their ColorChanged
        /// events copy the picked color into m_DefaultCellBackColor/m_DefaultCellForeColor, and the
        /// DefaultCell*Color setters push assigned values back into the pickers.
        /// </summary>
        private AceItemColorPickerCommand m_BackColorCommand;
        private AceItemColorPickerCommand m_ForeColorCommand;
        /// <summary>
        /// Taken from the SpreadControl in InitializeControl and null before that, which is why
        /// AfterRecalc and AfterRecalcAceStyle test it before touching styles.
        /// </summary>
        StyleHelper m_StyleHelper;

        /// <summary>
        /// Snapshot of the sheet written by the ProtectSheet setter each time the sheet is locked;
        /// RevertCommand reopens it to throw away edits made while locked. SaveSettingToBuf
        /// truncates and reuses the same stream on later locks, and Dispose closes it.
        /// </summary>
        MemoryStream m_RevertBuf = null;
        MemoryStream m_LayoutBuf = null;
        /// <summary>
        /// Non-null only while queued acestyle keys are being drained. StartAceStyleTimer treats
        /// null as idle, HandleAceStyle refuses to start a synchronous pass while it is set, and
        /// HandleAceStyleTimer/BeforeAceStyleValues set it back to null.
        /// </summary>
        Timer m_AceStyleTimer = null;
        /// <summary>
        /// True for the whole of MyLoadFromElement. SetProtectView ignores calls while it is set,
        /// and the finally block of MyLoadFromElement applies the protection view once after it is
        /// cleared.
        /// </summary>
        bool m_IsLoading = false;

        /// <summary>
        /// Watches the temp workbook handed to the external editor by InternalEditWithExcel.
        /// LoadFromFile turns its events off for the duration of a load, and each new edit session
        /// disposes the old watcher before creating a new one for the new temp file.
        /// </summary>
        private FileSystemWatcher m_FileWatcher;
        /// <summary>
        /// Created by the parameterless constructor, so every constructor path has one.
        /// MyLoadFromElement hands it the layout's UserFileId, and Save and DefineNewField route
        /// user-defined fields through it.
        /// </summary>
        private SpreadPseudoAuditor m_SpreadPseudoAuditor;
        #endregion

        #region ctors

        /// <summary>
        /// For a non-empty path the load is deferred: the path is stored on a synthetic element
        /// that first activation reads. With a null or empty path XmlElement stays as the base left
        /// it and only ActiveStatus is set.
        /// </summary>
        public FRSpread(string fileName) : this()
        {
            ActiveStatus = true;
            if (!string.IsNullOrEmpty(fileName))
            {
                // The control is built on first activation, which loads LoadedFileName (MyLoadFromElement).
                XmlElement = new XmlDocument().CreateElement("Control");
                XmlElement.SetAttribute("LoadedFileName", fileName);
            }
        }

        /// <summary>
        /// The saved layout element is kept as is and read on first activation by
        /// MyLoadFromElement. As long as XmlElement is set, GetXmlElement returns a copy of it and
        /// Clone leaves the clone without one.
        /// </summary>
        public FRSpread(XmlElement rootElement) : this()
        {
            XmlElement = rootElement;
            ActiveStatus = true;
        }

        /// <summary>
        /// Queue of cell labels (keys of m_FuncsExecuter.m_Styles) whose acestyle colors still have
        /// to be applied. HandleAceStyle fills it, ProcessAceStyleOnTimer drains it ten at a time,
        /// and BeforeAceStyleValues empties it before every recalculation.
        /// </summary>
        List<string> m_NeedProcessAceStyle = new List<string>();
        /// <summary>
        /// Time budget in milliseconds for the synchronous acestyle pass in HandleAceStyle;
        /// DoProcessAceStyle stops and hands the rest to the timer once this much time has passed.
        /// Print raises it to 3000 for one recalculation.
        /// </summary>
        int m_ProcessAceStyleDuration = 250;
        Stopwatch sw = new Stopwatch();

        /// <summary>
        /// Outside the designer the spread child controls are not created here; OnControlActivate
        /// calls InitializeControl on first activation, so FpSpread, m_StyleHelper and
        /// m_AceCmdManager stay null until then.
        /// </summary>
        public FRSpread()
        {
            if (DesignMode)
            {
                InitializeControl();
            }

            m_SpreadPseudoAuditor = new SpreadPseudoAuditor(this, CoreClient);
            m_SupportAccount = true;
        }
        #endregion

        /// <summary>
        /// Builds the spread and wires it up. The order matters: InitializeComponent creates
        /// m_SpreadCtrl, FpSpread and m_StyleHelper are taken from it, the event handlers and
        /// Ctrl+V mapping attach to FpSpread, and InitCommands has to run before the final Hebrew
        /// assignment because that setter calls m_AceCmdManager.
        /// </summary>
        private void InitializeControl()
        {
            InitializeComponent();

            IsSingleItem = true;

            m_SpreadCtrl.FormulaImages = Solvelin.Ace.Util.ImageLoader.Load("SpreadSheetControl.Resources.FormulaButtons.png;SpreadSheetControl", true);

            FpSpread = m_SpreadCtrl.FpSpread;
            // Automatic calculation is turned off on each sheet present at this point;
            // recalculation in this class is driven through the DoCalculate calls, which the
            // BeforeRecalc/AfterRecalc overrides wrap.
            foreach (SheetView sheet in FpSpread.Sheets)
            {
                sheet.AutoCalculation = false;
            }

            m_StyleHelper = m_SpreadCtrl.StyleHelper;
            
            FpSpread.EditModeOn += new EventHandler(FpSpread_EditModeOn);
            FpSpread.EditModeOff += new EventHandler(FpSpread_EditModeOff);
            FpSpread.ButtonClicked += new EditorNotifyEventHandler(FpSpread_ButtonClicked);
            FpSpread.ComboCloseUp += new EditorNotifyEventHandler(FpSpread_ComboCloseUp);

            FpSpread.PreviewKeyDown += new PreviewKeyDownEventHandler(FpSpread_PreviewKeyDown);

            MapKeystroke();
            InitCommands();

            // Assigned on m_SpreadCtrl directly rather than through the MinimalisticView property,
            // so no SetChecked call on the command manager happens here.
            this.m_SpreadCtrl.MinimalisticView = false;
            // Hooks ParentChanged on this control and every ancestor, so the subscription follows
            // the control when it is moved to another container.
            RecursiveSubscribeParentChanged(this);

            // UserUpdatedCell and ActiveSheetChanged are detached and reattached around every
            // LoadFromFile and detached again in Dispose; a handler added here may need the same
            // treatment in those places.
            m_SpreadCtrl.UserUpdatedCell += new CellsChangeEventHandler(m_SpreadCtrl_UserUpdatedCell);
            m_SpreadCtrl.CopyStyleOff += new EventHandler(m_SpreadCtrl_CopyStyleOff);
            m_SpreadCtrl.ActiveSheetChanged += M_SpreadCtrl_ActiveSheetChanged;

            FpSpread.MouseUp += new MouseEventHandler(FpSpread_MouseUp);
            Hebrew = true;
        }

        /// <summary>
        /// Delete outside edit mode clears the active cell's value, so the acestyle colors of that
        /// cell are reset with force = true, which skips the formula test in
        /// RemoveActiveCellAceStyles. During editing Delete only edits the text and nothing is
        /// reset.
        /// </summary>
        private void FpSpread_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            if (e.KeyCode == System.Windows.Forms.Keys.Delete)
            {   
                if (!FpSpread.EditMode)
                {
                    RemoveActiveCellAceStyles(true);
                }
            }
        }

        /// <summary>
        /// Switching sheets makes the function executor re-read the cell functions of the new
        /// active sheet.
        /// </summary>
        private void M_SpreadCtrl_ActiveSheetChanged(object sender, EventArgs e)
        {
            FuncsExecuter.SetCellFuncs(this);
        }

        /// <summary>
        /// The executor's cached data is cleared before the base reload so no values from the
        /// previous sheet survive, and Ctrl+V is bound again afterwards because the mapping lives
        /// on FpSpread's input map.
        /// </summary>
        protected override void InitAfterLoad(bool isExcelFile)
        {
            FuncsExecuter.ClearData();
            base.InitAfterLoad(isExcelFile);
            m_SpreadCtrl.InitAfterLoad(isExcelFile);
            MapKeystroke();
        }

        /// <summary>
        /// Printing forces a recalculation first, and for that one pass the synchronous acestyle
        /// budget is raised from the usual 250 ms to 3000 ms so more cells carry their computed
        /// colors when base.Print runs; the old budget is restored afterwards.
        /// </summary>
        public override void Print()
        {
            var old = m_ProcessAceStyleDuration;
            m_ProcessAceStyleDuration = 3000;
            DoCalculate(true); 
            base.Print();
            m_ProcessAceStyleDuration = old;
        }

        /// <summary>
        /// Runs after every recalculation. It counts the recalc in the order statistics, asks the
        /// order manager whether regular or stop orders are pending, and enables each trading
        /// command only when the sheet signature is approved (checked silently if not yet approved)
        /// and, for live commands, the trade connection is up. Returns at once when no executor or
        /// order manager exists.
        /// </summary>
        private void AfterRecalcDofiOrder()
        {
            if (m_FuncsExecuter == null || m_FuncsExecuter.DofiOrderManager == null) return;
            m_FuncsExecuter.DofiOrderManager.Statistic.RecalcNum++;
            bool doOrders = m_FuncsExecuter.DofiOrderManager.AnyOrderToSend(false);
            bool doStopOrders = m_FuncsExecuter.DofiOrderManager.AnyOrderToSend(true);

            var simulationManager = m_FuncsExecuter.DofiOrderManager;
            bool doSimulationFill = simulationManager.IsSimulation && simulationManager.AnyOrderToSendFill();

            var isSignatureApproved = m_FuncsExecuter.DofiOrderManager.SignatureApproved;
            if (!isSignatureApproved)
            {
                isSignatureApproved = ValidateSignature(false);
            }

            m_AceCmdManager.SetEnable("PlayRobot", isSignatureApproved && AceBase.TradeHelper.Connected);
            m_AceCmdManager.SetEnable("SendOrdersToDofi", isSignatureApproved && doOrders && AceBase.TradeHelper.Connected);
            m_AceCmdManager.SetEnable("StopOrdersToDofi", isSignatureApproved && doStopOrders);

            m_AceCmdManager.SetEnable("SendOrdersToSimulation", isSignatureApproved && doOrders);
            m_AceCmdManager.SetEnable("SendOrdersFillToSimulation", isSignatureApproved && doSimulationFill);

            m_AceCmdManager.SetEnable("SimulationAmountId", isSignatureApproved);
            m_AceCmdManager.SetChecked("SimulationAmountId", isSignatureApproved && simulationManager.ShowSimulationAmount);

            // In auto-play mode the robot resends after every recalculation for as long as stop
            // orders are pending, so the recalculation interval set by PlayRobot is what paces the
            // sends.
            if (doStopOrders && m_FuncsExecuter.DofiOrderManager.IsAutoPlay)
            {
                DoPlayRobot();
            }
        }

        /// <summary>
        /// Idempotent: a running timer is left alone. Each tick, every 200 ms, handles one batch
        /// from m_NeedProcessAceStyle.
        /// </summary>
        void StartAceStyleTimer()
        {
            if (m_AceStyleTimer != null) return;
            m_AceStyleTimer = new Timer();
            m_AceStyleTimer.Interval = 200;
            m_AceStyleTimer.Tick += new EventHandler(HandleAceStyleTimer);
            m_AceStyleTimer.Start();
        }

        /// <summary>
        /// The timer is stopped while a batch runs, so a slow batch, including its DoEvents calls,
        /// never overlaps the next tick; it restarts only when entries remain, otherwise it is
        /// dropped so StartAceStyleTimer can make a fresh one.
        /// </summary>
        void HandleAceStyleTimer(object sender, EventArgs e)
        {
            m_AceStyleTimer.Stop();
            if (ProcessAceStyleOnTimer())
            {
                m_AceStyleTimer.Start();
            }
            else
            {
                m_AceStyleTimer = null;
            }
        }

        /// <summary>
        /// Called before each recalculation: the running timer is killed and the queue emptied, so
        /// stale labels from the previous pass are never applied after the new values arrive.
        /// </summary>
        void BeforeAceStyleValues()
        {
            if (m_AceStyleTimer != null)
            {
                m_AceStyleTimer.Stop();
                m_AceStyleTimer = null;
            }
            m_NeedProcessAceStyle.Clear();
        }

        /// <summary>
        /// Takes up to ten labels from the front of the queue and applies them with doall = true,
        /// so there is no time cutoff inside a batch. Example: 23 queued labels are handled as 10,
        /// 10 and 3 over three ticks; the first two ticks return true to keep the timer going, the
        /// third returns false.
        /// </summary>
        bool ProcessAceStyleOnTimer()
        {
            int COUNT = 10;
            if (m_NeedProcessAceStyle.Count == 0) return false;

            var tmp = new List<string>();
            if (m_NeedProcessAceStyle.Count <= COUNT)
            {
                tmp.AddRange(m_NeedProcessAceStyle);
                m_NeedProcessAceStyle.Clear();
            }
            else
            {
                tmp.AddRange(m_NeedProcessAceStyle.Take(COUNT));
                m_NeedProcessAceStyle.RemoveRange(0, COUNT);
            }

            DoProcessAceStyle(tmp, true);

            return m_NeedProcessAceStyle.Count > 0;
        }

        /// <summary>
        /// Applies the acestyle draw style of each label that is still present in m_Styles. With
        /// doall it pumps messages after each cell; otherwise it returns i + 1, the count of
        /// entries consumed, once m_ProcessAceStyleDuration has elapsed, and -1 when the whole list
        /// was handled. The time check only runs after a label found in m_Styles.
        /// </summary>
        int DoProcessAceStyle(List<string> toprocess, bool doall = false)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            for (int i = 0; i < toprocess.Count; i++)
            {
                string cellStr = toprocess[i];
                string aceStyle;

                if (m_FuncsExecuter.m_Styles.TryGetValue(cellStr, out aceStyle))
                {
                    DrawStyle ds = GetDrawStyle(aceStyle);

                    CellRange cr;
                    // Every key of m_Styles must parse as a cell range; a key that does not parse
                    // aborts the pass with an exception.
                    if (!CellRange.TryParse(cellStr, out cr)) throw new Lanralin.E("Bad cell range " + cellStr);

                    var style = m_StyleHelper.GetCompositeStyle(cr.Row, cr.Column);
                    // The cell style is rewritten only when back color, fore color or font differ
                    // from the draw style, so repeated recalculations with unchanged colors cause
                    // no style writes. The font comparison is skipped when the composite style has
                    // no font.
                    if (style.BackColor != ds.BackColor || style.ForeColor != ds.ForeColor || (style.Font != null && !ds.Font.Equals(style.Font)))
                    {
                        SharedStyleInfo si = new SharedStyleInfo(style);
                        si.BackColor = ds.BackColor;
                        si.ForeColor = ds.ForeColor;
                        si.Font = ds.Font;
                        m_StyleHelper.DoSetCellsStyle(cr, si, null);
                    }

                    if (doall)
                    {
                        Application.DoEvents();
                    }
                    else
                    {
                        if (sw.ElapsedMilliseconds >= m_ProcessAceStyleDuration)
                        {
                            return i + 1;
                        }
                    }
                }
            }
            sw.Stop();
            return -1;
        }

        /// <summary>
        /// Queues every styled label, then, if no timer is running, handles up to 100 labels
        /// synchronously within the time budget and hands the rest to the timer. Example: 40 labels
        /// with the budget spent after the 30th give e = 30, leaving 10 queued for one timer tick;
        /// 150 labels skip the synchronous pass and go straight to the timer in 15 batches.
        /// </summary>
        void HandleAceStyle(SheetView sheet)
        {
            foreach (var key in m_FuncsExecuter.m_Styles.Keys)
            {
                m_NeedProcessAceStyle.Add(key);
            }
            // Labels are still appended when a timer is already running; that timer drains them
            // with the others.
            if (m_NeedProcessAceStyle.Count == 0 || m_AceStyleTimer != null) return;
            if (m_NeedProcessAceStyle.Count <= 100)
            {
                var tmp = new List<string>();
                tmp.AddRange(m_NeedProcessAceStyle.ToArray());
                m_NeedProcessAceStyle.Clear();
                var e = DoProcessAceStyle(tmp);
                if (e < 0) return;
                tmp.RemoveRange(0, e);
                m_NeedProcessAceStyle.AddRange(tmp);
            }
            StartAceStyleTimer();
        }

        /// <summary>
        /// Acestyle colors are applied only once the first activation has completed and never while
        /// the format-cells dialog is open, so the dialog's edits are not overwritten by a
        /// recalculation underneath it.
        /// </summary>
        void AfterRecalcAceStyle(SheetView sheet)
        {
            if (m_StyleHelper == null || m_FuncsExecuter == null) return;
            if (!m_ActivateDone) return;
            if (m_OnFormatCellDesignDialog) return;
            HandleAceStyle(sheet);
        }

        /// <summary>
        /// Resets the colors and font that acestyle put on the active cell. The cell label is built
        /// from the 1-based column number through GetExcelColumnName and the 1-based row: column
        /// index 2 and row index 4 give GetExcelColumnName(3) followed by "5". Cells without an
        /// entry in m_Styles are left alone.
        /// </summary>
        void RemoveActiveCellAceStyles(bool force = false)
        {
            
            if (m_FuncsExecuter == null || ActiveSheet.ActiveCell == null) return;
            string cr = m_FuncsExecuter.GetExcelColumnName(ActiveSheet.ActiveCell.Column.Index + 1) + (ActiveSheet.ActiveCell.Row.Index + 1);
            if (!m_FuncsExecuter.m_Styles.ContainsKey(cr)) return;

            // Delete passes force = true and skips this formula test; leaving edit mode passes
            // false, so the test decides whether the cell keeps its styles.
            if (!force)
            {
                if (ActiveSheet.ActiveCell.Formula == new rx(@"acestyle\(.*?\)")._i())
                    return;
            }

            CellRange cellrange;
            if (CellRange.TryParse(cr, out cellrange))
            {
                {
                    // Starts from the composite style so alignment, borders and the like survive;
                    // only back color, fore color and font are reset, and the recalculation that
                    // follows lets any acestyle formulas still present repaint.
                    var newStyle = new SharedStyleInfo(m_StyleHelper.GetCompositeStyle(cellrange.Row, cellrange.Column));
                    newStyle.ResetBackColor();
                    newStyle.ResetForeColor();
                    newStyle.ResetFont();
                    m_StyleHelper.DoSetCellsStyle(cellrange, newStyle, null);
                }
                DoCalculate(true);
            }
        }

        /// <summary>
        /// Runs the base work first, then cancels pending acestyle work so the coming pass starts
        /// with an empty queue.
        /// </summary>
        protected override void BeforeRecalc(SheetView sheet)
        {
            base.BeforeRecalc(sheet);
            BeforeAceStyleValues();
        }

        /// <summary>
        /// Order of the post-recalc work: in-cell buttons flagged NeedRedraw are redrawn and
        /// unflagged, then the trading command states are refreshed, and finally the acestyle
        /// colors are queued and applied.
        /// </summary>
        protected override void AfterRecalc(SheetView sheet)
        {
            base.AfterRecalc(sheet);
            if (m_StyleHelper != null)
            {
                foreach (var bi in m_FuncsExecuter.ButtonsInfo)
                {
                    if (bi.Value.NeedRedraw)
                    {
                        var cl = CellLocation.Parse(bi.Key);
                        m_StyleHelper.SetButton(cl.Row, cl.Column, bi.Value);
                        bi.Value.NeedRedraw = false;
                    }
                }
            }
            AfterRecalcDofiOrder();
            AfterRecalcAceStyle(sheet);
        }
        #region persistence

        /// <summary>
        /// Serializes the spread to XML text without the XML declaration, so the result can be
        /// dropped into a layout document through a document fragment. The stream is closed in
        /// every case and exceptions pass through unchanged.
        /// </summary>
        public string SaveSpreadAsXml()
        {
            MemoryStream ms = null;
            try
            {
                ms = new MemoryStream();
                SaveSettingToBuf(ref ms);
                Debug.Assert(ms.CanRead);
                byte[] buf = ms.ToArray();
                string txt = new System.Text.UTF8Encoding().GetString(buf);
                // Removes everything up to and including "?>" plus one more character, such as the
                // newline after the declaration. When "?>" is missing or sits at index 0 the text
                // is returned whole.
                int i = txt.LastIndexOf("?>");
                if (i > 0)
                {
                    txt = txt.Remove(0, i + 3);
                }
                return txt;
            }
            catch
            {
                throw;
            }
            finally
            {
                if (ms != null)
                {
                    ms.Close();
                }
            }
        }

        /// <summary>
        /// Writes the spread into the stream passed by reference: a null stream is replaced by a
        /// new one, an existing one is truncated first, so the caller's field keeps only the latest
        /// save.
        /// </summary>
        protected void SaveSettingToBuf(ref MemoryStream buf)
        {
            if (buf == null)
            {
                buf = new MemoryStream();
            }
            else
            {
                buf.SetLength(0);
            }
            FpSpread.Save(buf, false);
            buf.Flush();
        }

        #endregion
        /// <summary>
        /// Loads the control from XmlElement. The base element load runs first; then, if
        /// LoadedFileName names an existing file, the workbook is read from disk; otherwise the
        /// embedded Spread child of the layout is reopened. Errors are logged, not thrown, and the
        /// finally block applies the protection view once loading is over.
        /// </summary>
        protected void MyLoadFromElement()
        {
            m_IsLoading = true;
            try
            {
                XmlElement element = XmlElement;

                if (element == null)
                {
                    return;
                }

                // A false result from the base loader ends the load before any sheet data is read.
                if (!base.InternalLoadFromElement())
                {
                    return;
                }

                bool ok = false;
                if (!string.IsNullOrEmpty(LoadedFileName))
                {
                    if (File.Exists(LoadedFileName))
                    {
                        ok = LoadFromFile(LoadedFileName);
                    }
                    else
                    {
                        Logger.WriteError("Cannot find {0}, try to read data from layout", LoadedFileName);
                    }
                }

                // A missing file, an empty name or a failed file load all fall back to the XML
                // stored in the layout; only then is the UserFileId passed to the auditor.
                if (!ok)
                {
                    if (m_SpreadPseudoAuditor != null)
                    {
                        if (element.HasAttribute("UserFileId"))
                        {
                            m_SpreadPseudoAuditor.UserFileId = element.Attributes["UserFileId"].Value;
                        }
                    }
                    // FixOldLayout is applied to a copy of the element, leaving XmlElement itself
                    // as it was.
                    element = FRSpreadBase.CloneElement(element);
                    XmlNode spreadNode = element.SelectSingleNode("Spread");

                    if (spreadNode == null)
                    {
                        return;
                    }

                    FixOldLayout(spreadNode);
                    string str = spreadNode.OuterXml;

                    if (string.IsNullOrEmpty(str))
                    {
                        return;
                    }

                    // The StreamWriter must be flushed so the written bytes are in the
                    // MemoryStream before ReopenAndRecalc reads it.
                    MemoryStream ms = new MemoryStream();
                    StreamWriter sw = new StreamWriter(ms); 
                    sw.Write(str);
                    sw.Flush();

                    ReopenAndRecalc(ms, element);
                    ms.Close();

                    // A sheet restored from the layout is no longer tied to a file, so later saves
                    // go through the layout or through SaveAs.
                    LoadedFileName = null;
                }

                // Refreshes the signature state without messages; the result is not used here.
                ValidateSignature(false);
                
            }
            catch (Exception e)
            {
                Logger.WriteException(e, "FRSpread failed to load from Xml");
            }
            finally
            {
                m_IsLoading = false;
                SetProtectView(this.ProtectSheet);
            }
        }

        /// <summary>
        /// Reopens the spread from a stream with updates suspended, then restores saved properties
        /// when a props element is given, runs the base post-load work, and reapplies protection
        /// view, default active item and style helper state. CellChanged is cleared first; failures
        /// are logged and updates are always resumed.
        /// </summary>
        void ReopenAndRecalc(Stream stream, XmlElement propsElement)
        {
            try
            {
                SuspendUpdates();
                CellChanged = false;

                m_SpreadCtrl.Reopen(stream);

                if(propsElement != null)
                {
                    new SaveableHelper(this).LoadProperties(propsElement);
                }
                base.InitAfterLoad(false);

                SetProtectView(this.ProtectSheet);
                SetDefaultActiveItem();
                m_StyleHelper.AfterReload();
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex, "Failed to load spread from layout or template: ");
            }
            finally
            {
                ResumeUpdates();
            }
                
        }

        /// <summary>
        /// Removing the handler before adding it keeps exactly one subscription per control: two
        /// EventHandler delegates for the same method and target compare equal, so the removal
        /// drops an earlier one. The walk goes up the Parent chain to the top.
        /// </summary>
        void RecursiveSubscribeParentChanged(Control c)
        {
            if (c == null) return;
            
            c.ParentChanged -= new EventHandler(HandleFRSpreadParentChanged);
            c.ParentChanged += new EventHandler(HandleFRSpreadParentChanged);

            RecursiveSubscribeParentChanged(c.Parent);
        }

        /// <summary>
        /// When this control or any ancestor gets a new parent, the chain is walked again so the
        /// new ancestors are hooked too.
        /// </summary>
        private void HandleFRSpreadParentChanged(object sender, EventArgs e)
        {
            RecursiveSubscribeParentChanged(this);
        }

        /// <summary>
        /// A null range means no specific cells were reported and leads to DoRecalcSpreadOnTime; a
        /// real range first drops button entries whose cells no longer hold an acebutton formula
        /// and then recalculates at once.
        /// </summary>
        void m_SpreadCtrl_UserUpdatedCell(object sender, int sheetIndex, CellRange cells)
        {
            this.CellChanged = true;
           
            if (cells != null)
            {
                DeleteUnusedButtons(sheetIndex, cells);
            }
            if (cells == null)
            {
                DoRecalcSpreadOnTime();
                return;
            }

            DoCalculate(true);
        }

        /// <summary>
        /// Collects the stale keys first and removes them afterwards, because ButtonsInfo cannot be
        /// changed while it is being enumerated. A button stays only if its cell on the active
        /// sheet has a formula starting with "acebutton", compared in lower case.
        /// </summary>
        private void DeleteUnusedButtons(int sheetIndex, CellRange cells)
        {
            List<string> lstForDelete = null;
            foreach (var info in FuncsExecuter.ButtonsInfo)
            {
                var loc = CellLocation.Parse(info.Key);
                var cell = FpSpread.ActiveSheet.Cells[loc.Row, loc.Column];
                if (cell == null || string.IsNullOrEmpty(cell.Formula) || !cell.Formula.ToLower().StartsWith("acebutton"))
                {
                    if (lstForDelete == null)
                    {
                        lstForDelete = new List<string>();
                    }
                    lstForDelete.Add(info.Key);
                }
            }

            if (lstForDelete != null)
            {
                foreach (var s in lstForDelete)
                {
                    var loc = CellLocation.Parse(s);
                    if (FuncsExecuter != null)
                    {
                        FuncsExecuter.ButtonsInfo.Remove(s);
                    }

                    if (m_StyleHelper != null)
                    {
                        this.m_StyleHelper.RemoveButton(loc.Row, loc.Column);
                    }
                }
            }
        }

        /// <summary>
        /// Only cells registered as Combo buttons are handled; an unknown cell just ends editing.
        /// The chosen value is stored on the ButtonInfo and written back into the cell's formula as
        /// the selected item, and if the rewritten formula is rejected the old one is restored
        /// before NoNa data is cleared and the sheet recalculated.
        /// </summary>
        void FpSpread_ComboCloseUp(object sender, EditorNotifyEventArgs e)
        {
            CellLocation cl = new CellLocation(e.Row, e.Column);         
            ButtonInfo bi;
            if(!m_FuncsExecuter.ButtonsInfo.TryGetValue(cl.GetLabel(), out bi))
            {
                FpSpread.StopCellEditing();
                return ;
            }
            
            if (bi == null || bi.Kind != ButtonInfoKind.Combo)
            {
                return;
            }

            bi.Value = FpSpread.ActiveSheet.Cells[cl.Row, cl.Column].Value;
            var cellformula = FpSpread.ActiveSheet.Cells[cl.Row, cl.Column].Formula;
            var formula = ButtonInfo.FixComboboxFormulaSelItem(cellformula, bi.Value);
            try
            {
                FpSpread.ActiveSheet.Cells[cl.Row, cl.Column].Formula = formula;
            }
            catch
            {
                FpSpread.ActiveSheet.Cells[cl.Row, cl.Column].Formula = cellformula;
            }

            FpSpread.StopCellEditing();
            if (FuncsExecuter != null)
            {
                FuncsExecuter.ClearNoNaData();
            }
            DoCalculate(true);
        }

        /// <summary>
        /// Dispatches by button kind: Boolean stores the cell value and recalculates, Combo is left
        /// to ComboCloseUp, Copy and Func run synchronously and show their error text. Process and
        /// CmdWithTask run only on a locked sheet and only while the button is enabled. The finally
        /// block ends cell editing on every path.
        /// </summary>
        void FpSpread_ButtonClicked(object sender, EditorNotifyEventArgs e)
        {
            try
            {
                CellLocation cl = new CellLocation(e.Row, e.Column);
                ButtonInfo bi;

                if (!m_FuncsExecuter.ButtonsInfo.TryGetValue(cl.GetLabel(), out bi))
                {
                    return;
                }

                if (bi.Kind == ButtonInfoKind.Boolean)
                {
                    bi.Value = FpSpread.ActiveSheet.Cells[cl.Row, cl.Column].Value;
                    DoCalculate(true);
                    return;
                }

                if (bi.Kind == ButtonInfoKind.Combo)
                {
                    return;
                }

                if (bi.Kind == ButtonInfoKind.Copy)
                {
                    string err;
                    if (!HandleButtonInfoCopy(bi, cl, out err))
                    {
                        AceMessageBox.Show("העתקת תאים", err);
                    }
                    return;
                }
                if (bi.Kind == ButtonInfoKind.Func)
                {
                    string err;
                    if (!HandleButtonInfoFunc(bi, cl, out err))
                    {
                        AceMessageBox.Show("הרצת פקודה", err);
                    }
                    return;
                }

                // On an unlocked sheet, Process and CmdWithTask buttons and any other kind are
                // ignored without a message.
                if (!ProtectSheet)
                {
                    return;
                }

                if (bi.Kind != ButtonInfoKind.Process && bi.Kind != ButtonInfoKind.CmdWithTask)
                {
                    AceMessageBox.Show("שגיאה בהרצת תוכנית", "פרמטר 2 שגוי - סוג לא נתמך " + bi.Kind);
                    return;
                }

                if (!bi.Enable)
                {
                    return;
                }

                // The button is disabled before the worker starts, so further clicks return at the
                // Enable test until bw_RunWorkerCompleted enables it again.
                BackgroundWorker bgw = new BackgroundWorker();
                bgw.DoWork += new DoWorkEventHandler(bw_RunExternalProc);
                bgw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
                bi.Enable = false;
                bgw.RunWorkerAsync(bi);
            }
            finally
            {
                FpSpread.StopCellEditing();
            }
            
        }

        /// <summary>
        /// Runs on the worker thread. Args[0] is the program to start and ArgsString its arguments;
        /// the call waits for the program to exit. A non-zero exit code shows an error; a zero exit
        /// shows a success message for CmdWithTask only. Every path sets e.Result to the button so
        /// the completion handler can enable it again.
        /// </summary>
        void bw_RunExternalProc(object sender, DoWorkEventArgs e)
        {
            ButtonInfo bi = e.Argument as ButtonInfo;
            try
            {
                if (bi.Args == null || bi.Args.Length == 0 || string.IsNullOrEmpty(bi.Args[0]))
                {
                    AceMessageBox.Show("הרצת תוכנית מאקסל", "פרמטרים לא חוקיים");
                    e.Result = bi;
                    return;
                }

                string file = bi.Args[0];
                Process p = new Process();
                p.StartInfo.FileName = file;
                p.StartInfo.Arguments = bi.ArgsString;
                p.Start();
                p.WaitForExit();
                int exitCode = p.ExitCode;
                p.Close();

                if (exitCode != 0)
                {
                    AceMessageBox.Show("שגיאה בהרצת תוכנית", "התוכנית {0} נכשלה. הודעת שגיאה מספר {1}", file, exitCode);
                }
                else
                {
                    if (bi.Kind == ButtonInfoKind.CmdWithTask)
                    {
                        AceMessageBox.Show("הרצת תוכנית חיצונית", "התוכנית {0} סיימה בהצלחה", file);
                    }
                }

                e.Result = bi;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, "שגיאה בהרצת תוכנית");
                e.Result = bi;
            }
        }

        /// <summary>
        /// Runs after the worker; an exception that escaped DoWork is thrown again here, otherwise
        /// the button carried in the result is enabled.
        /// </summary>
        void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                throw e.Error;
            }
            ButtonInfo bi = e.Result as ButtonInfo;
            if (bi != null)
            {
                bi.Enable = true;
            }
        }

        /// <summary>
        /// Args come in source/target pairs of cell references, so the count must be even and
        /// non-zero. Each target keeps its top-left cell and takes the source's size: {"A1:B2",
        /// "D5"} copies the 2 by 2 block into D5:E6. Pairs are handled in order and the first bad
        /// pair stops the loop, leaving the earlier copies in place.
        /// </summary>
        bool HandleButtonInfoCopy(ButtonInfo bi, CellLocation cl, out string err)
        {
            err = string.Empty;
            if (bi.Args.Length == 0)
            {
                err = "מספר פרמטרים לא חוקיים";
                return false;
            }

            if (bi.Args.Length % 2 != 0)
            {
                err = "מספר פרמטרים לא חוקיים";
                return false;
            }

            for (int i = 0; i < bi.Args.Length - 1; i += 2)
            {
                CellRange srcrange;
                if (!CellRange.TryParse(bi.Args[i], out srcrange))
                {
                    err = string.Format("פרמטר {0} לא חוקי", bi.Args[i]);
                    return false;
                }

                CellRange targetRange;
                if(!CellRange.TryParse(bi.Args[i + 1], out targetRange))
                {
                    err = string.Format ("פרמטר {0} לא חוקי", bi.Args[i +1 ]);
                    return false;
                }

                targetRange = new CellRange(targetRange.Row, targetRange.Column, srcrange.RowCount, srcrange.ColumnCount);
                if(!CopyCellRangeContent(srcrange, targetRange))
                {
                    err = "פרמטרים מחוץ לתחום הגליון";
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Copies cell values only, not formulas or styles, cell by cell from source to target on
        /// the active sheet. Both ranges must fit: on a 300-row sheet a target starting at row 298
        /// with 3 rows gives 301 &gt; 300 and the call returns false before any cell changes.
        /// </summary>
        private bool CopyCellRangeContent(CellRange srcRange, CellRange targetRange)
        {
            if (targetRange.Row + targetRange.RowCount > m_SpreadCtrl.ActiveSheet.RowCount
                || targetRange.Column + targetRange.ColumnCount > m_SpreadCtrl.ActiveSheet.ColumnCount)
                return false;

            if (srcRange.Row + srcRange.RowCount > m_SpreadCtrl.ActiveSheet.RowCount
                || srcRange.Column + srcRange.ColumnCount > m_SpreadCtrl.ActiveSheet.ColumnCount)
                return false;
            
            for (int rowdelta = 0; rowdelta < srcRange.RowCount; ++rowdelta)
            {
                for (int coldelta = 0; coldelta < srcRange.ColumnCount; ++coldelta)
                {
                    int targetRow = targetRange.Row + rowdelta;
                    int targetCol = targetRange.Column + coldelta;

                    int srcRow = srcRange.Row + rowdelta;
                    int srcCol = srcRange.Column + coldelta;

                    object val = m_SpreadCtrl.ActiveSheet.Cells[srcRow, srcCol].Value;

                    var cl = new CellLocation(targetRow, targetCol);
                    ButtonInfo bi;
                    // A target cell that hosts a button accepts only a fitting value: a Boolean
                    // button takes only bool values, a Combo button only one of its listed Args;
                    // for any other button kind the cell is never overwritten.
                    if (m_FuncsExecuter.ButtonsInfo.TryGetValue(cl.GetLabel(), out bi))
                    {
                        bool ok = false;
                        if (bi.Kind == ButtonInfoKind.Boolean)
                        {

                            ok = (val is bool);
                        }
                        else if (bi.Kind == ButtonInfoKind.Combo)
                        {
                            if (val != null)
                            {
                                string sval = val.ToString();
                                for (int i = 0; i < bi.Args.Length; ++i)
                                {
                                    if (bi.Args[i] == sval)
                                    {
                                        ok = true;
                                        break;
                                    }
                                }
                            }
                        }
                        if (!ok)
                        {
                            continue;
                        }
                    }

                    m_SpreadCtrl.ActiveSheet.Cells[targetRow, targetCol].Value = val;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs a command named by Args[0], matched in lower case. The switch rejects unknown names
        /// and checks the trade connection for order commands before any argument is parsed. Only
        /// menucommand returns true; the order commands return false with err set to the trade
        /// helper's result, so the caller shows that text.
        /// </summary>
        bool HandleButtonInfoFunc(ButtonInfo bi, CellLocation cl, out string err)
        {
            err = string.Empty;
            if (bi.Args.Length == 0)
            {
                err = "מספר פרמטרים לא חוקיים";
                return false;
            }

            var cmd = bi.Args[0].ToLower();
            switch (cmd)
            {
                case "menucommand":
                    {
                        if (bi.Args.Length < 2)
                        {
                            err = "מספר פרמטרים לא חוקיים";
                            return false;
                        }
                        break;
                    }

                case "submitorder":
                case "updateorder":
                    {
                        if (!AceBase.TradeHelper.Connected)
                        {
                            err = "לא מחובר לשרת המסחר";
                            return false;
                        }
                        break;
                    }

                case "cancelorder":
                    {
                        if (!AceBase.TradeHelper.Connected)
                        {
                            err = "לא מחובר לשרת המסחר";
                            return false;
                        }
                        break;
                    }

                default:
                    {
                        err = "פקודה לא ידועה";
                        return false;
                    }

            }

            // Args[1] is the menu command, Args[2] its parameter and Args[3] the component, each
            // optional beyond the first and defaulting to "". A component not starting with "Area"
            // makes MenuClick use ActionArea.None.
            if (cmd == "menucommand")
            {
                string menucmd = bi.Args[1];
                string menucmdparam = "";
                string menucmdtitleid = "";
                if (bi.Args.Length > 2)
                {
                    menucmdparam = bi.Args[2];
                }
                if (bi.Args.Length > 3)
                {
                    menucmdtitleid = bi.Args[3];
                }

                MenuClick(menucmdtitleid, menucmd, menucmdparam);
                return true;
            }

            // Argument layout: account, instrument, side, position type, price, amount and user
            // data in Args[1..7]; updateorder also needs the order id in Args[8]. Account and
            // order id must parse as int, price and amount as decimal.
            if ("submitorder" == cmd || "updateorder" == cmd)
            {
                bool isSubmit = "submitorder" == cmd;
                if (bi.Args.Length < 8 || (!isSubmit && bi.Args.Length < 9))
                {
                    err = "מספר פרמטרים לא חוקיים";
                    return false;
                }

                string accstr = bi.Args[1];
                string instName = bi.Args[2];
                string sideStr = bi.Args[3];
                string posType = bi.Args[4];
                
                string pricestr = bi.Args[5];
                string amountstr = bi.Args[6];
                string userdata = bi.Args[7];
                int acc;
                decimal pr,am;
                if (!int.TryParse(accstr, out acc) || !decimal.TryParse(pricestr, out pr) || !decimal.TryParse(amountstr, out am))
                {
                    err = "פרמטרים לא חוקיים";
                    return false;
                }

                if (isSubmit)
                {
                    err = AceBase.TradeHelper.SubmitOrder(acc, sideStr, posType, instName, am, pr, userdata);
                }
                else
                {
                    String orderIdStr = bi.Args[8];
                    int orderId;
                    if (!int.TryParse(orderIdStr, out orderId))
                    {
                        err = "פרמטרים לא חוקיים";
                        return false;
                    }

                    err = AceBase.TradeHelper.UpdateOrder(acc, orderId, sideStr, posType, instName, am, pr, userdata);
                }
                return false;
            }

            {

                // cancelorder takes account, order id and exchange name in Args[1..3]; account and
                // order id must parse as int.
                if (bi.Args.Length < 4)
                {
                    err = "מספר פרמטרים לא חוקיים";
                    return false;
                }

                string accstr = bi.Args[1];
                string orderIdStr = bi.Args[2];
                string exchangeName = bi.Args[3];
                int acc, orderId;
                if (!int.TryParse(accstr, out acc) || !int.TryParse(orderIdStr, out orderId))
                {
                    err = "פרמטרים לא חוקיים";
                    return false;
                }

                err = AceBase.TradeHelper.CancelOrder(acc, orderId, exchangeName);
                return false;
            }
         
        }

        /// <summary>
        /// Gives callers the inner SpreadControl, for example for the formula editor and hit
        /// testing used further down.
        /// </summary>
        public SpreadControl SpreadControl {
            get
            {
                return this.m_SpreadCtrl;
            }
        }
        [Saveable]
        [GlobalizedDisplayName("פרישה מימין לשמאל")]
        [GlobalizedCategory("Properties")]
        [DefaultValue(true)]
        public bool Hebrew
        {
            // Setting the current value returns early, so assigning it never raises a property
            // change and the command check state is only touched on a real change.
            get
            {
                return m_SpreadCtrl.Hebrew;
            }
            set
            {
                if (m_SpreadCtrl.Hebrew == value) return;
                m_SpreadCtrl.Hebrew = value;
                m_AceCmdManager.SetChecked("Hebrew", value);
                this.OnPropertyChanged();
            }
        }

        int m_ZoomFactor = 100;
        [GlobalizedDisplayName("זום")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        [DefaultValue(100)]
        [MziProperty(typeof(AceToolStripZoomItem1))]
        public int ZoomIn
        {
            // The getter recomputes the percentage from FpSpread.ZoomFactor on each call: a factor
            // of 1.25 reads as 125. Setting 150 stores it and sets the factor to 1.5.
            get
            { 
                float zoom = this.FpSpread.ZoomFactor;
                try
                {
                    m_ZoomFactor = (int)(zoom * 100);
                }
                catch
                {
                    m_ZoomFactor = 100;
                }
                return m_ZoomFactor;
            }

            set
            {
                m_ZoomFactor = value;
                this.FpSpread.ZoomFactor = (float)m_ZoomFactor / 100;
            }
        }

        [DefaultValue(false)]
        [GlobalizedDisplayName("תצוגה חלקה")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        public bool MinimalisticView
        {
            get
            {
                return m_SpreadCtrl.MinimalisticView;
            }
            // Shows the minimal view in the spread and keeps the MinView command's check mark in
            // step.
            set
            {
                m_SpreadCtrl.MinimalisticView = value;
                m_AceCmdManager.SetChecked("MinView", value);
            }
        }

        /// <summary>
        /// Assignments are ignored; the lock state is whatever the base reports.
        /// </summary>
        override public bool Locked
        {
            get
            {
                return base.Locked;
            }
            set
            {
            }
        }

        [DefaultValue(false)]
        [GlobalizedDisplayName("גיליון נעול")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        public bool ProtectSheet
        {
            get
            {
                return m_SpreadCtrl.ActiveSheetProtect;
            }
            // Locking updates the spread flag and command check, trims the view, disables the
            // formatting commands and shows Revert instead of Define Field. Unlocking reverses all
            // of this. Because SetProtectView runs first, the snapshot taken on lock is of the
            // already-trimmed sheet.
            set
            {
                m_SpreadCtrl.ActiveSheetProtect = value;
                m_AceCmdManager.SetChecked("SheetProtected", value);
                SetProtectView(value);

                m_AceCmdManager.SetEnable(new string[] { "CellsFormat", "ForeColor", "BackColor", "CopyStyle", "MinView", "Hebrew" }, !value);
                m_AceCmdManager.SetVisible("SheetRevert", value);
                m_AceCmdManager.SetVisible("DefineField", !value);
                
                if (value)
                {
                    SaveSettingToBuf(ref m_RevertBuf);
                }
                this.OnPropertyChanged();
            }
        }

        /// <summary>
        /// Read only by RevertCommand; false turns Revert into a no-op.
        /// </summary>
        bool m_RevertDataOnProtectSheet = true;
        [DefaultValue(true)]
        [GlobalizedDisplayName("אפס ערכים במצב נעילה")]
        [GlobalizedCategory("Properties")]
        [Saveable]
        public bool RevertDataOnProtectSheet
        {
            set
            {
                if (m_RevertDataOnProtectSheet == value) return;
                m_RevertDataOnProtectSheet = value;
            }
            get
            {
                return m_RevertDataOnProtectSheet;
            }
        }

        /// <summary>
        /// Sheet size remembered when the view is trimmed for locking; the defaults of 300 rows and
        /// 100 columns apply when unlocking happens before any lock.
        /// </summary>
        int m_NonProtectSpreadRowCount = 300;
        int m_NonProtectSpreadColumnCount = 100;

        /// <summary>
        /// Locking shows the sheet tabs and trims the active sheet to its used area; unlocking
        /// hides the tabs and grows the sheet back to at least its earlier size. Example: a 300 by
        /// 100 sheet with data up to row 40 and column 12 becomes 40 by 12 when locked and 300 by
        /// 100 again when unlocked.
        /// </summary>
        private void SetProtectView(bool protect)
        {
            // No changes matter until we finish loading.
            if (m_IsLoading) return;

            if (protect)
            {
                m_SpreadCtrl.FpSpread.TabStripPolicy = TabStripPolicy.Always;
                m_NonProtectSpreadRowCount = m_SpreadCtrl.FpSpread.ActiveSheet.RowCount;
                m_NonProtectSpreadColumnCount = m_SpreadCtrl.FpSpread.ActiveSheet.ColumnCount;
                m_SpreadCtrl.FpSpread.ActiveSheet.RowCount = m_SpreadCtrl.FpSpread.ActiveSheet.NonEmptyRowCount;
                m_SpreadCtrl.FpSpread.ActiveSheet.ColumnCount = m_SpreadCtrl.FpSpread.ActiveSheet.NonEmptyColumnCount;
            }
            else
            {
                m_SpreadCtrl.FpSpread.TabStripPolicy = TabStripPolicy.Never;
                m_SpreadCtrl.FpSpread.ActiveSheet.RowCount = Math.Max(m_NonProtectSpreadRowCount, m_SpreadCtrl.FpSpread.ActiveSheet.RowCount);
                m_SpreadCtrl.FpSpread.ActiveSheet.ColumnCount = Math.Max(m_NonProtectSpreadColumnCount, m_SpreadCtrl.FpSpread.ActiveSheet.ColumnCount);
            }
        }
        #region init commands

        /// <summary>
        /// Color.Empty means not yet determined; the DefaultCell*Color getters fill these from the
        /// active cell or the control's own colors on first read.
        /// </summary>
        Color m_DefaultCellForeColor = Color.Empty;
        Color m_DefaultCellBackColor = Color.Empty;

        /// <summary>
        /// Creates every command. The last string of each command matches a public method of this
        /// control (CellsFormatCommand, SetHebrew, PlayRobot and so on), so renaming a method means
        /// changing its string here too. The color pickers read DefaultCellForeColor/BackColor,
        /// which may consult the active cell.
        /// </summary>
        private void InitCommands()
        {
            Image img = ImageLoader.Load("Solvelin.Ace.UI.Resources.ForeColor.png;Mzi");
            m_ForeColorCommand = new AceItemColorPickerCommand("ForeColor", Locale.GetString("צבע טקסט"), img, Color.Black, this.DefaultCellForeColor, this, "SetCellsForeColor");

            img = ImageLoader.Load("Solvelin.Ace.UI.Resources.BackColor.png;Mzi");
            m_BackColorCommand = new AceItemColorPickerCommand("BackColor", Locale.GetString("צבע רקע"), img, Color.Transparent, this.DefaultCellBackColor, this, "SetCellsBackColor");

            m_ForeColorCommand.ShowInMenu = false;
            m_BackColorCommand.ShowInMenu = false;

            m_BackColorCommand.ColorChanged += new EventHandler(HandleBackColorChanged);
            m_ForeColorCommand.ColorChanged += new EventHandler(HandleForeColorChanged);

            m_AceCmdManager = new AceCommandsManager(new AceSimpleCommand[]{
                new AceItemCommand("CellsFormat", "ערוך תאים", "FRCellFormat.png", this, "CellsFormatCommand"),
                new AceGroupSeparatorCommand("Misc"),

                new AceContainerCommand("תצוגה", null, this).AddSubCommands( new AceSimpleCommand[]{
                    new AceBoolItemCommand("Hebrew", "מימין לשמאל", "משמאל לימין", "Left2Right.png", "Right2Left.png", this, "SetHebrew"),
                    new AceBoolItemCommand("MinView", "תצוגה חלקה", "תצוגה רגילה", "FullDisplay.png", "ClearDisplay.png", this, "SetMinimalisticView"),
                 }),

                new AceContainerCommand("גיליון", null, this).AddSubCommands(new AceSimpleCommand[]{
                    new AceContainerCommand("עריכה", null, this).AddSubCommands( new AceSimpleCommand[]{
                        new AceItemCommand("EditOuterExcel", "עריכה חיצונית באקסל", "excel.png", this, "EditWithExcel")
                    }),
                    
                    new AceItemCommand("SheetSave", "שמור גיליון", "saveFR.png", this, "Save"),
                    new AceItemCommand("SheetSaveAs", "שמור גיליון בשם", "saveAsFR.png", this, "SaveAs"),
                    new AceItemCommand("SheetLoad", "טען גיליון", "open.png", this, "OpenFromExcel"),
                    new AceBoolItemCommand("SheetProtected", "נעל גליון", "שחרר גילון", "unlock.png", "lock.png", this, "SetSheetProtected", false),
                    
                }),
              
                new AceGroupSeparatorCommand("Special"),

                new AceItemCommand("DefineField", "הגדר שדה", "defineField.png", this, "DefineNewField"),
                new AceItemCommand("SheetRevert", "אפוס", "revert.png", this, "RevertCommand", false),
                new AceItemCommand("NewFile", "חדש", "file_new.png", this, "NewFile", false),
                
                new AceBoolItemCommand("CopyStyle", "העתק עיצוב", null, "FRCopyStyle.png", null, this, "CopyStyle", false),

                m_ForeColorCommand,

                m_BackColorCommand,

                new AceContainerCommand("מסחר", null, this).AddSubCommands(new AceSimpleCommand[]{
                    new AceItemCommand("StopOrdersToDofi", "סגור כל ההוראות", "stop.png", this, "StopOrdersToDofi"),
                    new AceItemCommand("PlayRobot", "הפעל רובוט", "play.png", this, "PlayRobot"),
                    new AceItemCommand("SendOrdersToDofi", "שלח הוראות", "singleplay.png", this, "SendOrdersToDofi"),
                    new AceItemCommand("SendOrdersToSimulation", "שלח סימולציה", "playSim.png", this, "SendOrdersToSimulation"),
                    new AceItemCommand("SendOrdersFillToSimulation", "השלם הוראות", "fillsim.png", this, "SendOrdersFillToSimulation"),
                    new AceBoolItemCommand("SimulationAmountId", "הצג יתרת אחזקה סימולציה", "הצג יתרת אחזקה מסחר", "simqoff.png", "simqon.png", this, "SetSimulationAmount"),
                })
            });

            // Four groups are added under the same toolbar name, in this order, so the buttons
            // appear in that order.
            m_AceCmdManager.AddToolbarItems("כללי", new string[]{
                 "SheetSave",
                 "SheetSaveAs",
                 "SheetLoad",
                 "NewFile"});

            m_AceCmdManager.AddToolbarItems("כללי", new string[]{
                "EditOuterExcel",
                "CopyStyle",
                "CellsFormat",
                "ForeColor",
                "BackColor",
                "Hebrew",
                "MinView"}
            );

            m_AceCmdManager.AddToolbarItems("כללי", new string[]{
                 "DefineField",
                 "SheetRevert",
                 "SheetProtected"});

            m_AceCmdManager.AddToolbarItems("כללי", new string[]{
                 "StopOrdersToDofi", "PlayRobot", "SendOrdersToDofi", "SendOrdersToSimulation", "SendOrdersFillToSimulation", "SimulationAmountId"});


            // Revert and Define Field are mutually exclusive and follow the lock state; the
            // ProtectSheet setter keeps them so later.
            m_AceCmdManager.SetVisible("SheetRevert", ProtectSheet);
            m_AceCmdManager.SetVisible("DefineField", !ProtectSheet);

            // Trading commands are visible only in the ProTrader trading mode, and all start
            // disabled until AfterRecalcDofiOrder enables them from the order manager's state.
            var tradingMode = (AceBase.ApplicationOptions.TradingMode == TradingModeOptions.ProTrader);
            m_AceCmdManager.SetVisible("PlayRobot", tradingMode);
            m_AceCmdManager.SetVisible("SendOrdersToDofi", tradingMode);
            m_AceCmdManager.SetVisible("StopOrdersToDofi", tradingMode);

            m_AceCmdManager.SetVisible("SendOrdersToSimulation", tradingMode);
            m_AceCmdManager.SetVisible("SendOrdersFillToSimulation", tradingMode);
            m_AceCmdManager.SetVisible("SimulationAmountId", tradingMode);

            m_AceCmdManager.SetEnable("PlayRobot", false);
            m_AceCmdManager.SetEnable("SendOrdersToDofi", false);
            m_AceCmdManager.SetEnable("StopOrdersToDofi", false);

            m_AceCmdManager.SetEnable("SendOrdersToSimulation", false);
            m_AceCmdManager.SetEnable("SendOrdersFillToSimulation", false);
            m_AceCmdManager.SetEnable("SimulationAmountId", false);

       }

        /// <summary>
        /// Asks every toolbar command to reload its image; commands that are not AceSimpleCommand
        /// are skipped.
        /// </summary>
        private void RefreshCommandsImages()
        {
            List<Solvelin.Ace.ICommand> cmds = m_AceCmdManager.GetToolbarCommands();
            if (cmds == null) return;
            foreach (Solvelin.Ace.ICommand command in cmds)
            {
                AceSimpleCommand cmd = command as AceSimpleCommand;
                if (cmd != null)
                {
                    cmd.RefreshImage();
                }
            }
        }

        #endregion
        /// <summary>
        /// True only while the format-cells dialog is open; AfterRecalcAceStyle checks it to leave
        /// styles alone meanwhile.
        /// </summary>
        bool m_OnFormatCellDesignDialog = false;

        /// <summary>
        /// The flag is cleared in finally, so a failing dialog cannot leave acestyle processing
        /// switched off. After the dialog the spread refreshes the active cell's locking state.
        /// </summary>
        public void CellsFormatCommand()
        {
            try
            {
                m_OnFormatCellDesignDialog = true;
                SuspendLayout();
                FormatCellsDialog fcd = new FormatCellsDialog(m_SpreadCtrl);

                fcd.ShowDialog(this);
                ResumeLayout();
                m_SpreadCtrl.ActiveCellLockingChanged();
            }
            finally
            {
                m_OnFormatCellDesignDialog = false;
            }
        }

        public void CellsClearCommand()
        {
            m_SpreadCtrl.ClearCells();
        }

        /// <summary>
        /// The SpreadControl reports a failure as text rather than throwing; null or empty text
        /// means success, anything else is shown to the user. The Remove, Hide and UnHide commands
        /// below follow the same pattern.
        /// </summary>
        public void InsertCommand(ActionArea area)
        {
            string err = m_SpreadCtrl.Insert(area);
            if (!string.IsNullOrEmpty(err))
            {
                AceMessageBox.Show("לא ניתן להוסיף", err);
            }
        }

        public void RemoveCommand(ActionArea area)
        {
            string err = m_SpreadCtrl.Remove(area);
            if (!string.IsNullOrEmpty(err))
            {
                AceMessageBox.Show("לא ניתן למחוק", err);
            }
        }

        public void HideCommand(ActionArea area)
        {
            string err = m_SpreadCtrl.Hide(area);
            if (!string.IsNullOrEmpty(err))
            {
                AceMessageBox.Show("לא ניתן להסתיר", err);
            }
        }

        public void UnHideCommand(ActionArea area)
        {
           string err = m_SpreadCtrl.UnHide(area);
           if (!string.IsNullOrEmpty(err))
           {
               AceMessageBox.Show("לא ניתן להשחרר הסתרה", err);
           }
        }

        public bool HideHeaders
        {
            get
            {
                return m_SpreadCtrl.HideHeaders;
            }
            set
            {
                m_SpreadCtrl.HideHeaders = value;
            }
        }

        /// <summary>
        /// These SetX(bool) methods are the targets of the boolean toolbar commands; they go
        /// through the properties so all side effects of the setters apply.
        /// </summary>
        public void SetHebrew(bool check)
        {
            this.Hebrew = check;
        }

        public void SetMinimalisticView(bool check)
        {
            this.MinimalisticView = check;
        }

        public void SetSheetProtected(bool check)
        {
            this.ProtectSheet = check;
        }

        /// <summary>
        /// Reopens the snapshot taken at lock time, discarding edits made since then. Without a
        /// snapshot, or with RevertDataOnProtectSheet off, nothing happens. Passing null props
        /// keeps the current control properties.
        /// </summary>
        public void RevertCommand()
        {
            if (m_RevertBuf == null || !RevertDataOnProtectSheet)
            {
                return;
            }

            Cursor.Current = Cursors.WaitCursor;
            ReopenAndRecalc(m_RevertBuf, null);
            Cursor.Current = Cursors.Default;
        }

        public void CopyStyle(bool on)
        {
            m_SpreadCtrl.CopyStyle(on);
        }

        /// <summary>
        /// With unsaved changes the user may cancel, save first, or discard; then the executor's
        /// data is cleared, the sheet emptied and the file link dropped, so the next save asks for
        /// a name.
        /// </summary>
        public void NewFile()
        {
            if (this.CellChanged)
            {
                AceMessageBoxResult msgRslt = AceMessageBox.Show(
                    AceMessageBoxButtons.YesNoCancel, AceMessageBoxResult.Yes,
                    "גיליון חדש", "האם לשמור שינויים שבצעת ?");

                if (msgRslt == AceMessageBoxResult.Cancel)
                {
                    return;
                }
                else if (msgRslt == AceMessageBoxResult.Yes)
                {
                    this.Save();
                }
            }

            FuncsExecuter.ClearData();
            m_SpreadCtrl.ClearSpread();
            LoadedFileName = null;
        }

        /// <summary>
        /// Opens a workbook chosen by the user. Updates are suspended while the dialog is open and
        /// resumed on each exit path; CheckExcelFile may refuse, convert or back up the file before
        /// it is loaded, and the skin is reapplied after loading.
        /// </summary>
        public void OpenFromExcel()
        {

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.DefaultExt = ExcelUtil.DefaultExcelExtension;
            dlg.CheckFileExists = true;

            const string excelExt = "Microsoft Excel (*.xls;*.xlsx;*.xlsm)|*.xls;*.xlsx;*.xlsm";
            string filter = excelExt;
            // The ace XML format is offered only while the static AllowOpenFarPointXml is true.
            if (AllowOpenFarPointXml)
            {
                filter += "| Ace Xml (*.ace) | *.ace";
            }
            dlg.Filter = filter;

            if (File.Exists(LoadedFileName))
            {
                dlg.FileName = LoadedFileName;
            }
            else
            {
                dlg.InitialDirectory = AceBase.ApplicationOptions.SpreadOptions.XlsFileFolder;
            }

            SuspendUpdates();

            if (dlg.ShowDialog() != DialogResult.OK)
            {
                ResumeUpdates();
                return;
            }

            string fileName = dlg.FileName;
            
            if (!CheckExcelFile(ref fileName))
            {
                ResumeUpdates();
                return;
            }

            LoadFromFile(fileName);
            ResumeUpdates();
            OnSkinChanged();
        }


        /// <summary>
        /// Number of rows above the data in drops: one row of symbols and one row of captions.
        /// </summary>
        const int ExtraCaptionsNo = 2;

        #region external excel work

        public void EditWithExcel()
        {
            InternalEditWithExcel();
        }

        /// <summary>
        /// Writes the used area of the active sheet as comma-separated text with CRLF between rows
        /// and no headers; no sheet means no file.
        /// </summary>
        public void SaveExcelFile(string fname)
        {

            if (FpSpread.ActiveSheet != null)
            {
                int maxrow = FpSpread.ActiveSheet.NonEmptyRowCount;
                int maxcol = FpSpread.ActiveSheet.NonEmptyColumnCount;
                FpSpread.ActiveSheet.SaveTextFileRange(0, 0, maxrow, maxcol, fname, TextFileFlags.None, FarPoint.Win.Spread.Model.IncludeHeaders.None, "\r\n", ",", "");

            }
        }

        /// <summary>
        /// Without a cluster nothing is written and false is returned. Otherwise the sheet is
        /// recalculated repeatedly, 200 ms apart, until the executor reports that all values have
        /// arrived or 5 seconds pass, so at most about 25 passes run before the file is written.
        /// </summary>
        public bool SaveToCSVFile(string fname)
        {
            if (Cluster == null)
                return false;
            {
                DateTime start = DateTime.Now;
                TimeSpan maxwait = new TimeSpan(0, 0, 5);
                while (DateTime.Now - start < maxwait)
                {
                    this.DoCalculate(true);

                    if (m_FuncsExecuter == null || !m_FuncsExecuter.NotAllArrived)
                        break;
                    Thread.Sleep(200);
                }
            }


            SaveExcelFile(fname);

            return true;
        }
        public bool SaveToXLSXFile(string fname)
        {
            return SaveToFile(fname, true);
        }

        /// <summary>
        /// How a cluster drop fills the sheet: Dynamic writes AceList/ace formulas tied to a
        /// cluster cell, DataOnly writes the fetched values, and ConstAce writes one ace formula
        /// per item and field.
        /// </summary>
        enum DataSheetMode : int
        {
            Dynamic = 0,
            DataOnly = 1,
            ConstAce = 2
        }
        #endregion externalexcel

        #region Backup
        /// <summary>
        /// Before an auto save the account link and context are cleared, so the auto-saved state
        /// carries neither.
        /// </summary>
        public void OnBeforeAutoSave()
        {
            LinkAccount = LinkAccountsOptions.None;
            Context = null;
        }
        #endregion

        //Dofi
        private bool ValidateSignature(bool showmsg = true)
        {
            // Checks the signature stored as the value of the active sheet's top-left cell, with a
            // null value read as an empty string. With showmsg the failure reason is shown; the
            // result is true only for SignatureError.None, and false when no order manager exists.
            if (m_FuncsExecuter == null || m_FuncsExecuter.DofiOrderManager == null)
                return false;

            var cell = FpSpread.ActiveSheet.Cells[0, 0];
            var cellvalue = cell.Value;
            string sheetsignature = cellvalue == null ? "" : cellvalue.ToString();
            var result = m_FuncsExecuter.DofiOrderManager.ValidateSignature(sheetsignature, FpSpread.ActiveSheet);
            if (showmsg)
            {
                string errormsg = "";
                switch (result)
                {
                    case DofiOrderManager.SignatureError.NoUserName:
                        errormsg = "חסר שם משתמש";
                        break;
                    case DofiOrderManager.SignatureError.NoFileName :
                        errormsg = "הגיליון לא נטען מקובץ";
                        break;
                    case DofiOrderManager.SignatureError.EmptySignature:
                        errormsg = "חסרה חתימה לגליון";
                        break;
                    case DofiOrderManager.SignatureError.ValidSignatureChanged:
                    case DofiOrderManager.SignatureError.NotMatch:
                        errormsg = "חתימת הגליון לא תואמת";
                        break;
                    case DofiOrderManager.SignatureError.ContentChanged:
                        errormsg = "אין לך הרשאה לבצע שינויים בגליון זה";
                        break;
                    case DofiOrderManager.SignatureError.None:
                        break;
                }
                if (!string.IsNullOrEmpty(errormsg))
                {
                    AceMessageBox.Show("שליחת פקודת מסחר", errormsg);
                }
             }
            return result == DofiOrderManager.SignatureError.None;
        }

        /// <summary>
        /// Saving under a new name is allowed freely when there is no file, no order manager, the
        /// orders never ran (RunTime is DateTime.MinValue) or no stop orders are pending. Otherwise
        /// the user must confirm, and on Yes the active orders are stopped before the save goes
        /// ahead.
        /// </summary>
        private bool AllowSaveToChangeDofiOrderSource()
        {
            if (string.IsNullOrEmpty(LoadedFileName) || m_FuncsExecuter == null || m_FuncsExecuter.DofiOrderManager == null || m_FuncsExecuter.DofiOrderManager.RunTime == DateTime.MinValue)
                return true;
            if(!m_FuncsExecuter.DofiOrderManager.AnyOrderToSend(true))
                return true;

            var msg = "שינוי שם קובץ יגרום לביטול הקשר להוראות פעילות, האם להמשיך?";
            if (AceMessageBox.Show(AceMessageBoxButtons.YesNo, AceMessageBoxResult.Yes, "שליחת פקודת מסחר", msg) == AceMessageBoxResult.No)
                return false;
            m_FuncsExecuter.DofiOrderManager.StopOrdersToDofi(false);
            return true;
        }

        /// <summary>
        /// Recalculation interval handed to SetFixedCalculateInterval when the robot starts.
        /// </summary>
        int m_RobotInterval = 50;
        [Saveable]
        [GlobalizedDisplayName("אינטרוול רובוט")]
        [GlobalizedCategory("Properties")]
        [DefaultValue(50)]
        public int RobotInterval
        {
            get
            {
                return m_RobotInterval;
            }
            set
            {
                if (m_RobotInterval == value) return;
                m_RobotInterval = value;
            }
        }

        /// <summary>
        /// Starts auto-play: after a valid signature it switches the manager to auto mode, fixes
        /// the recalculation interval to RobotInterval and sends once; AfterRecalcDofiOrder then
        /// keeps sending after each recalculation while stop orders are pending.
        /// </summary>
        public void PlayRobot()
        {

            if (m_FuncsExecuter == null || m_FuncsExecuter.DofiOrderManager == null || !ValidateSignature(true))
                return;

            Logger.WriteLine("=== Dofi: PlayRobot");
            m_FuncsExecuter.DofiOrderManager.IsAutoPlay = true;
            SetFixedCalculateInterval(RobotInterval);
            m_FuncsExecuter.DofiOrderManager.SendOrdersToDofi();
            
        }

        /// <summary>
        /// Sends once without changing the mode or interval; used from AfterRecalcDofiOrder during
        /// auto-play.
        /// </summary>
        private void DoPlayRobot()
        {
            if (m_FuncsExecuter == null || m_FuncsExecuter.DofiOrderManager == null || !ValidateSignature(true))
                return;
            m_FuncsExecuter.DofiOrderManager.SendOrdersToDofi();
        }

        /// <summary>
        /// Single manual send: it needs a live trade connection and a valid signature, switches
        /// auto-play off and sets the fixed interval to 0.
        /// </summary>
        public void SendOrdersToDofi()
        {
            if (!AceBase.TradeHelper.Connected)
            {
                AceMessageBox.Show("שגיאה", "חיבור לשרת מסחר לא פעיל");
                return;
            }

            if (m_FuncsExecuter == null || m_FuncsExecuter.DofiOrderManager == null || !ValidateSignature(true))
                return;

            m_FuncsExecuter.DofiOrderManager.IsAutoPlay = false;
            SetFixedCalculateInterval(0);
            m_FuncsExecuter.DofiOrderManager.SendOrdersToDofi();
        }

        /// <summary>
        /// Stops everything: clears statistics, auto-play and any robot error, resets the interval
        /// to 0 and stops the orders. No signature check is made here.
        /// </summary>
        public void StopOrdersToDofi()
        {
            if (m_FuncsExecuter == null || m_FuncsExecuter.DofiOrderManager == null)
                return;

            m_FuncsExecuter.DofiOrderManager.Statistic.Reset();
            m_FuncsExecuter.DofiOrderManager.IsAutoPlay = false;
            m_FuncsExecuter.DofiOrderManager.ResetRobotError();
            SetFixedCalculateInterval(0);
            m_FuncsExecuter.DofiOrderManager.StopOrdersToDofi(true);
        }

        /// <summary>
        /// Sends to the simulation; this path makes no signature check, unlike
        /// SendOrdersFillToSimulation below.
        /// </summary>
        public void SendOrdersToSimulation()
        {
            if (m_FuncsExecuter == null || m_FuncsExecuter.DofiOrderManager == null)
                return;

            m_FuncsExecuter.DofiOrderManager.SendOrdersToSimulation();
        }

        public void SendOrdersFillToSimulation()
        {
            if (m_FuncsExecuter == null || m_FuncsExecuter.DofiOrderManager == null || !ValidateSignature(true))
                return;
            m_FuncsExecuter.DofiOrderManager.SendOrdersToFillSimulation();
        }

        /// <summary>
        /// Reads false and ignores assignments while no order manager exists.
        /// </summary>
        public bool ShowSimulationAmount
        {
            get
            {
                return m_FuncsExecuter != null && m_FuncsExecuter.DofiOrderManager != null && m_FuncsExecuter.DofiOrderManager.ShowSimulationAmount;
            }
            set
            {
                if (m_FuncsExecuter != null && m_FuncsExecuter.DofiOrderManager != null)
                {
                    m_FuncsExecuter.DofiOrderManager.ShowSimulationAmount = value;
                }
            }
        }

        public void SetSimulationAmount(bool check)
        {
            this.ShowSimulationAmount = check;
        }

        /// <summary>
        /// Copies the encoded method list of the active sheet to the clipboard. The context menu
        /// path requires the developer build flag; Ctrl+Shift+left click passes checkdev = false
        /// and skips that check.
        /// </summary>
        private void CopySigKey(bool checkdev = true)
        {
            if (checkdev && !IsDev)
                return;

            if (m_FuncsExecuter == null || m_FuncsExecuter.DofiOrderManager == null)
                return;                
            System.Windows.Forms.Clipboard.SetText(m_FuncsExecuter.DofiOrderManager.GetEncodedMethods(FpSpread.ActiveSheet),System.Windows.Forms.TextDataFormat.Text);
        }

        /// <summary>
        /// False when no order manager exists; otherwise the manager's IsDevVer flag.
        /// </summary>
        private bool IsDev
        {
            get
            {
                if (m_FuncsExecuter == null || m_FuncsExecuter.DofiOrderManager == null)
                    return false;
                return m_FuncsExecuter.DofiOrderManager.IsDevVer;
            }
        }

          #region EventHandlers for FpSpread
        
        [DefaultValue(false)]
        [DisplayName("הצמד לשמאל")]
        [MziProperty(typeof(Solvelin.Ace.UI.AceToolStripCheckBox), null, "Solvelin.Ace.UI.Resources.align-left.png;Mzi")]
        public bool LeftAligned
        {
            // Reads false when there is no active cell. Setting false applies General alignment,
            // not another explicit side, and the other two alignment properties behave the same
            // way.
            get
            {
                Cell cell = m_SpreadCtrl.GetActiveCell();
                if (cell == null)
                    return false;
                return cell.HorizontalAlignment == CellHorizontalAlignment.Left;
            }
            set
            {
                AlignCells(value ? CellHorizontalAlignment.Left: CellHorizontalAlignment.General);
                this.OnPropertyChanged();
            }
        }

        [DefaultValue(false)]
        [DisplayName("מרכז")]
        [MziProperty(typeof(Solvelin.Ace.UI.AceToolStripCheckBox), null, "Solvelin.Ace.UI.Resources.align-center.png;Mzi")]
        public bool CenterAligned
        {
            get
            {
                Cell cell = m_SpreadCtrl.GetActiveCell();
                if (cell == null)
                    return false;
                return cell.HorizontalAlignment == CellHorizontalAlignment.Center;
            }
            set
            {
                AlignCells(value ? CellHorizontalAlignment.Center : CellHorizontalAlignment.General);
                this.OnPropertyChanged();
            }
        }

        [DefaultValue(false)]
        [DisplayName("הצמד לימין")]
        [MziProperty(typeof(Solvelin.Ace.UI.AceToolStripCheckBox), null, "Solvelin.Ace.UI.Resources.align-right.png;Mzi")]
        public bool RightAligned
        {
            get
            {
                if (m_SpreadCtrl.GetActiveCell() == null)
                    return false;
                // The null test uses GetActiveCell, while the value is read from
                // FpSpread.ActiveSheet.ActiveCell.
                return FpSpread.ActiveSheet.ActiveCell.HorizontalAlignment == CellHorizontalAlignment.Right;
            }
            set
            {
                AlignCells(value ? CellHorizontalAlignment.Right : CellHorizontalAlignment.General);
                this.OnPropertyChanged();
            }
        }
        [Saveable]
        public Color DefaultCellForeColor
        {
            // Returns the cached color once it is non-empty; on the first read it is taken from
            // the active cell and, if still empty, from the control's ForeColor. The value
            // therefore depends on which cell is active at the first read.
            get
            {
                if(m_DefaultCellForeColor != Color.Empty)
                {
                    return m_DefaultCellForeColor;
                }
                Cell cell = m_SpreadCtrl.GetActiveCell();
                if (cell != null)
                {
                    m_DefaultCellForeColor = cell.ForeColor;
                }

                if (m_DefaultCellForeColor == Color.Empty)
                    m_DefaultCellForeColor = this.ForeColor;
                return m_DefaultCellForeColor; 
            }   
            set
            {
                m_DefaultCellForeColor = value;
                m_ForeColorCommand.Color = value;
                this.OnPropertyChanged();
            }
        }

        [Saveable]
        public Color DefaultCellBackColor
        {
            get
            {
                if(m_DefaultCellBackColor != Color.Empty)
                {
                    return m_DefaultCellBackColor;
                }
                Cell cell = m_SpreadCtrl.GetActiveCell();
                if (cell != null)
                {
                    m_DefaultCellBackColor = cell.BackColor;
                }

                if (m_DefaultCellBackColor == Color.Empty)
                    m_DefaultCellBackColor = this.BackColor;
                return m_DefaultCellBackColor;
            }

            // An unchanged value returns early, and the picker is only assigned when it holds a
            // different color.
            set
            {
                if (m_DefaultCellBackColor == value) return;
                m_DefaultCellBackColor = value;
                if (m_BackColorCommand.Color != value)
                {
                    m_BackColorCommand.Color = value;
                }
                this.OnPropertyChanged();
            }
        }

        #region Actions using base style
        /// <summary>
        /// These style actions all go through SetSelectedCellsProperty, which applies one style
        /// property to the selected cells through the style helper.
        /// </summary>
        public void AlignCells(CellHorizontalAlignment align)
        {

            SetSelectedCellsProperty(SheetStyleProperty.HorizontalAlignment, align);

        }

        public void SetCellsForeColor(Color value)
        {
            SetSelectedCellsProperty(SheetStyleProperty.ForeColor, value);
        }

        public void SetCellsBackColor(Color value)
        {
            SetSelectedCellsProperty(SheetStyleProperty.BackColor, value);
        }

        /// <summary>
        /// Keep the cached defaults in step when the user picks a color in a picker.
        /// </summary>
        void HandleForeColorChanged(object sender, EventArgs e)
        {
            m_DefaultCellForeColor = m_ForeColorCommand.Color;
        }

        void HandleBackColorChanged(object sender, EventArgs e)
        {
            m_DefaultCellBackColor = m_BackColorCommand.Color;
        }

        /// <summary>
        /// Ignored while loading, so style changes arriving during a load are not applied to the
        /// selection.
        /// </summary>
        private void SetSelectedCellsProperty(SheetStyleProperty prop, object value)
        {
            if (this.IsLoading)
            {
                return;
            }
            m_StyleHelper.SetSelectedStyle(prop, value);
        }
        #endregion

        /// <summary>
        /// The spread turns copy-style mode off by itself; this clears the toolbar toggle to match.
        /// </summary>
        private void m_SpreadCtrl_CopyStyleOff(object sender, EventArgs e)
        {
            m_AceCmdManager.SetChecked("CopyStyle", false);
        }

        /// <summary>
        /// Right button opens the context menu at the click point; Ctrl+Shift with the left button
        /// copies the signature key without the developer check.
        /// </summary>
        private void FpSpread_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                this.ShowMenu(e.Location);
            }
            else
            {
                if (e.Button == MouseButtons.Left && (ModifierKeys & System.Windows.Forms.Keys.Shift) != 0 && (ModifierKeys & System.Windows.Forms.Keys.Control) != 0)
                {
                    CopySigKey(false);
                }
            }
        }

        #region action's maping
        
        /// <summary>
        /// Replaces the spread's own Ctrl+V with SpreadPasteAction, the same action used by the
        /// PasteSelect menu entry.
        /// </summary>
        private void MapKeystroke()
        {
            FpSpread.GetActionMap().Put("SpreadPasteAction", new SpreadPasteAction(this));
            FpSpread.GetInputMap(InputMapMode.WhenFocused).Put(new Keystroke(Keys.V, Keys.Control), "SpreadPasteAction");
        }

        /// <summary>
        /// After editing, NoNa data is cleared, the active cell's acestyle colors are reset unless
        /// its formula test keeps them, cell functions are re-read, data updates resume and the
        /// sheet is recalculated. Formatting commands come back only on an unlocked sheet, in step
        /// with the ProtectSheet setter.
        /// </summary>
        void FpSpread_EditModeOff(object sender, EventArgs e)
        {
            if(FuncsExecuter != null)
            {
                FuncsExecuter.ClearNoNaData();
                RemoveActiveCellAceStyles(false);
                FuncsExecuter.SetCellFuncs(this);
            }
            HoldDataUpdates = false;
            DoCalculate(true);
            m_AceCmdManager.SetEnable(new string[] { "NewFile", "SheetSaveAs", "SheetLoad", "EditOuterExcel", "DefineField", "SheetProtected" }, true);

            if (!ProtectSheet)
            {
                m_AceCmdManager.SetEnable(new string[] { "CopyStyle", "CellsFormat", "ForeColor", "BackColor", "Hebrew", "MinView" }, true);
            }

        }
        
        /// <summary>
        /// Data updates are held and file, format and define commands disabled while a cell is
        /// being edited; EditModeOff restores them.
        /// </summary>
        void FpSpread_EditModeOn(object sender, EventArgs e)
        {
            HoldDataUpdates = true;
            m_AceCmdManager.SetEnable(new string[] { "NewFile", "SheetSaveAs", "SheetLoad", "EditOuterExcel",
                                                      "CopyStyle", "CellsFormat", "ForeColor", "BackColor",
                                                      "Hebrew", "MinView",
                                                      "DefineField", "SheetProtected" }, false);
        }

        #endregion

        #endregion

        #region Persitence
        /// <summary>
        /// True when there is no active sheet or when its used area has no rows or no columns.
        /// </summary>
        public bool IsSpreadEmpty()
        {
            if (FpSpread.ActiveSheet == null) return true;
            if (FpSpread.ActiveSheet.NonEmptyRowCount == 0) return true;
            if (FpSpread.ActiveSheet.NonEmptyColumnCount == 0) return true;
            return false;
        }

        /// <summary>
        /// Produces the layout element. While XmlElement is still set, a copy of it is returned and
        /// nothing is serialized. Otherwise data updates are held, the default skin applied for
        /// saving, the workbook written to its file when that is possible, and the spread XML
        /// embedded when it isn't or when the options ask for it. Errors are logged and give null.
        /// </summary>
        public override XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
        {
            if (XmlElement != null)
            {
                return Lanralin.Misc.Misc.CopyXmlElement(XmlElement, doc);
            }

            XmlElement rootElement = base.GetXmlElement(doc, saveableOption);
            var orgLoadedFileName = this.LoadedFileName;
            try
            {
                this.HoldDataUpdates = true;

                // Outside a layout save the file link is dropped, both on the control for this
                // call and on the element, so the sheet is embedded rather than referenced. During
                // a layout save the workbook file itself is written back to disk.
                if (!AceBase.Application.SavingLayout)
                {
                    this.LoadedFileName = null;
                    rootElement.RemoveAttribute("LoadedFileName");
                }

                try
                {
                    m_StyleHelper.ClearTrash();
                    
                    m_StyleHelper.ApplyDefaultSkin(true);
                    
                    bool ok = false;
                    if (!string.IsNullOrEmpty(LoadedFileName))
                    {
                        // For a system file the element is returned without the spread; both
                        // finally blocks still run, restoring the skin, the file name and data
                        // updates.
                        if (IsSysFile)
                        {
                            return rootElement;
                        }
                        ok = SaveToFile(LoadedFileName, true);
                    }

                    // Embeds the spread when the file save failed or was skipped, or when the
                    // options ask to copy spread files into the layout as well.
                    if (!ok || AceBase.ApplicationOptions.SpreadOptions.CopySpreadFileToLayout)
                    {
                        string spreadXml = SaveSpreadAsXml();
                        if (!string.IsNullOrEmpty(spreadXml))
                        {
                            XmlDocumentFragment spreadelem = doc.CreateDocumentFragment();
                            spreadelem.InnerXml = spreadXml;
                            rootElement.AppendChild(spreadelem);
                        }
                    }
                }
                finally
                {
                    // The private skin and default styles must be restored even when saving
                    // throws, or the on-screen look would stay on the default skin.
                    m_StyleHelper.ApplyPrivateSkin();
                    m_StyleHelper.ApplyDefaultStyleToEmptyProps();
                }
                return rootElement;
            }
            catch (Exception e)
            {
                Logger.WriteException(e);
            }
            finally
            {
                // Puts back the file name cleared above, re-enables data updates and recalculates,
                // on every exit path including the early return and errors.
                this.LoadedFileName = orgLoadedFileName;
                HoldDataUpdates = false;
                this.DoCalculate(true);
            }

            return null;
        }

        /// <summary>
        /// Implemented in derived class.
        /// Override this to load the derived class from XML
        /// </summary>
        protected override bool InternalLoadFromElement()
        {
            // Loading happens only for an active control; inactive controls report failure and
            // keep their element.
            if (!ActiveStatus)
            {
                return false;
            }

            MyLoadFromElement();
            return true;
        }

        #endregion

        #region Interactive operations

        /// <summary>
        /// Accepts files, ace parameters, and cluster strings that come with a grid or footer or
        /// that describe exactly one item; nothing is accepted while Locked.
        /// </summary>
        public override bool CanAcceptDragDrop(IDataObject data)
        {
            if (Locked) return false;

            if (data.GetDataPresent(DataFormats.FileDrop))
            {
                return true;
            }

            if (data.GetDataPresent(typeof(AceParamArguments)))
            {
                return true;
            }
            
            string cs = data.GetData("Cluster") as string;
            if (!string.IsNullOrEmpty(cs))
            {
                return (data.GetData(typeof(FastGrid)) as FastGrid != null)
                || (data.GetData(typeof(ItemFooter)) as ItemFooter != null)
                || (GetClusterStringItem(cs) != null); 
            }

            return base.CanAcceptDragDrop(data);
        }

        #endregion

        #region Control state events handling

        /// <summary>
        /// The first activation outside the designer builds the control and loads it; later
        /// activations of an active control set a default active item, ignoring its errors, and
        /// focus the spread. ResumeUpdates on each activation pairs with SuspendUpdates on
        /// deactivation.
        /// </summary>
        protected override void OnControlActivate(bool firstTime)
        {
            bool hostCall = firstTime && !DesignMode;
            if (hostCall)
            {
                InitializeControl();
                MyLoadFromElement();
            }

            base.OnControlActivate(firstTime);

            if (!hostCall && ActiveStatus)
            {
                try
                {
                    SetDefaultActiveItem();
                }
                catch (Exception)
                {
                }
                FpSpread.Focus();
            }
            ResumeUpdates();
        }

        protected override void OnControlDeactivated()
        {
            SuspendUpdates();
        }

        bool m_ActivateDone = false;

        /// <summary>
        /// m_ActivateDone gates the acestyle processing in AfterRecalcAceStyle; the first
        /// recalculation after activation is the first one that applies acestyle colors.
        /// </summary>
        protected override void OnControlActivateDone()
        {
            base.OnControlActivateDone();
            m_ActivateDone = true;
            DoCalculate(true);
        }

        /// <summary>
        /// Recalculates once the core connection succeeds, so core-backed formulas get values.
        /// </summary>
        protected override bool OnConnectToCore()
        {
            if (!base.OnConnectToCore())
                return false;
            
            DoCalculate(true);
            return true;
        }

        /// <summary>
        /// A locked sheet draws with the "Protected" draw style category, an unlocked one with the
        /// default.
        /// </summary>
        public override DrawStyle GetDrawStyle()
        {
            string cat = null;
            if (ProtectSheet)
            {
                cat = "Protected";
            }
                return GetDrawStyle(cat);
        }

        /// <summary>
        /// Applies the skin to the grid, the gray area of each sheet, the fore color picker's
        /// automatic color, the formula editor and the grid lines, registers the named styles, and
        /// recalculates so acestyle colors are applied over the new skin.
        /// </summary>
        protected override void OnSkinChanged()
        {
            base.OnSkinChanged();

            var ds = GetDrawStyle();
            FpSpread.BackColor = ds.BackColor;
            FpSpread.ForeColor = ds.ForeColor;
            FpSpread.Font = ds.Font;
            
            foreach (SheetView sheet in FpSpread.Sheets)
            {
                sheet.GrayAreaBackColor = ds.BackColor;
            }
            AceItemColorPickerCommand a = m_AceCmdManager.Command("ForeColor") as AceItemColorPickerCommand;
            if (a != null)
            {
                a.AutoColor = ds.ForeColor;
            }

            ds = GetDrawStyle("FormulaEditor");
            SpreadControl.FormulaEditor.ForeColor = ds.ForeColor;
            SpreadControl.FormulaEditor.BackColor = ds.BackColor;
            SpreadControl.FormulaEditor.Font = ds.Font;
            SpreadControl.SetGridLine();
            m_StyleHelper.SetNamedStyles4Ace();
            DoCalculate(true);
        }

        protected override void RefreshToolbars(bool force = true)
        {
            base.RefreshToolbars(force);
            RefreshCommandsImages();
        }

        /// <summary>
        /// Hands the new active item, context and order manager context to the executor and
        /// recalculates; nothing happens before the executor exists.
        /// </summary>
        protected override void OnClusterChanged()
        {
            base.OnClusterChanged();

            if (FuncsExecuter != null)
            {
                FuncsExecuter.ActiveItem = GetActiveItem();
                FuncsExecuter.ActiveContext = Context;
                if (FuncsExecuter.DofiOrderManager != null)
                {
                    FuncsExecuter.DofiOrderManager.SetContext(Context);
                }
                DoCalculate(true);
            }
        }

        protected override void OnContextChanged(Context newContext)
        {
            base.OnContextChanged(newContext);
            if (FuncsExecuter != null)
            {
                FuncsExecuter.ActiveContext = newContext;
                DoCalculate(true);
            }
        }


        /// <summary>
        /// Changing the active item on a locked sheet with changes reverts it to the lock-time
        /// snapshot, so values entered for the old item are discarded.
        /// </summary>
        public override bool ReplaceActiveItem(Item item)
        {
            if (!base.ReplaceActiveItem(item))
            {
                return false;
            }

            if (ProtectSheet && CellChanged)
            {                
                RevertCommand();
            }

            return true;
        }

        /// <summary>
        /// Falls back to the first cluster element when the base has no active item, but only when
        /// that element is an item; any other first element gives null.
        /// </summary>
        public override Item GetActiveItem()
        {
            var i = base.GetActiveItem();
            if (i != null)
            {
                return i;
            }

            if (Cluster == null || Cluster.Elements == null || Cluster.Elements.Count == 0) return null;
            ClusterElement elem = Cluster.Elements[0];
            if (elem.Kind == ClusterElementKind.Item)
            {
                return new Item(elem.Symbol);
            }
            
            return null;
        }
        /// <summary>
        /// Uses the application's default symbol only when there is no active item and the option
        /// is set.
        /// </summary>
        protected void SetDefaultActiveItem()
        {
            if (GetActiveItem() != null)
            {
                return;
            }

            string symbol = ((AceApplicationOptions)AceBase.Application.Options).SpreadOptions.DefaultActiveItem;
            if(string.IsNullOrEmpty(symbol))
            {
                return;
            }

            ReplaceActiveItem(new Item(symbol));
        }

        /// <summary>
        /// Builds the title: the base caption, then an underlined link button for the active item
        /// in the form &lt;btn id=Item-SYMBOL color=... style=Underline&gt;NAME&lt;/btn&gt;, then
        /// the account link, then " *" while there are unsaved changes.
        /// </summary>
        public override string Caption
        {
            get
            {
                StringBuilder sbcap = new StringBuilder(base.Caption);

                DrawStyle ds = MziGui.Application.GetDrawStyle("ArticleTitleLink");
                string link = string.Empty;
                Item item = GetActiveItem();
                if (item != null)
                {
                    var ii = CoreClient.GetItemInfo (item.Symbol, "");
                    link = string.Format("<btn id=Item-{0} color={1} style=Underline>{2}</btn> ", ii.Symbol, MziControlHelper.Color2LinkString(ds.ForeColor), ii.Name);
                }
                if (!string.IsNullOrEmpty(link))
                {
                    if (sbcap.ToString() != new rx(@"^\s*$"))
                        sbcap.Append(" - ");
                    sbcap.Append(link);
                }

                string text = base.TitleAccountLink();
                if (!string.IsNullOrEmpty(text))
                {
                    sbcap.Append(text);
                }

                if (CellChanged)
                {
                    sbcap.Append(" *");
                }

                return sbcap.ToString();
            }
        }

        #endregion

        #region context menu

        /// <summary>
        /// Encodes the hit area as "Area" plus the ActionArea name; MenuClick strips the
        /// four-character prefix and parses the name back.
        /// </summary>
        protected override string GetMenuComponent(Point at)
        {
            ActionArea area = SpreadControl.GeHitArea();
            return "Area" + area.ToString();
        }

        /// <summary>
        /// Handles the spread-specific commands, then passes every command except ExportToExcel on
        /// to the base as well. A component without the "Area" prefix yields ActionArea.None; a
        /// malformed name after the prefix makes Enum.Parse throw, and HideHeaders and RightToLeft
        /// need "true" or "false" in parm.
        /// </summary>
        public override void MenuClick(string component, string cmd, string parm)
        {
            ActionArea area = ActionArea.None;
            if (component.StartsWith("Area"))
            {
                area = (ActionArea)Enum.Parse(typeof(ActionArea), component.Substring(4));
            }

            switch (cmd)
            {
                case "CutSelect":
                    m_SpreadCtrl.ClipboardCut();
                    break;
                case "CopySelect":
                    m_SpreadCtrl.ClipboardCopy();
                    break;
                case "PasteSelect":
                {
                    FpSpread.UndoManager.PerformUndoAction(new SpreadPasteAction(this));
                    break;
                }

                case "HideHeaders":
                    this.HideHeaders = bool.Parse(parm);
                    break;
                case "RightToLeft":
                    this.Hebrew = bool.Parse(parm);
                    break;
                case "Insert":
                    this.InsertCommand(area);
                    break;
                case "Remove":
                    this.RemoveCommand(area);
                    break;
                case "Hide":
                    this.HideCommand(area);
                    break;
                case "UnHide":
                    this.UnHideCommand(area);
                    break;
                case "CellsFormat":
                    this.CellsFormatCommand();
                    break;
                case "CellsClear":
                    this.CellsClearCommand();
                    break;
                case "CopySigKey":
                    this.CopySigKey();
                    break;
                case "ExportToExcel":
                    this.EditWithExcel();
                    return;
            }
            base.MenuClick(component, cmd, parm);
        }


        /// <summary>
        /// An inactive control offers no commands; with no caller the toolbar commands are
        /// returned, otherwise an empty list.
        /// </summary>
        public override List<ICommand> GetCurrentCommands(object caller)
        {
            if (ActiveStatus == false) return null;
            List<ICommand> cmds = new System.Collections.Generic.List<Solvelin.Ace.ICommand>();

            if (caller == null)
            {
                cmds.AddRange(m_AceCmdManager.GetToolbarCommands());
            }

            return cmds;
        }
        #endregion
        #region misc

        /// <summary>
        /// Overridden with an empty body, so a double click triggers nothing beyond the spread's
        /// own handling.
        /// </summary>
        protected override void HandleDoubleClick(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Any text on the clipboard makes paste available; otherwise the base decides.
        /// </summary>
        public override bool CanPaste
        {
            get
            {
                if(!string.IsNullOrEmpty((string)Clipboard.GetData(DataFormats.Text)))
                {
                    return true;
                }
                return base.CanPaste;
            }
        }
        #endregion

        /// <summary>
        /// The clone gets its own freshly built layout element with its own Id; when this control
        /// still has an XmlElement the clone is returned without one, and a failing serialization
        /// also leaves it without one.
        /// </summary>
        public override object Clone()
        {
            FRSpread c = base.Clone() as FRSpread;
            if (c == null)
            {
                return null;
            }

            if (XmlElement != null)
            {
                //the same XmlElement object/data must not used by several controls
                //it will lead to all kind errors
                return c;  
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                c.XmlElement = GetXmlElement(doc);
                c.XmlElement.SetAttribute("Id", c.Id);
            }
            catch (Exception )
            {
             }
            return c;

        }

        /// <summary>
        /// Deep-copies a sheet by writing it to XML and reading it back into a new SheetView, then
        /// reloads its formulas with automatic note updates off.
        /// </summary>
        FarPoint.Win.Spread.SheetView CopySheet(SheetView sheet)
        {
            // Write Spread to memory
            string value = FarPoint.Win.Serializer.GetObjectXml(sheet, "CopySheet");
            // Read Spread into new FpSpread object for the dialog
            SheetView dialogSheet = (FarPoint.Win.Spread.SheetView)FarPoint.Win.Serializer.LoadObjectXml(typeof(SheetView), value, "CopySheet");
            dialogSheet.AutoUpdateNotes = false;
            dialogSheet.LoadFormulas(false);

            return dialogSheet;
        }

        /// <summary>
        /// Besides the designer components, detaches the spread events, closes the revert and
        /// layout buffers, releases the file watcher and stops the reload timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }

                if (m_SpreadCtrl != null)
                {
                    m_SpreadCtrl.UserUpdatedCell -= new CellsChangeEventHandler(m_SpreadCtrl_UserUpdatedCell);
                    m_SpreadCtrl.ActiveSheetChanged -= M_SpreadCtrl_ActiveSheetChanged;
                }

                if (m_RevertBuf != null)
                {
                    m_RevertBuf.Close();
                }
                if (m_LayoutBuf != null)
                {
                    m_LayoutBuf.Close();
                }
                if (m_FileWatcher != null)
                {
                    m_FileWatcher.Changed -= FileWatcher_Changed;
                    m_FileWatcher.Renamed -= FileWatcher_Renamed;
                    m_FileWatcher.Dispose();
                }
                if (m_LoadFromFileTimer != null)
                {
                    m_LoadFromFileTimer.Stop();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        private SpreadControl m_SpreadCtrl;
        private System.ComponentModel.BackgroundWorker m_BackgroundWorker;

        /// <summary>
        /// Designer layout: the SpreadControl fills the whole control.
        /// </summary>
        private void InitializeComponent()
        {
            this.m_SpreadCtrl = new Solvelin.Ace.UI.SpreadControl();
            this.SuspendLayout();

            this.m_SpreadCtrl.ActiveSheetProtect = false;
            this.m_SpreadCtrl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_SpreadCtrl.Hebrew = false;
            this.m_SpreadCtrl.Location = new System.Drawing.Point(0, 0);
            this.m_SpreadCtrl.MinimalisticView = false;
            this.m_SpreadCtrl.Name = "m_SpreadCtrl";
            this.m_SpreadCtrl.Size = new System.Drawing.Size(588, 438);
            this.m_SpreadCtrl.TabIndex = 0;

            // 
            // FRSpread
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.m_SpreadCtrl);
            this.Name = "FRSpread";
            this.Size = new System.Drawing.Size(588, 438);
            this.ResumeLayout(false);
        }
        #endregion



        #region DnD
        /// <summary>
        /// A locked control refuses drops. Otherwise Link is the default effect, the base picks the
        /// effect, and on a locked sheet any allowed effect is narrowed to Link.
        /// </summary>
        protected override void HandleDragOver(object sender, DragEventArgs e)
        {
            if (Locked)
            {
                e.Effect = DragDropEffects.None;
            }
            else
            {
                DefaultDragDropEffect = DragDropEffects.Link;
                
                base.HandleDragOver(sender, e);
                
                if (e.KeyState == 13) e.Effect = DragDropEffects.Copy | DragDropEffects.Move;
                if (e.KeyState == 45) e.Effect = DragDropEffects.All;
                if (ProtectSheet)
                {
                    if (e.Effect != DragDropEffects.None)
                        e.Effect = DragDropEffects.Link;
                }

            }
        }

        //support parsing tree's cluster
        //external drag may not contain item info lists but cluster object (string)
        private Item GetClusterStringItem(string clusterStr)
        {
            // Returns an item only for a string that parses to exactly one element of kind Item; a
            // parse error or any other shape gives null.
            Cluster cl = new Cluster(CoreClient);
            try
            {
                cl.Parse(clusterStr);
            }
            catch
            {
                return null;
            }
            if (cl.Elements.Count != 1 || cl.Elements[0].Kind != ClusterElementKind.Item)
            {
                return null;
            }
            return new Item(cl.Elements[0].Symbol);
        }
        /// <summary>
        /// Places a drop at the cell under the pointer and hands the payload to the first matching
        /// handler. Order: group total, grid cluster, single item or fields, object table, ace
        /// parameters, bond flow, HTML export data, files, bridge data, and finally the article
        /// dispatcher on an unlocked sheet. A right-button drop shows a menu instead.
        /// </summary>
        protected override void HandleDragDrop(object sender, DragEventArgs e)
        {
            if (!ActiveStatus)
            { 
                return;
            }

            var activeSheet = FpSpread.ActiveSheet;
            CellRange cellRange = null;
            // A drop reported at screen point 0,0 goes to the single cell at row 0, column 0
            // rather than being hit-tested.
            if (e.X == 0 && e.Y == 0)
            {
                cellRange = new CellRange(0, 0, 1, 1);
            }
            else
            {
                Point cellPoint = FpSpread.PointToClient(new Point(e.X, e.Y));
                cellRange = FpSpread.GetCellFromPixel(0, 0, cellPoint.X, cellPoint.Y);
            }

            if (RightMouseDrop)
            {
                SpreadDragDropMenu(e, cellRange);
                return;
            }

            // The drop effect selects the layout: Copy adds the item to formulas, Move leaves out
            // captions and Scroll writes only symbols; several flags can combine.
            SpreadDragFlags fflags = SpreadDragFlags.None;
            if ((e.Effect & DragDropEffects.Copy) == DragDropEffects.Copy)
            {
                fflags |= SpreadDragFlags.WithItem;
            }
            if ((e.Effect & DragDropEffects.Move) == DragDropEffects.Move)
            {
                fflags |= SpreadDragFlags.NoCaptions;
            }
            if ((e.Effect & DragDropEffects.Scroll) == DragDropEffects.Scroll)
            {
                fflags |= SpreadDragFlags.OnlySymbol;
            }

            IDataObject data = e.Data;

            FieldInfoList aceColList = GetFieldInfoList(data);

            FastGrid grid = data.GetData(typeof(FastGrid)) as FastGrid;
            Context context = data.GetData(typeof(Context)) as Context;
            ItemList items = data.GetData(typeof(ItemList)) as ItemList;
            Item item = data.GetData(typeof(Item)) as Item;
            ItemFooter footer = data.GetData(typeof(ItemFooter)) as ItemFooter;
            string clusterstr = data.GetData("Cluster") as string;

            bool hasCaption = !string.IsNullOrEmpty(clusterstr);

            bool dataIsCluster = false;
            // A grid plus a "Cluster" string counts as a cluster drop; a grid without one lends
            // its own cluster text, which only serves later to find a single item. The grid's
            // context replaces any context in the payload.
            if (grid != null)
            {
                if (hasCaption)
                {
                    dataIsCluster = true;
                }
                else
                {
                    if (grid.Cluster != null)
                    {
                        clusterstr = grid.Cluster.ToString();
                        hasCaption = !string.IsNullOrEmpty(clusterstr);
                    }
                }
                context = grid.Context;
            }

            // An item list is accepted only with exactly one item; any other count throws
            // NotSupportedException.
            if (item == null && items != null)
            {
                if (items.Count == 1)
                {
                    item = items[0];
                }
                if (item == null)
                {
                    throw new NotSupportedException("Drag ItemInfoList");
                }
            }

            // A footer with a cluster string is a group-total drop and takes precedence over every
            // other payload.
            if (hasCaption && footer != null)
            {
                HandleGroupTotal(cellRange, context, footer, clusterstr, aceColList);
                return;
            }

            if (dataIsCluster)
            {
                string sheetName = data.GetData("TabName") as string;
                HandleItemCluster(cellRange, context, clusterstr, null, fflags, sheetName);
                return;
            }

            if (hasCaption && item == null)
            {
                item = GetClusterStringItem(clusterstr);
            }

            if (item != null || aceColList != null)
            {
                HandleSingleItem(cellRange, context, item, aceColList, fflags);
                return;
            }
            object[][] objTable = data.GetData(typeof(object[][])) as object[][];
            if (objTable != null)
            {
                HandleForObjectsTable(cellRange, context, objTable, item);
                return;
            }

            AceParamArguments ace = data.GetData(typeof(AceParamArguments)) as AceParamArguments;
            if (ace != null)
            {
                HandleAceParam(cellRange, ace);
                return;
            }

            BondFlowDragData bondFlow = data.GetData(typeof(BondFlowDragData)) as BondFlowDragData;
            if (bondFlow != null)
            {
                bondFlow.OnlyData = ((fflags & SpreadDragFlags.OnlySymbol) == SpreadDragFlags.OnlySymbol);
                HandleFlowData(cellRange, bondFlow);
                return;
            }

            HtmlExportDragData htmlData = data.GetData(typeof(HtmlExportDragData)) as HtmlExportDragData;
            if (htmlData != null)
            {
                HandleHtmlData(cellRange, htmlData);
                return;
            }

            string[] fl = data.GetData(DataFormats.FileDrop) as string[];
            if (fl != null)
            {
                foreach (string fname in fl)
                {
                    if (!File.Exists(fname))
                    {
                        continue;
                    }
                    LoadFromFile(fname);
                    break;
                }

                return;
            }

            if (e.Data.GetDataPresent(typeof(DragBridgeData)))
            {
                SetBridge( e.Data.GetData(typeof(DragBridgeData)) as DragBridgeData);
                return;
            }

            if (ProtectSheet)
            {
                return;
            }

            MziArticle activeArticle = MziArticle.GetArticle(this);
            if (activeArticle != null)
            {
                DragEventsDispatcher.DispatchDragDrop(this, activeArticle, e);
            }

            MziControlHelper.SetActive(this);

        }

        /// <summary>
        /// The source passed to PerformDragDrop, cleared by ResetDragDropData.
        /// </summary>
        public object DragDropSource
        {
            get;
            private set;
        }

        bool m_InformAsynchronExportEnd = false;
        /// <summary>
        /// Disarms the after-export step and forgets the source.
        /// </summary>
        public void ResetDragDropData()
        {
            m_InformAsynchronExportEnd = false;
            DragDropSource = null;
        }
        /// <summary>
        /// Drives a drop from code: arms InformReadyForExport so that, once the drop finishes, the
        /// requested after-export action (open externally or save to a file) runs. For asynchronous
        /// cluster drops that happens when the background worker completes.
        /// </summary>
        public void PerformDragDrop(object sender, DragEventArgs e, ExportToExcelAction afterExport, string[] afterArgs)
        {
            m_InformAsynchronExportEnd = true;
            DragDropSource = sender;
            ExportToExcelAction = afterExport;
            ExportToExcelArgs = afterArgs;
            HandleDragDrop(sender, e);
        }
        public ExportToExcelAction ExportToExcelAction;
        public string[] ExportToExcelArgs;
        /// <summary>
        /// Builds a menu of drop options for a right-button drop; nothing is offered on a locked
        /// sheet. Footer drops offer a group total; otherwise entries for one field, the item, a
        /// whole grid or a row of fields follow, with captionless and symbol-only variants when the
        /// item path is the default. The default entry is bold and an empty menu is not shown.
        /// </summary>
        private void SpreadDragDropMenu(DragEventArgs e, CellRange range)
        {
            if (ProtectSheet)
            {
                return;
            }

            IDataObject data = e.Data;
            ContextMenuStrip contextMenu = new ContextMenuStrip();
            contextMenu.Renderer = LanralinMenuManager.Instance.CreateMenuRenderer();
            contextMenu.RightToLeft = RightToLeft.Yes;

            Context context = data.GetData(typeof(Context)) as Context;
            Item item = data.GetData(typeof(Item)) as Item;
            ItemList items = data.GetData(typeof(ItemList)) as ItemList;
            ItemFooter footer = data.GetData(typeof(ItemFooter)) as ItemFooter;
            FastGrid grid = data.GetData(typeof(FastGrid)) as FastGrid;
            string clusterStr = null;
            if (grid != null && grid.Cluster != null)
            {
                clusterStr = grid.Cluster.ToString();
            }
            else
            {
                clusterStr = data.GetData("Cluster") as string;
            }
            FieldInfoList cols = GetFieldInfoList(data);

            string columnCaption = null; 
            if (cols != null && cols.Count == 1)
            {
                columnCaption = GetFieldCaption(cols[0]);
            }
            bool itemIsDefault = true;
            if (footer != null)
            {
                itemIsDefault = false;
                AddToMenu(contextMenu, "נוסחת סיכום ל" + columnCaption, "HandleGroupTotal", true, range, context, footer, clusterStr, cols);
            }
            else
            {
                if (columnCaption != null)
                {
                    SetToSingleItem(contextMenu, range, context, columnCaption, item, cols, SpreadDragFlags.None, true);
                }
                if (item != null)
                {
                    if (cols == null || cols.Count == 1)
                    {
                        SetItemToMenu(contextMenu, range, context, item, cols, SpreadDragFlags.WithItem);
                    }
                }
            }

            if (columnCaption != null && item != null)
            {
                contextMenu.Items.Add(new ToolStripSeparator());
            }

            if (grid != null)
            {
                if (columnCaption != null)
                {
                    AddToMenu(contextMenu, "עמודה " + columnCaption, "HandleItemCluster", false, range, context, clusterStr, 
                        new FieldInfoList() { cols[0] }, SpreadDragFlags.None, null);
                }
                FieldInfoList tabCols = grid.TabColumns;
                if (tabCols != null && tabCols.Count > 0)
                {
                    if (item != null && itemIsDefault)
                    {
                        SetItemToMenu(contextMenu, range, context, item, tabCols, SpreadDragFlags.None);
                    }
                    AddToMenu(contextMenu, "כל הגריד", "HandleItemCluster", false, range, context, clusterStr, null, SpreadDragFlags.None, null);
                    contextMenu.Items.Add(new ToolStripSeparator());


                }
            }
            else
            {
                if (cols != null && cols.Count > 1)
                {
                    if (item == null)
                    {
                        SetToSingleItem(contextMenu, range, context, "שורה לנייר", null, cols, SpreadDragFlags.None, false);
                    }
                    else
                    {
                        SetItemToMenu(contextMenu, range, context, item, cols, SpreadDragFlags.None);
                    }
                }
            }

            if (itemIsDefault)
            {
                if (columnCaption != null)
                {
                    SetToSingleItem(contextMenu, range, context, columnCaption, item, cols, SpreadDragFlags.NoCaptions, false);
                }
                if (item != null)
                {
                    SetItemToMenu(contextMenu, range, context, item, cols, SpreadDragFlags.WithItem | SpreadDragFlags.NoCaptions);
                }

                if (columnCaption != null && item != null)
                {
                    contextMenu.Items.Add(new ToolStripSeparator());
                }

                if (columnCaption != null)
                {
                    SetToSingleItem(contextMenu, range, context, columnCaption, item, cols, SpreadDragFlags.OnlySymbol, false);
                }
                if (item != null)
                {
                    string name = CoreClient.GetItemName(item.Symbol);
                    if (string.IsNullOrEmpty(name))
                    {
                        name = item.Symbol;
                    }
                    SetToSingleItem(contextMenu, range, context, name, item, null, SpreadDragFlags.WithItem | SpreadDragFlags.OnlySymbol, false);
                }
            }

            if (contextMenu.Items.Count == 0)
            {
                return;
            }
            Point menuPoint = PointToClient(new Point(e.X, e.Y));
            contextMenu.Show(this, menuPoint);
        }

        /// <summary>
        /// Quotes the field's name, or its full symbol when the name is empty: a field named Last
        /// gives 'Last'.
        /// </summary>
        private string GetFieldCaption(FieldInfo col)
        {
            string caption;
            if (!string.IsNullOrEmpty(col.Name))
            {
                caption = col.Name;
            }
            else
            {
                caption = col.FullSymbol;
            }
            return "'" + caption + "'";
        }
        /// <summary>
        /// Labels a single-item entry with the field caption, a fixed text for several fields, a
        /// separator and the item name, taken from ItemInfo, the core, or the symbol in that order.
        /// With no fields the default field "last" is added to the list, and the entry is bold only
        /// when no flags are set.
        /// </summary>
        private void SetItemToMenu(ContextMenuStrip menu, CellRange range, Context context, Item item, FieldInfoList colList, SpreadDragFlags dragFlag)
        {
            StringBuilder cap = new StringBuilder();
            bool isDefault = false;
            
            if (colList == null)
            {
                colList = new FieldInfoList();
            }
            
            if (colList.Count == 0)
            {
                FieldInfo info = GetFieldInfo(SingleItemDefaultField);
                colList.Add(info);
                cap.Append(GetFieldCaption(info));
                if (dragFlag == SpreadDragFlags.None) isDefault = true;
            }
            else if (colList.Count == 1)
            {
                cap.Append(GetFieldCaption(colList[0]));
            }
            else
            {
                cap.Append("שורה");
            }

            cap.Append(" ל: ");
            string eName = null;
            ItemInfo iinfo = item as ItemInfo;
            if (iinfo != null)
            {
                eName = iinfo.Name;
            }
            if (string.IsNullOrEmpty(eName))
            {
                eName = CoreClient.GetItemName(item.Symbol);
            }
            if (string.IsNullOrEmpty(eName))
            {
                eName = item.Symbol;
            }
            cap.Append(eName);
            SetToSingleItem(menu, range, context, cap.ToString(), item, colList, dragFlag, isDefault);
        }

        /// <summary>
        /// Symbol-only entries get a prefix and captionless entries a suffix on the label before
        /// the entry is added.
        /// </summary>
        private void SetToSingleItem(ContextMenuStrip menu, CellRange range, Context context, string cap, Item item, FieldInfoList colList, SpreadDragFlags dragFlag, bool isDefault)
        {
            if ((dragFlag & SpreadDragFlags.OnlySymbol) != SpreadDragFlags.None)
            {
                cap = " סימבול של " + cap;
            }
            if ((dragFlag & SpreadDragFlags.NoCaptions) != SpreadDragFlags.None)
            {
                cap = cap +" ללא כותרת";
            }

            AddToMenu(menu, cap, "HandleSingleItem", isDefault, range, context, item, colList, dragFlag);
        }

        /// <summary>
        /// The entry calls the named method of this control with parms, so parms must follow that
        /// method's parameter order, e.g. HandleSingleItem(range, context, item, colList,
        /// dragFlag).
        /// </summary>
        private void AddToMenu(ContextMenuStrip menu, string caption, string method, bool isDefault, params object[] parms)
        {
            CommandToolStripMenuItem titem = new CommandToolStripMenuItem(new AceSimpleCommand(caption, null, this, method, parms));
            if (isDefault)
            {
                titem.Font = new Font(titem.Font, FontStyle.Bold);
            }
            menu.Items.Add(titem);
            
        }

        /// <summary>
        /// A dropped context is applied through an undo action, so it can be undone with the cell
        /// changes; a null context is ignored.
        /// </summary>
        protected void HandleContext(CellRange range, Context context)
        {
            if (context == null)
            {
                return;
            }
            DropMiscObjectAction da = new DropMiscObjectAction(this, range, typeof(Context), context);
            FpSpread.UndoManager.PerformUndoAction(da);
        }

        /// <summary>
        /// These handlers wrap each payload in its own drop action and run it through the spread's
        /// UndoManager.
        /// </summary>
        protected void HandleValue(CellRange range, string value)
        {
            DropValueAction da = new DropValueAction(this, range, value);
            FpSpread.UndoManager.PerformUndoAction(da);
        }

        protected void HandleAceParam(CellRange range, AceParamArguments aceParam)
        {
            DropMiscObjectAction da = new DropMiscObjectAction(this, range, typeof(AceParamArguments), aceParam);
            FpSpread.UndoManager.PerformUndoAction(da);
        }

        protected void HandleFlowData(CellRange range, BondFlowDragData flowData)
        {
            DropFlowObjectAction da = new DropFlowObjectAction(this, range, typeof(BondFlowDragData), flowData);
            FpSpread.UndoManager.PerformUndoAction(da);
        }

        protected void HandleHtmlData(CellRange range, HtmlExportDragData htmlData)
        {
            DropHtmlDataObjectAction da = new DropHtmlDataObjectAction(this, range, typeof(HtmlExportDragData), htmlData);
            FpSpread.UndoManager.PerformUndoAction(da);
        }

        /// <summary>
        /// An empty cluster string is logged and ignored; otherwise the context is applied first,
        /// then the cluster drop runs as an undo action.
        /// </summary>
        protected void HandleItemCluster(CellRange cellRange, Context context, string clusterStr, FieldInfoList fields2Show, SpreadDragFlags dragFlags, string sheetName)
        {
            if (string.IsNullOrEmpty(clusterStr))
            {
                Logger.WriteError("Bad type or empty ItemCluster/ItemBaseList in Darg to Spread");
                return;
            }
            HandleContext(cellRange, context);

            DropItemClusterAction da = new DropItemClusterAction(this, cellRange, clusterStr, fields2Show, sheetName, dragFlags);
            FpSpread.UndoManager.PerformUndoAction(da);

        }

        /// <summary>
        /// Applies the context, then runs the single-item drop as an undo action.
        /// </summary>
        protected void HandleSingleItem(CellRange cellRange, Context context, Item item, FieldInfoList aceColList, SpreadDragFlags dragFlags)
        {
            HandleContext(cellRange, context);
            DropSingleItemAction da = new DropSingleItemAction(this, cellRange, item, aceColList, dragFlags);
            FpSpread.UndoManager.PerformUndoAction(da);
        }

        /// <summary>
        /// The context is applied even on a locked sheet; only the formulas are skipped there.
        /// </summary>
        private void HandleGroupTotal(CellRange cellRange, Context context, ItemFooter footer, string clusterStr, FieldInfoList aceColList)
        {
            HandleContext(cellRange, context);
            if (ProtectSheet)
            {
                return;
            }

            DropGroupTotalAction da = new DropGroupTotalAction(this, cellRange, footer, clusterStr, aceColList);
            FpSpread.UndoManager.PerformUndoAction(da);
        }

        protected void HandleForObjectsTable(CellRange cellRange, Context context, Object[][] table, Item item)
        {
            HandleContext(cellRange, context);
            if (ProtectSheet)
            {
                return;
            }
            
            DropObjectsTableAction da = new DropObjectsTableAction(this, cellRange, table, item);
            FpSpread.UndoManager.PerformUndoAction(da);
        }
        

        /// <summary>
        /// Writes the dropped text into the top-left cell of the range; nothing changes on a locked
        /// sheet.
        /// </summary>
        public void DoDropValue(CellRange cellsRange, string value)
        {
            if (ProtectSheet)
            {
                return;
            }

            SetCellValue(cellsRange.Row, cellsRange.Column, value);
        }

        /// <summary>
        /// A non-null context always becomes the control's context, even on a locked sheet; ace
        /// parameters become a formula in the top-left cell followed by a recalculation, and only
        /// on an unlocked sheet.
        /// </summary>
        public void DoDropMiscObject(CellRange cellRange, Type objType, object obj)
        {
            if (objType == typeof(Context))
            {
                Context context = (Context)obj;
                if (context != null)
                {
                    Context = context;
                    return;
                }
            }

            if (ProtectSheet)
            {
                return;
            }

            if (objType == typeof(AceParamArguments))
            {
                AceParamArguments aceParam = (AceParamArguments)obj;
                if (aceParam != null)
                {
                    string formula = GetAceParamFormula(aceParam);
                    SetCellFormula(cellRange.Row, cellRange.Column, formula);
                    DoCalculate(true);
                }
            }
        }
            
        /// <summary>
        /// Drops a whole cluster. The flags choose the mode, the cluster is parsed without headers
        /// or totals, its context is applied, and the row count is asked from the core. One row
        /// becomes a single-item drop; more rows need an unlocked sheet and are written either at
        /// once as Dynamic formulas or, for the other modes, after a background fetch of the
        /// values.
        /// </summary>
        public CellInfoRange DoDropItemCluster(ref CellRange cellRange, string clusterStr, FieldInfoList fields2Show, string sheetName, SpreadDragFlags dragFlags)
        {
            Trace.Assert(clusterStr != null);

            DataSheetMode dataSheetMode = DataSheetMode.Dynamic;
            if ((dragFlags & SpreadDragFlags.OnlySymbol) == SpreadDragFlags.OnlySymbol)
            {
                dataSheetMode = DataSheetMode.DataOnly;
            }
            else if ((dragFlags & SpreadDragFlags.WithItem) == SpreadDragFlags.WithItem)
            {
                dataSheetMode = DataSheetMode.ConstAce;
            }
            
            Cluster cluster = GetClusterFromStr(clusterStr);
            
            clusterStr = cluster.ToString();

            if (cluster.Context != null)
            {
                this.Context = cluster.Context;
                if (FuncsExecuter != null)
                {
                    FuncsExecuter.ActiveContext = cluster.Context;
                }
            }

            FieldInfoList columns = cluster.Columns.Clone() as FieldInfoList;
            if (fields2Show != null)
            {
                columns = fields2Show;
            }
            
            // Zero or fewer rows end the drop with null.
            int itemsNo = CoreClient.GetClusterRowsCount(clusterStr);

            if (itemsNo <= 0)
                return null;

            if (itemsNo == 1)
            {
                string err;
                ClientCluster clusterData = GetClusterWithData(clusterStr, out err);
                if (clusterData == null)
                {
                    return null;
                }

                ItemList items = clusterData.GetItems();

                if (items == null || items.Count == 0)
                {
                    return null;
                }

                var res = DoDropSingleItem(ref cellRange, items[0], columns, dragFlags);
                InformReadyForExport();
                return res;
            }

            if (ProtectSheet)
            {
                return null;
            }
            
            // Empty columns get the name and symbol fields; in Dynamic mode with given columns the
            // Symbol field is put in front, because the first column holds the AceList formulas
            // the others refer to.
            if (columns.Count == 0)
            {
                AddDefaultFields(ref columns);
            }
            else if (dataSheetMode == DataSheetMode.Dynamic)
            {
                columns.Insert(0, CoreClient.GetFieldInfo("Symbol", ""));
            }
            if (dataSheetMode == DataSheetMode.Dynamic)
            {
                var res = DoDropDynamicItemCluster(ref cellRange, cluster, columns, itemsNo);
                InformReadyForExport();
                return res;
            }

            // The asynchronous path clears the previous error, creates the worker once, reserves
            // the range for the rows plus two caption rows, and passes the cluster string, range,
            // mode and columns to the worker in one DataObject. The returned range is ready before
            // any value is written.
            ProcessDragDropError = "";
            if (m_BackgroundWorker == null)
            {
                m_BackgroundWorker = new BackgroundWorker();
                m_BackgroundWorker.DoWork += new DoWorkEventHandler(m_BackgroundWorker_DoWork);
                m_BackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(m_BackgroundWorker_RunWorkerCompleted);
                m_BackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(m_BackgroundWorker_ProgressChanged);
                m_BackgroundWorker.WorkerReportsProgress = true;
                m_BackgroundWorker.WorkerSupportsCancellation = true;
            }

            if (dataSheetMode == DataSheetMode.DataOnly)
            {
                clusterStr = GetClusterStringFieldsLongFormat(clusterStr);
            }
            if (string.IsNullOrEmpty(sheetName) == false)
            {
                FpSpread.ActiveSheet.SheetName = sheetName;
            }

            CellInfoRange cellInfoRange = SetCellRangeInfo(ref cellRange, itemsNo + ExtraCaptionsNo, columns.Count);

            DataObject DO = new DataObject(clusterStr);
            DO.SetData(cellRange);
            DO.SetData(dataSheetMode);
            DO.SetData(columns);
            m_BackgroundWorker.RunWorkerAsync(DO);

            return cellInfoRange;
        }

        /// <summary>
        /// Text of the last failed asynchronous cluster drop, or empty when the current one is
        /// running or succeeded.
        /// </summary>
        public string ProcessDragDropError { get; private set; }


        /// <summary>
        /// Runs on the UI thread from the worker's ReportProgress and turns on the article's busy
        /// indicator.
        /// </summary>
        void m_BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            MziArticle amziParent = MziArticle.GetArticle(this);
            if (amziParent != null)
            {
                amziParent.BusyIndicator = true;
            }
        }

        /// <summary>
        /// With noTotal the header options are replaced by "none" and "nototal", so the parsed
        /// cluster has no header or total rows.
        /// </summary>
        private Cluster GetClusterFromStr(string clusterStr, bool noTotal = true)
        {
            Cluster cluster = new Cluster(CoreClient);
            cluster.Parse(clusterStr);

            if (noTotal)
            {
                cluster.HeadersOption.Clear();
                cluster.HeadersOption.Add("none");
                cluster.HeadersOption.Add("nototal");
            }

            return cluster;
        }

        /// <summary>
        /// Produces a piece of the combined sort text: for a cell with column label Q and row label
        /// 1 it gives IF($Q$1 = "none","",$Q$1&amp;","), i.e. empty for no sort and the field plus
        /// a comma otherwise. A null cell gives an empty string.
        /// </summary>
        private string GetSortCellFormula(Cell c)
        {
            if (c == null) return string.Empty;

            var colname = "$" + c.Column.Label + "$" + c.Row.Label;
            var emptyvalue = "\"\"";
            return string.Concat("IF(", colname, " = \"none\",", emptyvalue, ",", colname, "&\",\")");
        }

        /// <summary>
        /// One field becomes a constant formula with its full symbol. Several fields become an
        /// AceButton combo whose list starts with a placeholder and holds an ascending and a
        /// descending entry per field; quotes, newlines and pipes in names are replaced first,
        /// because the pipe separates entries.
        /// </summary>
        private string GetFieldsCombo(FieldInfoList fields)
        {
            if (fields == null || fields.Count == 0)
            {
                return string.Empty;
            }

            if (fields.Count == 1)
            {
                return "=\"" + fields[0].FullSymbol + "\"";
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("\"");
            sb.Append("ללא");
            for (int i = 0; i < fields.Count; i++)
            {
                string s=fields[i].Name;
                s = s.Replace('"', '\'');
                s = s.Replace(Environment.NewLine, " ");
                s = s.Replace('|', ' ');
                sb.Append("|"+s + " ▲ ("+fields[i].FullSymbol+")");
                sb.Append("|" + s + " ▼ ("+fields[i].FullSymbol+")");
            }
            sb.Append("\"");
            return "AceButton(\"ללא\", \"combo\"," + sb.ToString() + ")";
        }

        /// <summary>
        /// Fills an editable combo with a placeholder and the cleaned field names; a sort field
        /// given by symbol is shown by its cleaned name, and without one the placeholder is
        /// selected.
        /// </summary>
        private void ExportBuildFieldsCellCombobox(Cell cell, FieldInfoList fields, string sortFld)
        {            
            List<string> values=new List<string>();
            values.Add("ללא");

            for (int i = 0; i < fields.Count; i++)
            {
                string s=fields[i].Name;
                s = s.Replace('"', '\'');
                s = s.Replace(Environment.NewLine, " ");
                s = s.Replace('|', ' ');

                if (fields[i].Symbol == sortFld) sortFld = s;

                values.Add(s);
            }

            ComboBoxCellType type = new ComboBoxCellType();
            type.Editable = true;
            type.MaxDrop = 10;
            type.Items = values.ToArray();
            cell.CellType = type;

            if (!string.IsNullOrEmpty(sortFld))
                cell.Value =sortFld;
            else
                cell.Value = values[0];
        }

        /// <summary>
        /// Editable two-entry combo; "desc" selects the second entry, anything else including null
        /// the first.
        /// </summary>
        private void ExportBuildSortCellCombobox(Cell cell, string skind)
        {
            ComboBoxCellType type = new ComboBoxCellType();
            type.Editable = true;
            cell.CellType = type;
            type.Items = new string[] { "▲", "▼" };
            skind = (skind == "desc") ? type.Items[1] : type.Items[0];
            cell.Value = skind;
        }

        //Cell[index]: colCap
        //Cell[index+1] : fields combo
        //Cell[index+2] : skind combo
        //Cell[index+3] : outFormula (returned)
        private Cell ExportBuildSortCells(int row, int cell, SheetView sheet, FieldInfoList fields, string symbolsRange,  string headerRange,string colCap, string sortFld)
        {
            // The four cells are consecutive columns of one row, starting at the given column.
            int captionIdx = cell;
            int fieldsCBIdx = cell + 1;
            int skindCBIdx = cell + 2;
            int outFormulaIdx = cell + 3;
   
            Cell fieldCBCell = sheet.Cells[row, fieldsCBIdx];
            string fieldSortCellLabel = "$" + fieldCBCell.Column.Label + "$" + fieldCBCell.Row.Label;
            string fromNameKind=null;
            if (!string.IsNullOrEmpty(sortFld))
            {
                if (sortFld == new rx("-$"))
                {
                    sortFld = rx.Pre;
                    fromNameKind = "desc";
                }
                else
                {
                    fromNameKind = "";
                }
            }
            ExportBuildFieldsCellCombobox(fieldCBCell, fields, sortFld);

            Cell skindCBCell = sheet.Cells[row, skindCBIdx];
            string skindSortCellLabel = skindCBCell.Column.Label + skindCBCell.Row.Label;
            ExportBuildSortCellCombobox(skindCBCell, fromNameKind);
            // The output cell gives "none" when the placeholder is chosen; otherwise it finds the
            // chosen caption in headerRange and takes the symbol at the same position in
            // symbolsRange, falling back to the chosen text, and appends " desc" when the second
            // kind is chosen. Example: caption Last in the third header cell above symbol last
            // with the descending kind gives "last desc".
            sheet.Cells[row, outFormulaIdx].Formula = "IF(" + fieldSortCellLabel + "=\"ללא\",\"none\",IFERROR(INDEX("+ symbolsRange + ",MATCH(" + fieldSortCellLabel + ", " + headerRange+ ",0))," + fieldSortCellLabel + " )&IF(" + skindSortCellLabel + " =\"▼\",\" desc\",\"\"))";
            Cell capCell = sheet.Cells[row, captionIdx];
            capCell.Value = colCap;
            SetCellAceStyle("ExportSortHeader", colCap, capCell,  false);
            return sheet.Cells[row, outFormulaIdx];
        }

        /// <summary>
        /// Copies back color, fore color and font from a draw style onto one cell, keeping its
        /// other style attributes.
        /// </summary>
        private void SetCellStyle(DrawStyle ds, Cell cell)
        {
            CellRange range = new CellRange(cell.Row.Index, cell.Column.Index, 1, 1);
            SharedStyleInfo si = new SharedStyleInfo(m_StyleHelper.GetCompositeStyle(range.Row, range.Column));
            si.BackColor = ds.BackColor;
            si.ForeColor = ds.ForeColor;
            si.Font = ds.Font;
            m_StyleHelper.DoSetCellsStyle(range, si, null);
        }

        /// <summary>
        /// Writes an aceStyle formula: a plain value is quoted with inner quotes doubled, so value
        /// Total and style ExportTitle give aceStyle("Total", "ExportTitle"); non-string values are
        /// quoted too. With valIsFormula the value is inserted unquoted as an expression.
        /// </summary>
        private void SetCellAceStyle(string stylename, object val, Cell cell, bool valIsFormula = false)
        {
            if(valIsFormula)
            {
                cell.Formula = String.Format("aceStyle({0}, \"{1}\")", val , FixVal2Formula(stylename));
            }
            else
            {
                cell.Formula = String.Format("aceStyle(\"{0}\", \"{1}\")", val is string ? FixVal2Formula(val as string) : val, FixVal2Formula(stylename));
            }
        }

        /// <summary>
        /// Writes the control row above a Dynamic drop. Its positions are absolute sheet columns
        /// that do not move with cellRange.Column: title at column 1, combined sort at 2, cluster
        /// formula at 3, sort blocks at 5, 9 and 13, account caption at 18, then context and name
        /// at 19 and 20 with a checkbox at 21, or a placeholder at 19 and the checkbox at 20
        /// without context.
        /// </summary>
        private void ExportAddHeaderLine(ref CellRange cellRange, Cluster cluster, FieldInfoList fields, out string clusterCellLabel, out string contextCellLabel)
        {
            SheetView sheet = FpSpread.ActiveSheet;

            int row = cellRange.Row;
            bool hasContext = cluster.Context != null;
            int col = cellRange.Column;
            int titleidx = 0 * (ExtraCaptionsNo + 3) + 1;
            int titleidx2 = titleidx + 1;
            int sort1idx = titleidx + 4;
            int sort2idx = sort1idx + 4;
            int sort3idx = sort2idx + 4;
            int contextCapIdx = sort3idx + 5;

            // The symbols row (row + 1) and captions row (row + 2) across the field columns feed
            // the sort formulas' INDEX/MATCH lookup.
            Cell symbolRangeStart = sheet.Cells[row + 1, col];
            Cell symbolRangeEnd = sheet.Cells[row + 1, col + fields.Count - 1];
            Cell headerRangeStart = sheet.Cells[row + 2, col];
            Cell headerRangeEnd = sheet.Cells[row + 2, col + fields.Count - 1];

            string symbolRange = string.Format("{0}{1}:{2}{3}",symbolRangeStart.Column.Label,symbolRangeStart.Row.Label,symbolRangeEnd.Column.Label,symbolRangeEnd.Row.Label );
            string headerRange = string.Format("{0}{1}:{2}{3}",headerRangeStart.Column.Label,headerRangeStart.Row.Label, headerRangeEnd.Column.Label , headerRangeEnd.Row.Label);

            //Title 
            string cstyle = "ExportSortHeader";
            SetCellAceStyle(cstyle, "אוכלוסיה =>", sheet.Cells[row, titleidx]); 
           
            Cell cell = sheet.Cells[row, titleidx + 2];
            string sortFld1 = null;
            string sortFld2 = null;
            string sortFld3 = null;
            // The first three sort fields are read now, because GetClusterStringForExport clears
            // the cluster's sort fields further down.
            if (cluster.SortFields.Count > 0)
            {
                sortFld1 = cluster.SortFields[0];
            }
            if (cluster.SortFields.Count > 1)
            {
                sortFld2 = cluster.SortFields[1];
            }
            if (cluster.SortFields.Count > 2)
            {
                sortFld3 = cluster.SortFields[2];
            }

            Cell sort1cell = ExportBuildSortCells(row, sort1idx, sheet, fields, symbolRange, headerRange, "מיון 1 =>", sortFld1);

            Cell sort2cell = ExportBuildSortCells(row, sort2idx, sheet, fields, symbolRange, headerRange, "מיון 2 =>", sortFld2);
            Cell sort3cell = ExportBuildSortCells(row, sort3idx, sheet, fields, symbolRange, headerRange, "מיון 3 =>", sortFld3);

            //combine all sort info in single cell => sortSortCellLabel
            Cell sortSortCell = sheet.Cells[row, titleidx2];
            sortSortCell.Formula = GetSortCellFormula(sort1cell) + "&" + GetSortCellFormula(sort2cell) + "&" + GetSortCellFormula(sort3cell);
            string sortSortCellLabel = "$" + sortSortCell.Column.Label + "$" + sortSortCell.Row.Label;

            // GetClusterStringForExport clears the columns, sort fields and query of the cluster
            // passed in, so the caller's cluster object is changed from here on.
            cell.Formula = GetClusterStringForExport(cluster, sortSortCellLabel);
            clusterCellLabel = "$" + cell.Column.Label + "$" + cell.Row.Label;

            contextCellLabel = "";
            //Account
            cell = sheet.Cells[row, contextCapIdx];
            SetCellAceStyle(cstyle, "חשבון =>", cell);
         
            if (hasContext)
            {
                cell = sheet.Cells[row, contextCapIdx + 1];
                cell.Formula = String.Format("AceContext({0})", clusterCellLabel);
                contextCellLabel = "$" + cell.Column.Label + "$" + cell.Row.Label;

                cell = sheet.Cells[row, contextCapIdx + 2];
                cell.Formula = String.Format("AceContext({0},\"name\")", clusterCellLabel);
            }
            else
            {
                cell = sheet.Cells[row, contextCapIdx + 1];
                cell.Value = "ללא";
            }

            Cell firstValueCell = sheet.Cells[row, contextCapIdx + (hasContext ? 3 : 2)];
            CheckBoxCellType ct = new CheckBoxCellType();
            firstValueCell.CellType = ct;
            firstValueCell.Value = false;
        }

        /// <summary>
        /// Writes a Dynamic cluster drop: the control row, then a row of field symbols, a row of
        /// caption formulas, and below them AceList formulas in the first column with ace or aceX
        /// formulas for the others. Example: 20 items and 4 columns get 5 spare rows, so 27 rows
        /// are reserved and AceList(cluster, 1..25, 25) fills the first column.
        /// </summary>
        public CellInfoRange DoDropDynamicItemCluster(ref CellRange cellRange, Cluster cluster, FieldInfoList fields, int itemsNo)
        {
            SheetView sheet = FpSpread.ActiveSheet;

            // Adds spare rows so the list can grow: see GetExtraItemsNo.
            itemsNo += GetExtraItemsNo(itemsNo);

            int datarows = itemsNo;
            int rowsNo = itemsNo + ExtraCaptionsNo;

            Cursor cur = this.Cursor;
            this.Cursor = Cursors.WaitCursor;
            CellInfoRange cellInfoRange = null;

            try
            {
                SuspendUpdates();
                
                cellInfoRange = SetCellRangeInfo(ref cellRange, rowsNo, fields.Count);
                bool hasContext = cluster.Context != null;
                                
                int row = cellRange.Row;
                int rows = cellRange.RowCount;
                int col = cellRange.Column;

                string clusterCellLabel = null;
                string contextCellLabel = null;
                // The control row takes the first reserved row; field symbols and captions follow
                // directly below it.
                ExportAddHeaderLine(ref cellRange, cluster, fields, out clusterCellLabel, out contextCellLabel);
                row++;
                itemsNo = rows - ExtraCaptionsNo;
                
                string stylename1 = "ExportTitle";
                string stylename2 = "ExportTitle2";
                for (int i = 0; i < fields.Count; i++)
                {
                    int ncol = col + i;

                    Cell titleCell = sheet.Cells[row, ncol];
                    Cell fldCell = sheet.Cells[row + 1, ncol];
                    if (titleCell == null || fldCell == null)
                    {
                        break;
                    }

                    // Relative column and absolute row of the symbol cell, so the formula copied
                    // down a column keeps pointing at this column's field symbol.
                    string colLabel = titleCell.Column.Label + "$" + titleCell.Row.Label;
                    FieldInfo fi = fields[i];
                    string stylename = ((i % 2) == 0) ? stylename1 : stylename2;

                    string fieldvalue = fi.FullSymbol;

                    if (i == 0) //symbol
                    {
                        titleCell.Value = SymbolFieldName;
                        SetCellAceStyle(stylename, GetFieldCaptionFormula(colLabel, true), fldCell, true);
                    }
                    else
                    {
                        titleCell.Value = fieldvalue;
                        SetCellAceStyle(stylename, GetFieldCaptionFormula(colLabel, true), fldCell, true);
                    }

                    for (int j = 0; j < itemsNo; j++)
                    {
                        int nrow = row + ExtraCaptionsNo + j;
                        Cell nCell = sheet.Cells[nrow, ncol];
                        if (nCell == null)
                        {
                            break;
                        }

                        if (i == 0)
                        {
                            nCell.Formula = string.Format("AceList({0},{1},{2})", clusterCellLabel, (j + 1), datarows);
                        }
                        else
                        {
                            // Absolute column and relative row of the symbol in the first data
                            // column: each value formula reads the item symbol produced by AceList
                            // in its own row.
                            string cellRef = "$" + Lanralin.SpreadSheet.Worksheet.GetExcelColumnName(col + 1) + (nrow + 1).ToString();
                            if (hasContext)
                            {
                                nCell.Formula = String.Format("aceX({0},{1},{2})", cellRef, contextCellLabel, colLabel);
                            }
                            else
                            {
                                nCell.Formula = String.Format("ace({0},{1})", cellRef, colLabel);
                            }
                        }
                        SetCellStyleFromFieldInfo(nCell, fi);
                    }
                }
                CellChanged = true;
                return cellInfoRange;
                
            }
            catch
            {
                throw;
            }
            finally
            {
                this.Cursor = cur;
                ResumeUpdates();
            }
        }

        /// <summary>
        /// Drops the columns and query and turns quotes into apostrophes and newlines into spaces,
        /// so the text can sit inside a formula string. The cluster passed in is changed.
        /// </summary>
        string GetClusterStringForA1(Cluster cluster)
        {
            cluster.Columns.Clear();
            cluster.Query = null;
            return cluster.ToString().Replace('"', '\'').Replace(Environment.NewLine, " ");
        }

        /// <summary>
        /// Builds a formula that joins the quoted cluster text with the sort cell. With sort cell
        /// $C$1 it yields "CLUSTER" &amp; IF($C$1= "", "", " SORTBY " &amp; $C$1). Columns, sort
        /// fields and query of the cluster passed in are cleared.
        /// </summary>
        string GetClusterStringForExport(Cluster cluster, string sortbyCell)
        {
            cluster.Columns.Clear();
            cluster.SortFields.Clear();
            cluster.Query = null;
            string ret = cluster.ToString();
            ret = ret.Replace('"', '\'');
            ret = ret.Replace(Environment.NewLine, " ");
            ret = "\"" + ret + "\"";

            ret = ret + " & IF(" + sortbyCell + "= \"\", \"\", \" SORTBY \" & " + sortbyCell + ")";
     
            return ret;
        }
        
        /// <summary>
        /// Runs on the worker thread. It fetches the cluster values and stores either the client
        /// cluster or a BackgroundWorkerError carrying the message in the same DataObject, which
        /// then becomes the result.
        /// </summary>
        void m_BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            DataObject DO = e.Argument as DataObject;
            string clusterStr = DO.GetData(typeof(string)) as string;

            // The busy sign is set on the UI thread (ProgressChanged) and cleared there (RunWorkerCompleted).
            m_BackgroundWorker.ReportProgress(0);

            string err;
            ClientCluster clusterData = GetClusterWithData(clusterStr, out err);

            if (clusterData == null)
            {
                FRSpread.BackgroundWorkerError bwe = new FRSpread.BackgroundWorkerError(err);
                DO.SetData(typeof(FRSpread.BackgroundWorkerError), bwe);
                e.Result = DO;
                return;

            }

            DO.SetData(clusterData);
            e.Result = DO;
        }

        /// <summary>
        /// Sets every column width to 80 and gives doubles a format with up to twelve decimals and
        /// ints and longs a plain integer format, then drops the query. If parsing fails, the input
        /// string is returned unchanged.
        /// </summary>
        private string GetClusterStringFieldsLongFormat(string clusterStr)
        {
            try
            {
                Cluster cluster = new Cluster(CoreClient);
                cluster.Parse(clusterStr);
                for (int i = 0; i < cluster.Columns.Count; i++)
                {
                    cluster.Columns[i].Width = 80;
                    if (cluster.Columns[i].DataType == typeof(double))
                    {
                        cluster.Columns[i].Formatter = new Lanralin.Core.Formatter("0.############");
                    }
                    else
                        if (cluster.Columns[i].DataType == typeof(int) || cluster.Columns[i].DataType == typeof(long))
                        {
                            cluster.Columns[i].Formatter = new Lanralin.Core.Formatter("0");
                        }
                }
                cluster.Query = null;
                return cluster.ToString();
            }
            catch
            {
                return clusterStr;
            }
        }

        /// <summary>
        /// Runs on the UI thread. Cancellation, an exception or a missing result set
        /// ProcessDragDropError; a DataObject result is written to the sheet and clears the busy
        /// indicator. InformReadyForExport runs in every case.
        /// </summary>
        void m_BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                Logger.WriteInfo("Drag data to spreadsheet cancelled by user");
                ProcessDragDropError = "Drag data to spreadsheet cancelled by user";
            }
            else if (e.Error != null)
            {
                Logger.WriteError("Drag data to spreadsheet failed: " + e.Error);
                ProcessDragDropError = "Drag data to spreadsheet failed";
            }
            else if (e.Result != null)
            {
                DataObject DO = e.Result as DataObject;
                if (DO == null)
                {
                    Logger.WriteError("Drag data to spreadsheet failed with bad result ");
                    ProcessDragDropError = "Drag data to spreadsheet failed with bad result ";
                }
                else
                {
                    DoDropConstItemCluster(DO);
                    MziArticle amziParent = MziArticle.GetArticle(this);
                    if (amziParent != null)
                    {
                        amziParent.BusyIndicator = false;
                    }
                }
            }
            else
            {
                ProcessDragDropError = "Drag data to spreadsheet failed with null result";
            }
            InformReadyForExport();
        }

        /// <summary>
        /// Runs the after-export step once: the flag is cleared before the action, so a failing
        /// action is not repeated. Open edits externally; AfterSaveTo needs the target path in
        /// ExportToExcelArgs[0]; any other kind throws. The application is told afterwards.
        /// </summary>
        private void InformReadyForExport()
        {
            if (this.m_InformAsynchronExportEnd)
            {
                m_InformAsynchronExportEnd = false;
                switch (this.ExportToExcelAction)
                {
                    case ExportToExcelAction.Open:
                        this.EditWithExcel();
                        break;
                    case ExportToExcelAction.AfterSaveTo:
                        if (ExportToExcelArgs == null || ExportToExcelArgs.Length == 0)
                        {
                            throw new Lanralin.E("Bad after export to excel action arguments");
                        }
                        string fname = ExportToExcelArgs[0];
                        this.SaveToFile(fname, true);
                        break;
                    default:
                        throw new Lanralin.E("Bad after export to excel action kind");
                }
                AceBase.Application.DoAfterExportToSpread(this);
            }
        }

        /// <summary>
        /// Writes the fetched cluster into the reserved range: field symbols in the first row,
        /// captions in the second, then one row per item. DataOnly writes the values, ConstAce an
        /// ace formula per item and field, and any other mode throws.
        /// </summary>
        public void DoDropConstItemCluster(DataObject data)
        {
            ClientCluster clusterData = (ClientCluster)data.GetData(typeof(ClientCluster));
            DataSheetMode dataSheetMode = (DataSheetMode)data.GetData(typeof(DataSheetMode));
            FieldInfoList columns = (FieldInfoList)data.GetData(typeof(FieldInfoList));

            CellRange dropCellRange = (CellRange)data.GetData(typeof(CellRange));


            BackgroundWorkerError bwe = (BackgroundWorkerError)data.GetData(typeof(FRSpread.BackgroundWorkerError));
            
            // A fetch error replaces the drop: its text goes into the drop's top-left cell, or
            // into ProcessDragDropError when no range was passed.
            if (bwe != null)
            {
                if (dropCellRange == null)
                {
                    ProcessDragDropError = bwe.ToString();
                    return;
                }
                FpSpread.ActiveSheet.Cells[dropCellRange.Row, dropCellRange.Column].Text = bwe.ToString();
                return;
            }

            ItemList items = clusterData.GetItems();


             SheetView sheet = FpSpread.ActiveSheet;

            int datarows = items.Count;

            Cursor cur = this.Cursor;
            this.Cursor = Cursors.WaitCursor;
            try
            {
                SuspendUpdates();

                int row = dropCellRange.Row;
                int col = dropCellRange.Column;

                for (int i = 0; i < columns.Count; i++)
                {
                    int ncol = col + i;


                    Cell firstCell = sheet.Cells[row, ncol];
                    Cell sCell = sheet.Cells[row + 1, ncol];
                    if (firstCell == null || sCell == null)
                    {
                        break;
                    }
                    
                    string colLabel = firstCell.Column.Label + firstCell.Row.Label;
                    FieldInfo fi = columns[i];
                    string fieldvalue = fi.FullSymbol;
                    firstCell.Value = fieldvalue;

                    if (dataSheetMode == DataSheetMode.DataOnly)
                    {
                        // The caption is the header or else the name, then passed through the rx
                        // built from the ExportCapsMatch and ExportCapsReplace spread options.
                        string cap = fi.Header??fi.Name;

                        cap = cap + new rx(AceBase.ApplicationOptions.SpreadOptions.ExportCapsMatch) / AceBase.ApplicationOptions.SpreadOptions.ExportCapsReplace;
                        
                        //Row2: Symbol name caption value
                        sCell.Value = cap;
                    }
                    else if (dataSheetMode == DataSheetMode.ConstAce)
                    {
                        sCell.Formula = GetFieldCaptionFormula(fieldvalue, false);
                    }
                    else
                    {
                        throw new AceException("Bad data mode "+dataSheetMode);
                    }

                    for (int j = 0; j < datarows; j++)
                    {
                        int nrow = row + ExtraCaptionsNo + j;
                        Cell ncell = sheet.Cells[nrow, ncol];
                        if (ncell == null)
                        {
                            break;
                        }

                        if (dataSheetMode == DataSheetMode.DataOnly)
                        {

                            // Values are looked up by position: columns[i] is paired with
                            // clusterData.Columns[i].
                            string value = clusterData.GetLastUpdatedValue(items[j], clusterData.Columns[i]);

                            // Values beginning with "!error!" and the text "NaN" become empty
                            // cells; other values are stored with their field's type.
                            if (value != null && value.StartsWith("!error!") || value == "NaN")
                            {
                                ncell.Value = "";
                            }
                            else
                            {
                                SetCellValue(ncell, fi, value);
                            }
                        }
                        else
                        {
                            ncell.Formula = GetAceFormula(items[j], fi.FullSymbol);
                        }

                        SetCellStyleFromFieldInfo(ncell, fi);
                    }
                }
                CellChanged = true;
                return;
            }
            catch
            {
                throw;
            }
            finally
            {
                this.Cursor = cur;
                ResumeUpdates();
            }
        }

        /// <summary>
        /// Converts text to the field's type when it parses: "12.5" for a double field gives 12.5,
        /// "42" for an int or long field gives the long 42, and a parseable date gives a DateTime.
        /// Empty, null or unparseable text comes back unchanged.
        /// </summary>
        public static object GetFieldTypeValue(FieldInfo fieldInfo, string val)
        {
            if (string.IsNullOrEmpty(val))
            {
                return val;
            }
            
            if (fieldInfo.DataType == typeof(double))
            {
                double dVal;
                if (double.TryParse(val, out dVal))
                {
                    return dVal;
                }
                return val;
            }
            
            if (fieldInfo.DataType == typeof(int) || fieldInfo.DataType == typeof(long))
            {
                long lVal;
                if (long.TryParse(val, out lVal))
                {
                    return lVal;
                }
                return val;
            }
            
            DateTime dtVal;
            if (fieldInfo.DataType == typeof(DateTime) && DateTime.TryParse(val, out dtVal))
            {
                return dtVal;
            }

            return val;
        }

        /// <summary>
        /// Sets the text first and then the typed value, so the cell holds a number or date where
        /// the text parses and the text otherwise.
        /// </summary>
        private void SetCellValue(Cell cell, FieldInfo field, string val)
        {
            if (cell == null)
            {
                return;
            }
            cell.Text = val;
            cell.Value = GetFieldTypeValue(field, val);
        }

        /// <summary>
        /// Fetches the cluster's values in chunks of 100 rows with a timeout from the options,
        /// raised to at least 5. A core error or an exception gives null with err set; success
        /// gives a client cluster updated with the values.
        /// </summary>
        private ClientCluster GetClusterWithData(string clusterStr, out string err)
        {
            err = "";
            ClientCluster cluster = null;
            try
            {
                int refreshTimeout = AceBase.ApplicationOptions.SpreadOptions.ExportValuesTimeout;
                if (refreshTimeout < 5)
                {
                    refreshTimeout = 5;
                }

                CellArrayResponse ca = CoreClient.GetClusterValuesInChunks(clusterStr, 100, refreshTimeout);
                if (!string.IsNullOrEmpty(ca.Error))
                {
                    err = ca.Error;
                    Logger.WriteError("Drag data to spreadsheet failed with core error " + ca.Error);
                    return null;

                }
                cluster = CoreClient.CreateCluster(clusterStr, null);
                cluster.OnUpdate(ca);
            }
            catch(Exception e)
            {
                Logger.WriteException(e, "spread bad cluster drop: " + clusterStr);
                err = "spread bad cluster drop";
                return null;
            }
            return cluster;
        }

        /// <summary>
        /// The format string loses every part from a pipe up to the next ';' or '$', so
        /// "0.00|x;0|y" becomes "0.00;0", before the style helper turns it into a cell format for
        /// the field's type. No field info means no change.
        /// </summary>
        public void SetCellStyleFromFieldInfo(Cell cell, FieldInfo finfo)
        {
            if (finfo == null)
            {
                return;
            }
            string formatter = null;
            if (finfo.Formatter != null && finfo.Formatter.FormatString != null && !string.IsNullOrEmpty(finfo.Formatter.FormatString.Trim()))
            {
                formatter = finfo.Formatter.FormatString;
                formatter = Regex.Replace(formatter, @"(\|[^;$]+)+","");
            }

            m_StyleHelper.SetCellStyleForFormatter(cell, finfo.DataType, formatter);
        }

        /// <summary>
        /// Drops one item. Negative coordinates, or drops without the item flag, first make the
        /// item active; negative coordinates stop there. On an unlocked sheet the layout is one
        /// column per field, with a caption row unless NoCaptions. Example: the item flag with
        /// captions and the field list [last] becomes [name, last], two columns by two rows.
        /// </summary>
        public CellInfoRange DoDropSingleItem(ref CellRange cellRange, Item item, FieldInfoList aceColList, SpreadDragFlags dragFlags)
        {
            bool _WithItem = (dragFlags & SpreadDragFlags.WithItem) == SpreadDragFlags.WithItem;
            bool _NoCapt = (dragFlags & SpreadDragFlags.NoCaptions) == SpreadDragFlags.NoCaptions;
            bool _JustSymbol = (dragFlags & SpreadDragFlags.OnlySymbol) == SpreadDragFlags.OnlySymbol;
            // Negative coordinates signal that only the active item should change.
            bool isRCReset = cellRange.Column < 0 || cellRange.Row < 0;

            if (isRCReset || !_WithItem)
            {
                if (item != null && !string.IsNullOrEmpty(item.Symbol) && !(item is ItemHeader))
                {
                    ReplaceActiveItem(item);
                }

                if (isRCReset)
                {
                    return null;
                }
            }
            
            if (ProtectSheet)
            {
                return null;
            }

            int cols = 1;
            int rows = ExtraCaptionsNo;
            if (_NoCapt)
            {
                rows = 1;
            }

            if (!_JustSymbol)
            {
                if (aceColList == null) aceColList = new FieldInfoList();

                if (aceColList.Count == 0)
                {
                    aceColList.Add(GetFieldInfo(SingleItemDefaultField));
                }

                cols = aceColList.Count;

                // With captions and the item flag, a list of at most one field gets the name field
                // in front; if that field was already name, the second column becomes the default
                // field instead.
                if (!_NoCapt)
                {
                    if (_WithItem && item != null && aceColList.Count <= 1)
                    {
                        var info = GetFieldInfo(NameFieldName);
                        aceColList.Insert(0, info);
                        if (aceColList[1].Symbol == info.Symbol)
                        {
                            aceColList[1] = this.GetFieldInfo(SingleItemDefaultField);
                        }
                        cols = 2;
                    }
                }
            }
            else
            {
                if (_WithItem && item == null)
                {
                    return null;
                }
            }

            CellInfoRange cellInfoRange = null;
            try
            {
                SuspendUpdates();
                
                cellInfoRange = SetCellRangeInfo(ref cellRange, rows, cols);

                int row = cellRange.Row;
                int col = cellRange.Column;


                // Symbol-only drops write plain values rather than formulas; with the item flag
                // the item's symbol is written, otherwise the first field's symbol.
                if (_JustSymbol)
                {
                    FieldInfo aceCol = null;
                    if (!_WithItem && aceColList != null && aceColList.Count > 0)
                    {
                        aceCol = aceColList[0];
                    }

                    AddSymbolToSheet(FpSpread.ActiveSheet, row, col, item, aceCol, !_NoCapt);
                }
                else
                {
                    // Without the item flag the formulas are written without a symbol, as
                    // ace("field").
                    if(!_WithItem)
                    {
                        item = null;
                    }

                    for (int i = 0; i < aceColList.Count; i++)
                    {
                        AddAceFuncToSheet(FpSpread.ActiveSheet, row, col + i, item, aceColList[i], !_NoCapt);
                    }
                }
                CellChanged = true;
                
                return cellInfoRange;
            }
            catch
            {
                throw;
            }
            finally
            {
                ResumeUpdates();
            }
        }

        /// <summary>
        /// Writes one row of total formulas for the footer, one per column. The cluster is parsed
        /// with totals kept, its context applied, then header options and query dropped and the
        /// cluster rebuilt from GetClusterStringForA1, which also clears its columns. A cluster
        /// with no elements gives null.
        /// </summary>
        public CellInfoRange DoDropGroupTotal(ref CellRange cellRange, ItemFooter item, string clusterStr, FieldInfoList fields2Show)
        {
            if (ProtectSheet)
            {
                return null;
            }

            Trace.Assert(clusterStr != null);
            

            CellInfoRange cellInfoRange = null;
            try
            {
                SuspendUpdates();

                Cluster cluster = GetClusterFromStr(clusterStr, false);
                if (cluster.Elements == null || cluster.Elements.Count == 0)
                {
                    return null;
                }

                if (cluster.Context != null)
                {
                    Context = cluster.Context;
                }

                FieldInfoList columns = cluster.Columns.Clone() as FieldInfoList;
                if (fields2Show != null)
                {
                    columns = fields2Show;
                }

                cluster.HeadersOption.Clear();
                cluster.Query = null;
                cluster.Parse(GetClusterStringForA1(cluster));

                cellInfoRange = SetCellRangeInfo(ref cellRange, 1, columns.Count);
                for (int i = 0; i < columns.Count; i++)
                {

                    AddAceFuncToSheet(FpSpread.ActiveSheet, cellRange.Row, cellRange.Column + i, item, cluster, columns[i],false);
                }
                CellChanged = true;
                return cellInfoRange;
            }
            catch
            {
                throw;
            }
            finally
            {
                ResumeUpdates();
            }
        }

        /// <summary>
        /// Writes HTML export data and then runs the armed after-export step.
        /// </summary>
        public CellInfoRange DoDropHtmlDataObject(ref CellRange cellRange, Type objType, object obj)
        {
            if (objType != typeof(HtmlExportDragData))
            {
                return null;
            }

            HtmlExportDragData htmlData = (HtmlExportDragData)obj;

            var res = SetHtmlExportData(ref cellRange, htmlData);
            InformReadyForExport();
            return res;
        }

        /// <summary>
        /// Takes the cluster from the data when the control has none, otherwise applies the data's
        /// cluster query. Tables are stacked vertically from the drop cell, with 100 columns
        /// reserved. Example: tables of 3 and 4 rows reserve 2 + 7 = 9 rows, and the second table
        /// starts 3 rows below the first.
        /// </summary>
        private CellInfoRange SetHtmlExportData(ref CellRange cellRange, HtmlExportDragData htmlData)
        {
            if (htmlData == null || htmlData.Data == null || htmlData.Data.data == null || htmlData.Data.data.Length == 0)
            {
                return null;
            }

            JSTableObject[] tables = htmlData.Data.data;
            if (Cluster == null)
            {
                this.Cluster = htmlData.Cluster;
            }
            else
            {
                if (htmlData.Cluster != null)
                {
                    this.SetCluster(htmlData.Cluster.Query);
                }
            }

            SheetView sheet = FpSpread.ActiveSheet;

            int datarows = 2;// 2 for field cap
            for (int i = 0; i < tables.Length; i++)
            {
                datarows += tables[i].table.Length;
            }

            int datacols = 100;

            CellInfoRange cellInfoRange = null;
            Cursor cur = this.Cursor;
            this.Cursor = Cursors.WaitCursor;

            try
            {
                SuspendUpdates();

                cellInfoRange = SetCellRangeInfo(ref cellRange, datarows, datacols);

                int row = cellRange.Row;
                int col = cellRange.Column;
                for (int i = 0; i < tables.Length; i++)
                {
                    JSTableObject table = tables[i];

                    for (int r = 0; r < table.table.Length; r++)
                    {
                        JSRowObject line = table.table[r];
                        int nrow = row + r;

                        for (int cn = 0; cn < line.rows.Length; cn++)
                        {
                            int ncol = col + cn;

                            Cell ncell = sheet.Cells[nrow, ncol];
                            if (ncell == null)
                            {
                                break;
                            }

                            object val = line.rows[cn].GetValue();

                            ncell.Value = val;

                            // Cells that carry a style name get an aceStyle formula that shows the
                            // value with that style.
                            if (!string.IsNullOrEmpty(line.rows[cn].stylename))
                            {
                                SetCellAceStyle(line.rows[cn].stylename, val, ncell);
                            }
                        }
                    }
                    row += table.table.Length;
                }
                return cellInfoRange;
            }
            catch(Exception e)
            {
                Logger.WriteException(e, "Error on export Flow");
                throw;
            }
            finally
            {
                Cursor = cur;
                ResumeUpdates();
            }
        }

        /// <summary>
        /// Doubles the quotes so text can sit inside a formula string literal: He said "hi" becomes
        /// He said ""hi"". Null stays null.
        /// </summary>
        string FixVal2Formula(string s)
        {
            if (s == null)
                return s;
            return s.Replace("\"", "\"\"");
        }

        /// <summary>
        /// Writes bond flow data and then runs the armed after-export step.
        /// </summary>
        public CellInfoRange DoDropFlowObject(ref CellRange cellRange, Type objType, object obj)
        {
            if (objType != typeof(BondFlowDragData))
            {
                return null;
            }

            BondFlowDragData flowData = (BondFlowDragData)obj;
            var res = SetFlowData(ref cellRange, flowData);
            InformReadyForExport();
            return res;
        }

        /// <summary>
        /// Writes field ids in the first row and captions in the second, then one row per flow
        /// record, in 10 reserved columns. Values come from the records when OnlyData is set;
        /// otherwise each cell gets an ACEFLOWF formula with the 1-based record number and the
        /// column's id cell.
        /// </summary>
        private CellInfoRange SetFlowData(ref CellRange cellRange, BondFlowDragData flowData)
        {
            if (flowData == null || flowData.FieldsDetailsList.Count == 0)
            {
                return null;
            }
            if (Cluster == null)
            {
                this.Cluster = flowData.ItemCluster;
            }
            else
            {
                if (flowData.ItemCluster != null)
                {
                    this.SetCluster(flowData.ItemCluster.Query);
                }
            }
            SheetView sheet = FpSpread.ActiveSheet;

            int datarows = flowData.Flow.Count + 2;// 2 for field cap
            int datacols = 10;
          
            CellInfoRange cellInfoRange = null;
            Cursor cur = this.Cursor;
            this.Cursor = Cursors.WaitCursor;
            try
            {
                SuspendUpdates();

                cellInfoRange = SetCellRangeInfo(ref cellRange, datarows, datacols);


                int row = cellRange.Row;
                int col = cellRange.Column;

                // Set as soon as one field column is written, so CellChanged is raised only when
                // something was written.
                bool formulasInFirstColumn = false;
                for (int i = 0; i < flowData.FieldsDetailsList.Count; i++)
                {
                    int ncol = col + i;

                    Cell ncell00 = sheet.Cells[row, ncol];
                    Cell ncell2 = sheet.Cells[row + 1, ncol];
                    if (ncell00 == null || ncell2 == null)
                    {
                        break;
                    }
                    string colLabel = ncell00.Column.Label + ncell00.Row.Label;

                    ncell00.Value = flowData.FieldsDetailsList[i].Id;
                    ncell2.Value = flowData.FieldsDetailsList[i].Caption;
                    formulasInFirstColumn = true;

                    for (int j = 0; j < flowData.Flow.Count; j++)
                    {
                        int nrow = row + 2 + j;
                        Cell ncell = sheet.Cells[nrow, ncol];
                        if (ncell == null)
                        {
                            break;
                        }
                        if (flowData.OnlyData)
                        {
                            ncell.Value = GetFlowRecValue(flowData, j, flowData.FieldsDetailsList[i].Id);    
                        }
                        else
                        {
                            string rowLabel = string.Format("{0}", j + 1);
                            ncell.Formula = GetFlowRecFormula(flowData, rowLabel, colLabel);
                        }

                        string formatter = flowData.FieldsDetailsList[i].format;
                        if (!string.IsNullOrEmpty(formatter))
                        {
                            formatter = ConvertToExcelFormat(formatter);
                            m_StyleHelper.SetCellStyleForFormatter(ncell, flowData.FieldsDetailsList[i].GetDataType(), formatter);    
                        }
                    }
                }
                if (formulasInFirstColumn)
                {
                    CellChanged = true;
                }

                return cellInfoRange;
            }
            catch(Exception e)
            {
                Logger.WriteException(e, "Error on export Flow");
                throw;
            }
            finally
            {
                Cursor = cur;
                ResumeUpdates();
            }
        }

        /// <summary>
        /// Drops the pipe sections as in SetCellStyleFromFieldInfo; formats that pass the rx check
        /// are mapped to a grouped number format, with the decimals taken from rx.D1: no digit
        /// gives "#,##0.00", 0 gives "#,##0", 3 gives "#,##0.000". Anything else is returned as
        /// cleaned.
        /// </summary>
        private string ConvertToExcelFormat(string fmt)
        {
            if (string.IsNullOrEmpty(fmt))
            {
                return fmt;
            }
            fmt = Regex.Replace(fmt, @"(\|[^;$]+)+", "");
            if (fmt != new rx(@"n(\d)?")._i())
            {
                return fmt;
            }

            string s = "#,##0";

            string one = rx.D1;
            int decimalFormat;
            if (string.IsNullOrEmpty(one) || !int.TryParse(one, out decimalFormat))
            {
                return s + ".00";
            }
            if (decimalFormat == 0)
            {
                return s;
            }

            s = s + ".";
            for (int i = 0; i < decimalFormat; i++)
            {
                s = s + "0";
            }
            return s;
        }

        /// <summary>
        /// Reads a property of the record by name, public or not, through reflection. A row outside
        /// the list gives an empty string, a missing property null.
        /// </summary>
        private object GetFlowRecValue(BondFlowDragData flowData, int row, string Flowfld)
        {
            object val = string.Empty;
            if (row < 0 || flowData.Flow.Count <= row)
            {
                return val;
            }
            
            BondIntegrateFlowRec FlowRec = flowData.Flow[row];

            PropertyInfo prop = FlowRec.GetType().GetProperty(Flowfld, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (prop == null)
            {
                return null;
            }

            val = prop.GetValue(FlowRec, null);
            return val;
        }

        
        /// <summary>
        /// Uses the symbol of the first item of the flow's cluster, or 0 without one: ACEFLOWF(SYM,
        /// 3, A1) for the third record and id cell A1.
        /// </summary>
        private string GetFlowRecFormula(BondFlowDragData flowData, string rowLabel, string Flowfld)
        {
            string sItem = "0";

            if (flowData.ItemCluster != null)
            {
                ItemList itms = flowData.ItemCluster.GetItems();
                if (itms.Count >= 1)
                    sItem = itms[0].Symbol;
            }
            return string.Format(@"ACEFLOWF({0}, {1}, {2})", sItem , rowLabel,  Flowfld);
        }
      

        /// <summary>
        /// Writes a jagged table from the drop cell, sized by the widest row. Strings go in as text
        /// and FieldInfo entries as ace formulas without captions; any other element type throws.
        /// Nothing happens on a locked sheet.
        /// </summary>
        public CellInfoRange DoDropObjectsTable(ref CellRange cellRange, object[][] table, Item item)
        {
            if (ProtectSheet)
            {
                return null;
            }

            SheetView sheet = FpSpread.ActiveSheet;

            int rowsdelta = table.Length;
            int colsNo = 0;
            for (int i = 0; i < table.Length; i++)
            {
                if (table[i].Length > colsNo)
                {
                    colsNo = table[i].Length;
                }
            }

            CellInfoRange cellInfoRange = null;
            try
            {
                SuspendUpdates();
                cellInfoRange = SetCellRangeInfo(ref cellRange, rowsdelta, colsNo);

                for (int rowdelta = 0; rowdelta < table.Length; rowdelta++)
                {
                    int row = cellRange.Row + rowdelta;
                    for (int coldelta = 0; coldelta < table[rowdelta].Length; coldelta++)
                    {
                        int col = cellRange.Column + coldelta;
                        object obj = table[rowdelta][coldelta];
                        if (obj is string)
                        {
                            sheet.SetText(row, col, (string)table[rowdelta][coldelta]);
                        }
                        else if (obj is FieldInfo)
                        {
                            AddAceFuncToSheet(sheet, row, col, item, (FieldInfo)obj, false);
                        }
                        else
                        {
                            throw new AceException("Cannot handle this type", obj.GetType());
                        }
                    }
                }
                CellChanged = true;
                return cellInfoRange;
            }
            catch
            {
                throw;
            }
            finally
            {
                ResumeUpdates();
            }
        }

        /// <summary>
        /// Adds the name and symbol fields only to a null or empty list; a list that already has
        /// fields is left as it is.
        /// </summary>
        private void AddDefaultFields(ref FieldInfoList aceColList)
        {
            if (aceColList == null)
            {
                aceColList = new FieldInfoList();
            }
            else if (aceColList.Count > 0)
            {
                return;
            }

            FieldInfo info = GetFieldInfo(NameFieldName);
            aceColList.Add(info);

            info = GetFieldInfo(SymbolFieldName);
            aceColList.Add(info);
        }

        /// <summary>
        /// Field symbols used as defaults: last for a single item, symbol for the symbol column,
        /// name for item names.
        /// </summary>
        private const string SingleItemDefaultField = "last";
        private const string SymbolFieldName = "symbol";
        private const string NameFieldName =  "name";        

        /// <summary>
        /// Negative coordinates are clamped to 0, the range is sized to the rows and columns asked
        /// for, and the sheet is grown to fit before the cell info for the range is built.
        /// </summary>
        private CellInfoRange SetCellRangeInfo(ref CellRange cellRange, int rowsNo, int colsNo)
        {
            SheetView sheet = FpSpread.ActiveSheet;

            cellRange = new CellRange(cellRange.Row < 0 ? 0 : cellRange.Row, cellRange.Column < 0 ? 0 : cellRange.Column, rowsNo, colsNo);

            RowClipInfoRange rowClipInfoRange = null;
            ColumnClipInfoRange colClipInfoRange = null;
            IncreaseSheet(sheet, cellRange);

            return CellInfoRange.FromCellRange(sheet, cellRange, ref rowClipInfoRange, ref colClipInfoRange);
        }

        /// <summary>
        /// Grows the sheet with headroom: 50 extra rows once the range touches the last row, 10
        /// extra columns when fewer than 3 spare columns remain. Example: 300 rows and a range from
        /// row 290 with 20 rows give 360 rows; 100 columns and a range from column 95 with 3
        /// columns give 108.
        /// </summary>
        private void IncreaseSheet(SheetView sheet, CellRange range)
        {
            if (sheet.RowCount <= range.Row + range.RowCount)
            {
                sheet.RowCount = range.Row + range.RowCount + 50;
            }

            if (sheet.ColumnCount < range.Column + range.ColumnCount + 3)
            {
                sheet.ColumnCount = range.Column + range.ColumnCount + 10;
            }
        }

        private int AddAceFuncToSheet(SheetView sheet, int row, int col, Item item, FieldInfo aceCol, bool addCaption)
        {
            return AddAceFuncToSheet(sheet, row, col, item, null, aceCol, addCaption);
        }

        /// <summary>
        /// Writes an optional caption formula and below it the value formula: a footer item gets
        /// the total formula for the cluster, anything else ace(item, field). Returns the value
        /// cell's row. Errors are shown to the user rather than thrown.
        /// </summary>
        private int AddAceFuncToSheet(SheetView sheet, int row, int col, Item item, Cluster cluster, FieldInfo aceCol, bool addCaption)
        {
            int irow = row;

            try
            {
                string name = aceCol.FullSymbol;

                if (addCaption)
                {
                    sheet.Cells[irow++, col].Formula = GetFieldCaptionFormula(name, false);
                }

                Cell tCell = sheet.Cells[irow, col];
                if (item != null && item is ItemFooter)
                {
                    tCell.Formula = GetAceStatFormula(item as ItemFooter, cluster, aceCol);
                }
                else
                {
                    tCell.Formula = GetAceFormula(item, name);
                }

                SetCellStyleFromFieldInfo(tCell, aceCol);
            }
            catch (Exception e)
            {
                MziGui.Application.ErrorMessage(Logger.WriteException(e), "SpreadSheet", "אירעה שגיאה ביצרת נוסחא");
            }
            return irow;
        }

        /// <summary>
        /// Add Symbol with no ace formuls to spread
        /// </summary>
        private int AddSymbolToSheet(SheetView sheet, int row, int col, Item item, FieldInfo aceCol, bool addCaption)
        {
            // With a field the field symbol is written as the value; without one the item's
            // symbol, with a name formula as caption.
            int irow = row;
            if (aceCol != null)
            {
                string name = aceCol.FullSymbol;

                if (addCaption)
                {
                    sheet.Cells[irow++, col].Formula = GetFieldCaptionFormula(name, false);
                }
                this.SetCellValue(irow, col, name);
            }
            else
            {
                if (addCaption)
                {
                    sheet.Cells[irow++, col].Formula = GetAceFormula(item, NameFieldName);
                }
                this.SetCellValue(irow, col, item.Symbol);
            }
            return irow;
        }

        private FieldInfo GetFieldInfo(string field)
        {
            return CoreClient.GetFieldInfo(field, "");
        }

        #region Persistence

        /// <summary>
        /// The symbol goes in unquoted and the field quoted: item ABC and field last give
        /// ace(ABC,"last"); without an item or symbol the result is ace("last").
        /// </summary>
        public string GetAceFormula(Item item, string fieldSymbol)
        {
            if (item == null || string.IsNullOrEmpty(item.Symbol))
            {
                return "ace(\"" + fieldSymbol + "\")";
            }

            return string.Format("ace({0},\"{1}\")", item.Symbol, fieldSymbol);
        }

        #endregion

        #region additional tools

        /// <summary>
        /// Spare rows for a dynamic list: 5 for up to 100 items, otherwise 5 % rounded, so 1000
        /// items give 50 and 150 items give 8.
        /// </summary>
        private int GetExtraItemsNo(int itemsCount)
        {
            if (itemsCount <= 100)
            {
                return 5;
            }
            return Convert.ToInt32(itemsCount * 0.05f);
        }
        #endregion
        #endregion



        public DoWorkEventHandler bw_DoWork { get; set; }

        /// <summary>
        /// Asks for a target name after checking that a new name does not detach active orders. The
        /// current file is offered when its folder exists and it is not a system file, otherwise
        /// the default folder; updates are suspended only while the dialog is open.
        /// </summary>
        public bool SaveAs()
        {
            if (!AllowSaveToChangeDofiOrderSource())
                return false;
            SuspendUpdates();
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.DefaultExt = ExcelUtil.DefaultExcelExtension;
            if (AllowOpenFarPointXml)
            {
                dlg.Filter = "Microsoft Excel (*.xls;*.xlsx;*.xlsm)|*.xls;*.xlsx;*.xlsm| Ace Xml (*.ace) | *.ace";
            }
            else
            {
                dlg.Filter = "Microsoft Excel (*.xls;*.xlsx;*.xlsm)|*.xls;*.xlsx;*.xlsm";
            }

            if (!string.IsNullOrEmpty(LoadedFileName) && !IsSysFile && Directory.Exists(Path.GetDirectoryName(LoadedFileName)))
            {
                dlg.FileName = LoadedFileName;
            }
            else
            {
                dlg.InitialDirectory = AceBase.ApplicationOptions.SpreadOptions.XlsFileFolder;
            }
            DialogResult res = dlg.ShowDialog();
            ResumeUpdates();
            if (res != DialogResult.OK)
                return false;
            return SaveToFile(dlg.FileName, true);
        }

        /// <summary>
        /// Refuses empty names and system paths; in silent mode a refusal is only logged, otherwise
        /// the user is told and sent to SaveAs. The file is written with the default skin, which is
        /// swapped back in finally. Success clears CellChanged.
        /// </summary>
        public virtual bool SaveToFile(string fileName, bool silentMode)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            if (AceFile.Instance.IsSysPath(fileName))
            {
                string message = "לא ניתן לשמור קובץ מערכת! שמור קובץ בשם אחר.";
                if (silentMode)
                {
                    Logger.WriteError(message);
                    return false;
                }
                AceMessageBox.Show("שמירת קובץ", message);
                return SaveAs();
            }

            try
            {
                m_StyleHelper.ClearTrash();
                m_StyleHelper.ApplyDefaultSkin(false);

                FRSpreadBase.SpreadFileType ftype = GetFileType(fileName);
                if (!base.SaveToFile(fileName, ftype))
                {
                    string mesg = string.Format("{0} ראה קובץ לוג. אין באפשרותך לשמור שינויים לקובץ.", fileName);
                    if (silentMode)
                    {
                        Logger.WriteError(mesg);
                    }
                    else
                    {
                        AceMessageBox.Show("שמירת קובץ", mesg);
                    }
                    return false;
                }
            }
            finally
            {
                m_StyleHelper.ApplyPrivateSkin();
                m_StyleHelper.ApplyDefaultStyleToEmptyProps();
            }

            CellChanged = false;
            m_SpreadCtrl.Refresh();
            return true;
        }

        public override bool LoadFromFile(string filename)
        {
            return LoadFromFile(filename, null);
        }

        public static bool AllowOpenFarPointXml = true;

        /// <summary>
        /// Loads from srcFile, or from a copy at destFile when one is given, overwriting that file.
        /// The watcher and the spread's change events are off during the load, so loading neither
        /// marks the sheet changed nor triggers a reload; the finally block restores them and
        /// clears CellChanged, also after a failure.
        /// </summary>
        private bool LoadFromFile(string srcFile, string destFile)
        {
            string localFile = null;
            try
            {
                if (m_FileWatcher != null)
                {
                    m_FileWatcher.EnableRaisingEvents = false;
                }

                localFile = srcFile;
                if (!string.IsNullOrEmpty(destFile))
                {
                    File.Copy(srcFile, destFile, true);
                    localFile = destFile;
                }
                    
                m_SpreadCtrl.UserUpdatedCell -= new CellsChangeEventHandler(m_SpreadCtrl_UserUpdatedCell);
                m_SpreadCtrl.ActiveSheetChanged -= M_SpreadCtrl_ActiveSheetChanged;

                var error = InternalLoadFromFile(localFile);

                if (!string.IsNullOrEmpty(error))
                {
                    Logger.WriteError("בעיה בפתיחת קובץ אקסל" + localFile + ": " + error);
                    AceMessageBox.Show("פתיחת קובץ אקסל", error);
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                string mesg = string.Format("Failed to load FRSpread from file '{0}'.", localFile);
                AceMessageBox.Show(this, "שגיאה בפתיחת קובץ אקסל", mesg);
                return false;
            }
            finally
            {
                CellChanged = false;
                m_SpreadCtrl.UserUpdatedCell += new CellsChangeEventHandler(m_SpreadCtrl_UserUpdatedCell);
                m_SpreadCtrl.ActiveSheetChanged += M_SpreadCtrl_ActiveSheetChanged;
                if (m_FileWatcher != null)
                {
                    m_FileWatcher.EnableRaisingEvents = true;
                }
            }
        }

        /// <summary>
        /// Checks a workbook before it is opened; true means go ahead with the possibly changed
        /// fileName. Unknown extensions pass unchecked. Files with errors, special formula types or
        /// macros lead to questions, backup copies or a conversion. After a successful conversion
        /// the converted copy is opened externally and false is returned, so the control does not
        /// load it.
        /// </summary>
        public static bool CheckExcelFile(ref string fileName)
        {
            if (!AceBase.ApplicationOptions.SpreadOptions.CheckExcelFileBeforeOpen)
            {
                return true; 
            }

            IAceExcelConvertor convertor = CreateConvertor(fileName);
            if (convertor == null)
            {
                return true;
            }

            ExcelFileProps xlProps;
            var res = convertor.CheckFile(fileName, out xlProps);
            if (res != null)
            {
                Logger.WriteError(res);
                var msgres = AceMessageBox.Show(AceMessageBoxButtons.YesNo, AceMessageBoxResult.No, "פתיחת קובץ", "?הקובץ מכיל שגיאות ויתכן שלא יפתח כראוי, האם לפתוח קובץ");
                return (msgres == AceMessageBoxResult.Yes);
            }

            // For files that are not of the normal type, a convertor whose Is2007 is false refuses
            // the file. When conversion is off the user may open anyway with a "-Bak" copy kept;
            // otherwise the user chooses between converting, keeping a copy, and cancelling.
            if (xlProps.Type != ExcelFileType.Normal)
            {
                if (!convertor.Is2007)
                {
                    string msg = "הקובץ הוא קובץ אקסל תקין,  מאחר והוא מכיל נוסחאות DDE, איננו יכולים לפתוח אותו.\n\nעל מנת להתגבר על בעיה זו, שמור אותו בפורמט אקסל 2007 ומעלה ונסה שנית.";
                    AceMessageBox.Show("פתיחת קובץ אקסל", msg);
                    return false;
                }

                if (!AceBase.ApplicationOptions.SpreadOptions.ConvertM2kFormulas)
                {
                    var msgres = AceMessageBox.Show(AceMessageBoxButtons.YesNo, AceMessageBoxResult.No, "האם לפתוח קובץ? ,הקובץ מכיל נוסחאות מגמה ישנות שלא ניתן לטעון", "פתיחת קובץ");
                    if (msgres == AceMessageBoxResult.No)
                    {
                        return false;
                    }
                    return SaveCopyOf(fileName, "-Bak", " :הקובץ כולל הנוסחאות נשמר עבורך בשם", "ממולץ לשמור את הקובץ בשם שונה,האם לפתוח קובץ?");
                }

                var msgres2 = AceMessageBox.Show(AceMessageBoxButtons.YesNoCancel, AceMessageBoxResult.Yes, "פתיחת קובץ", "הקובץ מכיל נוסחאות מגמה ישנות שלא ניתן לטעון. האם לנסות להמירם?");
                if (msgres2 == AceMessageBoxResult.Cancel)
                {
                    return false;
                }
                if (msgres2 == AceMessageBoxResult.No)
                {
                    return SaveCopyOf(fileName, "-Bak", " :הקובץ כולל הנוסחאות נשמר עבורך בשם", "ממולץ לשמור את הקובץ בשם שונה,האם לפתוח קובץ?");
                }
                Cursor oldCursor = Cursor.Current;
                Cursor.Current = Cursors.WaitCursor; 
                string convertXlsFile = AceFile.Instance.GetNewFileName(null, fileName, "-Ace");
                res = convertor.ConvertToAce(fileName, convertXlsFile);
                Cursor.Current = oldCursor;
                if (res != null)
                {
                    var msgres3 = AceMessageBox.Show(AceMessageBoxButtons.YesNo, AceMessageBoxResult.No, "פתיחת קובץ", ":ההמרה נכשלה\n" + res + "\n?האם לפתוח קובץ מקורי");
                    return msgres3 == AceMessageBoxResult.Yes;
                }
                // If the conversion reported no error but produced no file, the check falls
                // through and the original file is opened.
                if (File.Exists(convertXlsFile))
                {
                    fileName = convertXlsFile;
                    AceMessageBox.Show("פתיחת קובץ", "ההמרה הסתימה בהצלחה. נוצר קובץ חדש: " + fileName + Environment.NewLine + "לחץ על אישור לפתיחה בתוכנת אקסל");

                    try
                    {
                        StartExcel(fileName);
                    }
                    catch (Exception e)
                    {
                        Logger.WriteException(e, "Failed to launch excel file " + fileName);
                        AceMessageBox.Show("פתיחת קובץ באקסל", "הפעלת אקסל נכשלה");
                    }
                    return false;
                }
            }

            // Files with macros are opened, but a "-Bak" copy is saved first; a failed copy is
            // only logged.
            if (xlProps.Macro)
            {
                AceMessageBox.Show("פתיחת קובץ", "הקובץ מכיל מאקרו שאינו ניתן להפעלה.");
                string safeCopy = AceFile.Instance.GetNewFileName(null, fileName, "-Bak");

                if (string.IsNullOrEmpty(safeCopy) || !AceFile.Instance.TryCopyFile(null, fileName, safeCopy))
                {
                    Logger.WriteError("Failed to copy '{0}' to '{1}'", fileName, safeCopy);
                }
                else
                {
                    Logger.WriteInfo("Save a copy of '{0}' to '{1}'", fileName, safeCopy );
                }
            }

            return true;
        }

        /// <summary>
        /// .xls files get the xls convertor, .xlsx and .xlsm the newer one, case-insensitively; any
        /// other extension gets none.
        /// </summary>
        public static IAceExcelConvertor CreateConvertor(string fileName)
        {
            string ext = Path.GetExtension(fileName);
            IAceExcelConvertor convertor = null;
            if (string.Compare(ext, ".xls", true) == 0)
            {
                convertor = new AceXlsConvertor();
            }
            else if (Regex.IsMatch(ext, @"\.xls[xm]$", RegexOptions.IgnoreCase))
            {
                convertor = new AceXlsXConvertor();
            }
            else
            {
                return null;
            }
            return convertor;
        }

        /// <summary>
        /// Copies the file under a new name built with the given suffix. Success shows the copy's
        /// name and allows opening; a failed copy asks the user; no name at all gives false.
        /// </summary>
        private static bool SaveCopyOf(string fileName, string filePrefix, string mesgOk, string mesgBad)
        {
            string destFileName = AceFile.Instance.GetNewFileName(null, fileName, filePrefix);
            if (string.IsNullOrEmpty(destFileName))
            {
                return false;
            }

            if (!AceFile.Instance.TryCopyFile(null, fileName, destFileName))
            {
                var msgres = AceMessageBox.Show(AceMessageBoxButtons.YesNo, AceMessageBoxResult.No, "פתיחת קובץ", mesgBad);
                return (msgres == AceMessageBoxResult.Yes);
            }
            else
            {
                AceMessageBox.Show("פתיחת קובץ", mesgOk + destFileName);
                return true;
            }
        }


        #region external excel file worker

        /// <summary>
        /// Saves the sheet to a new temp workbook, opens it in the external program and watches it,
        /// so saving there reloads the sheet here. The extension follows the loaded file unless
        /// that file is of the FarPoint type. Any previous watcher is released first, so only the
        /// latest temp file is followed.
        /// </summary>
        private void InternalEditWithExcel()
        {

            if (!ExcelAddInUtil.ChechkAndInstallAddin())
            {
                return;
            }

            string tempDir = AceFile.Instance.GetTempExcelFolderName(null, true);
            if(tempDir == null)
            {
                AceMessageBox.Show("אקסל","לא ניתן לייצר קבצים");
                return;
            }

            string ext = ExcelUtil.DefaultExcelExtension;
            if (!string.IsNullOrEmpty(LoadedFileName) && GetFileType(LoadedFileName) != SpreadFileType.FarPoint)
            {
                ext = Path.GetExtension(LoadedFileName);
            }

            string tempFileName = GetTempExcelFileName(ext);
            SpreadFileType ftype = GetFileType(tempFileName);
            string tempExcelPath = Path.Combine(tempDir, tempFileName);
            try
            {
                if (m_FileWatcher != null)
                {
                    m_FileWatcher.EnableRaisingEvents = false;
                    m_FileWatcher.Changed -= FileWatcher_Changed;
                    m_FileWatcher.Renamed -= FileWatcher_Renamed;
                    m_FileWatcher.Dispose();
                    m_FileWatcher = null;
                }

                if (!SaveToTempExcel(tempExcelPath, ftype))
                {
                    AceMessageBox.Show("לא ניתן לערוך באקסל", "פועלת השמירה של הגיליון נכשלה -לפרטים ראה לוג. ");
                    return;
                }
                StartExcel(tempExcelPath);

                // The watcher covers only this file name in the temp folder; Renamed is watched
                // too.
                m_FileWatcher = new FileSystemWatcher(tempDir, tempFileName);
                m_FileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastAccess;
                m_FileWatcher.Renamed += new RenamedEventHandler(FileWatcher_Renamed);
                m_FileWatcher.Changed += FileWatcher_Changed;
                m_FileWatcher.EnableRaisingEvents = true;

            }
            catch(Exception e)
            {
                Logger.WriteException(e, "Launch Excel error");
                AceMessageBox.Show("לא ניתן לערוך באקסל", "לא ניתן להפעיל את ה Excel. ");

            }
        }


        /// <summary>
        /// Opens the file with its associated program through the shell and logs whether a process
        /// was started.
        /// </summary>
        private static void StartExcel(string fileName)
        {
            Process process = new Process();
            process.StartInfo.FileName = fileName;
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Mono's shell start runs no program for a data file: the desktop's opener gets it.
                process.StartInfo.FileName = "xdg-open";
                process.StartInfo.Arguments = "\"" + fileName + "\"";
            }
            process.StartInfo.UseShellExecute = true;
            process.StartInfo.RedirectStandardOutput = false;
            process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            if (process.Start())
            {
                Logger.WriteVerbose("Excel process started ok");
            }
            else
            {
                Logger.WriteVerbose("failed to launch Excel process");
            }
        }

        /// <summary>
        /// Name pattern Ace_dd_MM_yyyy_Created_HH_mm_ss followed by a dot and the given extension.
        /// </summary>
        protected string GetTempExcelFileName(string extension)
        {
            return string.Format("Ace_{0:dd_MM_yyyy}_Created_{0:HH_mm_ss}.{1}", DateTime.Now, extension);
        }

        /// <summary>
        /// The temp copy is written with the default skin, and the private skin is restored in
        /// finally.
        /// </summary>
        protected override bool SaveToTempExcel(string fileName, SpreadFileType ftype)
        {
            try
            {
                m_StyleHelper.ApplyDefaultSkin(true);
                return base.SaveToTempExcel(fileName, ftype);
            }
            finally
            {
                m_StyleHelper.ApplyPrivateSkin();
                m_StyleHelper.ApplyDefaultStyleToEmptyProps();
            }
        }

        /// <summary>
        /// Reloads an externally edited temp file. A regular workbook gets the edit copied over its
        /// own file before loading; with no file or an .ace sheet a temp copy is used, deleted
        /// afterwards and the file link cleared. Cell formatters of the previous styles are
        /// reapplied after the load.
        /// </summary>
        private void LoadFromExternalExcel(string extFile)
        {
            bool hebrew = this.Hebrew;
            string destFile = LoadedFileName;
            // An .ace sheet is edited outside as an Excel copy; the edit is saved back to the .ace, not copied over it.
            string aceFile = GetFileType(destFile) == SpreadFileType.FarPoint ? destFile : null;
            bool isTmpFile = string.IsNullOrEmpty(destFile) || aceFile != null;
            if (isTmpFile)
            {
                destFile = MakeTmpFilename(null);
            }
            // The style models are taken before the load so SetPrevFormatter can restore the
            // formatters the reload would lose.
            ISheetStyleModel[] prevModels = m_StyleHelper.GetStyleModels();

            LoadFromFile(extFile, destFile);

            m_StyleHelper.SetPrevFormatter(prevModels);

            if (isTmpFile)
            {
                try
                {
                    File.Delete(destFile);
                }
                catch (Exception e)
                {
                    Logger.WriteVerbose("Cannot delete excel temp file: {0} , {1}", destFile, e.Message);
                }
                LoadedFileName = null;
            }
            if (aceFile != null)
            {
                SaveToFile(aceFile, true);
            }
        }

        #region file watcher

        private void FileWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            StartLoadFromFile(e.FullPath);
        }

        private void FileWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            StartLoadFromFile(e.FullPath);
        }

        Timer m_LoadFromFileTimer = null;
        volatile bool m_OnFileWatcherChange = false;
        /// <summary>
        /// Moves to the UI thread when needed, ignores files other than the watched one, and
        /// debounces: the first event arms a 500 ms timer and later ones are dropped until the
        /// reload ends. A burst of change and rename events from one save in the external program
        /// thus causes one reload.
        /// </summary>
        private void StartLoadFromFile(string filename)
        {
            if (MziGui.Application.AceBar.InvokeRequired)
            {
                System.Action a = () => {StartLoadFromFile(filename);};
                MziGui.Application.AceBar.BeginInvoke(a);
                return;
            }

            if (m_FileWatcher != null)
            {
                if (m_FileWatcher.Filter != new rx(Path.GetFileName(filename))._i())
                {
                    return;
                }
            }

            if (m_LoadFromFileTimer == null)
            {
                m_LoadFromFileTimer = new Timer();
                m_LoadFromFileTimer.Interval = 500;
                m_LoadFromFileTimer.Enabled = false;
                m_LoadFromFileTimer.Tick += new EventHandler(m_LoadFromFileTimer_Tick);
            }

            // The flag is tested and set under a lock, so only one reload is pending at a time;
            // the timer tick clears it.
            lock (this)
            {
                if (m_OnFileWatcherChange)
                {
                    return;
                }
                m_OnFileWatcherChange = true;
            }
            m_LoadFromFileTimer.Tag = filename;
            m_LoadFromFileTimer.Start();
        }

        /// <summary>
        /// Runs on the UI thread; the flag is cleared in finally, so a failed reload does not block
        /// later changes.
        /// </summary>
        private void m_LoadFromFileTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                m_LoadFromFileTimer.Stop();
                string filename = m_LoadFromFileTimer.Tag as string;
                LoadFromExternalExcel(filename);
            }
            finally
            {
                lock (this)
                {
                    m_OnFileWatcherChange = false;
                }
            }
        }

        #endregion

        #endregion

        #region IMziControlWithChanges Members

        /// <summary>
        /// Unsaved-change flag. Setting true always marks the control Dirty, even when already set,
        /// while the caption is refreshed only when the value actually changes.
        /// </summary>
        bool m_CellChanged = false;
        public bool CellChanged
        {
            get
            {
                return m_CellChanged;
            }
            protected set
            {
                if (value)
                {
                    Dirty = true;
                }
                if (value == m_CellChanged)
                {
                    return;
                }
                m_CellChanged = value;
                OnCaptionChanged();
            }
        }

        #endregion

        #region Edit Stat

        public Lanralin.SpreadSheet.EditStat EditStat
        {
            get;
            set;
        }

        #endregion

        #region Def New Field
        /// <summary>
        /// Always null; DefineNewField passes that to the auditor.
        /// </summary>
        private string GetNameSpace()
        {
            return null;
        }

        /// <summary>
        /// Field definitions are refused for system files and when no auditor exists.
        /// </summary>
        public void DefineNewField()
        {
            if (IsSysFile)
            {
                AceMessageBox.Show("קןבץ מערכת", " לא ניתן להוסיף או לערוך שדות בקובץ מערכת");
                return;
            }

            if (m_SpreadPseudoAuditor == null)
            {
                AceMessageBox.Show("הגדרת שדות משתמש", " אין תמיכה בהגדרת שדות משתמש!");
                return;
            }
            m_SpreadPseudoAuditor.DefineNewField(GetNameSpace());
        }

        #endregion

        #region IWorkbook Members

        /// <summary>
        /// Wraps each sheet's data model in a new Worksheet object on every call; null when there
        /// are no sheets.
        /// </summary>
        public Lanralin.SpreadSheet.IWorksheet[] Sheets
        {
            get
            {
                if (FpSpread == null || FpSpread.Sheets == null || FpSpread.Sheets.Count == 0)
                    return null;
                Lanralin.SpreadSheet.Worksheet[] worksheets = new Lanralin.SpreadSheet.Worksheet[FpSpread.Sheets.Count];
                for (int i = 0; i < FpSpread.Sheets.Count; i++)
                    worksheets[i] = new Lanralin.SpreadSheet.Worksheet(this.FpSpread.Sheets[i].Models.Data);
                return worksheets;
            }
        }
        public SheetView ActiveSheet
        {
            get
            {
                return this.FpSpread.ActiveSheet;
            }
        }
        public Lanralin.SpreadSheet.IWorksheet ActiveSheetData
        {
            get { return new Lanralin.SpreadSheet.Worksheet(this.FpSpread.ActiveSheet.Models.Data); }
        }

        #endregion

        internal void RefreshCaption()
        {
            OnCaptionChanged();
        }

        /// <summary>
        /// Ends cell editing first. When the sheet has user-defined fields, the fields are saved to
        /// the core and no file is written, with a notice if a file is loaded; otherwise the loaded
        /// file is overwritten, or SaveAs runs when there is none.
        /// </summary>
        public void Save()
        {
            if (FpSpread.EditMode)
            {
                FpSpread.EditMode = false;
            }

            if (m_SpreadPseudoAuditor != null && m_SpreadPseudoAuditor.UserKind != null)
            {
                if (!string.IsNullOrEmpty(LoadedFileName))
                {
                    AceMessageBox.Show("קובץ הגדרת שדות", "הקובץ מכיל שדות משתמש ולכן שינויים לא ישמורו לקובץ.\r\n על מנת לשמור לדיסק לחץ על שמור בשם");
                }

                m_SpreadPseudoAuditor.SaveToCore();
                return;
            }

            if (!string.IsNullOrEmpty(LoadedFileName))
            {
                this.SaveToFile(LoadedFileName, false);
            }
            else
            {
                SaveAs();
            }
        }

        /// <summary>
        /// Carries the background fetch's error text inside the DataObject; ToString returns that
        /// text, which DoDropConstItemCluster shows in the drop cell.
        /// </summary>
        private class BackgroundWorkerError : CoreError
        {
            private string m_Error = "Error";
            public BackgroundWorkerError(string err)
            {
                m_Error = err;
            }

            public override string ToString()
            {
                return m_Error;
            }

        }
        
    }
 }
