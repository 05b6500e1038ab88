/*
 * Drives drops onto a spreadsheet control hosted in a shown bar window, then checks the formulas,
 * values, undo history and saved files that each kind of dragged data leaves in the active sheet.
 * Each test builds a DataObject, either from a chooser tool found on the bar or by hand. It
 * delivers the object with Drop, which runs the grid's drag-over and drop handlers as a mouse drop
 * does, or with Perform, which calls PerformDragDrop directly with a chosen effect. Recalc and
 * WaitFor give the Core and the window time to answer before the readers F and V are asserted, and
 * AssertUndoRedo ends several tests.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FarPoint.Win.Spread;
using Lanralin;
using Lanralin.Core;
using Lanralin.CoreClient;
using Lanralin.SpreadSheet;
using Solvelin.Ace.UI;
using Xunit;
using FieldInfo = Lanralin.Core.FieldInfo;

namespace Solvelin.Ace.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with its own bar and
    /// spreadsheet control and nothing carries over between tests.
    /// </summary>
    public class DragDropTests : IDisposable
    {
        // KeyState bits: 1 left button, 2 right button, 4 shift, 8 ctrl, 32 alt.
        const int Plain = 1, CtrlShift = 13, CtrlShiftAlt = 45, Right = 2;

        /// <summary>
        /// The bar hosts the spreadsheet control and the tab pages that Tool searches for choosers.
        /// </summary>
        readonly XMziBar m_Bar = new XMziBar();
        readonly FRSpread m_Frs = new FRSpread();

        public DragDropTests()
        {
            // Numbers such as 101.5 and text such as "1,234.50" are asserted as invariant-culture
            // strings.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // Any message box raised during a drop is answered No at once, so no test waits on a
            // dialog.
            AceMessageBox.AutoAnswer = AceMessageBoxResult.No;
            m_Bar.AddControl(m_Frs);
            // Showing the bar and pumping messages gives the grid real handles and layout, which
            // At needs to turn a cell into screen coordinates.
            m_Bar.Show();
            Application.DoEvents();
        }

        public void Dispose()
        {
            m_Bar.Dispose();
        }

        /// <summary>
        /// The active sheet is read on every call, so it follows whichever sheet the control has
        /// active after a drop.
        /// </summary>
        SheetView Sheet { get { return m_Frs.FpSpread.ActiveSheet; } }
        static CoreClient Core { get { return CoreClient.Instance; } }

        T Tool<T>() where T : ChooserTool
        {
            // Only controls placed directly on a tab page are searched; Single throws unless
            // exactly one control of type T is found.
            return m_Bar.Tools.TabPages.Cast<TabPage>().SelectMany(p => p.Controls.OfType<T>()).Single();
        }

        DragEventArgs At(DataObject data, int keys, DragDropEffects effect, int row, int column)
        {
            // For a cell rectangle at (100, 40) of size 64 by 20, the centre is (132, 50) in grid
            // coordinates; PointToScreen then gives the screen point that real drag events carry.
            Rectangle r = m_Frs.FpSpread.GetCellRectangle(row, column);
            Point p = m_Frs.FpSpread.PointToScreen(new Point(r.X + r.Width / 2, r.Y + r.Height / 2));
            // The allowed effects admit every effect, and the effect passed in becomes the current
            // one.
            return new DragEventArgs(data, keys, p.X, p.Y, DragDropEffects.All | DragDropEffects.Link, effect);
        }

        // Drags the data over the grid with the keys held and drops it on the cell, as the window delivers a drop.
        void Drop(DataObject data, int keys, int row = 0, int column = 0)
        {
            // The effect starts as None, so the control's drag-over handler has to choose it from
            // the keys held.
            DragEventArgs e = At(data, keys, DragDropEffects.None, row, column);
            // Both handlers receive the same args object, so the effect set during drag-over is
            // what the drop handler sees.
            foreach (string name in new[] { "OnDragOver", "OnDragDrop" })
            {
                // The handlers are protected, so they are reached through reflection; invoking the
                // virtual method runs the spread's override.
                typeof(Control).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(m_Frs.FpSpread, new object[] { e });
            }
        }

        // Another module's drop: the effect it asks for goes straight to PerformDragDrop; exports then save the sheet to file.
        void Perform(DataObject data, DragDropEffects effect, string file, int row = 0, int column = 0)
        {
            // No key state is passed, so only the requested effect decides the mode; the test
            // object is passed as the sender.
            m_Frs.PerformDragDrop(this, At(data, 0, effect, row, column), ExportToExcelAction.AfterSaveTo, new[] { file });
        }

        // Recalculates until the Core has answered the chained requests, pumping pending background drops.
        void Recalc()
        {
            // DoCalculate is non-public, so it is called through reflection, with true on every
            // call.
            MethodInfo calc = typeof(FRSpreadBase).GetMethod("DoCalculate", BindingFlags.Instance | BindingFlags.NonPublic);
            // Each of the three rounds pumps messages, calculates and then polls the Core, so
            // requests raised by one round's answers get answered in the next.
            for (int i = 0; i < 3; i++)
            {
                Application.DoEvents();
                calc.Invoke(m_Frs, new object[] { true });
                Core.SpreadHelper.Poll();
            }
            // This last calculation writes the answers from the final Poll into the cells.
            calc.Invoke(m_Frs, new object[] { true });
        }

        // Lets the window run (background drops, Core answers, recalcs) until done.
        static void WaitFor(Func<bool> done)
        {
            // The wait gives up after 300 rounds of 10 ms, about three seconds.
            for (int i = 0; i < 300 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // Checking done again after the loop makes a timeout fail the test instead of letting
            // it carry on.
            Assert.True(done());
        }

        /// <summary>
        /// Constant cells have an empty formula, which tests use to tell them apart from formula
        /// cells.
        /// </summary>
        string F(int row, int column) { return Sheet.Cells[row, column].Formula; }
        object V(int row, int column) { return Sheet.Cells[row, column].Value; }

        // J41: undoing every drop empties the cells (row, column pairs); redoing them writes the same formulas and values again.
        void AssertUndoRedo(params int[] cells)
        {
            // The argument holds flattened pairs; for example, (1, 0, 0, 3) reads [F(1,0), V(1,0),
            // F(0,3), V(0,3)].
            Func<object[]> read = () => Enumerable.Range(0, cells.Length / 2).SelectMany(i => new object[] { F(cells[2 * i], cells[2 * i + 1]), V(cells[2 * i], cells[2 * i + 1]) }).ToArray();
            object[] before = read();
            // Undo is repeated while it reports that a step was undone, which empties the whole
            // history.
            while (m_Frs.FpSpread.UndoManager.Undo())
            {
            }
            // An emptied cell reads "" as its formula and null as its value, so either one counts
            // as empty.
            Assert.True(read().All(x => x == null || x.Equals("")));
            while (m_Frs.FpSpread.UndoManager.Redo())
            {
            }
            // After redo, a recalculation brings the formula cells' values back, so the values can
            // be compared with those read before.
            Recalc();
            Assert.Equal(before, read());
        }

        /// <summary>
        /// Each object is stored under its runtime type, so a reader asks for it with
        /// GetData(typeof(T)), and a later object of the same type replaces an earlier one.
        /// </summary>
        static DataObject Data(params object[] objects)
        {
            DataObject d = new DataObject();
            foreach (object o in objects)
            {
                d.SetData(o.GetType(), o);
            }
            return d;
        }

        static DataObject GridData(string query, params FieldInfo[] tabColumns)
        {
            // The query is parsed into a cluster on the shared Core, and the grid object carries
            // that cluster, its context and the tab columns.
            Cluster cl = new Cluster(Core);
            cl.Parse(query);
            DataObject d = Data(new FastGrid { Cluster = cl, Context = cl.Context, TabColumns = new FieldInfoList(tabColumns) });
            // The raw query is also stored under "Cluster", and "Grid" under "TabName"; J43 later
            // finds the active sheet named "Grid".
            d.SetData("Cluster", query);
            d.SetData("TabName", "Grid");
            return d;
        }

        /// <summary>
        /// The field is looked up on the Core by name, with an empty second argument.
        /// </summary>
        static FieldInfo Field(string name) { return Core.GetFieldInfo(name, ""); }

        [Fact]
        public void J42_ItemsAndFieldsFromTheToolsDropByTheKeysHeld()
        {
            ItemChooser items = Tool<ItemChooser>();
            FieldChooser fields = Tool<FieldChooser>();
            // A plain drop of the first item makes it the control's active item.
            Drop(items.GetDragData(0), Plain);
            Assert.Equal("ALPHA", m_Frs.GetActiveItem().Symbol);
            // Checking bid and ask in the field list makes both part of the field drag data.
            foreach (string f in new[] { "bid", "ask" })
            {
                ((CheckedListBox)fields.List).SetItemChecked(fields.List.Items.Cast<FieldInfo>().ToList().FindIndex(x => x.Symbol == f), true);
            }
            // The two fields dropped at column 2 fill columns 2 and 3, with captions in row 0 and
            // ace formulas in row 1.
            Drop(fields.GetDragData(0), Plain, 0, 2);
            DataObject itemAndFields = items.GetDragData(1);
            // The item's drag data also gets the checked field list, so a single drop carries
            // both.
            itemAndFields.SetData(typeof(FieldInfoList), fields.GetDragData(0).GetData(typeof(FieldInfoList)));
            Drop(itemAndFields, CtrlShift, 3, 0);
            // With alt added, the item lands as the constant GAMMA instead of as a formula.
            Drop(items.GetDragData(2), CtrlShiftAlt, 5, 0);
            Recalc();

            Assert.Equal(new object[] { "acecaption(\"last\")", "Last", "ace(\"last\")", 101.5 }, new[] { F(0, 0), V(0, 0), F(1, 0), V(1, 0) });
            Assert.Equal(new object[] { "acecaption(\"ask\")", "Ask", "ace(\"bid\")", 100.75 }, new[] { F(0, 3), V(0, 3), F(1, 2), V(1, 2) });
            Assert.Equal(new object[] { "ace(BETA,\"bid\")", 45.1, "ace(BETA,\"ask\")", 45.3, "" }, new[] { F(3, 0), V(3, 0), F(3, 1), V(3, 1), F(4, 0) });
            Assert.Equal(new object[] { "", "GAMMA" }, new[] { F(5, 0), V(5, 0) });
            // One cell is checked from each of the four drops.
            AssertUndoRedo(1, 0, 0, 3, 3, 1, 5, 0);
        }

        [Fact]
        public void J43_OneItemClusterDropsAsAnItemAndAGridDropsInItsThreeModes()
        {
            // This drag data holds only a "Cluster" string naming one item.
            DataObject tree = new DataObject();
            tree.SetData("Cluster", "DELTA");
            Drop(tree, CtrlShift, 0, 3);
            // A Link grid drop through Perform writes an item-less ace formula at row 1.
            Perform(GridData("select last from OMEGA"), DragDropEffects.Link, Path.GetTempFileName() + ".ace");
            Recalc();
            Assert.Equal(new object[] { "ace(DELTA,\"last\")", 250.0, "ace(\"last\")", 8.8 }, new[] { F(0, 3), V(0, 3), F(1, 0), V(1, 0) });

            string q = "select last, bid from ALPHA, BETA, GAMMA Context 'account:501'";
            // The arguments are the start row and column, the row and column counts, and false.
            Sheet.ClearRange(0, 0, 10, 10, false);
            // The plain grid drop writes a list formula in column A and aceX formulas beside it
            // that refer to the list row, the context cell $T$1 and the field in row 2.
            Drop(GridData(q), Plain);
            Recalc();
            Assert.Equal(new object[] { "AceContext($D$1,\"name\")", "501", "symbol", "Symbol" }, new[] { F(0, 20), V(0, 20), V(1, 0), V(2, 0) });
            Assert.IsNotType<FarPoint.Win.Spread.CellType.CheckBoxCellType>(Sheet.Cells[0, 20].CellType);
            Assert.Equal(new object[] { "AceList($D$1,1,8)", "ALPHA", "aceX($A4,$T$1,B$2)", 101.5, "" }, new[] { F(3, 0), V(3, 0), F(3, 1), V(3, 1), V(6, 0) });
            AssertUndoRedo(3, 1);
            // The sort combos of the header line sort the population again.
            Sheet.Cells[0, 6].Value = "last";
            Recalc();
            Assert.Equal(new object[] { "GAMMA", 12.34, "ALPHA" }, new[] { V(3, 0), V(3, 1), V(5, 0) });

            // The window's busy sign is set and cleared on the UI thread while the data comes.
            int ui = Thread.CurrentThread.ManagedThreadId;
            // Slot 0 counts BusyChanged raises on the test's UI thread and slot 1 counts raises on
            // any other thread.
            int[] busy = { 0, 0 };
            MziArticle.GetArticle(m_Frs).BusyChanged += (s, e) => busy[Thread.CurrentThread.ManagedThreadId == ui ? 0 : 1]++;
            // Both modes drop at column 25; their data arrives later, so WaitFor holds until cell
            // (4, 26) is filled.
            foreach (int keys in new[] { CtrlShift, CtrlShiftAlt })
            {
                Drop(GridData(q), keys, 0, 25);
                WaitFor(() => V(4, 26) != null);
                Recalc();
            }
            Assert.True(busy[0] > 0 && busy[1] == 0);
            Assert.Equal("Grid", Sheet.SheetName);
            Assert.Equal(new object[] { "bid", "acecaption(\"bid\")", "Bid", "ace(BETA,\"bid\")", 45.1 }, new[] { V(0, 26), F(1, 26), V(1, 26), F(3, 26), V(3, 26) });
        }

        [Fact]
        public void J44_J45_GroupTotalAndTableFromOtherModules()
        {
            string file = Path.GetTempFileName() + ".ace";
            // Volume is set to Sum aggregation so the footer drop writes an aceStat total for it.
            FieldInfo volume = Field("volume");
            volume.AggFunc = AggFunc.Sum;
            DataObject total = Data(new ItemFooter(), new FieldInfoList { volume, Field("last") });
            total.SetData("Cluster", "select volume from ALPHA, BETA");
            Perform(total, DragDropEffects.Link, file);
            // SIGMA becomes the active item before the table drop, whose ace formulas name no
            // item.
            m_Frs.ReplaceActiveItem(new Item("SIGMA"));
            // Each inner array is one row: strings land as constants and fields become ace
            // formulas, so row 3 gets "b", "c" and ace("ask") in columns 0, 1 and 2.
            Perform(Data((object)new object[][] { new object[] { "a", Field("bid") }, new object[] { "b", "c", Field("ask") } }), DragDropEffects.Link, file, 2, 0);
            Recalc();
            Assert.Equal(new object[] { "aceStat(\"select * from ALPHA, BETA\",\"volume\",\"Sum\",\"\")", 1039300.0, 146.7 }, new[] { F(0, 0), V(0, 0), V(0, 1) });
            Assert.Equal(new object[] { "a", "ace(\"bid\")", 77.65, "c", "ace(\"ask\")" }, new[] { V(2, 0), F(2, 1), V(2, 1), V(3, 1), F(3, 2) });
            AssertUndoRedo(0, 1, 3, 2);
        }

        [Fact]
        public void J46_ParameterFromTheParamChooser()
        {
            ParamChooser tool = Tool<ParamChooser>();
            // The list index of the parameter with Id "maxamount" is the argument GetDragData
            // needs.
            int row = tool.List.Items.Cast<AceParamArguments>().ToList().FindIndex(p => p.Id == "maxamount");
            Drop(tool.GetDragData(row), Plain, 1, 1);
            Assert.Equal("AceParam(\"risk/maxamount\")", F(1, 1));
            // The drop recalculates the sheet, so the value shows once the Core answers.
            WaitFor(() => 10000.0.Equals(V(1, 1)));
            AssertUndoRedo(1, 1);
        }

        [Fact]
        public void J47_J48_BondFlowAndHtmlExportFromOtherModulesAreSaved()
        {
            string file = Path.GetTempFileName() + ".ace";
            // The flow is tied to ALPHA's cluster, which appears as the first argument of the
            // ACEFLOWF formulas.
            BondFlowDragData flow = new BondFlowDragData { ItemCluster = Core.CreateCluster("ALPHA", null) };
            flow.FieldsDetailsList.Add(new FieldDetails { Id = "Date", Caption = "תאריך", DataType = "date" });
            flow.FieldsDetailsList.Add(new FieldDetails { Id = "Interest", Caption = "ריבית", DataType = "double", format = "n2" });
            flow.Flow.Add(new BondIntegrateFlowRec { Date = new DateTime(2027, 1, 1), Interest = 2.5 });
            flow.Flow.Add(new BondIntegrateFlowRec { Date = new DateTime(2028, 1, 1), Interest = 1234.5 });
            Perform(Data(flow), DragDropEffects.Link, file);
            Assert.Equal(new object[] { "Date", "ריבית", "ACEFLOWF(ALPHA, 2, B1)" }, new[] { V(0, 0), V(1, 1), F(3, 1) });
            Assert.Contains("ACEFLOWF", File.ReadAllText(file));
            Sheet.ClearRange(0, 0, 10, 10, false);
            // The All effect writes plain values, and the "n2" format shows 1234.5 as "1,234.50".
            Perform(Data(flow), DragDropEffects.All, file);
            Assert.Equal(new object[] { "", 1234.5, "1,234.50" }, new object[] { F(3, 1), V(3, 1), Sheet.GetText(3, 1) });
            AssertUndoRedo(3, 1);

            Sheet.ClearRange(0, 0, 10, 10, false);
            // With the history cleared, AssertUndoRedo below unwinds only the HTML drop's steps.
            m_Frs.FpSpread.UndoManager.Clear();
            JSCellObject[] cells = { new JSCellObject { value = "x" }, new JSCellObject { value = 3.5, stylename = "Good" } };
            // The export nests table, rows and cells; its two cells land in row 0, columns 0 and
            // 1.
            HtmlExportDragData html = new HtmlExportDragData { Data = new JSData { data = new[] { new JSTableObject { table = new[] { new JSRowObject { rows = cells } } } } } };
            Perform(Data(html), DragDropEffects.Link, file);
            Recalc();
            // A cell with a style name becomes an aceStyle formula whose value is the text "3.5".
            Assert.Equal(new object[] { "x", "aceStyle(\"3.5\", \"Good\")", "3.5" }, new[] { V(0, 0), F(0, 1), V(0, 1) });
            Assert.Contains("aceStyle", File.ReadAllText(file));
            AssertUndoRedo(0, 1);
        }

        // J47 live: the item chooser's flow box drags SIGMA's bond flow; its ACEFLOWF cells show the Core's
        // flow, and a row past the flow shows #N/A.
        [Fact]
        public void J47_BondFlowFromTheItemChooserShowsTheCoreFlow()
        {
            ItemChooser items = Tool<ItemChooser>();
            // The chooser has exactly one checkbox; ticking it changes what GetDragData(5)
            // returns.
            items.Controls.OfType<CheckBox>().Single().Checked = true;
            Drop(items.GetDragData(5), Plain);
            Sheet.Cells[6, 1].Formula = "ACEFLOWF(SIGMA, 5, B1)";
            Recalc();
            Assert.Equal(new object[] { "Interest", "ACEFLOWF(SIGMA, 2, B1)", "2026-12-31", 1.875, 26.875, "#N/A" },
                new[] { V(0, 1), F(3, 1), V(3, 0), V(3, 1), V(3, 3), Sheet.GetText(6, 1) });
        }

        /// <summary>
        /// This empty subclass gives J49 a second control of the base type to bridge from.
        /// </summary>
        class Source : AceRTControlBase
        {
        }

        [Fact]
        public void J49_ContextAndBridgeDrops()
        {
            ItemChooser items = Tool<ItemChooser>();
            // The account is set on the chooser before dragging, and the drop carries it to the
            // spreadsheet control.
            items.Account = "501";
            Drop(items.GetDragData(3), Plain);
            Assert.Equal("501", m_Frs.Account);
            Assert.Equal("DELTA", m_Frs.GetActiveItem().Symbol);

            Source other = new Source();
            Drop(Data(new DragBridgeData(other)), Plain);
            // The item is changed on the source after the drop, so the bridge keeps the two
            // controls linked beyond the drop itself.
            other.ReplaceActiveItem(new Item("OMEGA"));
            Assert.Equal("OMEGA", m_Frs.GetActiveItem().Symbol);
        }

        // The drop menu is a context menu shown on the sheet; Mono keeps the tool strips it made.
        ContextMenuStrip DropMenu()
        {
            // ToolStripManager keeps the strips it made as weak references in a private static
            // list, read here through reflection.
            IList strips = (IList)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // The last visible context menu in that list is taken as the drop menu just shown.
            return strips.Cast<WeakReference>().Select(w => w.Target).OfType<ContextMenuStrip>().Last(m => m.Visible);
        }

        [Fact]
        public void J50_RightButtonDropMenuRunsEachEntry()
        {
            // expected[i] is the formula, or the value for a constant cell, that entry i writes.
            string[] expected = { "ace(\"last\")", "ace(BETA,\"name\")", "last", "acecaption(\"bid\")", "bid",
                "ace(\"last\")", "ace(BETA,\"last\")", "last", "BETA" };
            // cell[i] is the row and column where entry i's result is read.
            int[,] cell = { { 1, 0 }, { 1, 0 }, { 1, 1 }, { 0, 1 }, { 1, 2 }, { 0, 0 }, { 0, 0 }, { 1, 0 }, { 1, 0 } };
            for (int i = 0; i < expected.Length; i++)
            {
                // The user drags a grid's column with its item and picks one entry of the menu the drop shows.
                DataObject grid = GridData("select last, bid from ALPHA, BETA", Field("last"), Field("bid"));
                // The drag data also carries BETA as its item and only "last" as its field list.
                grid.SetData(typeof(Item), new Item("BETA"));
                grid.SetData(typeof(FieldInfoList), new FieldInfoList { Field("last") });
                Drop(grid, Right);
                CommandToolStripMenuItem[] entries = DropMenu().Items.OfType<CommandToolStripMenuItem>().ToArray();
                Assert.Equal(new[] { "'last'", "'last' ל: Beta Bank", "עמודה 'last'", "שורה ל: Beta Bank", "כל הגריד",
                    "'last' ללא כותרת", "'last' ל: Beta Bank ללא כותרת", " סימבול של 'last'", " סימבול של Beta Bank" }, entries.Select(e => e.Text));
                // Each round drops afresh, since clicking an entry closes the menu.
                entries[i].PerformClick();
                int r = cell[i, 0], c = cell[i, 1];
                Assert.Equal(expected[i], F(r, c) == "" ? V(r, c) : F(r, c));
                // Undoing everything clears the result, so the next entry starts on an empty
                // sheet.
                while (m_Frs.FpSpread.UndoManager.Undo())
                {
                }
                Assert.Null(V(r, c));
            }
        }
    }
}
