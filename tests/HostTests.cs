using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Lanralin;
using Solvelin.Ace.Excel;
using Solvelin.Ace.UI;
using Xunit;

namespace Solvelin.Ace.Tests
{
    public class HostTests
    {
        // A hosted control with the kinds of commands and properties FRSpread gives the terminal.
        public class TestControl : AceRTControlBase
        {
            AceCommandsManager m_Commands;
            public List<string> Calls = new List<string>();

            public TestControl()
            {
                m_Commands = new AceCommandsManager(new AceSimpleCommand[]
                {
                    new AceItemCommand("Save", "שמור", null, this, "Save"),
                    new AceItemCommand("Drop", "הכנס", null, this, "Drop", new object[] { "A1", null, 3 }),
                    new AceBoolItemCommand("Hebrew", "מימין לשמאל", "משמאל לימין", null, null, this, "SetHebrew"),
                    new AceItemColorPickerCommand("ForeColor", "צבע", null, Color.Black, Color.Red, this, "SetFore"),
                });
                m_Commands.AddToolbarItems("כללי", new[] { "Save", "Drop", "Hebrew", "ForeColor" });
            }

            public void Save() { Calls.Add("Save"); }
            void Drop(string cell, object context, int n) { Calls.Add("Drop " + cell + " " + (context == null) + " " + n); }
            void Drop(string cell, object context, string s) { Calls.Add("wrong overload"); }
            public void SetHebrew(bool on) { Calls.Add("Hebrew " + on); m_Commands.SetChecked("Hebrew", on); }
            public void SetFore(Color c) { Calls.Add("Fore " + c.Name); }
            public AceCommandsManager Commands { get { return m_Commands; } }

            [Saveable] public int Number { get; set; }
            [Saveable] public Color Back { get; set; }
            [Saveable] public string FileName { get; set; }
            [Saveable] [MziProperty(typeof(AceToolStripZoomItem1))] public int ZoomIn { get; set; } = 100;
            [MziProperty(typeof(ToolStripButton), "שמאל", null)] public bool LeftAligned { get; set; }
            public bool HideHeaders { get; set; }

            public override List<ICommand> GetCurrentCommands(object caller) { return m_Commands.GetToolbarCommands(); }
            public override void MenuClick(string component, string cmd, string parm) { Calls.Add(component + " " + cmd + " " + parm); }
            public override string Caption { get { return "T" + TitleAccountLink(); } }
        }

        [Fact]
        public void CommandsRunTheirMethodsWithTheirParameters()
        {
            TestControl c = new TestControl();
            foreach (string id in new[] { "Save", "Drop", "Hebrew", "Hebrew" })
            {
                XMziBar.RunCommand(c.Commands.Command(id));
            }
            ((AceColorPickerCommand)c.Commands.Command("ForeColor")).Execute(Color.Blue);
            c.Commands.Command("ForeColor").Execute();
            Assert.Equal(new[] { "Save", "Drop A1 True 3", "Hebrew True", "Hebrew False", "Fore Blue", "Fore Blue" }, c.Calls);
        }

        [Fact]
        public void MissingMethodFails()
        {
            AceSimpleCommand cmd = new AceSimpleCommand("x", null, new TestControl(), "Save", new object[] { 1 });
            Assert.Throws<AceException>(() => cmd.Execute());
        }

        [Fact]
        public void WindowShowsCommandsAndPropertiesAndFollowsCommandState()
        {
            using (XMziBar bar = new XMziBar())
            {
                TestControl c = new TestControl();
                bar.AddControl(c);
                Assert.Same(bar, Mzi.MziGui.Application.AceBar);
                Assert.Same(bar, AceBase.Application.AceBar);
                ToolStripItem hebrew = bar.CommandBar.Items["Hebrew"];
                Assert.Equal("מימין לשמאל", hebrew.Text);
                hebrew.PerformClick();
                Assert.Equal("משמאל לימין", hebrew.Text);
                Assert.True(((ToolStripButton)hebrew).Checked);
                c.Commands.SetEnable("Save", false);
                Assert.False(bar.CommandBar.Items["Save"].Enabled);
                Assert.IsType<ToolStripSplitButton>(bar.CommandBar.Items["ForeColor"]);

                AceToolStripZoomItem1 zoom = (AceToolStripZoomItem1)bar.PropertyBar.Items["ZoomIn"];
                zoom.Text = "150%";
                zoom.SelectedIndex = zoom.Items.IndexOf("150%");
                Assert.Equal(150, c.ZoomIn);
                ((ToolStripButton)bar.PropertyBar.Items["LeftAligned"]).PerformClick();
                Assert.True(c.LeftAligned);
            }
            Assert.Null(Mzi.MziGui.Application.AceBar);
        }

        [Fact]
        public void LayoutKeepsSaveablePropertiesAccountAndId()
        {
            string file = Path.Combine(Path.GetTempPath(), "host-layout-" + Guid.NewGuid() + ".xml");
            try
            {
                string id;
                using (XMziBar bar = new XMziBar())
                {
                    TestControl c = new TestControl { Number = 7, Back = Color.FromArgb(1, 2, 3), FileName = "a.xlsx", ZoomIn = 80 };
                    bar.AddControl(c);
                    bar.LinkAccount("55");
                    Assert.Equal("55", c.Context.Values["account"]);
                    Assert.Equal("T חשבון 55", XMziBar.PlainText(c.Caption));
                    id = c.Id;
                    bar.SaveLayout(file);
                }
                using (XMziBar bar = new XMziBar())
                {
                    TestControl r = (TestControl)bar.RestoreLayout(file);
                    Assert.Equal(new object[] { 7, Color.FromArgb(1, 2, 3), "a.xlsx", 80, "55", id },
                        new object[] { r.Number, r.Back, r.FileName, r.ZoomIn, r.Account, r.Id });
                    Assert.Null(r.XmlElement);
                    Assert.True(r.ActiveStatus);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void WindowHostsTheSpreadsheetWithItsToolbarMenuAndLayout()
        {
            string file = Path.Combine(Path.GetTempPath(), "host-layout-" + Guid.NewGuid() + ".xml");
            try
            {
                using (XMziBar bar = new XMziBar())
                {
                    FRSpread sp = new FRSpread();
                    bar.AddControl(sp);
                    bar.Show();
                    Assert.Equal("ALPHA", sp.GetActiveItem().Symbol);
                    foreach (string id in new[] { "SheetSave", "SheetLoad", "NewFile", "CellsFormat", "ForeColor", "Hebrew", "SheetProtected" })
                    {
                        Assert.NotNull(bar.CommandBar.Items[id]);
                    }
                    bar.CommandBar.Items["MinView"].PerformClick();
                    Assert.True(sp.MinimalisticView);
                    AceToolStripZoomItem1 zoom = (AceToolStripZoomItem1)bar.PropertyBar.Items["ZoomIn"];
                    zoom.SelectedIndex = zoom.Items.IndexOf("150%");
                    Assert.Equal(150, sp.ZoomIn);
                    Assert.IsType<AceToolStripCheckBox>(bar.PropertyBar.Items["RightAligned"]);
                    sp.SpreadControl.FpSpread.ActiveSheet.Cells[1, 0].Formula = "1+2";
                    LanralinMenuManager.Instance.CreateMenu(sp, "AreaCells").Items["HideHeaders"].PerformClick();
                    Assert.True(sp.HideHeaders);
                    bar.SaveLayout(file);
                }
                using (XMziBar bar = new XMziBar())
                {
                    FRSpread r = (FRSpread)bar.RestoreLayout(file);
                    Assert.True(r.MinimalisticView);
                    Assert.Equal(150, r.ZoomIn);
                    Assert.Equal("1+2", r.SpreadControl.FpSpread.ActiveSheet.Cells[1, 0].Formula);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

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
                    DataObject data = new DataObject(DataFormats.FileDrop, new[] { file });
                    DragEventArgs e = new DragEventArgs(data, 1, 0, 0, DragDropEffects.All, DragDropEffects.None);
                    Raise(sp.SpreadControl.FpSpread, "OnDragOver", e);
                    Assert.NotEqual(DragDropEffects.None, e.Effect);
                    Raise(sp.SpreadControl.FpSpread, "OnDragDrop", e);
                    Assert.Equal("dropped", sp.SpreadControl.FpSpread.ActiveSheet.Cells[2, 1].Text);
                    Assert.Equal("Terminal - " + Path.GetFileName(file), bar.Text);
                }
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void BridgedControlFollowsTheSourcesItem()
        {
            TestControl source = new TestControl();
            TestControl target = new TestControl();
            target.SetBridge(new DragBridgeData(source));
            source.ReplaceActiveItem(new Lanralin.Core.Item("TEVA"));
            Assert.Equal("TEVA", target.GetActiveItem().Symbol);
            target.SetBridge(null);
            source.ReplaceActiveItem(new Lanralin.Core.Item("ICL"));
            Assert.Equal("TEVA", target.GetActiveItem().Symbol);
        }

        [Fact]
        public void AreaMenuCallsMenuClickWithTheStateToSet()
        {
            TestControl c = new TestControl { HideHeaders = true };
            ContextMenuStrip rows = LanralinMenuManager.Instance.CreateMenu(c, "AreaRow");
            ContextMenuStrip cells = LanralinMenuManager.Instance.CreateMenu(c, "AreaCells");
            Assert.Contains(rows.Items.Cast<ToolStripItem>(), i => i.Name == "Insert");
            Assert.DoesNotContain(cells.Items.Cast<ToolStripItem>(), i => i.Name == "Insert");
            Assert.Empty(LanralinMenuManager.Instance.CreateMenu(c, "Control").Items);
            rows.Items["HideHeaders"].PerformClick();
            rows.Items["Remove"].PerformClick();
            Assert.Equal(new[] { "AreaRow HideHeaders False", "AreaRow Remove " }, c.Calls);
        }

        [Fact]
        public void RegexHelperMatchesAndReplaces()
        {
            string label;
            Assert.True(DofiOrderManager.ExcelCellContextToLabel("R3C28", out label));
            Assert.Equal("AB3", label);
            Assert.False(DofiOrderManager.ExcelCellContextToLabel("r3c", out label));
            Assert.True("buy/limit" == (rx)"/");
            Assert.Equal("buy|limit", rx.Pre + "|" + rx.Post);
            Assert.Equal("Bid price", "Bid_price" + new rx("_") / " ");
            Assert.Equal("Bid_price", "Bid_price" + new rx("") / " ");
        }

        [Fact]
        public void NewFileNamesDoNotOverwrite()
        {
            string dir = Path.Combine(Path.GetTempPath(), "host-files-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            try
            {
                string f = Path.Combine(dir, "s.xlsx");
                File.WriteAllText(f, "x");
                Assert.Equal(Path.Combine(dir, "s-Bak.xlsx"), AceFile.Instance.GetNewFileName(null, f, "-Bak"));
                Assert.Equal(Path.Combine(dir, "s (1).xlsx"), AceFile.Instance.GetNewFileName(null, f, null));
                Assert.True(AceFile.Instance.TryCopyFile(null, f, Path.Combine(dir, "c.xlsx")));
                Assert.False(AceFile.Instance.TryCopyFile(null, f, Path.Combine(dir, "c.xlsx")));
                Assert.True(AceFile.Instance.IsSysPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "x.ace")));
                Assert.False(AceFile.Instance.IsSysPath(f));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        static void WriteZip(string file, Dictionary<string, string> parts)
        {
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(file)))
            {
                foreach (KeyValuePair<string, string> p in parts)
                {
                    byte[] data = Encoding.UTF8.GetBytes(p.Value);
                    zip.PutNextEntry(new ZipEntry(p.Key));
                    zip.Write(data, 0, data.Length);
                }
            }
        }

        [Fact]
        public void ExcelCheckFindsDdeAndMacroAndConvertsDdeToAce()
        {
            string dir = Path.Combine(Path.GetTempPath(), "host-xl-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            try
            {
                string xlsm = Path.Combine(dir, "m.xlsm");
                WriteZip(xlsm, new Dictionary<string, string>
                {
                    { "xl/workbook.xml", "<workbook/>" },
                    { "xl/vbaProject.bin", "x" },
                    { "xl/externalLinks/externalLink1.xml", "<externalLink><ddeLink ddeService=\"M2K\" ddeTopic=\"TEVA\"/></externalLink>" },
                    { "xl/worksheets/sheet1.xml", "<sheetData><c r=\"A1\"><f>[1]!'bid'*2</f></c><c r=\"B1\"><f>[2]!ask</f></c></sheetData>" },
                });
                IAceExcelConvertor conv = FRSpread.CreateConvertor(xlsm);
                ExcelFileProps props;
                Assert.Null(conv.CheckFile(xlsm, out props));
                Assert.True(conv.Is2007 && props.Macro && props.Type == ExcelFileType.Dde);

                string dest = Path.Combine(dir, "m-Ace.xlsm");
                Assert.Null(conv.ConvertToAce(xlsm, dest));
                using (ZipFile zip = new ZipFile(dest))
                using (StreamReader r = new StreamReader(zip.GetInputStream(zip.GetEntry("xl/worksheets/sheet1.xml"))))
                {
                    Assert.Equal("<sheetData><c r=\"A1\"><f>ace(\"TEVA\",\"bid\")*2</f></c><c r=\"B1\"><f>[2]!ask</f></c></sheetData>", r.ReadToEnd());
                }

                string xls = Path.Combine(dir, "n.xls");
                NPOI.HSSF.UserModel.HSSFWorkbook wb = new NPOI.HSSF.UserModel.HSSFWorkbook();
                wb.CreateSheet("s").CreateRow(0).CreateCell(0).SetCellFormula("1+2");
                using (FileStream fs = File.Create(xls))
                {
                    wb.Write(fs);
                }
                Assert.Null(FRSpread.CreateConvertor(xls).CheckFile(xls, out props));
                Assert.True(props.Type == ExcelFileType.Normal && !props.Macro);

                string fake = Path.Combine(dir, "f.xls");
                File.WriteAllText(fake, "not excel");
                Assert.NotNull(FRSpread.CreateConvertor(fake).CheckFile(fake, out props));
                Assert.NotNull(FRSpread.CreateConvertor(Path.ChangeExtension(fake, ".xlsx")).CheckFile(fake, out props));
                Assert.Null(FRSpread.CreateConvertor(Path.ChangeExtension(fake, ".csv")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
