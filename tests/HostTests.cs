/*
 * Drives the terminal window with a spreadsheet module in it, as a user would: toolbar clicks, the
 * zoom box, the context menu and a file dropped on the grid. The layout test saves the window's
 * state to a temporary XML file and restores it in a fresh window, so the settings checked before
 * the save are checked again after it. The last two tests cover the command manager and the helper
 * that turns R1C1 cell contexts into labels.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Lanralin;
using Solvelin.Ace.UI;
using Xunit;

namespace Solvelin.Ace.Tests
{
    public class HostTests
    {
        [Fact]
        public void WindowHostsTheSpreadsheetWithItsToolbarMenuAndLayout()
        {
            // A Guid in the name keeps parallel runs from sharing the file, and the finally block
            // removes it even when an assertion fails.
            string file = Path.Combine(Path.GetTempPath(), "host-layout-" + Guid.NewGuid() + ".xml");
            try
            {
                using (XMziBar bar = new XMziBar())
                {
                    FRSpread sp = new FRSpread();
                    bar.AddControl(sp);
                    bar.Show();
                    Assert.Equal("ALPHA", sp.GetActiveItem().Symbol);
                    bar.LinkAccount("55");
                    Assert.Contains("55", sp.Caption);
                    foreach (string id in new[] { "SheetSave", "SheetLoad", "NewFile", "CellsFormat", "ForeColor", "Hebrew", "SheetProtected" })
                    {
                        Assert.NotNull(bar.CommandBar.Items[id]);
                    }
                    bar.CommandBar.Items["MinView"].PerformClick();
                    Assert.True(sp.MinimalisticView);
                    AceToolStripZoomItem1 zoom = (AceToolStripZoomItem1)bar.PropertyBar.Items["ZoomIn"];
                    // The zoom is chosen by its item text, so "150%" must be one of the box's
                    // entries; selecting it sets the sheet's zoom to 150.
                    zoom.SelectedIndex = zoom.Items.IndexOf("150%");
                    Assert.Equal(150, sp.ZoomIn);
                    Assert.IsType<AceToolStripCheckBox>(bar.PropertyBar.Items["RightAligned"]);
                    // A formula is placed in the cell so the restored layout can be shown to carry
                    // cell content, not only view settings.
                    sp.SpreadControl.FpSpread.ActiveSheet.Cells[1, 0].Formula = "1+2";
                    LanralinMenuManager.Instance.CreateMenu(sp, "AreaCells").Items["HideHeaders"].PerformClick();
                    Assert.True(sp.HideHeaders);
                    // J55: protection shows Revert and hides DefineField, as the code sets them.
                    bar.CommandBar.Items["SheetProtected"].PerformClick();
                    Assert.True(bar.CommandBar.Items["SheetRevert"].Available);
                    Assert.False(bar.CommandBar.Items["DefineField"].Available);
                    // The second click toggles protection back off before the layout is saved.
                    bar.CommandBar.Items["SheetProtected"].PerformClick();
                    bar.SaveLayout(file);
                }
                using (XMziBar bar = new XMziBar())
                {
                    // The cast holds because the only module added before the save was an
                    // FRSpread.
                    FRSpread r = (FRSpread)bar.RestoreLayout(file);
                    Assert.True(r.MinimalisticView);
                    Assert.Equal(150, r.ZoomIn);
                    Assert.Equal("1+2", r.SpreadControl.FpSpread.ActiveSheet.Cells[1, 0].Formula);
                    Assert.Equal("55", r.Context.Values["account"]);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// OnDragOver and OnDragDrop are protected members of Control, so they are reached through
        /// reflection to simulate a drop without a real mouse.
        /// </summary>
        static void Raise(Control c, string method, DragEventArgs e)
        {
            typeof(Control).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(c, new object[] { e });
        }

        [Fact]
        public void FileDroppedOnTheGridOpensIt()
        {
            string file = Path.Combine(Path.GetTempPath(), "host-drop-" + Guid.NewGuid() + ".ace");
            try
            {
                using (XMziBar bar = new XMziBar())
                {
                    FRSpread sp = new FRSpread();
                    bar.AddControl(sp);
                    sp.SpreadControl.FpSpread.ActiveSheet.Cells[2, 1].Value = "dropped";
                    Assert.True(sp.SaveToFile(file, true));
                }
                using (XMziBar bar = new XMziBar())
                {
                    FRSpread sp = new FRSpread();
                    bar.AddControl(sp);
                    // The payload uses the FileDrop format with the path saved by the first
                    // window; key state 1 is the left mouse button, at point (0,0).
                    DataObject data = new DataObject(DataFormats.FileDrop, new[] { file });
                    DragEventArgs e = new DragEventArgs(data, 1, 0, 0, DragDropEffects.All, DragDropEffects.None);
                    Raise(sp.SpreadControl.FpSpread, "OnDragOver", e);
                    // OnDragOver has to set an effect other than None, and the same args object is
                    // then passed to OnDragDrop.
                    Assert.NotEqual(DragDropEffects.None, e.Effect);
                    Raise(sp.SpreadControl.FpSpread, "OnDragDrop", e);
                    Assert.Equal("dropped", sp.SpreadControl.FpSpread.ActiveSheet.Cells[2, 1].Text);
                    // After the drop, the window title names the opened file.
                    Assert.Equal("Terminal - " + Path.GetFileName(file), bar.Text);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void CommandsAddedLaterJoinTheEarlierOnes()
        {
            // A command built this way is not expected among the toolbar commands, so the toolbar
            // list starts empty.
            AceCommandsManager commands = new AceCommandsManager(new ICommand[] { new AceItemCommand("One", "one", null, this, "ToString") });
            Assert.Empty(commands.GetToolbarCommands());
            commands.AddRange(new ICommand[] { new AceItemCommand("Two", "two", null, this, "ToString") });
            // After AddRange, both the constructor's command and the added one can be looked up by
            // name.
            Assert.NotNull(commands.Command("One"));
            Assert.NotNull(commands.Command("Two"));
        }

        [Fact]
        public void RegexHelperMatchesAndReplaces()
        {
            string label;
            // Column 28 is A (1 × 26) plus B (2), so R3C28 becomes AB3; "r3c" has no column number
            // and is refused.
            Assert.True(DofiOrderManager.ExcelCellContextToLabel("R3C28", out label));
            Assert.Equal("AB3", label);
            Assert.False(DofiOrderManager.ExcelCellContextToLabel("r3c", out label));
            Assert.True("buy/limit" == (rx)"/");
            Assert.Equal("buy|limit", rx.Pre + "|" + rx.Post);
            Assert.Equal("Bid price", "Bid_price" + new rx("_") / " ");
            Assert.Equal("Bid_price", "Bid_price" + new rx("") / " ");
        }
    }
}
