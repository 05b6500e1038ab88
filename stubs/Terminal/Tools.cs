// Stand-in for the host terminal: the tools a control names by [NeededTool] (item, field and parameter choosers), shown beside it.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AceBase;
using Lanralin;
using Lanralin.Core;

namespace Solvelin.Ace.UI
{
    /// <summary>
    /// A tool: a plain list whose rows the user drags onto a control. A press and a move of a few
    /// pixels on a row starts the drag with the data GetDragData makes for that row.
    /// </summary>
    public abstract class ChooserTool : UserControl
    {
        protected readonly ListBox m_List;
        Rectangle m_DragBox = Rectangle.Empty;
        int m_DragRow = -1;

        protected ChooserTool(ListBox list)
        {
            m_List = list;
            m_List.FormattingEnabled = true;
            m_List.Dock = DockStyle.Fill;
            m_List.IntegralHeight = false;
            m_List.MouseDown += HandleMouseDown;
            m_List.MouseMove += HandleMouseMove;
            m_List.MouseUp += (s, e) => m_DragBox = Rectangle.Empty;
            Controls.Add(m_List);
        }

        public abstract string Caption { get; }

        protected static Lanralin.CoreClient.CoreClient Core
        {
            get { return Lanralin.CoreClient.CoreClient.Instance; }
        }

        public ListBox List
        {
            get { return m_List; }
        }

        /// <summary>The data a drag of the row carries.</summary>
        public abstract DataObject GetDragData(int row);

        void HandleMouseDown(object sender, MouseEventArgs e)
        {
            m_DragRow = m_List.IndexFromPoint(e.Location);
            Size size = SystemInformation.DragSize;
            m_DragBox = m_DragRow < 0 ? Rectangle.Empty : new Rectangle(e.X - size.Width / 2, e.Y - size.Height / 2, size.Width, size.Height);
        }

        void HandleMouseMove(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.None || m_DragBox.IsEmpty || m_DragBox.Contains(e.Location))
            {
                return;
            }
            m_DragBox = Rectangle.Empty;
            m_List.DoDragDrop(GetDragData(m_DragRow), DragDropEffects.All | DragDropEffects.Link);
        }
    }

    /// <summary>
    /// The market's items; a row drags its Item and its one-item cluster string (as the item tree
    /// does), and the Context of the account typed above the list, if any. With the flow box
    /// ticked, a row drags the item's bond cash flow instead (as a bond's flow window does).
    /// </summary>
    public class ItemChooser : ChooserTool
    {
        readonly TextBox m_Account = new TextBox();
        readonly CheckBox m_Flow = new CheckBox { Text = "תזרים", Dock = DockStyle.Top };

        public ItemChooser()
            : base(new ListBox())
        {
            m_Account.Dock = DockStyle.Top;
            Controls.Add(m_Flow);
            Controls.Add(m_Account);
            Controls.Add(new Label { Text = "חשבון:", Dock = DockStyle.Top, Height = 18 });
            foreach (string symbol in Core.Symbols)
            {
                m_List.Items.Add(Core.GetItemInfo(symbol, ""));
            }
            m_List.Format += (s, e) => e.Value = ((ItemInfo)e.ListItem).Symbol + "  " + ((ItemInfo)e.ListItem).Name;
        }

        public override string Caption
        {
            get { return "ניירות"; }
        }

        public string Account
        {
            get { return m_Account.Text; }
            set { m_Account.Text = value; }
        }

        public override DataObject GetDragData(int row)
        {
            DataObject data = new DataObject();
            if (m_Flow.Checked)
            {
                data.SetData(typeof(Lanralin.SpreadSheet.BondFlowDragData), Core.GetBondFlow(((Item)m_List.Items[row]).Symbol));
                return data;
            }
            data.SetData(typeof(Item), m_List.Items[row]);
            data.SetData("Cluster", ((Item)m_List.Items[row]).Symbol);
            if (!string.IsNullOrEmpty(Account.Trim()))
            {
                data.SetData(typeof(Context), new Context("account:" + Account.Trim()));
            }
            return data;
        }
    }

    /// <summary>The market's fields; a drag carries the checked fields (or the row dragged when none is checked).</summary>
    public class FieldChooser : ChooserTool
    {
        public FieldChooser()
            : base(new CheckedListBox())
        {
            LoadFields();
            m_List.Format += (s, e) => e.Value = ((FieldInfo)e.ListItem).Header;
            Lanralin.Misc.FieldChooserHelper.Instance.Refresh += HandleRefresh;
        }

        /// <summary>The Core's fields, then the user fields it keeps.</summary>
        void LoadFields()
        {
            m_List.Items.Clear();
            foreach (string field in Core.Fields)
            {
                m_List.Items.Add(Core.GetFieldInfo(field, ""));
            }
            m_List.Items.AddRange(Core.UserFields.ToArray());
        }

        void HandleRefresh(object sender, EventArgs e)
        {
            if (InvokeRequired)
                BeginInvoke(new Action(LoadFields));
            else
                LoadFields();
        }

        protected override void Dispose(bool disposing)
        {
            Lanralin.Misc.FieldChooserHelper.Instance.Refresh -= HandleRefresh;
            base.Dispose(disposing);
        }

        /// <summary>Selects the field whose symbol is given, if listed.</summary>
        public void SelectField(string symbol)
        {
            m_List.SelectedItem = m_List.Items.Cast<FieldInfo>().FirstOrDefault(f => string.Compare(f.FullSymbol, symbol, true) == 0);
        }

        public override string Caption
        {
            get { return "שדות"; }
        }

        public override DataObject GetDragData(int row)
        {
            FieldInfoList fields = new FieldInfoList(((CheckedListBox)m_List).CheckedItems.Cast<FieldInfo>());
            if (fields.Count == 0)
            {
                fields.Add((FieldInfo)m_List.Items[row]);
            }
            DataObject data = new DataObject();
            data.SetData(typeof(FieldInfoList), fields);
            return data;
        }
    }

    /// <summary>The parameters the settings give (param.[group/]id); a row drags its AceParamArguments.</summary>
    public class ParamChooser : ChooserTool
    {
        public ParamChooser()
            : base(new ListBox())
        {
            foreach (string key in TerminalSettings.Keys("param."))
            {
                string path = key.Substring("param.".Length);
                int slash = path.LastIndexOf('/');
                m_List.Items.Add(slash < 0 ? new AceParamArguments(path, null, null) : new AceParamArguments(path.Substring(slash + 1), path.Substring(0, slash), path.Substring(0, slash)));
            }
            m_List.Format += (s, e) =>
            {
                AceParamArguments p = (AceParamArguments)e.ListItem;
                e.Value = p.Path == null ? p.Id : p.Path + "/" + p.Id;
            };
        }

        public override string Caption
        {
            get { return "פרמטרים"; }
        }

        public override DataObject GetDragData(int row)
        {
            DataObject data = new DataObject();
            data.SetData(typeof(AceParamArguments), m_List.Items[row]);
            return data;
        }
    }

    /// <summary>The panel beside the hosted control with the tools its [NeededTool] attributes name, one tab each.</summary>
    public class ToolsPanel : TabControl
    {
        public ToolsPanel()
        {
            Dock = DockStyle.Left;
            Width = 200;
            Visible = false;
        }

        public void ShowTools(Control control)
        {
            foreach (TabPage page in TabPages.Cast<TabPage>().ToList())
            {
                page.Dispose();
            }
            TabPages.Clear();
            foreach (NeededToolAttribute a in control == null ? new NeededToolAttribute[0] : control.GetType().GetCustomAttributes(typeof(NeededToolAttribute), true))
            {
                Type type = Type.GetType(a.ToolTypeName);
                ChooserTool tool = type == null ? null : Activator.CreateInstance(type) as ChooserTool;
                if (tool == null)
                {
                    Logger.WriteInfo("No tool {0}", a.ToolTypeName);
                    continue;
                }
                TabPage page = new TabPage(tool.Caption) { Name = type.Name };
                tool.Dock = DockStyle.Fill;
                page.Controls.Add(tool);
                TabPages.Add(page);
            }
            Visible = TabPages.Count > 0;
        }

        /// <summary>Brings the field chooser forward with the field selected.</summary>
        public void ShowField(string symbol)
        {
            TabPage page = TabPages[typeof(FieldChooser).Name];
            if (page == null)
                return;
            SelectedTab = page;
            ((FieldChooser)page.Controls[0]).SelectField(symbol);
        }
    }
}
