/*
 * Provides a modal dialog that edits the format, alignment, font, protection, colors and borders
 * of the selected cells of the spread control's active sheet. On load it reads the selection's
 * shared style from the StyleHelper and fills the controls; a control whose property differs
 * across the selection is left empty, unselected or indeterminate. Each edit re-renders the active
 * cell's value through GetNewCellType into a sample label. On OK, SetNewStyleInfo clones the
 * shared style, writes only the properties whose controls hold a value, and hands the result back
 * to the StyleHelper together with the merge choice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.CellType;
using Lanralin;
using FarPoint.Win.Spread.Design;
using System.Drawing.Design;
using FarPoint.Win;
using Mzi;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Needs the SpreadControl constructor: the handlers read m_Sheet, m_StyleHelper and
    /// m_SpreadCtrl, which only that constructor assigns.
    /// </summary>
    public class FormatCellsDialog : Form
    {
        /// <summary>
        /// Owner of the sheet; supplies the StyleHelper, the active sheet, the RTL flag and the
        /// parent used for skinning.
        /// </summary>
        SpreadControl m_SpreadCtrl;
        SheetView m_Sheet;
        StyleHelper m_StyleHelper;
        /// <summary>
        /// Style shared by the current selection, or null. It is read by SetControls and
        /// GetNewCellType, its border is copied on OK, and it is refreshed after the border editor
        /// closes with OK.
        /// </summary>
        SharedStyleInfo m_CurrStyle;
        /// <summary>
        /// Text of the active cell at load; the sample label falls back to it when no cell type can
        /// be built or the cell has no value.
        /// </summary>
        string m_Text;
        /// <summary>
        /// Raw value of the active cell, formatted by the chosen cell type to produce the sample
        /// text.
        /// </summary>
        object m_Value;
        BorderEditor m_BorderEditor;


        /// <summary>
        /// Becomes true only at the end of the load handler. Until then SetSampleLabel does
        /// nothing, so the change events raised while SetControls selects items do not run
        /// formatting against half-filled controls.
        /// </summary>
        private bool m_Init;
        private System.ComponentModel.IContainer components = null;
        private TabControl tabControl1;
        private TabPage tabPage1;
        private TabPage tabPage3;
        private ListBox m_ListBoxCellType;
        private Label label1;
        private GroupBox groupBox1;
        private Label m_SampleLabel;
        private Panel panelNumber;
        private NumericUpDown m_NumDecimals;
        private Label label3;
        private ListBox m_NumTypeList;
        private Label label4;
        private CheckBox m_NumCommas;
        private Button buttonOK;
        private Button buttonCancel;
        private Panel panelTime;
        private Panel panelDate;
        private TabPage tabPage4;
        private Panel panelGeneral;
        private Label label2;
        private Panel panelCustom;
        private Label label13;
        private Label label14;
        private TextBox m_FormatString;
        private CheckBox m_MultiBy100;
        private ListBox m_TimesFmtList;
        private CheckBox m_ShowPlus;
        private Panel m_PanelTab1;
        private TabPage tabPage2;
        private GroupBox groupBox2;
        private CheckBox m_Span;
        private Label label8;
        private CheckBox m_Wrap;
        private ComboBox m_AlignHorizontal;
        private GroupBox groupBox3;
        private Label label9;
        private Label label10;
        private ComboBox m_AlignVertical;
        private Label label7;
        private Label label6;
        private GroupBox groupBox4;
        private Panel panel2;
        private CheckBox checkBox1;
        private Label label12;
        private CheckBox checkBox2;
        private ComboBox comboBox1;
        private GroupBox groupBox5;
        private Label label15;
        private Label label16;
        private ComboBox comboBox2;
        private Panel m_PanelTab2;
        private Panel m_PanelTab3;
        private FontPicker m_FontPicker;
        private Panel m_PanelTab4;
        private CheckBox m_Locked;
        private Label label11;
        private Panel panelText;
        private Label label5;
        private ListBox m_DatesFmtList;
        private ComboBox m_CbCustomTypes;
        private TabPage tabPage5;
        private Panel m_PanelTab5;
        private ColorPicker m_ForeColorPicker;
        private Label label18;
        private Label label17;
        private ColorPicker m_BackColorPicker;
        private Button btnBorder;
        private CheckBox m_TruncateZeroes;
        private Button m_ForeNoClear;
        private Button m_BackNoColor;
        private Label label19;
        private GroupBox groupBox6;
        private Label label21;
        private GroupBox groupBox8;
        private Label label20;
        private GroupBox groupBox7;
        private Button m_ResetFont;
        private Button m_ResetBorders;
        /// <summary>
        /// Builds the controls only; the dialog's logic needs the constructor that takes a
        /// SpreadControl.
        /// </summary>
        public FormatCellsDialog()
        {
            InitializeComponent();
        }

        public FormatCellsDialog(SpreadControl spreadCtrl)
        {
            m_SpreadCtrl = spreadCtrl;
            // Taken before InitializeComponent; the controls created there do not need it, but
            // every later step does.
            m_StyleHelper = m_SpreadCtrl.StyleHelper;

            InitializeComponent();

            m_Sheet = m_SpreadCtrl.FpSpread.ActiveSheet;
            // Created after InitializeComponent and shown modally by btnBorder_Click; it works on
            // the FpSpread directly rather than on this dialog's style copy.
            m_BorderEditor = new BorderEditor(m_SpreadCtrl.FpSpread);
            if (m_SpreadCtrl.Hebrew)
            {
                m_BorderEditor.RightToLeft = RightToLeft.Yes;
            }
            // Fills both format lists once per dialog; the argument strings select which group of
            // formats CellDateTimeFormatter returns.
            SetDateTimeList(m_DatesFmtList, CellDateTimeFormatter.GetAvailableFormatString("תאריך"));
            SetDateTimeList(m_TimesFmtList, CellDateTimeFormatter.GetAvailableFormatString("זמן"));
            SetSkin();
        }
        /// <summary>
        /// Binds a list box to pairs of (format string, today's date and time rendered with that
        /// format). The list shows the rendered sample, while SelectedValue returns the format
        /// string, which is what SetCellTypeControls selects by and GetNewCellType reads back.
        /// Rendering uses the current culture, so the shown text varies with the machine's
        /// settings.
        /// </summary>
        private void SetDateTimeList(ListBox lbox, string[] dtList)
        {
            List<KVPair<string, string>> kvList = new List<KVPair<string, string>>();

            for (int i = 0; i < dtList.Length; i++)
            {
                kvList.Add(new KVPair<string, string>(dtList[i], DateTime.Now.ToString(dtList[i])));
            }

            lbox.DataSource = kvList;
            lbox.ValueMember = "Key";
            lbox.DisplayMember = "Value";
        }
        private void FormatCellsDialog_Load(object sender, EventArgs e)
        {
            // All six category panels occupy the same area; they start hidden and
            // listBoxCellType_SelectedIndexChanged shows one.
            panelGeneral.Visible = panelCustom.Visible = panelNumber.Visible = panelDate.Visible = panelTime.Visible = panelText.Visible = false;

            Cell cell = m_Sheet.ActiveCell;
            // With no active cell, nothing is filled and m_Init stays false, so the sample label
            // never updates for the rest of the dialog's life.
            if (cell != null)
            {
                // Update sample label
                m_SampleLabel.Text = m_Text = cell.Text;
                m_Value = cell.Value;

                SetControls();

                m_Init = true;
                // Passing true makes GetNewCellType return the cell's existing type unchanged, so
                // the first sample shows the current formatting rather than one rebuilt from the
                // controls.
                SetSampleLabel(true);
            }
        }
        /// <summary>
        /// Resets every control to its "no common value" state, then fills in only the properties
        /// the selection shares. SetNewStyleInfo depends on that convention: an empty color, a null
        /// font, an unselected combo or an indeterminate check box leaves the property untouched on
        /// OK.
        /// </summary>
        private void SetControls()
        {
            // The returned span is 1 when the selection is merged, 0 when it is not, and negative
            // when it is mixed; only 0 and 1 set the check box.
            int span = m_StyleHelper.GetSelectedSharedStyle(out m_CurrStyle);

            SetCellTypeControls();

            m_AlignHorizontal.SelectedIndex = m_AlignVertical.SelectedIndex = -1;
            m_Locked.CheckState = CheckState.Indeterminate;
            m_BackColorPicker.Value = m_ForeColorPicker.Value = Color.Empty;
            m_FontPicker.Value = null;

            m_Span.CheckState = CheckState.Indeterminate;
            if (span >= 0)
                m_Span.CheckState = span == 1 ? CheckState.Checked : CheckState.Unchecked;
            
            // No shared style: the controls stay in their cleared state, so OK writes nothing for
            // them unless the user sets them.
            if (m_CurrStyle == null)
                return;

            if (m_CurrStyle == null || m_CurrStyle.IsSharedHorizontalAlignment)
                m_AlignHorizontal.SelectedItem = m_CurrStyle.HorizontalAlignment.ToString();

            if (m_CurrStyle == null || m_CurrStyle.IsSharedVerticalAlignment)
                m_AlignVertical.SelectedItem = m_CurrStyle.VerticalAlignment.ToString();

            if (m_CurrStyle == null || m_CurrStyle.IsSharedLocked)
                m_Locked.CheckState = m_CurrStyle.Locked ? CheckState.Checked : CheckState.Unchecked;

            if (m_CurrStyle == null || m_CurrStyle.IsSharedFont)
                m_FontPicker.Value = m_CurrStyle.Font;

            if (m_CurrStyle == null || m_CurrStyle.IsSharedForeColor)
            {
                Color c = m_CurrStyle.ForeColor;
                // An empty color on a shared style is shown as Transparent, because an empty
                // picker value is reserved for "differs across the selection" and would be skipped
                // on OK.
                if (c.IsEmpty)
                    m_ForeColorPicker.Value = Color.Transparent;
                else
                    m_ForeColorPicker.Value = m_CurrStyle.ForeColor;
            }

            if (m_CurrStyle == null || m_CurrStyle.IsSharedBackColor)
            {
                Color c = m_CurrStyle.BackColor;
                if (c.IsEmpty)
                    m_BackColorPicker.Value = Color.Transparent;
                else
                    m_BackColorPicker.Value = m_CurrStyle.BackColor;
            }

        }
        /// <summary>
        /// Chooses the category and its sub-controls from the shared cell type. A GenericCellType
        /// is used as is, and any other EditBaseCellType is wrapped in one. Any other cell type, or
        /// none, leaves the category unselected and wrap indeterminate.
        /// </summary>
        private void SetCellTypeControls()
        {
            m_Wrap.CheckState = CheckState.Indeterminate;

            if (m_CurrStyle == null || !m_CurrStyle.IsCellTypeSet())
                return;

            GenericCellType cellType = null;
            if (m_CurrStyle.CellType is GenericCellType)
                cellType = m_CurrStyle.CellType as GenericCellType;
            else if (m_CurrStyle.CellType is EditBaseCellType)
                                cellType = new GenericCellType(m_CurrStyle.CellType as EditBaseCellType);
            else return;

            CellDataType cdt = cellType.DataFmtType;

            switch (cdt)
            {
                // Number and percent both parse the stored format string into a formatter and
                // share SetNumericCommon for decimals, grouping, plus sign, zero truncation and
                // negative style.
                case CellDataType.Number:
                    m_ListBoxCellType.SelectedItem = "מספר";
                    CellNumberFormatter nf1 = CellNumberFormatter.Parse(cellType.FormatString, cellType.NumberFormat);
                    SetNumericCommon(cellType, nf1);
                    break;
                case CellDataType.Percent:
                    m_ListBoxCellType.SelectedItem = "אחוזים";
                    CellNumberFormatter nf2 = CellNumberFormatter.Parse(cellType.FormatString, cellType.NumberFormat);

                    CellPercentFormatter pf2 = nf2 as CellPercentFormatter;
                    // A percent type whose format string does not parse to a percent formatter is
                    // shown under the number category, though its numeric settings are still
                    // loaded.
                    if (pf2 != null)
                        m_MultiBy100.Checked = pf2.MultiplyBy100;
                    else
                        m_ListBoxCellType.SelectedItem = "מספר";
                    SetNumericCommon(cellType, nf2);
                    break;
                case CellDataType.DateTime:
                    CellDateTimeFormatter df = CellDateTimeFormatter.Parse(cellType.FormatString);
                    // Time-only formats go to the time list and date or date-and-time formats to
                    // the date list. Unknown or user-defined formats open the custom panel with
                    // its second type choice, and the format string goes into the text box.
                    switch (df.Mode)
                    {
                        case DateTimeMode.OnlyTime:
                            m_ListBoxCellType.SelectedItem = "זמן";
                            m_TimesFmtList.SelectedValue = df.GetFormatString();
                            break;
                        case DateTimeMode.OnlyDate:
                        case DateTimeMode.Both:
                            m_ListBoxCellType.SelectedItem = "תאריך";
                            m_DatesFmtList.SelectedValue = df.GetFormatString(); ;
                            break;
                        case DateTimeMode.Unknown:
                        case DateTimeMode.UserDefine:
                            m_FormatString.Text = df.GetFormatString();
                            m_ListBoxCellType.SelectedItem = "אישי";
                            m_CbCustomTypes.SelectedItem = "תאריך וזמן";
                            break;
                        default:
                            throw new AceException("Unknow datetime mode " + df.Mode);
                    }
                    break;
                case CellDataType.String:
                    m_ListBoxCellType.SelectedItem = "טקסט";
                    break;
                // Any other data type is general, unless it carries a format string; then the
                // string goes to the custom panel.
                default:
                    m_ListBoxCellType.SelectedItem = "כללי";
                    string fs = cellType.FormatString;
                    if (!string.IsNullOrEmpty(fs))
                    {
                        m_FormatString.Text = fs;
                        m_ListBoxCellType.SelectedItem = "אישי";
                    }
                    break;
            }
            // Wrap is set only when a cell type was read; otherwise it stays indeterminate and
            // GetNewCellType leaves WordWrap alone.
            m_Wrap.CheckState = cellType.WordWrap ? CheckState.Checked : CheckState.Unchecked;
        }
        /// <summary>
        /// Loads the numeric controls from a parsed formatter. The negative-number list index
        /// encodes two flags: +2 for red and +1 for parentheses. For example, red with parentheses
        /// gives 3, the fourth entry; GetNewCellType decodes the index back the same way.
        /// </summary>
        private void SetNumericCommon(GenericCellType cellType, CellNumberFormatter nf)
        {
            m_NumCommas.Checked = nf.GroupThousands;
            m_NumDecimals.Value = nf.DecimalPlaces;
            m_ShowPlus.Checked = nf.ShowPlus;
            m_TruncateZeroes.Checked = nf.TruncateZeroes;

            int ind = 0;
            if (cellType.NegativeRed)
                ind += 2;
            if (nf.UseParenthesisForNegative)
                ind++;

            m_NumTypeList.SelectedIndex = ind;
        }

        /// <summary>
        /// Shows the one panel for the chosen category. The percent-only check box lives on the
        /// shared number panel, so it is hidden for plain numbers.
        /// </summary>
        private void listBoxCellType_SelectedIndexChanged(object sender, EventArgs e)
        {
            panelGeneral.Visible = panelCustom.Visible = panelNumber.Visible = panelDate.Visible = panelTime.Visible = panelText.Visible = false;

            // Fires only on a user or code selection, so SelectedItem is not null here.
            string s = m_ListBoxCellType.SelectedItem.ToString();
            switch (s)
            {
                case "כללי": panelGeneral.Visible = true; break;
                case "אישי": panelCustom.Visible = true; break;
                case "זמן": panelTime.Visible = true; break;
                case "תאריך": panelDate.Visible = true; break;
                case "מספר":
                case "אחוזים":
                    m_MultiBy100.Visible = (s == "אחוזים");

                    panelNumber.Visible = true;
                    break;
                case "טקסט": panelText.Visible = true; break;
            }

            // Refreshes the sample with the cell type rebuilt from the controls for the new
            // category.
            SetSampleLabel(false);
        }

        /// <summary>
        /// The button's DialogResult is OK, so the form closes after this handler returns.
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            StyleInfo style = SetNewStyleInfo();

            if (style == null)
                return;

            // -1 is passed when merge is indeterminate; otherwise true becomes 1 and false becomes
            // 0.
            int span = -1;
            if (m_Span.CheckState != CheckState.Indeterminate)
                span = Convert.ToInt32(m_Span.Checked);

            m_StyleHelper.SetSelectedStyle(style, span);
            // Repaints so the new style appears at once.
            m_SpreadCtrl.FpSpread.Refresh();

            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Builds the cell type the controls describe, starting from a copy of the shared
        /// EditBaseCellType when there is one, so properties not set here keep their current
        /// values. It returns null when no category is selected, or when the date or time format
        /// string is empty. With useCurrent it returns that starting copy untouched, which shows
        /// the existing format after load.
        /// </summary>
        private GenericCellType GetNewCellType(bool useCurrent)
        {
            if (m_ListBoxCellType.SelectedItem == null)
                return null;

            string s = m_ListBoxCellType.SelectedItem.ToString();
            EditBaseCellType oldType = null;

            if (m_CurrStyle != null && m_CurrStyle.CellType is EditBaseCellType)
                oldType = m_CurrStyle.CellType as EditBaseCellType;

            GenericCellType cellType = new GenericCellType(oldType);

            if (useCurrent)
                return cellType;

            switch (s)
            {
                case "תאריך":
                case "זמן":
                    string fmtString = null;
                    // SelectedValue is the format-string key bound by SetDateTimeList, not the
                    // displayed sample.
                    if (s == "תאריך")
                        fmtString = m_DatesFmtList.SelectedValue.ToString();
                    else
                        fmtString = m_TimesFmtList.SelectedValue.ToString();
                    if (string.IsNullOrEmpty(fmtString))
                        return null;

                    cellType.DataFmtType = CellDataType.DateTime;
                    cellType.FormatString = fmtString;
                    cellType.IsDateFormat = true;
                    break;
                case "מספר":
                case "אחוזים":
                    CellNumberFormatter nf = null;
                    // Percent uses a percent formatter so that the multiply-by-100 choice is
                    // carried into the format string; number uses the plain formatter.
                    if (s == "אחוזים")
                    {
                        cellType.DataFmtType = CellDataType.Percent;
                        CellPercentFormatter pf = new CellPercentFormatter();
                        pf.MultiplyBy100 = m_MultiBy100.Checked;
                        nf = pf;
                    }
                    else
                    {
                        cellType.DataFmtType = CellDataType.Number;
                        nf = new CellNumberFormatter();
                    }

                    nf.GroupThousands = m_NumCommas.Checked;
                    nf.ShowPlus = m_ShowPlus.Checked;
                    nf.TruncateZeroes = m_TruncateZeroes.Checked;
                    nf.DecimalPlaces = Convert.ToInt32(m_NumDecimals.Value);

                    int index = m_NumTypeList.SelectedIndex;
                    // Decodes the list index from SetNumericCommon: 1 and 3 use parentheses, 2 and
                    // 3 are red. With no selection (-1), negatives get neither.
                    nf.UseParenthesisForNegative = (index == 1 || index == 3);

                    // The formatter settings reach the cell only through this format string; the
                    // red flag is kept on the cell type separately.
                    cellType.FormatString = nf.GetFormatString();
                    cellType.NegativeRed = (index >= 2);

                    break;
                case "אישי":
                    string s2 = m_FormatString.Text.Trim();
                    // A blank custom string becomes null, which means no format string at all
                    // rather than an empty one.
                    if (s2 == string.Empty)
                        s2 = null;
                    // The second custom type choice marks the format as a date format; any other
                    // choice leaves the data type unknown, and the string applies as is.
                    if (m_CbCustomTypes.SelectedItem.ToString() == "תאריך וזמן")
                    {
                        cellType.DataFmtType = CellDataType.DateTime;
                        cellType.IsDateFormat = true;
                    }
                    else
                        cellType.DataFmtType = CellDataType.Unknown;

                    cellType.FormatString = s2;
                    break;
                case "טקסט":
                    cellType.DataFmtType = CellDataType.String;
                    // "@" is the text format; values are shown as entered.
                    cellType.FormatString = "@";
                    break;
                default:
                    cellType.DataFmtType = CellDataType.Unknown;
                    cellType.FormatString = null;
                    break;
            }

            // An indeterminate wrap box keeps whatever WordWrap the starting cell type had.
            if (m_Wrap.CheckState != CheckState.Indeterminate)
                cellType.WordWrap = m_Wrap.Checked;

            return cellType;
        }

        private StyleInfo SetNewStyleInfo()
        {
            GeneralCellType cellType = GetNewCellType(false);
            // Works on a clone, so the current style is not altered until SetSelectedStyle applies
            // the result; with no shared style it starts from one that shares nothing. Each
            // property below is written and marked shared only when its control holds a value.
            SharedStyleInfo style = m_CurrStyle != null ? m_CurrStyle.Clone() as SharedStyleInfo : new SharedStyleInfo();

            if (cellType != null)
            {
                style.CellType = cellType;
                style.IsSharedCellType = true;
            }
            if (m_AlignHorizontal.SelectedItem != null)
            {
                style.HorizontalAlignment = (CellHorizontalAlignment)Enum.Parse(style.HorizontalAlignment.GetType(), m_AlignHorizontal.SelectedItem.ToString());
                style.IsSharedHorizontalAlignment = true;
            }
            if (m_AlignVertical.SelectedItem != null)
            {
                style.VerticalAlignment = (CellVerticalAlignment)Enum.Parse(style.VerticalAlignment.GetType(), m_AlignVertical.SelectedItem.ToString());
                style.IsSharedVerticalAlignment = true;
            }

            // Empty means the selection had no common color and the user did not choose one, so
            // the property is left untouched. Transparent, set by the "no color" buttons, is
            // written like any other color.
            if (!m_ForeColorPicker.Value.IsEmpty)
            {
                if (m_ForeColorPicker.Value == Color.Transparent)
                    style.ForeColor = Color.Transparent;
                else
                    style.ForeColor = m_ForeColorPicker.Value;

                style.IsSharedForeColor = true;
            }

            if (!m_BackColorPicker.Value.IsEmpty)
            {
                if (m_BackColorPicker.Value == Color.Transparent)
                    style.BackColor = Color.Transparent;
                else
                    style.BackColor = m_BackColorPicker.Value;
                style.IsSharedBackColor = true;
            }

            if (m_FontPicker.Value != null)
            {
                style.Font = m_FontPicker.Value;
                style.IsSharedFont = true;
            }
            else
                style.ResetFont();

            if (m_Locked.CheckState != CheckState.Indeterminate)
            {
                style.Locked = m_Locked.Checked;
                style.IsSharedLocked = true;
            }

            // Borders are not edited in this dialog's controls; the current shared border,
            // possibly refreshed after the border editor, is carried over.
            if (m_CurrStyle != null && m_CurrStyle.Border != null)
            {
                style.Border = m_CurrStyle.Border;
                style.IsSharedBorder = true;
            }
            return style;
        }
        /// <summary>
        /// Formats m_Value with the cell type from GetNewCellType and shows the result. It falls
        /// back to the cell's original text when there is no value or no cell type can be built,
        /// for example when no category is selected.
        /// </summary>
        private void SetSampleLabel(bool afterLoad)
        {
            if (!m_Init)
                return;

            GenericCellType cellType = GetNewCellType(afterLoad);

            if (cellType == null || m_Value == null)
            {
                m_SampleLabel.Text = m_Text;
                return;
            }

            m_SampleLabel.Text = cellType.Format(m_Value);
        }

        private void m_NumDecimals_ValueChanged(object sender, EventArgs e)
        {
            SetSampleLabel(false);
        }

        private void m_NumCommas_CheckedChanged(object sender, EventArgs e)
        {
            SetSampleLabel(false);
        }

        private void m_PercentDecimals_ValueChanged(object sender, EventArgs e)
        {
            SetSampleLabel(false);
        }

        private void m_FormatString_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            
        }

        /// <summary>
        /// On a protected sheet, checking locked disables the formatting tabs. The protection tab
        /// stays enabled while those tabs are enabled or a shared style exists, so the box can be
        /// unchecked again.
        /// </summary>
        private void m_Locked_CheckedChanged(object sender, EventArgs e)
        {
            m_PanelTab3.Enabled = m_PanelTab5.Enabled = m_PanelTab2.Enabled = m_PanelTab1.Enabled = !m_Sheet.Protect || !m_Locked.Checked;
            m_PanelTab4.Enabled = m_PanelTab1.Enabled || m_CurrStyle != null;

            tabControl1.TabIndex = m_PanelTab1.Enabled ? 3 : 0;
        }

        private void m_CbCustomTypes_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetSampleLabel(false);
        }

        private void m_FormatString_TextChanged(object sender, EventArgs e)
        {
            SetSampleLabel(false);
        }

        private void m_DatesFmtList_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetSampleLabel(false);
        }

        private void m_MultiBy100_CheckedChanged(object sender, EventArgs e)
        {
            SetSampleLabel(false);
        }

        private void m_NumTypeList_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetSampleLabel(false);
        }

        private void m_ShowPlus_CheckedChanged(object sender, EventArgs e)
        {
            SetSampleLabel(false);
        }

        private void m_TruncateZeroes_CheckedChanged(object sender, EventArgs e)
        {
            SetSampleLabel(false);
        }

        private void m_TimesFmtList_SelectedIndexChanged(object sender, EventArgs e)
        {
            SetSampleLabel(false);
        }

        /// <summary>
        /// The editor applies borders itself; after OK the shared style is read again, so the new
        /// border is the one SetNewStyleInfo copies.
        /// </summary>
        private void btnBorder_Click(object sender, EventArgs e)
        {
            if (m_BorderEditor == null)
                return;

            if (m_BorderEditor.ShowDialog() != DialogResult.OK)
                return;

            m_CurrStyle = m_StyleHelper.GetSelectedSharedStyle();
        }

        /// <summary>
        /// Sets Transparent rather than Empty, so OK writes "no color" instead of skipping the fore
        /// color.
        /// </summary>
        private void m_ForeColorClear_Click(object sender, EventArgs e)
        {
            m_ForeColorPicker.Value = Color.Transparent;
        }

        private void m_BackColorClear_Click(object sender, EventArgs e)
        {
            m_BackColorPicker.Value = Color.Transparent;
        }

        /// <summary>
        /// Skins the dialog only when the spread control sits inside an AceControlBase, using the
        /// draw style registered under this type's name. The pickers are then resized to their
        /// preferred size.
        /// </summary>
        private void SetSkin()
        {
            AceControlBase ACon = m_SpreadCtrl.Parent as AceControlBase;
            if (ACon == null)
                return;
            DrawStyle ds = ACon.GetDrawStyle(GetType().Name);
            DrawStyle.ApplyDrawStyle(this, ds);
            this.m_FontPicker.Size = this.m_FontPicker.PreferredSize;
            this.m_ForeColorPicker.Size = this.m_ForeColorPicker.PreferredSize;
            this.m_BackColorPicker.Size = this.m_BackColorPicker.PreferredSize;
        }

        /// <summary>
        /// A null font makes SetNewStyleInfo call ResetFont on the new style.
        /// </summary>
        private void m_ResetFont_Click(object sender, EventArgs e)
        {
            m_FontPicker.Value = null;
        }

        /// <summary>
        /// Clears the border on the shared style itself; SetNewStyleInfo later copies that style's
        /// border, if it still has one.
        /// </summary>
        private void m_ResetBorders_Click(object sender, EventArgs e)
        {
            if (m_CurrStyle != null)
                m_CurrStyle.ResetBorder();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out five tab pages, each filled by a docked panel (m_PanelTab1 to m_PanelTab5)
        /// whose Enabled state m_Locked_CheckedChanged toggles. The six category panels share one
        /// location and size. Start values such as two decimals, a checked multiply box and
        /// Transparent pickers are overwritten by SetControls when an active cell exists.
        /// </summary>
        private void InitializeComponent()
        {
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.m_PanelTab1 = new System.Windows.Forms.Panel();
            this.panelNumber = new System.Windows.Forms.Panel();
            this.m_TruncateZeroes = new System.Windows.Forms.CheckBox();
            this.m_ShowPlus = new System.Windows.Forms.CheckBox();
            this.m_MultiBy100 = new System.Windows.Forms.CheckBox();
            this.m_NumTypeList = new System.Windows.Forms.ListBox();
            this.label4 = new System.Windows.Forms.Label();
            this.m_NumCommas = new System.Windows.Forms.CheckBox();
            this.m_NumDecimals = new System.Windows.Forms.NumericUpDown();
            this.label3 = new System.Windows.Forms.Label();
            this.panelText = new System.Windows.Forms.Panel();
            this.label5 = new System.Windows.Forms.Label();
            this.panelGeneral = new System.Windows.Forms.Panel();
            this.label2 = new System.Windows.Forms.Label();
            this.panelDate = new System.Windows.Forms.Panel();
            this.m_DatesFmtList = new System.Windows.Forms.ListBox();
            this.panelCustom = new System.Windows.Forms.Panel();
            this.m_CbCustomTypes = new System.Windows.Forms.ComboBox();
            this.m_FormatString = new System.Windows.Forms.TextBox();
            this.label13 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.panelTime = new System.Windows.Forms.Panel();
            this.m_TimesFmtList = new System.Windows.Forms.ListBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.m_SampleLabel = new System.Windows.Forms.Label();
            this.m_ListBoxCellType = new System.Windows.Forms.ListBox();
            this.label1 = new System.Windows.Forms.Label();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.m_PanelTab3 = new System.Windows.Forms.Panel();
            this.m_ResetFont = new System.Windows.Forms.Button();
            this.label19 = new System.Windows.Forms.Label();
            this.groupBox6 = new System.Windows.Forms.GroupBox();
            this.m_FontPicker = new FontPicker();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.m_PanelTab2 = new System.Windows.Forms.Panel();
            this.m_Span = new System.Windows.Forms.CheckBox();
            this.label8 = new System.Windows.Forms.Label();
            this.m_Wrap = new System.Windows.Forms.CheckBox();
            this.m_AlignHorizontal = new System.Windows.Forms.ComboBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.label9 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.m_AlignVertical = new System.Windows.Forms.ComboBox();
            this.label7 = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.tabPage4 = new System.Windows.Forms.TabPage();
            this.m_PanelTab4 = new System.Windows.Forms.Panel();
            this.m_Locked = new System.Windows.Forms.CheckBox();
            this.label11 = new System.Windows.Forms.Label();
            this.tabPage5 = new System.Windows.Forms.TabPage();
            this.m_PanelTab5 = new System.Windows.Forms.Panel();
            this.m_ResetBorders = new System.Windows.Forms.Button();
            this.label21 = new System.Windows.Forms.Label();
            this.groupBox8 = new System.Windows.Forms.GroupBox();
            this.label20 = new System.Windows.Forms.Label();
            this.groupBox7 = new System.Windows.Forms.GroupBox();
            this.m_BackNoColor = new System.Windows.Forms.Button();
            this.m_ForeNoClear = new System.Windows.Forms.Button();
            this.btnBorder = new System.Windows.Forms.Button();
            this.label18 = new System.Windows.Forms.Label();
            this.label17 = new System.Windows.Forms.Label();
            this.m_BackColorPicker = new ColorPicker();
            this.m_ForeColorPicker = new ColorPicker();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.label6 = new System.Windows.Forms.Label();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.label12 = new System.Windows.Forms.Label();
            this.checkBox2 = new System.Windows.Forms.CheckBox();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.groupBox5 = new System.Windows.Forms.GroupBox();
            this.label15 = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.comboBox2 = new System.Windows.Forms.ComboBox();
            this.tabControl1.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.m_PanelTab1.SuspendLayout();
            this.panelNumber.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_NumDecimals)).BeginInit();
            this.panelText.SuspendLayout();
            this.panelGeneral.SuspendLayout();
            this.panelDate.SuspendLayout();
            this.panelCustom.SuspendLayout();
            this.panelTime.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.m_PanelTab3.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.m_PanelTab2.SuspendLayout();
            this.tabPage4.SuspendLayout();
            this.m_PanelTab4.SuspendLayout();
            this.tabPage5.SuspendLayout();
            this.m_PanelTab5.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabPage1);
            this.tabControl1.Controls.Add(this.tabPage3);
            this.tabControl1.Controls.Add(this.tabPage2);
            this.tabControl1.Controls.Add(this.tabPage4);
            this.tabControl1.Controls.Add(this.tabPage5);
            this.tabControl1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(177)));
            this.tabControl1.ItemSize = new System.Drawing.Size(43, 18);
            this.tabControl1.Location = new System.Drawing.Point(5, 5);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.tabControl1.RightToLeftLayout = true;
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(383, 301);
            this.tabControl1.TabIndex = 0;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.m_PanelTab1);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(375, 275);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "מספר";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // m_PanelTab1
            // 
            this.m_PanelTab1.Controls.Add(this.panelNumber);
            this.m_PanelTab1.Controls.Add(this.panelText);
            this.m_PanelTab1.Controls.Add(this.panelGeneral);
            this.m_PanelTab1.Controls.Add(this.panelDate);
            this.m_PanelTab1.Controls.Add(this.panelCustom);
            this.m_PanelTab1.Controls.Add(this.panelTime);
            this.m_PanelTab1.Controls.Add(this.groupBox1);
            this.m_PanelTab1.Controls.Add(this.m_ListBoxCellType);
            this.m_PanelTab1.Controls.Add(this.label1);
            this.m_PanelTab1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_PanelTab1.Location = new System.Drawing.Point(3, 3);
            this.m_PanelTab1.Name = "m_PanelTab1";
            this.m_PanelTab1.Size = new System.Drawing.Size(369, 269);
            this.m_PanelTab1.TabIndex = 13;
            // 
            // panelNumber
            // 
            this.panelNumber.Controls.Add(this.m_TruncateZeroes);
            this.panelNumber.Controls.Add(this.m_ShowPlus);
            this.panelNumber.Controls.Add(this.m_MultiBy100);
            this.panelNumber.Controls.Add(this.m_NumTypeList);
            this.panelNumber.Controls.Add(this.label4);
            this.panelNumber.Controls.Add(this.m_NumCommas);
            this.panelNumber.Controls.Add(this.m_NumDecimals);
            this.panelNumber.Controls.Add(this.label3);
            this.panelNumber.Location = new System.Drawing.Point(13, 47);
            this.panelNumber.Name = "panelNumber";
            this.panelNumber.Size = new System.Drawing.Size(210, 210);
            this.panelNumber.TabIndex = 5;
            // 
            // m_TruncateZeroes
            // 
            this.m_TruncateZeroes.AutoSize = true;
            this.m_TruncateZeroes.Location = new System.Drawing.Point(106, 75);
            this.m_TruncateZeroes.Name = "m_TruncateZeroes";
            this.m_TruncateZeroes.Size = new System.Drawing.Size(91, 17);
            this.m_TruncateZeroes.TabIndex = 7;
            this.m_TruncateZeroes.Text = "חתוך אפסים";
            this.m_TruncateZeroes.UseVisualStyleBackColor = true;
            this.m_TruncateZeroes.CheckedChanged += new System.EventHandler(this.m_TruncateZeroes_CheckedChanged);
            // 
            // m_ShowPlus
            // 
            this.m_ShowPlus.AutoSize = true;
            this.m_ShowPlus.Location = new System.Drawing.Point(84, 54);
            this.m_ShowPlus.Name = "m_ShowPlus";
            this.m_ShowPlus.Size = new System.Drawing.Size(113, 17);
            this.m_ShowPlus.TabIndex = 6;
            this.m_ShowPlus.Text = "הראה סימן פלוס";
            this.m_ShowPlus.UseVisualStyleBackColor = true;
            this.m_ShowPlus.CheckedChanged += new System.EventHandler(this.m_ShowPlus_CheckedChanged);
            // 
            // m_MultiBy100
            // 
            this.m_MultiBy100.AutoSize = true;
            this.m_MultiBy100.Checked = true;
            this.m_MultiBy100.CheckState = System.Windows.Forms.CheckState.Checked;
            this.m_MultiBy100.Location = new System.Drawing.Point(111, 178);
            this.m_MultiBy100.Name = "m_MultiBy100";
            this.m_MultiBy100.Size = new System.Drawing.Size(84, 17);
            this.m_MultiBy100.TabIndex = 5;
            this.m_MultiBy100.Text = "הכפל ב100";
            this.m_MultiBy100.UseVisualStyleBackColor = true;
            this.m_MultiBy100.CheckedChanged += new System.EventHandler(this.m_MultiBy100_CheckedChanged);
            // 
            // m_NumTypeList
            // 
            this.m_NumTypeList.FormattingEnabled = true;
            this.m_NumTypeList.Items.AddRange(new object[] {
            "-1234.10",
            "(1234.10)",
            "-1234.10 [Red]",
            "(1234.10) [Red"});
            this.m_NumTypeList.Location = new System.Drawing.Point(37, 116);
            this.m_NumTypeList.Name = "m_NumTypeList";
            this.m_NumTypeList.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_NumTypeList.Size = new System.Drawing.Size(158, 56);
            this.m_NumTypeList.TabIndex = 4;
            this.m_NumTypeList.SelectedIndexChanged += new System.EventHandler(this.m_NumTypeList_SelectedIndexChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(102, 100);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(96, 13);
            this.label4.TabIndex = 3;
            this.label4.Text = "מספרים שליליים:";
            // 
            // m_NumCommas
            // 
            this.m_NumCommas.AutoSize = true;
            this.m_NumCommas.Location = new System.Drawing.Point(42, 33);
            this.m_NumCommas.Name = "m_NumCommas";
            this.m_NumCommas.Size = new System.Drawing.Size(155, 17);
            this.m_NumCommas.TabIndex = 2;
            this.m_NumCommas.Text = "השתמש במפריד 1000 (,)";
            this.m_NumCommas.UseVisualStyleBackColor = true;
            this.m_NumCommas.CheckedChanged += new System.EventHandler(this.m_NumCommas_CheckedChanged);
            // 
            // m_NumDecimals
            // 
            this.m_NumDecimals.Location = new System.Drawing.Point(21, 6);
            this.m_NumDecimals.Name = "m_NumDecimals";
            this.m_NumDecimals.Size = new System.Drawing.Size(74, 21);
            this.m_NumDecimals.TabIndex = 1;
            this.m_NumDecimals.Value = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.m_NumDecimals.ValueChanged += new System.EventHandler(this.m_NumDecimals_ValueChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(102, 10);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(96, 13);
            this.label3.TabIndex = 0;
            this.label3.Text = "מקומות עשרוניים:";
            // 
            // panelText
            // 
            this.panelText.Controls.Add(this.label5);
            this.panelText.Location = new System.Drawing.Point(13, 47);
            this.panelText.Name = "panelText";
            this.panelText.Size = new System.Drawing.Size(210, 210);
            this.panelText.TabIndex = 13;
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(11, 11);
            this.label5.Name = "label5";
            this.label5.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.label5.Size = new System.Drawing.Size(188, 188);
            this.label5.TabIndex = 1;
            this.label5.Text = "טקסט פורמט - מתיחס לכל סוגי הנתונים כטקסט, כולל מספרים המוצגים כפי שהוזנו.\r\n";
            // 
            // panelGeneral
            // 
            this.panelGeneral.Controls.Add(this.label2);
            this.panelGeneral.Location = new System.Drawing.Point(13, 47);
            this.panelGeneral.Name = "panelGeneral";
            this.panelGeneral.Size = new System.Drawing.Size(210, 210);
            this.panelGeneral.TabIndex = 10;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(11, 11);
            this.label2.Name = "label2";
            this.label2.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.label2.Size = new System.Drawing.Size(188, 188);
            this.label2.TabIndex = 0;
            this.label2.Text = "פורמט כללי.\r\nאין פרמוט מיוחד למספר או תאריך.";
            // 
            // panelDate
            // 
            this.panelDate.Controls.Add(this.m_DatesFmtList);
            this.panelDate.Location = new System.Drawing.Point(13, 47);
            this.panelDate.Name = "panelDate";
            this.panelDate.Size = new System.Drawing.Size(210, 210);
            this.panelDate.TabIndex = 6;
            // 
            // m_DatesFmtList
            // 
            this.m_DatesFmtList.FormattingEnabled = true;
            this.m_DatesFmtList.Location = new System.Drawing.Point(10, 12);
            this.m_DatesFmtList.Name = "m_DatesFmtList";
            this.m_DatesFmtList.Size = new System.Drawing.Size(190, 186);
            this.m_DatesFmtList.TabIndex = 10;
            this.m_DatesFmtList.SelectedIndexChanged += new System.EventHandler(this.m_DatesFmtList_SelectedIndexChanged);
            // 
            // panelCustom
            // 
            this.panelCustom.Controls.Add(this.m_CbCustomTypes);
            this.panelCustom.Controls.Add(this.m_FormatString);
            this.panelCustom.Controls.Add(this.label13);
            this.panelCustom.Controls.Add(this.label14);
            this.panelCustom.Location = new System.Drawing.Point(13, 47);
            this.panelCustom.Name = "panelCustom";
            this.panelCustom.Size = new System.Drawing.Size(210, 210);
            this.panelCustom.TabIndex = 12;
            // 
            // m_CbCustomTypes
            // 
            this.m_CbCustomTypes.FormattingEnabled = true;
            this.m_CbCustomTypes.Items.AddRange(new object[] {
            "מספר",
            "תאריך וזמן"});
            this.m_CbCustomTypes.Location = new System.Drawing.Point(12, 70);
            this.m_CbCustomTypes.Name = "m_CbCustomTypes";
            this.m_CbCustomTypes.Size = new System.Drawing.Size(185, 21);
            this.m_CbCustomTypes.TabIndex = 4;
            this.m_CbCustomTypes.Text = "מספר";
            this.m_CbCustomTypes.SelectedIndexChanged += new System.EventHandler(this.m_CbCustomTypes_SelectedIndexChanged);
            // 
            // m_FormatString
            // 
            this.m_FormatString.Location = new System.Drawing.Point(12, 127);
            this.m_FormatString.Name = "m_FormatString";
            this.m_FormatString.Size = new System.Drawing.Size(185, 21);
            this.m_FormatString.TabIndex = 3;
            this.m_FormatString.TextChanged += new System.EventHandler(this.m_FormatString_TextChanged);
            this.m_FormatString.Validating += new System.ComponentModel.CancelEventHandler(this.m_FormatString_Validating);
            // 
            // label13
            // 
            this.label13.Location = new System.Drawing.Point(91, 106);
            this.label13.Name = "label13";
            this.label13.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.label13.Size = new System.Drawing.Size(109, 17);
            this.label13.TabIndex = 2;
            this.label13.Text = "מחרוזת פורמט";
            this.label13.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label14
            // 
            this.label14.Location = new System.Drawing.Point(15, 6);
            this.label14.Name = "label14";
            this.label14.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.label14.Size = new System.Drawing.Size(185, 55);
            this.label14.TabIndex = 0;
            this.label14.Text = "פורמט מתואם.\r\nניתן להזין מחרוזת כדי לפרמט סוג מסויים של נתון.";
            this.label14.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // panelTime
            // 
            this.panelTime.Controls.Add(this.m_TimesFmtList);
            this.panelTime.Location = new System.Drawing.Point(13, 47);
            this.panelTime.Name = "panelTime";
            this.panelTime.Size = new System.Drawing.Size(210, 210);
            this.panelTime.TabIndex = 8;
            // 
            // m_TimesFmtList
            // 
            this.m_TimesFmtList.FormattingEnabled = true;
            this.m_TimesFmtList.Location = new System.Drawing.Point(10, 12);
            this.m_TimesFmtList.Name = "m_TimesFmtList";
            this.m_TimesFmtList.Size = new System.Drawing.Size(190, 186);
            this.m_TimesFmtList.TabIndex = 1;
            this.m_TimesFmtList.SelectedIndexChanged += new System.EventHandler(this.m_TimesFmtList_SelectedIndexChanged);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.m_SampleLabel);
            this.groupBox1.Location = new System.Drawing.Point(21, 5);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(194, 36);
            this.groupBox1.TabIndex = 3;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "דוגמא";
            // 
            // m_SampleLabel
            // 
            this.m_SampleLabel.Location = new System.Drawing.Point(6, 16);
            this.m_SampleLabel.Name = "m_SampleLabel";
            this.m_SampleLabel.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_SampleLabel.Size = new System.Drawing.Size(182, 12);
            this.m_SampleLabel.TabIndex = 0;
            // 
            // m_ListBoxCellType
            // 
            this.m_ListBoxCellType.FormattingEnabled = true;
            this.m_ListBoxCellType.Items.AddRange(new object[] {
            "כללי",
            "מספר",
            "תאריך",
            "זמן",
            "אחוזים",
            "טקסט",
            "אישי"});
            this.m_ListBoxCellType.Location = new System.Drawing.Point(241, 32);
            this.m_ListBoxCellType.Name = "m_ListBoxCellType";
            this.m_ListBoxCellType.Size = new System.Drawing.Size(113, 225);
            this.m_ListBoxCellType.TabIndex = 2;
            this.m_ListBoxCellType.SelectedIndexChanged += new System.EventHandler(this.listBoxCellType_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(304, 5);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(53, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "קטגוריה:";
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.m_PanelTab3);
            this.tabPage3.Location = new System.Drawing.Point(4, 22);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Size = new System.Drawing.Size(375, 275);
            this.tabPage3.TabIndex = 2;
            this.tabPage3.Text = "גופן";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // m_PanelTab3
            // 
            this.m_PanelTab3.Controls.Add(this.m_ResetFont);
            this.m_PanelTab3.Controls.Add(this.label19);
            this.m_PanelTab3.Controls.Add(this.groupBox6);
            this.m_PanelTab3.Controls.Add(this.m_FontPicker);
            this.m_PanelTab3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_PanelTab3.Location = new System.Drawing.Point(0, 0);
            this.m_PanelTab3.Name = "m_PanelTab3";
            this.m_PanelTab3.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_PanelTab3.Size = new System.Drawing.Size(375, 275);
            this.m_PanelTab3.TabIndex = 14;
            // 
            // m_ResetFont
            // 
            this.m_ResetFont.Location = new System.Drawing.Point(284, 39);
            this.m_ResetFont.Name = "m_ResetFont";
            this.m_ResetFont.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.m_ResetFont.Size = new System.Drawing.Size(75, 20);
            this.m_ResetFont.TabIndex = 14;
            this.m_ResetFont.Text = "אפס גופן";
            this.m_ResetFont.UseVisualStyleBackColor = true;
            this.m_ResetFont.Click += new System.EventHandler(this.m_ResetFont_Click);
            // 
            // label19
            // 
            this.label19.AutoSize = true;
            this.label19.Location = new System.Drawing.Point(306, 15);
            this.label19.Name = "label19";
            this.label19.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.label19.Size = new System.Drawing.Size(56, 13);
            this.label19.TabIndex = 12;
            this.label19.Text = "סגנון גופן";
            // 
            // groupBox6
            // 
            this.groupBox6.Location = new System.Drawing.Point(140, 26);
            this.groupBox6.Name = "groupBox6";
            this.groupBox6.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.groupBox6.Size = new System.Drawing.Size(160, 2);
            this.groupBox6.TabIndex = 13;
            this.groupBox6.TabStop = false;
            // 
            // m_FontPicker
            // 
            this.m_FontPicker.BackColor = System.Drawing.SystemColors.Window;
            this.m_FontPicker.Context = null;
            this.m_FontPicker.ForeColor = System.Drawing.SystemColors.WindowText;
            this.m_FontPicker.Location = new System.Drawing.Point(18, 39);
            this.m_FontPicker.Name = "m_FontPicker";
            this.m_FontPicker.ReadOnly = false;
            this.m_FontPicker.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_FontPicker.Size = new System.Drawing.Size(180, 20);
            this.m_FontPicker.TabIndex = 1;
            this.m_FontPicker.Text = "Microsoft Sans Serif, 8.25pt";
            this.m_FontPicker.Value = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.m_PanelTab2);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(375, 275);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "יישור";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // m_PanelTab2
            // 
            this.m_PanelTab2.Controls.Add(this.m_Span);
            this.m_PanelTab2.Controls.Add(this.label8);
            this.m_PanelTab2.Controls.Add(this.m_Wrap);
            this.m_PanelTab2.Controls.Add(this.m_AlignHorizontal);
            this.m_PanelTab2.Controls.Add(this.groupBox3);
            this.m_PanelTab2.Controls.Add(this.label9);
            this.m_PanelTab2.Controls.Add(this.label10);
            this.m_PanelTab2.Controls.Add(this.m_AlignVertical);
            this.m_PanelTab2.Controls.Add(this.label7);
            this.m_PanelTab2.Controls.Add(this.groupBox2);
            this.m_PanelTab2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_PanelTab2.Location = new System.Drawing.Point(3, 3);
            this.m_PanelTab2.Name = "m_PanelTab2";
            this.m_PanelTab2.Size = new System.Drawing.Size(369, 269);
            this.m_PanelTab2.TabIndex = 15;
            // 
            // m_Span
            // 
            this.m_Span.AutoSize = true;
            this.m_Span.Location = new System.Drawing.Point(275, 192);
            this.m_Span.Name = "m_Span";
            this.m_Span.Size = new System.Drawing.Size(81, 17);
            this.m_Span.TabIndex = 19;
            this.m_Span.Text = "מיזוג תאים";
            this.m_Span.UseVisualStyleBackColor = true;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(320, 40);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(39, 13);
            this.label8.TabIndex = 12;
            this.label8.Text = "אופקי:";
            // 
            // m_Wrap
            // 
            this.m_Wrap.AutoSize = true;
            this.m_Wrap.Location = new System.Drawing.Point(261, 169);
            this.m_Wrap.Name = "m_Wrap";
            this.m_Wrap.Size = new System.Drawing.Size(95, 17);
            this.m_Wrap.TabIndex = 18;
            this.m_Wrap.Text = "גלישת טקסט";
            this.m_Wrap.UseVisualStyleBackColor = true;
            // 
            // m_AlignHorizontal
            // 
            this.m_AlignHorizontal.FormattingEnabled = true;
            this.m_AlignHorizontal.Items.AddRange(new object[] {
            "General",
            "Left",
            "Center",
            "Right",
            "Justify",
            "Distributed"});
            this.m_AlignHorizontal.Location = new System.Drawing.Point(223, 56);
            this.m_AlignHorizontal.Name = "m_AlignHorizontal";
            this.m_AlignHorizontal.Size = new System.Drawing.Size(133, 21);
            this.m_AlignHorizontal.TabIndex = 13;
            // 
            // groupBox3
            // 
            this.groupBox3.Location = new System.Drawing.Point(108, 151);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(172, 2);
            this.groupBox3.TabIndex = 17;
            this.groupBox3.TabStop = false;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(326, 85);
            this.label9.Name = "label9";
            this.label9.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.label9.Size = new System.Drawing.Size(33, 13);
            this.label9.TabIndex = 14;
            this.label9.Text = "אנכי:";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(286, 140);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(73, 13);
            this.label10.TabIndex = 16;
            this.label10.Text = "בקרת טקסט";
            // 
            // m_AlignVertical
            // 
            this.m_AlignVertical.FormattingEnabled = true;
            this.m_AlignVertical.Items.AddRange(new object[] {
            "General",
            "Top",
            "Center",
            "Bottom",
            "Justify",
            "Distributed"});
            this.m_AlignVertical.Location = new System.Drawing.Point(223, 101);
            this.m_AlignVertical.Name = "m_AlignVertical";
            this.m_AlignVertical.Size = new System.Drawing.Size(133, 21);
            this.m_AlignVertical.TabIndex = 15;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(292, 12);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(67, 13);
            this.label7.TabIndex = 10;
            this.label7.Text = "יישור טקסט";
            // 
            // groupBox2
            // 
            this.groupBox2.Location = new System.Drawing.Point(126, 23);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(160, 2);
            this.groupBox2.TabIndex = 11;
            this.groupBox2.TabStop = false;
            // 
            // tabPage4
            // 
            this.tabPage4.Controls.Add(this.m_PanelTab4);
            this.tabPage4.Location = new System.Drawing.Point(4, 22);
            this.tabPage4.Name = "tabPage4";
            this.tabPage4.Size = new System.Drawing.Size(375, 275);
            this.tabPage4.TabIndex = 3;
            this.tabPage4.Text = "הגנה";
            this.tabPage4.UseVisualStyleBackColor = true;
            // 
            // m_PanelTab4
            // 
            this.m_PanelTab4.Controls.Add(this.m_Locked);
            this.m_PanelTab4.Controls.Add(this.label11);
            this.m_PanelTab4.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_PanelTab4.Location = new System.Drawing.Point(0, 0);
            this.m_PanelTab4.Name = "m_PanelTab4";
            this.m_PanelTab4.Size = new System.Drawing.Size(375, 275);
            this.m_PanelTab4.TabIndex = 16;
            // 
            // m_Locked
            // 
            this.m_Locked.AutoSize = true;
            this.m_Locked.Location = new System.Drawing.Point(302, 18);
            this.m_Locked.Name = "m_Locked";
            this.m_Locked.Size = new System.Drawing.Size(55, 17);
            this.m_Locked.TabIndex = 4;
            this.m_Locked.Text = "נעילה";
            this.m_Locked.UseVisualStyleBackColor = true;
            this.m_Locked.CheckedChanged += new System.EventHandler(this.m_Locked_CheckedChanged);
            // 
            // label11
            // 
            this.label11.Location = new System.Drawing.Point(67, 38);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(293, 75);
            this.label11.TabIndex = 3;
            this.label11.Text = "נעילת תאים או הסתרת נוסחאות אינן תקפות עד שתגן על גיליון העבודה";
            // 
            // tabPage5
            // 
            this.tabPage5.Controls.Add(this.m_PanelTab5);
            this.tabPage5.Location = new System.Drawing.Point(4, 22);
            this.tabPage5.Name = "tabPage5";
            this.tabPage5.Size = new System.Drawing.Size(375, 275);
            this.tabPage5.TabIndex = 4;
            this.tabPage5.Text = "צבעים וגבולות";
            this.tabPage5.UseVisualStyleBackColor = true;
            // 
            // m_PanelTab5
            // 
            this.m_PanelTab5.Controls.Add(this.m_ResetBorders);
            this.m_PanelTab5.Controls.Add(this.label21);
            this.m_PanelTab5.Controls.Add(this.groupBox8);
            this.m_PanelTab5.Controls.Add(this.label20);
            this.m_PanelTab5.Controls.Add(this.groupBox7);
            this.m_PanelTab5.Controls.Add(this.m_BackNoColor);
            this.m_PanelTab5.Controls.Add(this.m_ForeNoClear);
            this.m_PanelTab5.Controls.Add(this.btnBorder);
            this.m_PanelTab5.Controls.Add(this.label18);
            this.m_PanelTab5.Controls.Add(this.label17);
            this.m_PanelTab5.Controls.Add(this.m_BackColorPicker);
            this.m_PanelTab5.Controls.Add(this.m_ForeColorPicker);
            this.m_PanelTab5.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_PanelTab5.Location = new System.Drawing.Point(0, 0);
            this.m_PanelTab5.Name = "m_PanelTab5";
            this.m_PanelTab5.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_PanelTab5.Size = new System.Drawing.Size(375, 275);
            this.m_PanelTab5.TabIndex = 17;
            // 
            // m_ResetBorders
            // 
            this.m_ResetBorders.Location = new System.Drawing.Point(267, 192);
            this.m_ResetBorders.Name = "m_ResetBorders";
            this.m_ResetBorders.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.m_ResetBorders.Size = new System.Drawing.Size(92, 20);
            this.m_ResetBorders.TabIndex = 18;
            this.m_ResetBorders.Text = "ללא גבולות";
            this.m_ResetBorders.UseVisualStyleBackColor = true;
            this.m_ResetBorders.Click += new System.EventHandler(this.m_ResetBorders_Click);
            // 
            // label21
            // 
            this.label21.AutoSize = true;
            this.label21.Location = new System.Drawing.Point(290, 161);
            this.label21.Name = "label21";
            this.label21.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.label21.Size = new System.Drawing.Size(72, 13);
            this.label21.TabIndex = 16;
            this.label21.Text = "סגנון גבולות";
            // 
            // groupBox8
            // 
            this.groupBox8.Location = new System.Drawing.Point(153, 172);
            this.groupBox8.Name = "groupBox8";
            this.groupBox8.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.groupBox8.Size = new System.Drawing.Size(160, 2);
            this.groupBox8.TabIndex = 17;
            this.groupBox8.TabStop = false;
            // 
            // label20
            // 
            this.label20.AutoSize = true;
            this.label20.Location = new System.Drawing.Point(322, 15);
            this.label20.Name = "label20";
            this.label20.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.label20.Size = new System.Drawing.Size(40, 13);
            this.label20.TabIndex = 14;
            this.label20.Text = "צבעים";
            // 
            // groupBox7
            // 
            this.groupBox7.Location = new System.Drawing.Point(156, 26);
            this.groupBox7.Name = "groupBox7";
            this.groupBox7.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.groupBox7.Size = new System.Drawing.Size(160, 2);
            this.groupBox7.TabIndex = 15;
            this.groupBox7.TabStop = false;
            // 
            // m_BackNoColor
            // 
            this.m_BackNoColor.Location = new System.Drawing.Point(284, 123);
            this.m_BackNoColor.Name = "m_BackNoColor";
            this.m_BackNoColor.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.m_BackNoColor.Size = new System.Drawing.Size(75, 20);
            this.m_BackNoColor.TabIndex = 8;
            this.m_BackNoColor.Text = "ללא צבע";
            this.m_BackNoColor.UseVisualStyleBackColor = true;
            this.m_BackNoColor.Click += new System.EventHandler(this.m_BackColorClear_Click);
            // 
            // m_ForeNoClear
            // 
            this.m_ForeNoClear.Location = new System.Drawing.Point(284, 64);
            this.m_ForeNoClear.Name = "m_ForeNoClear";
            this.m_ForeNoClear.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.m_ForeNoClear.Size = new System.Drawing.Size(75, 20);
            this.m_ForeNoClear.TabIndex = 7;
            this.m_ForeNoClear.Text = "ללא צבע";
            this.m_ForeNoClear.UseVisualStyleBackColor = true;
            this.m_ForeNoClear.Click += new System.EventHandler(this.m_ForeColorClear_Click);
            // 
            // btnBorder
            // 
            this.btnBorder.Location = new System.Drawing.Point(18, 192);
            this.btnBorder.Name = "btnBorder";
            this.btnBorder.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.btnBorder.Size = new System.Drawing.Size(75, 20);
            this.btnBorder.TabIndex = 6;
            this.btnBorder.Text = "גבולות";
            this.btnBorder.UseVisualStyleBackColor = true;
            this.btnBorder.Click += new System.EventHandler(this.btnBorder_Click);
            // 
            // label18
            // 
            this.label18.Location = new System.Drawing.Point(289, 102);
            this.label18.Name = "label18";
            this.label18.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.label18.Size = new System.Drawing.Size(73, 13);
            this.label18.TabIndex = 5;
            this.label18.Text = "צבע רקע:";
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(306, 43);
            this.label17.Name = "label17";
            this.label17.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.label17.Size = new System.Drawing.Size(56, 13);
            this.label17.TabIndex = 4;
            this.label17.Text = "צבע גופן:";
            // 
            // m_BackColorPicker
            // 
            this.m_BackColorPicker.BackColor = System.Drawing.SystemColors.Window;
            this.m_BackColorPicker.Context = null;
            this.m_BackColorPicker.ForeColor = System.Drawing.SystemColors.WindowText;
            this.m_BackColorPicker.Location = new System.Drawing.Point(18, 123);
            this.m_BackColorPicker.Name = "m_BackColorPicker";
            this.m_BackColorPicker.ReadOnly = false;
            this.m_BackColorPicker.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_BackColorPicker.Size = new System.Drawing.Size(140, 20);
            this.m_BackColorPicker.TabIndex = 3;
            this.m_BackColorPicker.Text = "Transparent";
            this.m_BackColorPicker.Value = System.Drawing.Color.Transparent;
            // 
            // m_ForeColorPicker
            // 
            this.m_ForeColorPicker.BackColor = System.Drawing.SystemColors.Window;
            this.m_ForeColorPicker.Context = null;
            this.m_ForeColorPicker.ForeColor = System.Drawing.SystemColors.WindowText;
            this.m_ForeColorPicker.Location = new System.Drawing.Point(18, 64);
            this.m_ForeColorPicker.Name = "m_ForeColorPicker";
            this.m_ForeColorPicker.ReadOnly = false;
            this.m_ForeColorPicker.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.m_ForeColorPicker.Size = new System.Drawing.Size(140, 20);
            this.m_ForeColorPicker.TabIndex = 0;
            this.m_ForeColorPicker.Text = "Transparent";
            this.m_ForeColorPicker.Value = System.Drawing.Color.Transparent;
            // 
            // buttonOK
            // 
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(306, 313);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 1;
            this.buttonOK.Text = "אשר";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(220, 313);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "בטל";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(21, 23);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(76, 13);
            this.label6.TabIndex = 10;
            this.label6.Text = "Text alignment";
            // 
            // groupBox4
            // 
            this.groupBox4.Location = new System.Drawing.Point(103, 31);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(160, 2);
            this.groupBox4.TabIndex = 11;
            this.groupBox4.TabStop = false;
            // 
            // panel2
            // 
            this.panel2.Location = new System.Drawing.Point(109, 4);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(258, 250);
            this.panel2.TabIndex = 10;
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.Location = new System.Drawing.Point(37, 187);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(80, 17);
            this.checkBox1.TabIndex = 19;
            this.checkBox1.Text = "Merge cells";
            this.checkBox1.UseVisualStyleBackColor = true;
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(34, 47);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(57, 13);
            this.label12.TabIndex = 12;
            this.label12.Text = "Horizontal:";
            // 
            // checkBox2
            // 
            this.checkBox2.AutoSize = true;
            this.checkBox2.Location = new System.Drawing.Point(37, 168);
            this.checkBox2.Name = "checkBox2";
            this.checkBox2.Size = new System.Drawing.Size(72, 17);
            this.checkBox2.TabIndex = 18;
            this.checkBox2.Text = "Wrap text";
            this.checkBox2.UseVisualStyleBackColor = true;
            // 
            // comboBox1
            // 
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Items.AddRange(new object[] {
            "General",
            "Left",
            "Center",
            "Right",
            "Justify",
            "Distributed"});
            this.comboBox1.Location = new System.Drawing.Point(37, 63);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(133, 21);
            this.comboBox1.TabIndex = 13;
            // 
            // groupBox5
            // 
            this.groupBox5.Location = new System.Drawing.Point(91, 156);
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.Size = new System.Drawing.Size(172, 2);
            this.groupBox5.TabIndex = 17;
            this.groupBox5.TabStop = false;
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(34, 91);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(45, 13);
            this.label15.TabIndex = 14;
            this.label15.Text = "Vertical:";
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(21, 148);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(63, 13);
            this.label16.TabIndex = 16;
            this.label16.Text = "Text control";
            // 
            // comboBox2
            // 
            this.comboBox2.FormattingEnabled = true;
            this.comboBox2.Items.AddRange(new object[] {
            "General",
            "Top",
            "Center",
            "Bottom",
            "Justify",
            "Distributed"});
            this.comboBox2.Location = new System.Drawing.Point(37, 107);
            this.comboBox2.Name = "comboBox2";
            this.comboBox2.Size = new System.Drawing.Size(133, 21);
            this.comboBox2.TabIndex = 15;
            // 
            // FormatCellsDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(393, 341);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormatCellsDialog";
            this.RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "עריכת תאים";
            this.Load += new System.EventHandler(this.FormatCellsDialog_Load);
            this.tabControl1.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.m_PanelTab1.ResumeLayout(false);
            this.m_PanelTab1.PerformLayout();
            this.panelNumber.ResumeLayout(false);
            this.panelNumber.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_NumDecimals)).EndInit();
            this.panelText.ResumeLayout(false);
            this.panelGeneral.ResumeLayout(false);
            this.panelDate.ResumeLayout(false);
            this.panelCustom.ResumeLayout(false);
            this.panelCustom.PerformLayout();
            this.panelTime.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.tabPage3.ResumeLayout(false);
            this.m_PanelTab3.ResumeLayout(false);
            this.m_PanelTab3.PerformLayout();
            this.tabPage2.ResumeLayout(false);
            this.m_PanelTab2.ResumeLayout(false);
            this.m_PanelTab2.PerformLayout();
            this.tabPage4.ResumeLayout(false);
            this.m_PanelTab4.ResumeLayout(false);
            this.m_PanelTab4.PerformLayout();
            this.tabPage5.ResumeLayout(false);
            this.m_PanelTab5.ResumeLayout(false);
            this.m_PanelTab5.PerformLayout();
            this.ResumeLayout(false);

        }
    }
}
