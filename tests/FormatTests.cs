/*
 * Drives the Format Cells dialog, toolbar buttons and style helpers of an FRSpread hosted in an
 * XMziBar, then checks the resulting cell text, styles, undo and save/load round trips. Open shows
 * the dialog non-modally, and Get finds its controls by designer name. Tests therefore set
 * controls directly, apply with Ok and read the sheet; reopening the dialog shows what it reads
 * back from the current selection. When a toolbar or menu command opens the dialog modally,
 * OnModal must be registered before the command: its Application.Idle handler acts on the form
 * once it appears and then closes it. Invariant culture fixes the separators in the samples.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FarPoint.Win.Spread;
using FarPoint.Win;
using FarPoint.Win.Spread.CellType;
using FarPoint.Win.Spread.Design;
using Lanralin;
using Lanralin.Core;
using Solvelin.Ace.UI;
using Xunit;

namespace Solvelin.Ace.Tests
{
    public class FormatTests : IDisposable
    {
        readonly XMziBar m_Bar = new XMziBar();
        readonly FRSpread m_Frs = new FRSpread();
        /// <summary>
        /// Taken from the active sheet once the spread is hosted; most tests select and read cells
        /// through it.
        /// </summary>
        readonly SheetView m_Sheet;

        public FormatTests()
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            AceMessageBox.AutoAnswer = AceMessageBoxResult.No;
            m_Bar.AddControl(m_Frs);
            m_Sheet = m_Frs.SpreadControl.ActiveSheet;
        }

        public void Dispose()
        {
            m_Bar.Dispose();
        }

        void Select(int row, int column, int rowCount, int columnCount)
        {
            // Clearing first leaves only the new range selected; the active cell goes to its
            // top-left corner. Counts are rows, then columns, so (0, 0, 1, 2) selects A1:B1.
            m_Sheet.ClearSelection();
            m_Sheet.SetActiveCell(row, column);
            m_Sheet.AddSelection(row, column, rowCount, columnCount);
        }

        // Opens the dialog as CellsFormatCommand does, but not modally.
        FormatCellsDialog Open()
        {
            FormatCellsDialog d = new FormatCellsDialog(m_Frs.SpreadControl);
            d.Show(m_Bar);
            // DoEvents lets the dialog's load handlers fill its controls from the selection before
            // the test changes them.
            Application.DoEvents();
            return d;
        }

        static T Get<T>(Form d, string name) where T : Control
        {
            // Find searches all nested children, such as tab pages; Single throws if the name is
            // missing or duplicated, so a renamed control fails the test at once.
            return (T)d.Controls.Find(name, true).Single();
        }

        // A button clicks only on the shown tab.
        static void Click(Form d, string name)
        {
            Button b = Get<Button>(d, name);
            Control page = b;
            // Walks up to the enclosing TabPage; a button outside any tab page would reach a null
            // parent and throw.
            while (!(page is TabPage))
            {
                page = page.Parent;
            }
            ((TabControl)page.Parent).SelectedTab = (TabPage)page;
            b.PerformClick();
        }

        // Runs act on the next modal form of type T once it shows, then closes it.
        static void OnModal<T>(Action<T> act) where T : Form
        {
            // idle starts as null so that the lambda can remove itself; after the first modal form
            // of type T, it never runs again.
            EventHandler idle = null;
            idle = (s, e) =>
            {
                T f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Modal);
                if (f != null)
                {
                    Application.Idle -= idle;
                    // Close runs in finally, so a failing action still closes the form and lets
                    // the blocked ShowDialog return.
                    try { act(f); }
                    finally { f.Close(); }
                }
            };
            // ShowDialog's own loop raises Idle, so this must be registered before the command
            // that opens the form, or the test would block.
            Application.Idle += idle;
        }

        static void Check(Form d, string name, bool on)
        {
            // Setting CheckState rather than Checked also leaves a three-state box definitely on
            // or off, never indeterminate.
            Get<CheckBox>(d, name).CheckState = on ? CheckState.Checked : CheckState.Unchecked;
        }

        static ListBox Category(Form d)
        {
            return Get<ListBox>(d, "m_ListBoxCellType");
        }

        static string Sample(Form d)
        {
            return Get<Label>(d, "m_SampleLabel").Text;
        }

        static void Ok(FormatCellsDialog d)
        {
            // The form was shown non-modally, so OK's DialogResult does not close it and Close is
            // called here.
            Get<Button>(d, "buttonOK").PerformClick();
            d.Close();
        }

        [Fact]
        public void NumberFormatWithDecimalsAndThousandsIsAppliedAndUndone()
        {
            m_Sheet.Cells[0, 0].Value = -1234.5;
            m_Sheet.Cells[0, 1].Value = 2;
            Select(0, 0, 1, 2);
            FormatCellsDialog d = Open();
            Category(d).SelectedItem = "מספר";
            Get<NumericUpDown>(d, "m_NumDecimals").Value = 2;
            Check(d, "m_NumCommas", true);
            Get<ListBox>(d, "m_NumTypeList").SelectedIndex = 2;
            // Two decimals with grouping turn -1234.5 into "-1,234.50".
            Assert.Equal("-1,234.50", Sample(d));
            Assert.Equal(8.25f, Get<TabControl>(d, "tabControl1").Font.Size); // the skin keeps the designer's font that the sample is sized for
            Ok(d);
            Assert.Equal("-1,234.50", m_Sheet.Cells[0, 0].Text);
            // B1 gets the same format: 2 becomes "2.00".
            Assert.Equal("2.00", m_Sheet.Cells[0, 1].Text);

            // One undo reverts the dialog's whole change, so A1 shows its plain value again.
            m_Frs.FpSpread.UndoManager.Undo();
            Assert.Equal("-1234.5", m_Sheet.Cells[0, 0].Text);

            d = Open();
            Category(d).SelectedItem = "אישי";
            // The custom string applies to both selected cells: -1234.5 gives "-1234.5 kg" and 2
            // gives "2.0 kg".
            Get<TextBox>(d, "m_FormatString").Text = "0.0 kg";
            Assert.Equal("-1234.5 kg", Sample(d));
            Ok(d);
            Assert.Equal("2.0 kg", m_Sheet.Cells[0, 1].Text);
        }

        [Fact]
        public void DialogShowsTheCurrentFormatAndPercentDateTimeTextCustom()
        {
            m_Sheet.Cells[0, 0].Value = 0.256;
            Select(0, 0, 1, 1);
            FormatCellsDialog d = Open();
            Category(d).SelectedItem = "אחוזים";
            Get<NumericUpDown>(d, "m_NumDecimals").Value = 1;
            Check(d, "m_MultiBy100", true);
            Check(d, "m_ShowPlus", true);
            // 0.256 times 100 with one decimal is 25.6, and the plus flag prefixes "+".
            Assert.Equal("+25.6%", Sample(d));
            Ok(d);
            Assert.Equal("+25.6%", m_Sheet.Cells[0, 0].Text);

            d = Open();
            Assert.Equal("אחוזים", Category(d).SelectedItem);
            Assert.True(Get<CheckBox>(d, "m_MultiBy100").Checked);
            Assert.True(Get<CheckBox>(d, "m_ShowPlus").Checked);
            Check(d, "m_MultiBy100", false);
            Check(d, "m_ShowPlus", false);
            Check(d, "m_TruncateZeroes", true);
            // Without the multiplication, 0.256 rounded to one decimal is 0.3, shown with "%".
            Assert.Equal("0.3%", Sample(d));
            Ok(d);
            Assert.Equal("0.3%", m_Sheet.Cells[0, 0].Text);
            d = Open();
            // Reopening shows that the dialog reads the flags back from the applied format, not
            // from its last state.
            Assert.False(Get<CheckBox>(d, "m_MultiBy100").Checked);
            Assert.True(Get<CheckBox>(d, "m_TruncateZeroes").Checked);
            d.Close();

            DateTime t = new DateTime(2024, 3, 5, 14, 7, 0);
            m_Sheet.Cells[0, 0].Value = t;
            d = Open();
            Category(d).SelectedItem = "תאריך";
            Get<ListBox>(d, "m_DatesFmtList").SelectedIndex = 0;
            // The expected text is built from the list's own format string, so the test does not
            // depend on which patterns the list holds.
            Assert.Equal(t.ToString((string)Get<ListBox>(d, "m_DatesFmtList").SelectedValue), Sample(d));
            Category(d).SelectedItem = "זמן";
            ListBox times = Get<ListBox>(d, "m_TimesFmtList");
            times.SelectedIndex = 0;
            string timeFmt = (string)times.SelectedValue;
            // OK applies the category shown last, time, not the date pattern chosen before it.
            Ok(d);
            Assert.Equal(t.ToString(timeFmt), m_Sheet.Cells[0, 0].Text);
            d = Open();
            Assert.Equal("זמן", Category(d).SelectedItem);
            Assert.Equal(timeFmt, Get<ListBox>(d, "m_TimesFmtList").SelectedValue);
            Category(d).SelectedItem = "אישי";
            Get<ComboBox>(d, "m_CbCustomTypes").SelectedItem = "תאריך וזמן";
            Get<TextBox>(d, "m_FormatString").Text = "yyyy/MM/dd";
            Ok(d);
            // With the "date and time" custom type, the format string is applied to the DateTime
            // value.
            Assert.Equal("2024/03/05", m_Sheet.Cells[0, 0].Text);
            d = Open();
            Assert.Equal("yyyy/MM/dd", Get<TextBox>(d, "m_FormatString").Text);
            Category(d).SelectedItem = "טקסט";
            Ok(d);
            m_Sheet.Cells[0, 0].Text = "007";
            // After the text category is applied, typed digits stay a string and keep their
            // leading zeros.
            Assert.Equal("007", m_Sheet.Cells[0, 0].Value);
            Assert.Equal("טקסט", Category(Open()).SelectedItem);
        }

        [Fact]
        public void FontAlignmentWrapMergeLockedColoursAndBorders()
        {
            // B2:C3 is selected; [1, 1] is the merge anchor and [2, 2] is the bottom-right cell
            // that gets the checked properties.
            Select(1, 1, 2, 2);
            FormatCellsDialog d = Open();
            Font font = new Font(FontFamily.GenericSerif, 14, FontStyle.Bold);
            Get<FontPicker>(d, "m_FontPicker").Value = font;
            Get<ComboBox>(d, "m_AlignHorizontal").SelectedItem = "Right";
            Check(d, "m_Wrap", true);
            Check(d, "m_Span", true);
            Check(d, "m_Locked", false);
            Get<ColorPicker>(d, "m_ForeColorPicker").Value = Color.Blue;
            Get<ColorPicker>(d, "m_BackColorPicker").Value = Color.Yellow;
            Ok(d);
            Cell c = m_Sheet.Cells[2, 2];
            Assert.Equal(font, c.Font);
            Assert.Equal(CellHorizontalAlignment.Right, c.HorizontalAlignment);
            // Wrapping is stored on the cell's GeneralCellType, not on the cell.
            Assert.True(((GeneralCellType)c.CellType).WordWrap);
            Assert.Equal(2, m_Sheet.Cells[1, 1].RowSpan);
            Assert.False(c.Locked);
            Assert.Equal(Color.Blue, c.ForeColor);
            Assert.Equal(Color.Yellow, c.BackColor);

            d = Open();
            Assert.Equal(font, Get<FontPicker>(d, "m_FontPicker").Value);
            Assert.Equal("Right", Get<ComboBox>(d, "m_AlignHorizontal").SelectedItem);
            Assert.Equal(CheckState.Checked, Get<CheckBox>(d, "m_Span").CheckState);
            Assert.Equal(Color.Yellow, Get<ColorPicker>(d, "m_BackColorPicker").Value);
            // Click first shows each button's tab; reset font, clear foreground and no background
            // undo the earlier settings, and unchecking Span removes the merge.
            Click(d, "m_ResetFont");
            Click(d, "m_ForeNoClear");
            Click(d, "m_BackNoColor");
            Check(d, "m_Span", false);
            Ok(d);
            Assert.NotEqual(font, c.Font);
            Assert.Equal(1, m_Sheet.Cells[1, 1].RowSpan);
            Assert.NotEqual(Color.Yellow, c.BackColor);
            Assert.NotEqual(Color.Blue, c.ForeColor);
        }

        [Fact]
        public void ToolbarAndMenuOpenTheDialogOnTheSelectionAndBordersApply()
        {
            m_Sheet.Cells[0, 0].Value = 5;
            Select(0, 0, 2, 1);
            // The inner OnModal is registered inside the outer action, so it waits for the border
            // editor that btnBorder opens.
            OnModal<FormatCellsDialog>(d =>
            {
                OnModal<BorderEditor>(b =>
                {
                    b.BorderColor = Color.Green;
                    b.LeftSide = b.BottomSide = true;
                    // Setting DialogResult on the modal editor closes it with OK, so the border is
                    // taken over.
                    b.DialogResult = DialogResult.OK;
                });
                Click(d, "btnBorder");
                Check(d, "m_Locked", false);
                Get<Button>(d, "buttonOK").PerformClick();
            });
            // The toolbar command opens the dialog modally on the selection A1:A2; the queued
            // actions run before this call returns.
            m_Bar.CommandBar.Items["CellsFormat"].PerformClick();
            LineBorder border = (LineBorder)m_Sheet.Cells[1, 0].Border;
            Assert.Equal(Color.Green, border.Color);
            Assert.True(border.Left && border.Bottom && !border.Top);
            Assert.False(m_Sheet.Cells[1, 0].Locked);

            OnModal<FormatCellsDialog>(d =>
            {
                Click(d, "m_ResetBorders");
                Get<Button>(d, "buttonOK").PerformClick();
            });
            // The menu path opens the same dialog; Reset Borders leaves no border, and Locked
            // keeps the false set through the toolbar.
            m_Frs.MenuClick("AreaCells", "CellsFormat", null);
            Assert.Null(m_Sheet.Cells[1, 0].Border);
            Assert.False(m_Sheet.Cells[1, 0].Locked);
        }

        [Fact]
        public void ToolbarColoursAndAlignmentFormatTheSelection()
        {
            Select(0, 0, 2, 2);
            foreach (string[] pick in new[] { new[] { "BackColor", "Red" }, new[] { "ForeColor", "Blue" } })
            {
                ((ToolStripSplitButton)m_Bar.CommandBar.Items[pick[0]]).DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == pick[1]).PerformClick();
            }
            AceToolStripCheckBox center = (AceToolStripCheckBox)m_Bar.PropertyBar.Items["CenterAligned"];
            AceToolStripCheckBox right = (AceToolStripCheckBox)m_Bar.PropertyBar.Items["RightAligned"];
            center.Checked = true;
            Assert.Equal(Color.Red, m_Sheet.Cells[1, 1].BackColor);
            Assert.Equal(Color.Blue, m_Sheet.Cells[1, 1].ForeColor);
            right.Checked = true;
            Assert.Equal(CellHorizontalAlignment.Right, m_Sheet.Cells[0, 1].HorizontalAlignment);
            // Checking Right unchecks Center, so only one alignment button is checked at a time.
            Assert.False(center.Checked);
            right.Checked = false;
            // Unchecking the button returns the cells to General alignment.
            Assert.Equal(CellHorizontalAlignment.General, m_Sheet.Cells[0, 1].HorizontalAlignment);
            // [2, 2] lies outside A1:B2, so it keeps its colour.
            Assert.NotEqual(Color.Red, m_Sheet.Cells[2, 2].BackColor);

            m_Frs.FpSpread.UndoManager.Undo();
            // One undo reverts only the last alignment change, back to Right.
            Assert.Equal(CellHorizontalAlignment.Right, m_Sheet.Cells[0, 1].HorizontalAlignment);
        }

        [Fact]
        public void ColourOfTheWholeSheetIsUndone()
        {
            // -1 for every value selects the whole sheet; the colour must still be undone as a
            // single action.
            Select(-1, -1, -1, -1);
            m_Frs.SetCellsBackColor(Color.Red);
            Assert.Equal(Color.Red, m_Sheet.Cells[1, 1].BackColor);
            Assert.True(m_Frs.FpSpread.UndoManager.Undo());
            Assert.NotEqual(Color.Red, m_Sheet.Cells[1, 1].BackColor);
        }

        [Theory]
        [InlineData(".ace")]
        [InlineData(".xlsx")]
        public void NamedStylesSurviveSaveAndLoadUnderTheDefaultSkin(string ext)
        {
            string file = Path.Combine(Path.GetTempPath(), "format-" + Guid.NewGuid() + ext);
            m_Sheet.Cells[2, 0].Value = 2;
            Select(2, 0, 1, 1);
            m_Frs.SetCellsBackColor(Color.Red);
            FormatCellsDialog d = Open();
            Category(d).SelectedItem = "מספר";
            Get<NumericUpDown>(d, "m_NumDecimals").Value = 3;
            Ok(d);
            // A style that no cell uses is added so that the save can be shown to drop it.
            m_Frs.FpSpread.NamedStyles.Add(new NamedStyle("ace-1-9", null, new StyleInfo { BackColor = Color.Green }));
            SpreadSkin skin = m_Frs.FpSpread.Skin;
            string name = m_Sheet.Cells[2, 0].StyleName;
            // The shown styles take the unset colours and font from the private skin.
            Assert.NotNull(skin.DefaultStyle.Font);
            // Unset properties of the named styles are filled from the spread's skin, so the
            // cell's style now has the skin's font.
            m_Frs.SpreadControl.StyleHelper.ApplyDefaultStyleToEmptyProps();
            Assert.Equal(skin.DefaultStyle.Font, m_Frs.FpSpread.NamedStyles.Find(name).Font);
            try
            {
                Assert.True(m_Frs.SaveToFile(file, true));
                if (ext == ".ace")
                {
                    // Saved under the default skin: no colours or font of the private one, no unused style.
                    string xml = File.ReadAllText(file);
                    Assert.Contains("<NamedStyle Name=\"" + name + "\" BackColor=\"Red\"", xml);
                    Assert.False(xml.Contains("ForeColor") || xml.Contains("Font") || xml.Contains("ace-1-9"));
                }
                // After the save, the spread still uses its own skin, and the styles keep the font
                // taken from it.
                Assert.Same(skin, m_Frs.FpSpread.Skin);
                Assert.Equal(skin.DefaultStyle.Font, m_Frs.FpSpread.NamedStyles.Find(name).Font);

                FRSpread other = new FRSpread();
                m_Bar.AddControl(other);
                Assert.True(other.LoadFromFile(file));
                Cell c = other.FpSpread.ActiveSheet.Cells[2, 0];
                Assert.Equal(Color.Red.ToArgb(), c.BackColor.ToArgb());
                // Three decimals show 2 as "2.000" after the reload.
                Assert.Equal("2.000", c.Text);
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void FormatPainterCopiesToTheNextRangeAndUnchecksItsButton()
        {
            Select(0, 0, 1, 1);
            m_Frs.SetCellsBackColor(Color.Red);
            ToolStripButton button = (ToolStripButton)m_Bar.CommandBar.Items["CopyStyle"];
            button.PerformClick();
            Assert.True(button.Checked);
            Select(3, 3, 2, 1);
            // The painter paints on the mouse button's release over the grid.
            typeof(Control).GetMethod("OnMouseUp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(m_Frs.FpSpread, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
            Assert.Equal(Color.Red, m_Sheet.Cells[4, 3].BackColor);
            // The painter paints one range and then unchecks its button.
            Assert.False(button.Checked);
        }

        [Fact]
        public void PropertiesTheSelectionDoesNotShareStayAsTheyAre()
        {
            m_Sheet.Cells[0, 1].BackColor = Color.Blue;
            m_Sheet.Cells[1, 1].BackColor = Color.Green;
            Select(0, 1, 2, 1);
            FormatCellsDialog d = Open();
            // The two cells have different back colours, so the picker shows Color.Empty; OK then
            // leaves each cell's colour as it was.
            Assert.Equal(Color.Empty, Get<ColorPicker>(d, "m_BackColorPicker").Value);
            Get<ComboBox>(d, "m_AlignHorizontal").SelectedItem = "Center";
            Ok(d);
            Assert.Equal(Color.Green, m_Sheet.Cells[1, 1].BackColor);
            Assert.Equal(CellHorizontalAlignment.Center, m_Sheet.Cells[0, 1].HorizontalAlignment);
        }

        [Fact]
        public void OkOnASelectionOfButtonsAloneLeavesThemAsTheyAre()
        {
            m_Sheet.Cells[0, 0].CellType = new ButtonCellType();
            m_Sheet.Cells[1, 0].CellType = new ButtonCellType();
            Select(0, 0, 2, 1);
            FormatCellsDialog d = Open();
            Get<ComboBox>(d, "m_AlignHorizontal").SelectedItem = "Center";
            Ok(d);
            // Changing only alignment does not replace the cells' ButtonCellType.
            Assert.IsType<ButtonCellType>(m_Sheet.Cells[1, 0].CellType);
        }

        [Fact]
        public void SharedStylesDifferingInOneSharedSettingAreNotEqual()
        {
            SharedStyleInfo a = new SharedStyleInfo(true);
            SharedStyleInfo b = new SharedStyleInfo(true);
            // The two styles differ only in IsSharedFont, which is enough to make them unequal.
            b.IsSharedFont = false;
            Assert.False(a.Equals(b));
        }

        [Fact]
        public void AColourGivenAgainOnANewSheetShows()
        {
            Select(0, 0, 1, 1);
            m_Frs.SetCellsBackColor(Color.Red);
            // NewFile runs with the No answer; the same colour given to the same cell on the new
            // sheet must still show.
            m_Frs.NewFile();
            Select(0, 0, 1, 1);
            m_Frs.SetCellsBackColor(Color.Red);
            Assert.Equal(Color.Red, m_Frs.SpreadControl.ActiveSheet.Cells[0, 0].BackColor);
        }

        [Fact]
        public void AFieldFormatKeepsTheColourOfTheCellItFormats()
        {
            StyleHelper helper = m_Frs.SpreadControl.StyleHelper;
            // A1 gets the same formatter first, so B1's call meets a format already in use by
            // another cell; the call must still return true and keep B1's red colour while showing
            // 2 as "2.00".
            helper.SetCellStyleForFormatter(m_Sheet.Cells[0, 0], typeof(double), "0.00");
            Select(0, 1, 1, 1);
            m_Frs.SetCellsBackColor(Color.Red);
            m_Sheet.Cells[0, 1].Value = 2;
            Assert.True(helper.SetCellStyleForFormatter(m_Sheet.Cells[0, 1], typeof(double), "0.00"));
            Assert.Equal(Color.Red, m_Sheet.Cells[0, 1].BackColor);
            Assert.Equal("2.00", m_Sheet.Cells[0, 1].Text);
        }
    }
}
