using System;
using System.Drawing;
using System.Globalization;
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
            m_Sheet.ClearSelection();
            m_Sheet.SetActiveCell(row, column);
            m_Sheet.AddSelection(row, column, rowCount, columnCount);
        }

        // Opens the dialog as CellsFormatCommand does, but not modally.
        FormatCellsDialog Open()
        {
            FormatCellsDialog d = new FormatCellsDialog(m_Frs.SpreadControl);
            d.Show(m_Bar);
            Application.DoEvents();
            return d;
        }

        static T Get<T>(Form d, string name) where T : Control
        {
            return (T)d.Controls.Find(name, true).Single();
        }

        // A button clicks only on the shown tab.
        static void Click(Form d, string name)
        {
            Button b = Get<Button>(d, name);
            TabPage page = b.Parent as TabPage;
            for (Control c = b; page == null; c = c.Parent)
            {
                page = c as TabPage;
            }
            ((TabControl)page.Parent).SelectedTab = page;
            b.PerformClick();
        }

        // Runs act on the next modal form of type T once it shows, then closes it.
        static void OnModal<T>(Action<T> act) where T : Form
        {
            EventHandler idle = null;
            idle = (s, e) =>
            {
                T f = Application.OpenForms.OfType<T>().FirstOrDefault(x => x.Visible && x.Modal);
                if (f == null)
                {
                    return;
                }
                Application.Idle -= idle;
                try
                {
                    act(f);
                }
                finally
                {
                    if (f.Visible)
                    {
                        f.Close();
                    }
                }
            };
            Application.Idle += idle;
        }

        static void Ok(FormatCellsDialog d)
        {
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
            Get<ListBox>(d, "m_ListBoxCellType").SelectedItem = "מספר";
            Get<NumericUpDown>(d, "m_NumDecimals").Value = 2;
            Get<CheckBox>(d, "m_NumCommas").Checked = true;
            Get<ListBox>(d, "m_NumTypeList").SelectedIndex = 2;
            Assert.Equal("-1,234.50", Get<Label>(d, "m_SampleLabel").Text);
            Ok(d);
            Assert.Equal("-1,234.50", m_Sheet.Cells[0, 0].Text);
            Assert.Equal("2.00", m_Sheet.Cells[0, 1].Text);

            m_Frs.FpSpread.UndoManager.Undo();
            Assert.Equal("-1234.5", m_Sheet.Cells[0, 0].Text);
        }
    

        [Fact]
        public void DialogShowsTheCurrentFormatAndPercentDateTimeTextCustom()
        {
            m_Sheet.Cells[0, 0].Value = 0.256;
            Select(0, 0, 1, 1);
            FormatCellsDialog d = Open();
            ListBox category = Get<ListBox>(d, "m_ListBoxCellType");
            Label sample = Get<Label>(d, "m_SampleLabel");
            category.SelectedItem = "אחוזים";
            Get<NumericUpDown>(d, "m_NumDecimals").Value = 1;
            Get<CheckBox>(d, "m_MultiBy100").Checked = true;
            Get<CheckBox>(d, "m_ShowPlus").Checked = true;
            Assert.Equal("+25.6%", sample.Text);
            Ok(d);
            Assert.Equal("+25.6%", m_Sheet.Cells[0, 0].Text);

            d = Open();
            Assert.Equal("אחוזים", Get<ListBox>(d, "m_ListBoxCellType").SelectedItem);
            Assert.True(Get<CheckBox>(d, "m_MultiBy100").Checked);
            Assert.True(Get<CheckBox>(d, "m_ShowPlus").Checked);
            Assert.Equal(1, Get<NumericUpDown>(d, "m_NumDecimals").Value);
            Get<CheckBox>(d, "m_MultiBy100").Checked = false;
            Get<CheckBox>(d, "m_ShowPlus").Checked = false;
            Get<CheckBox>(d, "m_TruncateZeroes").Checked = true;
            Assert.Equal("0.3%", Get<Label>(d, "m_SampleLabel").Text);
            d.Close();

            m_Sheet.Cells[0, 0].Value = new DateTime(2024, 3, 5, 14, 7, 0);
            d = Open();
            category = Get<ListBox>(d, "m_ListBoxCellType");
            sample = Get<Label>(d, "m_SampleLabel");
            category.SelectedItem = "תאריך";
            ListBox dates = Get<ListBox>(d, "m_DatesFmtList");
            dates.SelectedIndex = 0;
            string dateFmt = (string)dates.SelectedValue;
            Assert.Equal(new DateTime(2024, 3, 5, 14, 7, 0).ToString(dateFmt), sample.Text);
            category.SelectedItem = "זמן";
            ListBox times = Get<ListBox>(d, "m_TimesFmtList");
            times.SelectedIndex = 0;
            string timeFmt = (string)times.SelectedValue;
            Assert.Equal(new DateTime(2024, 3, 5, 14, 7, 0).ToString(timeFmt), sample.Text);
            Ok(d);
            Assert.Equal(new DateTime(2024, 3, 5, 14, 7, 0).ToString(timeFmt), m_Sheet.Cells[0, 0].Text);
            d = Open();
            Assert.Equal("זמן", Get<ListBox>(d, "m_ListBoxCellType").SelectedItem);
            Assert.Equal(timeFmt, Get<ListBox>(d, "m_TimesFmtList").SelectedValue);
            Get<ListBox>(d, "m_ListBoxCellType").SelectedItem = "אישי";
            Get<ComboBox>(d, "m_CbCustomTypes").SelectedItem = "תאריך וזמן";
            Get<TextBox>(d, "m_FormatString").Text = "yyyy/MM/dd";
            Ok(d);
            Assert.Equal("2024/03/05", m_Sheet.Cells[0, 0].Text);
            d = Open();
            Assert.Equal("אישי", Get<ListBox>(d, "m_ListBoxCellType").SelectedItem);
            Assert.Equal("yyyy/MM/dd", Get<TextBox>(d, "m_FormatString").Text);
            Get<ListBox>(d, "m_ListBoxCellType").SelectedItem = "טקסט";
            Ok(d);
            m_Sheet.Cells[0, 0].Text = "007";
            Assert.Equal("007", m_Sheet.Cells[0, 0].Value);
            d = Open();
            Assert.Equal("טקסט", Get<ListBox>(d, "m_ListBoxCellType").SelectedItem);
            Get<ListBox>(d, "m_ListBoxCellType").SelectedItem = "כללי";
            Ok(d);
            m_Sheet.Cells[0, 0].Text = "1.50";
            Assert.Equal("1.5", m_Sheet.Cells[0, 0].Text);
        }
    

        [Fact]
        public void FontAlignmentWrapMergeLockedColoursAndBorders()
        {
            Select(1, 1, 2, 2);
            FormatCellsDialog d = Open();
            Font font = new Font(FontFamily.GenericSerif, 14, FontStyle.Bold);
            Get<FontPicker>(d, "m_FontPicker").Value = font;
            Get<ComboBox>(d, "m_AlignHorizontal").SelectedItem = "Right";
            Get<ComboBox>(d, "m_AlignVertical").SelectedItem = "Top";
            Get<CheckBox>(d, "m_Wrap").CheckState = CheckState.Checked;
            Get<CheckBox>(d, "m_Span").CheckState = CheckState.Checked;
            Get<CheckBox>(d, "m_Locked").CheckState = CheckState.Unchecked;
            Get<ColorPicker>(d, "m_ForeColorPicker").Value = Color.Blue;
            Get<ColorPicker>(d, "m_BackColorPicker").Value = Color.Yellow;
            Ok(d);
            Cell c = m_Sheet.Cells[2, 2];
            Assert.Equal(font, c.Font);
            Assert.Equal(CellHorizontalAlignment.Right, c.HorizontalAlignment);
            Assert.Equal(CellVerticalAlignment.Top, c.VerticalAlignment);
            Assert.True(((GeneralCellType)c.CellType).WordWrap);
            Assert.Equal(2, m_Sheet.Cells[1, 1].RowSpan);
            Assert.False(c.Locked);
            Assert.Equal(Color.Blue, c.ForeColor);
            Assert.Equal(Color.Yellow, c.BackColor);

            d = Open();
            Assert.Equal(font, Get<FontPicker>(d, "m_FontPicker").Value);
            Assert.Equal("Right", Get<ComboBox>(d, "m_AlignHorizontal").SelectedItem);
            Assert.Equal(CheckState.Checked, Get<CheckBox>(d, "m_Span").CheckState);
            Assert.Equal(CheckState.Unchecked, Get<CheckBox>(d, "m_Locked").CheckState);
            Assert.Equal(Color.Yellow, Get<ColorPicker>(d, "m_BackColorPicker").Value);
            Click(d, "m_ResetFont");
            Click(d, "m_ForeNoClear");
            Click(d, "m_BackNoColor");
            Get<CheckBox>(d, "m_Span").CheckState = CheckState.Unchecked;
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
            OnModal<FormatCellsDialog>(d =>
            {
                OnModal<BorderEditor>(b =>
                {
                    b.BorderColor = Color.Green;
                    b.LeftSide = b.BottomSide = true;
                    b.DialogResult = DialogResult.OK;
                });
                Click(d, "btnBorder");
                Get<CheckBox>(d, "m_Locked").CheckState = CheckState.Unchecked;
                Get<Button>(d, "buttonOK").PerformClick();
            });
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
            m_Frs.MenuClick("AreaCells", "CellsFormat", null);
            Assert.Null(m_Sheet.Cells[1, 0].Border);
            Assert.False(m_Sheet.Cells[1, 0].Locked);
        }
    

        [Fact]
        public void ToolbarColoursAndAlignmentFormatTheSelection()
        {
            Select(0, 0, 2, 2);
            ToolStripSplitButton back = (ToolStripSplitButton)m_Bar.CommandBar.Items["BackColor"];
            back.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Red").PerformClick();
            ToolStripSplitButton fore = (ToolStripSplitButton)m_Bar.CommandBar.Items["ForeColor"];
            fore.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Blue").PerformClick();
            AceToolStripCheckBox center = (AceToolStripCheckBox)m_Bar.PropertyBar.Items["CenterAligned"];
            AceToolStripCheckBox right = (AceToolStripCheckBox)m_Bar.PropertyBar.Items["RightAligned"];
            center.Checked = true;
            Assert.Equal(Color.Red, m_Sheet.Cells[1, 1].BackColor);
            Assert.Equal(Color.Blue, m_Sheet.Cells[1, 1].ForeColor);
            Assert.Equal(CellHorizontalAlignment.Center, m_Sheet.Cells[1, 1].HorizontalAlignment);
            right.Checked = true;
            Assert.Equal(CellHorizontalAlignment.Right, m_Sheet.Cells[0, 1].HorizontalAlignment);
            Assert.False(center.Checked);
            right.Checked = false;
            Assert.Equal(CellHorizontalAlignment.General, m_Sheet.Cells[0, 1].HorizontalAlignment);
            Assert.Equal(Color.Red, m_Sheet.Cells[0, 1].BackColor);
            Assert.NotEqual(Color.Red, m_Sheet.Cells[2, 2].BackColor);

            m_Frs.FpSpread.UndoManager.Undo();
            Assert.Equal(CellHorizontalAlignment.Right, m_Sheet.Cells[0, 1].HorizontalAlignment);
        }
    

        [Fact]
        public void NamedStylesSurviveSaveAndLoadUnderTheDefaultSkin()
        {
            string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "format-" + Guid.NewGuid() + ".ace");
            m_Sheet.Cells[0, 0].Value = 1;
            m_Sheet.Cells[2, 0].Value = 2;
            Select(0, 0, 1, 1);
            m_Frs.SetCellsBackColor(Color.Red);
            Select(2, 0, 1, 1);
            m_Frs.SetCellsBackColor(Color.Red);
            m_Frs.FpSpread.NamedStyles.Add(new NamedStyle("ace-1-9", null, new StyleInfo { BackColor = Color.Green }));
            SpreadSkin skin = m_Frs.FpSpread.Skin;
            string name = m_Sheet.Cells[0, 0].StyleName;
            // The shown styles take the unset colours and font from the private skin.
            m_Frs.SpreadControl.StyleHelper.ApplyDefaultStyleToEmptyProps();
            Assert.Equal(skin.DefaultStyle.Font, m_Frs.FpSpread.NamedStyles.Find(name).Font);
            try
            {
                Assert.True(m_Frs.SaveToFile(file, true));
                string xml = System.IO.File.ReadAllText(file);
                Assert.Contains("<NamedStyle Name=\"" + name + "\" BackColor=\"Red\" />", xml);
                Assert.DoesNotContain("ace-1-9", xml);
                Assert.Same(skin, m_Frs.FpSpread.Skin);
                Assert.Equal(name, m_Sheet.Cells[2, 0].StyleName);
                Assert.Equal(skin.DefaultStyle.Font, m_Frs.FpSpread.NamedStyles.Find(name).Font);

                FRSpread other = new FRSpread();
                m_Bar.AddControl(other);
                Assert.True(other.LoadFromFile(file));
                Cell c = other.FpSpread.ActiveSheet.Cells[2, 0];
                Assert.Equal(Color.Red, c.BackColor);
                Assert.Equal(name, c.StyleName);
            }
            finally
            {
                System.IO.File.Delete(file);
            }
        }
    }
}
