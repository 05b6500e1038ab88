// Stand-in for the host terminal: its control base classes, layout (Saveable) framework, helpers and main window (XMziBar).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using Lanralin.Core;
using Lanralin.SpreadSheet;
using Mzi;
using Solvelin.Ace;
using Solvelin.Ace.Util;

namespace Lanralin
{
    #region attributes and enums

    public enum AceBridgeType
    {
        Article
    }

    public enum Edge
    {
        Top,
        Bottom,
        Left,
        Right
    }

    public enum LinkAccountsOptions
    {
        None,
        Linked
    }

    public enum MziControlUsage
    {
        All
    }

    public enum SaveableOption
    {
        None
    }

    public enum TradingModeOptions
    {
        Regular,
        ProTrader
    }

    public class AceBridgeAttribute : Attribute
    {
        public AceBridgeAttribute(AceBridgeType type) { Type = type; }
        public AceBridgeType Type { get; private set; }
    }

    public class GlobalizedCategoryAttribute : Attribute
    {
        public GlobalizedCategoryAttribute(string category) { Category = category; }
        public string Category { get; private set; }
    }

    public class GlobalizedDisplayNameAttribute : Attribute
    {
        public GlobalizedDisplayNameAttribute(string displayName) { DisplayName = displayName; }
        public string DisplayName { get; private set; }
    }

    public class MakeMeResAttribute : Attribute
    {
    }

    /// <summary>Registers a control with the terminal: its caption, description, image and category.</summary>
    public class MziControlAttribute : Attribute
    {
        public MziControlAttribute(bool b) { Registered = b; }

        public MziControlAttribute(string caption, string description, string image, MziControlUsage usage, string category, bool b)
        {
            Caption = caption;
            Description = description;
            Image = image;
            Usage = usage;
            Category = category;
            Registered = b;
        }

        public string Caption { get; private set; }
        public string Description { get; private set; }
        public string Image { get; private set; }
        public MziControlUsage Usage { get; private set; }
        public string Category { get; private set; }
        public bool Registered { get; private set; }
    }

    /// <summary>A control property the terminal shows on its toolbar, as an item of the given ToolStripItem type.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class MziPropertyAttribute : Attribute
    {
        public MziPropertyAttribute(Type toolStripItemType) : this(toolStripItemType, null, null) { }

        public MziPropertyAttribute(Type toolStripItemType, string caption, string image)
        {
            ToolStripItemType = toolStripItemType;
            Caption = caption;
            Image = image;
        }

        public Type ToolStripItemType { get; private set; }
        public string Caption { get; private set; }
        public string Image { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class NeededToolAttribute : Attribute
    {
        public NeededToolAttribute(string toolTypeName) { ToolTypeName = toolTypeName; }
        public string ToolTypeName { get; private set; }
    }

    /// <summary>A property kept in the layout (an attribute of the control's layout element).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SaveableAttribute : Attribute
    {
    }

    public class ToolBarLayoutAttribute : Attribute
    {
        public ToolBarLayoutAttribute(string name, bool b, Edge edge)
        {
            Name = name;
            Visible = b;
            Edge = edge;
        }

        public string Name { get; private set; }
        public bool Visible { get; private set; }
        public Edge Edge { get; private set; }
    }

    public class MziControlTypeConverter : TypeConverter
    {
    }

    public interface IAutoSaveControl
    {
    }

    public interface IExcelExportControl
    {
    }

    #endregion

    #region options

    public class AceApplicationOptions
    {
        public SpreadOptions SpreadOptions { get; set; }
    }

    public class SpreadOptions
    {
        public string DefaultActiveItem { get; set; }
        public string XlsFileFolder { get; set; }
        public bool CopySpreadFileToLayout { get; set; }
        public string ExportCapsMatch { get; set; }
        public string ExportCapsReplace { get; set; }
        public int ExportValuesTimeout { get; set; }
        public bool CheckExcelFileBeforeOpen { get; set; }
        public bool ConvertM2kFormulas { get; set; }
    }

    #endregion

    #region exceptions, log, small helpers

    public class AceException : Exception
    {
        public AceException(string message) : base(message) { }
        public AceException(string format, params object[] args) : base(string.Format(format, args)) { }
    }

    public class E : Exception
    {
        public E(string message) : base(message) { }
    }

    public static class Logger
    {
        /// <summary>Raised with the text of each error and exception written.</summary>
        public static event Action<string> ErrorWritten;

        public static string WriteException(Exception e)
        {
            WriteLine("Exception: " + e);
            OnError(e.Message);
            return e.Message;
        }
        public static void WriteException(Exception e, string message) { WriteLine(message + ": " + e); OnError(message + ": " + e.Message); }
        public static void WriteError(string format, params object[] args) { string s = Format(format, args); WriteLine("Error: " + s); OnError(s); }
        public static void WriteInfo(string format, params object[] args) { WriteLine(Format(format, args)); }
        public static void WriteVerbose(string format, params object[] args) { if (Verbose) WriteLine(Format(format, args)); }
        public static void WriteLine(string message) { Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + message); }
        public static bool Verbose { get; set; }
        static string Format(string format, object[] args) { return args == null || args.Length == 0 ? format : string.Format(format, args); }
        static void OnError(string s) { ErrorWritten?.Invoke(s); }
    }

    public static class Locale
    {
        /// <summary>The terminal's texts are written in its own language already.</summary>
        public static string GetString(string s)
        {
            return s;
        }
    }

    public class KVPair<TKey, TValue>
    {
        public KVPair(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; set; }
        public TValue Value { get; set; }

        public override string ToString()
        {
            return Convert.ToString(Value);
        }
    }

    /// <summary>A parameter dragged from the parameter chooser.</summary>
    public class AceParamArguments
    {
        public AceParamArguments() { }

        public AceParamArguments(string id, string groupId, string path)
        {
            Id = id;
            GroupId = groupId;
            Path = path;
        }

        public string Id { get; set; }
        public string GroupId { get; set; }
        public string Path { get; set; }
    }

    /// <summary>Dragged onto a control to bridge it to another one: the target follows the source's active item.</summary>
    public class DragBridgeData
    {
        public DragBridgeData(AceRTControlBase source)
        {
            Source = source;
        }

        public AceRTControlBase Source { get; private set; }
    }

    /// <summary>
    /// Regular expression helper: <c>s == (rx)"pattern"</c> tells whether s matches; after a match
    /// D1, D2 (groups 1, 2), Pre and Post (text before and after the match) hold the parts (per
    /// thread). <c>s + new rx(p) / r</c> is s with the matches of p replaced by r.
    /// </summary>
    public class rx
    {
        [ThreadStatic] static string s_D1, s_D2, s_Pre, s_Post;

        readonly string m_Pattern;
        readonly RegexOptions m_Options;
        readonly string m_Replacement;

        public rx(string pattern) : this(pattern, RegexOptions.None, null) { }

        rx(string pattern, RegexOptions options, string replacement)
        {
            m_Pattern = pattern ?? string.Empty;
            m_Options = options;
            m_Replacement = replacement;
        }

        public rx _i()
        {
            return new rx(m_Pattern, m_Options | RegexOptions.IgnoreCase, m_Replacement);
        }

        public static string D1 { get { return s_D1; } }
        public static string D2 { get { return s_D2; } }
        public static string Pre { get { return s_Pre; } }
        public static string Post { get { return s_Post; } }

        public static explicit operator rx(string pattern)
        {
            return new rx(pattern);
        }

        public static explicit operator rx(rx_i pattern)
        {
            return new rx(pattern.Pattern, RegexOptions.IgnoreCase, null);
        }

        public static bool operator ==(string s, rx r)
        {
            if (s == null || (object)r == null)
            {
                return false;
            }
            Match m = Regex.Match(s, r.m_Pattern, r.m_Options);
            if (!m.Success)
            {
                return false;
            }
            s_D1 = m.Groups.Count > 1 ? m.Groups[1].Value : null;
            s_D2 = m.Groups.Count > 2 ? m.Groups[2].Value : null;
            s_Pre = s.Substring(0, m.Index);
            s_Post = s.Substring(m.Index + m.Length);
            return true;
        }

        public static bool operator !=(string s, rx r)
        {
            return !(s == r);
        }

        public static rx operator /(rx r, string replacement)
        {
            return new rx(r.m_Pattern, r.m_Options, replacement ?? string.Empty);
        }

        public static string operator +(string s, rx r)
        {
            if (string.IsNullOrEmpty(r.m_Pattern))
            {
                return s;
            }
            return Regex.Replace(s ?? string.Empty, r.m_Pattern, r.m_Replacement ?? string.Empty, r.m_Options);
        }

        public override string ToString()
        {
            return m_Pattern;
        }
    }

    public class rx_i
    {
        public string Pattern { get; private set; }

        public static explicit operator rx_i(string pattern)
        {
            return new rx_i { Pattern = pattern };
        }
    }

    /// <summary>The terminal's file rules: system paths, fresh names, copies, the folder for outside editing.</summary>
    public class AceFile
    {
        static readonly AceFile s_Instance = new AceFile();

        public static AceFile Instance
        {
            get { return s_Instance; }
        }

        /// <summary>A path under the program's folder or under a system folder.</summary>
        public bool IsSysPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }
            string full = Path.GetFullPath(path);
            List<string> roots = new List<string> { AppDomain.CurrentDomain.BaseDirectory };
            foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.System,
                Environment.SpecialFolder.SystemX86, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                roots.Add(Environment.GetFolderPath(f));
            }
            StringComparison cmp = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            foreach (string root in roots.Where(r => !string.IsNullOrEmpty(r)))
            {
                string dir = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (full.StartsWith(dir, cmp))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// dir (or the file's own folder) + the file's name + suffix + its extension; while that
        /// exists, " (n)" is added before the extension.
        /// </summary>
        public string GetNewFileName(string dir, string fileName, string suffix)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }
            if (string.IsNullOrEmpty(dir))
            {
                dir = Path.GetDirectoryName(Path.GetFullPath(fileName));
            }
            string name = Path.GetFileNameWithoutExtension(fileName) + suffix;
            string ext = Path.GetExtension(fileName);
            string result = Path.Combine(dir, name + ext);
            for (int n = 1; File.Exists(result); n++)
            {
                result = Path.Combine(dir, string.Format("{0} ({1}){2}", name, n, ext));
            }
            return result;
        }

        public bool TryCopyFile(string dir, string fileName, string destFileName)
        {
            try
            {
                string src = string.IsNullOrEmpty(dir) ? fileName : Path.Combine(dir, fileName);
                string dest = string.IsNullOrEmpty(dir) ? destFileName : Path.Combine(dir, destFileName);
                File.Copy(src, dest, false);
                return true;
            }
            catch (Exception e)
            {
                Logger.WriteException(e, "Cannot copy " + fileName);
                return false;
            }
        }

        /// <summary>The folder for sheets edited in an outside program: dir (or the temp folder) + AceExcel.</summary>
        public string GetTempExcelFolderName(string dir, bool create)
        {
            try
            {
                string folder = Path.Combine(string.IsNullOrEmpty(dir) ? Path.GetTempPath() : dir, "AceExcel");
                if (create)
                {
                    Directory.CreateDirectory(folder);
                }
                return folder;
            }
            catch (Exception e)
            {
                Logger.WriteException(e, "Cannot make the Excel folder");
                return null;
            }
        }
    }

    #endregion

    #region layout (Saveable)

    /// <summary>Reads and writes an object's [Saveable] properties as attributes of a layout element.</summary>
    public class SaveableHelper
    {
        readonly object m_Obj;

        public SaveableHelper(object obj)
        {
            m_Obj = obj;
        }

        public IEnumerable<PropertyInfo> Properties
        {
            get
            {
                HashSet<string> seen = new HashSet<string>();
                foreach (PropertyInfo p in m_Obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (p.IsDefined(typeof(SaveableAttribute), true) && p.CanRead && p.CanWrite
                        && p.GetIndexParameters().Length == 0 && seen.Add(p.Name))
                    {
                        yield return p;
                    }
                }
            }
        }

        public void LoadProperties(XmlElement element)
        {
            if (element == null)
            {
                return;
            }
            foreach (PropertyInfo p in Properties)
            {
                if (!element.HasAttribute(p.Name))
                {
                    continue;
                }
                try
                {
                    object value = TypeDescriptor.GetConverter(p.PropertyType).ConvertFromInvariantString(element.GetAttribute(p.Name));
                    p.SetValue(m_Obj, value, null);
                }
                catch (Exception e)
                {
                    Logger.WriteException(e, "Cannot load property " + p.Name);
                }
            }
        }

        public void SaveProperties(XmlElement element)
        {
            foreach (PropertyInfo p in Properties)
            {
                try
                {
                    object value = p.GetValue(m_Obj, null);
                    if (value != null)
                    {
                        element.SetAttribute(p.Name, TypeDescriptor.GetConverter(p.PropertyType).ConvertToInvariantString(value));
                    }
                }
                catch (Exception e)
                {
                    Logger.WriteException(e, "Cannot save property " + p.Name);
                }
            }
        }
    }

    #endregion

    #region controls

    public class AceControlBase : UserControl
    {
        public DrawStyle GetDrawStyle(string category)
        {
            return MziGui.Application.GetDrawStyle(category);
        }
    }

    /// <summary>
    /// The base of the terminal's live controls. The terminal creates the control, adds it to its
    /// window and activates it (OnControlActivate(true), OnControlActivateDone, OnConnectToCore);
    /// the layout keeps its [Saveable] properties, cluster and account; the window shows its
    /// commands, [MziProperty] properties and caption and gives it menus and drops.
    /// </summary>
    public class AceRTControlBase : AceControlBase
    {
        protected bool m_SupportAccount;

        string m_Id = Guid.NewGuid().ToString("N");
        Cluster m_Cluster;
        string m_ClusterStr;
        Context m_Context;
        Item m_ActiveItem;
        bool m_Locked;
        bool m_RightMouseDrop;
        bool m_LoadedFromElement;
        AceRTControlBase m_BridgeSource;
        readonly HashSet<Control> m_Wired = new HashSet<Control>();

        protected AceRTControlBase()
        {
            DefaultDragDropEffect = DragDropEffects.Copy;
        }

        public event EventHandler CaptionChanged;
        public event EventHandler MziPropertyChanged;
        public event EventHandler ToolbarsRefreshed;
        public event EventHandler ClusterChanged;

        public string Id
        {
            get { return m_Id; }
        }

        public bool ActiveStatus { get; set; }
        public bool IsSingleItem { get; set; }
        public bool Dirty { get; set; }
        public bool IsLoading { get; private set; }
        public DragDropEffects DefaultDragDropEffect { get; set; }
        public LinkAccountsOptions LinkAccount { get; set; }
        public XmlElement XmlElement { get; set; }

        /// <summary>Whether the drag now being dropped was made with the right mouse button.</summary>
        public bool RightMouseDrop
        {
            get { return m_RightMouseDrop; }
        }

        public Lanralin.CoreClient.CoreClient CoreClient
        {
            get { return Lanralin.CoreClient.CoreClient.Instance; }
        }

        public virtual bool Locked
        {
            get { return m_Locked; }
            set { m_Locked = value; }
        }

        public virtual string Caption
        {
            get
            {
                MziControlAttribute a = GetType().GetCustomAttributes(typeof(MziControlAttribute), true).OfType<MziControlAttribute>().FirstOrDefault(x => x.Caption != null);
                return a != null ? a.Caption : GetType().Name;
            }
        }

        #region context, cluster, active item

        public Context Context
        {
            get { return m_Context; }
            set
            {
                if (m_Context == value) return;
                m_Context = value;
                OnContextChanged(value);
            }
        }

        /// <summary>The account of the context (Values["account"]), or null.</summary>
        public string Account
        {
            get
            {
                string acc = null;
                if (m_Context != null && m_Context.Values != null)
                {
                    m_Context.Values.TryGetValue("account", out acc);
                }
                return acc;
            }
        }

        /// <summary>Links the control to an account (a context with Values["account"]); empty unlinks.</summary>
        public void LinkToAccount(string account)
        {
            account = account == null ? null : account.Trim();
            if (account == Account || (string.IsNullOrEmpty(account) && Account == null))
            {
                return;
            }
            if (string.IsNullOrEmpty(account))
            {
                LinkAccount = LinkAccountsOptions.None;
                Context = null;
                return;
            }
            Context c = new Context("account:" + account);
            LinkAccount = LinkAccountsOptions.Linked;
            Context = c;
        }

        public Cluster Cluster
        {
            get
            {
                if (m_Cluster == null)
                {
                    m_Cluster = new Cluster(CoreClient);
                }
                return m_Cluster;
            }
            set
            {
                m_Cluster = value;
                m_ActiveItem = null;
                OnClusterChanged();
            }
        }

        public void SetCluster(string clusterStr)
        {
            try
            {
                Cluster c = new Cluster(CoreClient);
                c.Parse(clusterStr);
                m_ClusterStr = clusterStr;
                Cluster = c;
            }
            catch (Exception e)
            {
                Logger.WriteException(e, "Bad cluster " + clusterStr);
            }
        }

        public virtual bool ReplaceActiveItem(Item item)
        {
            if (item == null || Locked)
            {
                return false;
            }
            m_ActiveItem = item;
            m_ClusterStr = item.Symbol;
            OnClusterChanged();
            return true;
        }

        public virtual Item GetActiveItem()
        {
            return m_ActiveItem;
        }

        protected virtual void OnClusterChanged()
        {
            ClusterChanged?.Invoke(this, EventArgs.Empty);
            OnCaptionChanged();
        }

        protected virtual void OnContextChanged(Context newContext)
        {
            OnCaptionChanged();
        }

        /// <summary>The caption's account link, empty when no account is linked.</summary>
        protected string TitleAccountLink()
        {
            string acc = Account;
            if (string.IsNullOrEmpty(acc))
            {
                return string.Empty;
            }
            DrawStyle ds = GetDrawStyle("ArticleTitleLink");
            return string.Format(" <btn id=Account-{0} color={1}>חשבון {0}</btn>", acc, MziControlHelper.Color2LinkString(ds.ForeColor));
        }

        /// <summary>Bridges this control to the data's source: it then follows the source's active item.</summary>
        public void SetBridge(DragBridgeData data)
        {
            if (m_BridgeSource != null)
            {
                m_BridgeSource.ClusterChanged -= HandleBridgeSourceChanged;
            }
            m_BridgeSource = data == null || data.Source == this ? null : data.Source;
            if (m_BridgeSource != null)
            {
                m_BridgeSource.ClusterChanged += HandleBridgeSourceChanged;
                HandleBridgeSourceChanged(m_BridgeSource, EventArgs.Empty);
            }
        }

        void HandleBridgeSourceChanged(object sender, EventArgs e)
        {
            Item item = m_BridgeSource.GetActiveItem();
            if (item != null)
            {
                ReplaceActiveItem(item);
            }
        }

        #endregion

        #region events for the window

        protected void OnCaptionChanged()
        {
            CaptionChanged?.Invoke(this, EventArgs.Empty);
        }

        protected void OnPropertyChanged()
        {
            MziPropertyChanged?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void RefreshToolbars(bool force = true)
        {
            ToolbarsRefreshed?.Invoke(this, EventArgs.Empty);
        }

        public virtual List<ICommand> GetCurrentCommands(object caller)
        {
            return new List<ICommand>();
        }

        #endregion

        #region activation

        protected virtual void OnControlActivate(bool firstTime)
        {
            ActiveStatus = true;
            // A control that did not read its layout element itself on activation reads it now;
            // from then on the layout is made from the control.
            if (firstTime && XmlElement != null && !m_LoadedFromElement)
            {
                InternalLoadFromElement();
            }
            XmlElement = null;
            WireEvents(this);
            OnCaptionChanged();
        }

        protected virtual void OnControlActivateDone()
        {
        }

        protected virtual void OnControlDeactivated()
        {
        }

        protected virtual bool OnConnectToCore()
        {
            return CoreClient != null;
        }

        internal void HostActivate(bool firstTime) { OnControlActivate(firstTime); }
        internal void HostActivateDone() { OnControlActivateDone(); }
        internal bool HostConnectToCore() { return OnConnectToCore(); }
        internal void HostDeactivate() { OnControlDeactivated(); }
        internal void HostSkinChanged() { OnSkinChanged(); }
        internal void HostRefreshToolbars() { RefreshToolbars(true); }

        // Drops, double clicks and layout changes reach the control from any of its parts.
        void WireEvents(Control c)
        {
            if (!m_Wired.Add(c))
            {
                return;
            }
            c.AllowDrop = true;
            c.DragEnter += HandleDragOverInternal;
            c.DragOver += HandleDragOverInternal;
            c.DragDrop += HandleDragDropInternal;
            c.DoubleClick += HandleDoubleClickInternal;
            c.ControlAdded += (s, e) => WireEvents(e.Control);
            foreach (Control child in c.Controls)
            {
                WireEvents(child);
            }
        }

        // Mono gives no key state with a drag; the buttons and keys held now stand in for it.
        void HandleDragOverInternal(object sender, DragEventArgs e)
        {
            int keys = e.KeyState;
            if (keys == 0)
            {
                MouseButtons b = Control.MouseButtons;
                Keys k = Control.ModifierKeys;
                keys = ((b & MouseButtons.Left) != 0 ? 1 : 0) | ((b & MouseButtons.Right) != 0 ? 2 : 0) | ((k & Keys.Shift) != 0 ? 4 : 0)
                    | ((k & Keys.Control) != 0 ? 8 : 0) | ((b & MouseButtons.Middle) != 0 ? 16 : 0) | ((k & Keys.Alt) != 0 ? 32 : 0);
            }
            m_RightMouseDrop = (keys & 2) != 0;
            try
            {
                DragEventArgs args = keys == e.KeyState ? e : new DragEventArgs(e.Data, keys, e.X, e.Y, e.AllowedEffect, e.Effect);
                HandleDragOver(sender, args);
                e.Effect = args.Effect;
            }
            catch (Exception x)
            {
                Logger.WriteException(x, "Drag over failed");
                e.Effect = DragDropEffects.None;
            }
        }

        void HandleDragDropInternal(object sender, DragEventArgs e)
        {
            try
            {
                HandleDragDrop(sender, e);
            }
            catch (Exception x)
            {
                Logger.WriteException(x, "Drop failed");
            }
            finally
            {
                m_RightMouseDrop = false;
            }
        }

        void HandleDoubleClickInternal(object sender, EventArgs e)
        {
            HandleDoubleClick(sender, e);
        }

        #endregion

        #region layout

        public XmlElement GetXmlElement(XmlDocument doc)
        {
            return GetXmlElement(doc, SaveableOption.None);
        }

        /// <summary>A "Control" element: the type to create, Id, cluster, account and the [Saveable] properties.</summary>
        public virtual XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption)
        {
            XmlElement el = doc.CreateElement("Control");
            el.SetAttribute("Type", GetType().FullName + ", " + GetType().Assembly.GetName().Name);
            el.SetAttribute("Id", Id);
            if (!string.IsNullOrEmpty(m_ClusterStr))
            {
                el.SetAttribute("Cluster", m_ClusterStr);
            }
            if (!string.IsNullOrEmpty(Account))
            {
                el.SetAttribute("Account", Account);
            }
            new SaveableHelper(this).SaveProperties(el);
            return el;
        }

        /// <summary>Reads Id, cluster, account and the [Saveable] properties from XmlElement.</summary>
        protected virtual bool InternalLoadFromElement()
        {
            XmlElement el = XmlElement;
            if (el == null)
            {
                return false;
            }
            IsLoading = true;
            m_LoadedFromElement = true;
            try
            {
                if (el.HasAttribute("Id"))
                {
                    m_Id = el.GetAttribute("Id");
                }
                new SaveableHelper(this).LoadProperties(el);
                if (el.HasAttribute("Cluster"))
                {
                    SetCluster(el.GetAttribute("Cluster"));
                }
                if (el.HasAttribute("Account"))
                {
                    LinkToAccount(el.GetAttribute("Account"));
                }
            }
            finally
            {
                IsLoading = false;
            }
            return true;
        }

        public virtual object Clone()
        {
            AceRTControlBase c = (AceRTControlBase)Activator.CreateInstance(GetType());
            c.Context = Context;
            c.m_ClusterStr = m_ClusterStr;
            return c;
        }

        #endregion

        #region skins

        public virtual DrawStyle GetDrawStyle()
        {
            return GetDrawStyle(null);
        }

        protected virtual void OnSkinChanged()
        {
            DrawStyle ds = GetDrawStyle();
            BackColor = ds.BackColor;
            ForeColor = ds.ForeColor;
            RefreshToolbars(true);
        }

        #endregion

        #region menu, drag and drop, misc

        protected virtual string GetMenuComponent(Point at)
        {
            return "Control";
        }

        internal string HostMenuComponent(Point at) { return GetMenuComponent(at); }

        /// <summary>Commands of the right-click menu; the base knows none.</summary>
        public virtual void MenuClick(string component, string cmd, string parm)
        {
        }

        /// <summary>Shows the right-click menu of the component under location (a point in this control).</summary>
        public void ShowMenu(Point location)
        {
            string component = GetMenuComponent(location);
            ContextMenuStrip menu = LanralinMenuManager.Instance.CreateMenu(this, component);
            if (menu.Items.Count == 0)
            {
                return;
            }
            Point mouse = PointToClient(Control.MousePosition);
            menu.Show(this, ClientRectangle.Contains(mouse) ? mouse : location);
        }

        public virtual bool CanPaste
        {
            get { return false; }
        }

        protected virtual void HandleDoubleClick(object sender, EventArgs e)
        {
        }

        /// <summary>Data the terminal's tools drag: items, fields, contexts, tables, bridges.</summary>
        public virtual bool CanAcceptDragDrop(IDataObject data)
        {
            if (data == null)
            {
                return false;
            }
            Type[] types = { typeof(Item), typeof(ItemList), typeof(FieldInfoList), typeof(Lanralin.Core.FieldInfo), typeof(Context),
                typeof(object[][]), typeof(DragBridgeData), typeof(BondFlowDragData), typeof(HtmlExportDragData) };
            return types.Any(t => data.GetDataPresent(t));
        }

        protected virtual void HandleDragOver(object sender, DragEventArgs e)
        {
            e.Effect = !Locked && CanAcceptDragDrop(e.Data) ? DefaultDragDropEffect : DragDropEffects.None;
        }

        protected virtual void HandleDragDrop(object sender, DragEventArgs e)
        {
        }

        /// <summary>The fields of dragged data: a FieldInfoList, or one FieldInfo; else null.</summary>
        public FieldInfoList GetFieldInfoList(IDataObject data)
        {
            FieldInfoList list = data.GetData(typeof(FieldInfoList)) as FieldInfoList;
            if (list != null)
            {
                return list;
            }
            Lanralin.Core.FieldInfo field = data.GetData(typeof(Lanralin.Core.FieldInfo)) as Lanralin.Core.FieldInfo;
            if (field == null)
            {
                return null;
            }
            list = new FieldInfoList();
            list.Add(field);
            return list;
        }

        /// <summary>Brings the host window's field chooser forward with the field selected.</summary>
        public void OpenFieldChooser(string fieldSymbol, bool b)
        {
            XMziBar bar = FindForm() as XMziBar;
            if (bar != null)
                bar.Tools.ShowField(fieldSymbol);
        }

        /// <summary>Prints the control as it shows on screen, scaled to the page.</summary>
        public virtual void Print()
        {
            try
            {
                using (Bitmap bmp = new Bitmap(Math.Max(Width, 1), Math.Max(Height, 1)))
                using (PrintDocument pd = new PrintDocument())
                {
                    DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                    pd.DocumentName = XMziBar.PlainText(Caption);
                    pd.PrintPage += (s, e) =>
                    {
                        Rectangle m = e.MarginBounds;
                        float scale = Math.Min(1f, Math.Min((float)m.Width / bmp.Width, (float)m.Height / bmp.Height));
                        e.Graphics.DrawImage(bmp, m.X, m.Y, bmp.Width * scale, bmp.Height * scale);
                    };
                    pd.Print();
                }
            }
            catch (Exception e)
            {
                MziGui.Application.ErrorMessage(Logger.WriteException(e), "הדפסה", "ההדפסה נכשלה");
            }
        }

        #endregion
    }

    /// <summary>The frame the terminal puts around a hosted control (busy sign, drops no control took).</summary>
    public class MziArticle
    {
        static readonly ConditionalWeakTable<Control, MziArticle> s_Articles = new ConditionalWeakTable<Control, MziArticle>();
        bool m_Busy;

        MziArticle(Control control)
        {
            Control = control;
        }

        public event EventHandler BusyChanged;
        public event DragEventHandler DragDropDispatched;

        public Control Control { get; private set; }

        public bool BusyIndicator
        {
            get { return m_Busy; }
            set
            {
                m_Busy = value;
                BusyChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>The article of the control or of the nearest parent that has one; a control with none gets its own.</summary>
        public static MziArticle GetArticle(Control control)
        {
            MziArticle a;
            for (Control c = control; c != null; c = c.Parent)
            {
                if (s_Articles.TryGetValue(c, out a))
                {
                    return a;
                }
            }
            return control == null ? null : s_Articles.GetValue(control, c => new MziArticle(c));
        }

        internal void OnDragDropDispatched(DragEventArgs e)
        {
            DragDropDispatched?.Invoke(Control, e);
        }
    }

    public static class DragEventsDispatcher
    {
        /// <summary>Hands a drop the control did not take to its article (the window).</summary>
        public static void DispatchDragDrop(Control control, MziArticle article, DragEventArgs e)
        {
            article.OnDragDropDispatched(e);
        }
    }

    public static class MziControlHelper
    {
        public static string Color2LinkString(Color color)
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
        }

        /// <summary>Makes the control the active one: its window comes to the front and it takes the focus.</summary>
        public static void SetActive(Control control)
        {
            Form form = control.FindForm();
            if (form != null && form.Visible)
            {
                form.Activate();
            }
            control.Focus();
        }
    }

    #endregion

    #region menus and toolbar items

    /// <summary>A menu item running a command (and holding its sub-commands as a drop-down).</summary>
    public class CommandToolStripMenuItem : ToolStripMenuItem
    {
        public CommandToolStripMenuItem(ICommand command)
        {
            Command = command;
            AceSimpleCommand c = command as AceSimpleCommand;
            AceSimpleBoolCommand b = command as AceSimpleBoolCommand;
            Text = b != null ? b.CurrentCaption : command.Caption;
            if (c != null)
            {
                Image = b != null ? b.CurrentImage : c.Image;
                Enabled = c.Enabled;
            }
            Checked = b != null && b.Checked;
            foreach (ICommand sub in command.SubCommands)
            {
                AceSimpleCommand s = sub as AceSimpleCommand;
                if (sub is AceSeparatorCommand)
                {
                    DropDownItems.Add(new ToolStripSeparator());
                }
                else if (s == null || s.Visible)
                {
                    DropDownItems.Add(new CommandToolStripMenuItem(sub));
                }
            }
        }

        public ICommand Command { get; private set; }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (DropDownItems.Count > 0)
            {
                return;
            }
            XMziBar.RunCommand(Command);
        }
    }

    /// <summary>The toolbar's zoom box (percent).</summary>
    public class AceToolStripZoomItem1 : ToolStripComboBox
    {
        int m_Value = 100;

        public AceToolStripZoomItem1()
        {
            DropDownStyle = ComboBoxStyle.DropDown;
            AutoSize = false;
            Width = 70;
            Items.AddRange(new object[] { "50%", "75%", "100%", "125%", "150%", "200%" });
            Text = "100%";
            SelectedIndexChanged += (s, e) => Commit();
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) Commit(); };
            Leave += (s, e) => Commit();
        }

        public event EventHandler ValueChanged;

        public int Value
        {
            get { return m_Value; }
            set
            {
                m_Value = value;
                Text = value + "%";
            }
        }

        void Commit()
        {
            int v;
            if (int.TryParse(Text.Replace("%", "").Trim(), out v) && v >= 10 && v <= 400)
            {
                if (v != m_Value)
                {
                    m_Value = v;
                    ValueChanged?.Invoke(this, EventArgs.Empty);
                }
            }
            Text = m_Value + "%";
        }
    }

    /// <summary>Builds the right-click menus of the terminal's controls, per menu component.</summary>
    public class LanralinMenuManager
    {
        static readonly LanralinMenuManager s_Instance = new LanralinMenuManager();

        public static LanralinMenuManager Instance
        {
            get { return s_Instance; }
        }

        public ToolStripRenderer CreateMenuRenderer()
        {
            return new ToolStripProfessionalRenderer();
        }

        // Items of the area menus: command, caption, areas that show it ("" = all areas).
        static readonly string[][] s_AreaItems =
        {
            new[] { "CutSelect", "גזור", "" },
            new[] { "CopySelect", "העתק", "" },
            new[] { "PasteSelect", "הדבק", "" },
            new[] { "-", "", "" },
            new[] { "Insert", "הוסף שורה", "Row" },
            new[] { "Remove", "מחק שורה", "Row" },
            new[] { "Hide", "הסתר שורות", "Row" },
            new[] { "UnHide", "הצג שורות מוסתרות", "Row" },
            new[] { "Insert", "הוסף עמודה", "Column" },
            new[] { "Remove", "מחק עמודה", "Column" },
            new[] { "Hide", "הסתר עמודות", "Column" },
            new[] { "UnHide", "הצג עמודות מוסתרות", "Column" },
            new[] { "Insert", "הוסף גיליון", "Sheet" },
            new[] { "Remove", "מחק גיליון", "Sheet" },
            new[] { "CellsFormat", "עיצוב תאים...", "" },
            new[] { "CellsClear", "נקה תאים", "" },
            new[] { "-", "", "" },
            new[] { "HideHeaders", "הסתר כותרות", "" },
            new[] { "RightToLeft", "מימין לשמאל", "" },
            new[] { "-", "", "" },
            new[] { "ExportToExcel", "ערוך באקסל", "" },
            new[] { "CopySigKey", "העתק מפתח חתימה", "" },
        };

        /// <summary>
        /// The menu of component (an "Area..." of a sheet control); each item calls
        /// control.MenuClick(component, command, parameter). The two view switches pass the state to
        /// set ("true"/"false"), read from the control's HideHeaders and Hebrew properties.
        /// </summary>
        public ContextMenuStrip CreateMenu(AceRTControlBase control, string component)
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Renderer = CreateMenuRenderer();
            menu.RightToLeft = RightToLeft.Yes;
            if (component == null || !component.StartsWith("Area"))
            {
                return menu;
            }
            string area = component.Substring(4);
            foreach (string[] def in s_AreaItems)
            {
                if (def[2] != "" && def[2] != area)
                {
                    continue;
                }
                if (def[0] == "-")
                {
                    if (menu.Items.Count > 0 && !(menu.Items[menu.Items.Count - 1] is ToolStripSeparator))
                    {
                        menu.Items.Add(new ToolStripSeparator());
                    }
                    continue;
                }
                string cmd = def[0];
                string parm = null;
                ToolStripMenuItem item = new ToolStripMenuItem(def[1]);
                item.Name = cmd;
                if (cmd == "HideHeaders" || cmd == "RightToLeft")
                {
                    bool state = ReadBool(control, cmd == "HideHeaders" ? "HideHeaders" : "Hebrew");
                    item.Checked = state;
                    parm = (!state).ToString();
                }
                if (cmd == "PasteSelect")
                {
                    item.Enabled = SafeCanPaste(control);
                }
                string p = parm;
                item.Click += (s, e) =>
                {
                    try
                    {
                        control.MenuClick(component, cmd, p);
                    }
                    catch (Exception x)
                    {
                        Logger.WriteException(x, "Menu command " + cmd + " failed");
                    }
                };
                menu.Items.Add(item);
            }
            return menu;
        }

        static bool SafeCanPaste(AceRTControlBase control)
        {
            try
            {
                return control.CanPaste;
            }
            catch (Exception)
            {
                return false;
            }
        }

        static bool ReadBool(object obj, string property)
        {
            try
            {
                PropertyInfo p = obj.GetType().GetProperty(property, typeof(bool));
                return p != null && (bool)p.GetValue(obj, null);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    #endregion

    #region main window

    /// <summary>
    /// The terminal's main window: hosts one control, with a toolbar of its commands, a toolbar of
    /// its [MziProperty] properties, the account link, skins, layout save/restore and printing, and
    /// a status line showing the last error logged.
    /// </summary>
    public class XMziBar : Form
    {
        readonly ToolStrip m_CommandBar = new ToolStrip();
        readonly ToolStrip m_PropertyBar = new ToolStrip();
        readonly Panel m_Article = new Panel();
        readonly Solvelin.Ace.UI.ToolsPanel m_Tools = new Solvelin.Ace.UI.ToolsPanel();
        readonly StatusStrip m_Status = new StatusStrip();
        readonly ToolStripStatusLabel m_StatusLabel = new ToolStripStatusLabel();
        readonly ToolStripComboBox m_Account = new ToolStripComboBox();
        readonly ToolStripComboBox m_Skin = new ToolStripComboBox();
        readonly List<KeyValuePair<AceSimpleCommand, EventHandler>> m_Bound = new List<KeyValuePair<AceSimpleCommand, EventHandler>>();
        readonly List<KeyValuePair<PropertyInfo, ToolStripItem>> m_PropertyItems = new List<KeyValuePair<PropertyInfo, ToolStripItem>>();
        readonly Timer m_PropertyTimer = new Timer();
        AceRTControlBase m_Control;
        bool m_Updating;
        bool m_Minimized;

        public XMziBar()
        {
            Text = "Terminal";
            Size = new Size(1100, 750);
            RightToLeft = RightToLeft.Yes;
            m_Article.Dock = DockStyle.Fill;
            m_CommandBar.Dock = DockStyle.Top;
            m_CommandBar.Name = "Commands";
            m_CommandBar.LayoutStyle = ToolStripLayoutStyle.Flow;
            m_PropertyBar.Dock = DockStyle.Top;
            m_PropertyBar.Name = "Properties";
            m_StatusLabel.Spring = true;
            m_StatusLabel.TextAlign = ContentAlignment.MiddleLeft;
            m_Status.Items.Add(m_StatusLabel);
            Controls.Add(m_Article);
            Controls.Add(m_Tools);
            Controls.Add(m_PropertyBar);
            Controls.Add(m_CommandBar);
            Controls.Add(m_Status);
            BuildHostItems();

            LayoutFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AceTerminal", "layout.xml");
            MziGui.Application.AceBar = this;
            AceBase.Application.AceBar = this;
            MziGui.Application.CurrentSkinChanged += HandleSkinChanged;
            Logger.ErrorWritten += HandleErrorWritten;
            m_PropertyTimer.Interval = 500;
            m_PropertyTimer.Tick += (s, e) => RefreshPropertyItems();
            m_PropertyTimer.Start();
            ApplySkin();
        }

        public AceRTControlBase HostedControl
        {
            get { return m_Control; }
        }

        /// <summary>The tools the hosted control needs, beside it.</summary>
        public Solvelin.Ace.UI.ToolsPanel Tools
        {
            get { return m_Tools; }
        }

        public ToolStrip CommandBar
        {
            get { return m_CommandBar; }
        }

        public ToolStrip PropertyBar
        {
            get { return m_PropertyBar; }
        }

        public string StatusText
        {
            get { return m_StatusLabel.Text; }
        }

        /// <summary>Where the layout buttons save and restore the layout.</summary>
        public string LayoutFile { get; set; }

        #region hosting

        /// <summary>
        /// Hosts control as the terminal does: adds it, then OnControlActivate(true),
        /// OnControlActivateDone(), OnConnectToCore() and the current skin; a step that fails is
        /// logged and shown, and the rest go on.
        /// </summary>
        public void AddControl(AceRTControlBase control)
        {
            RemoveControl();
            m_Control = control;
            control.Dock = DockStyle.Fill;
            m_Article.Controls.Add(control);
            MziArticle article = MziArticle.GetArticle(control);
            article.BusyChanged += HandleBusyChanged;
            article.DragDropDispatched += HandleDragDropDispatched;
            control.CaptionChanged += HandleCaptionChanged;
            control.ToolbarsRefreshed += HandleToolbarsRefreshed;
            control.MziPropertyChanged += HandlePropertyChanged;
            control.ActiveStatus = true;
            Step("activate", () => control.HostActivate(true));
            Step("activation done", () => control.HostActivateDone());
            Step("connect to Core", () => control.HostConnectToCore());
            Step("skin", () => control.HostSkinChanged());
            BuildToolbars();
            m_Tools.ShowTools(control);
            UpdateCaption();
        }

        public void RemoveControl()
        {
            AceRTControlBase control = m_Control;
            if (control == null)
            {
                return;
            }
            m_Control = null;
            ClearToolbars();
            m_Tools.ShowTools(null);
            control.CaptionChanged -= HandleCaptionChanged;
            control.ToolbarsRefreshed -= HandleToolbarsRefreshed;
            control.MziPropertyChanged -= HandlePropertyChanged;
            Step("deactivate", () => control.HostDeactivate());
            m_Article.Controls.Remove(control);
            control.Dispose();
        }

        // The control built before the window shows is activated again once it is shown.
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            AceRTControlBase control = m_Control;
            if (control != null)
            {
                Step("activate", () => control.HostActivate(false));
            }
        }

        // A minimized window hides the control: it is deactivated, and activated again when shown.
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            bool minimized = WindowState == FormWindowState.Minimized;
            if (m_Control == null || minimized == m_Minimized)
            {
                return;
            }
            m_Minimized = minimized;
            AceRTControlBase control = m_Control;
            if (minimized)
            {
                Step("deactivate", () => control.HostDeactivate());
            }
            else
            {
                Step("activate", () => control.HostActivate(false));
            }
        }

        void Step(string what, Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                Logger.WriteException(e, "Control " + what + " failed");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                m_PropertyTimer.Stop();
                RemoveControl();
                foreach (ToolStripItem item in m_PropertyBar.Items.Cast<ToolStripItem>().ToList())
                {
                    item.Dispose();
                }
                MziGui.Application.CurrentSkinChanged -= HandleSkinChanged;
                Logger.ErrorWritten -= HandleErrorWritten;
                if (MziGui.Application.AceBar == this)
                {
                    MziGui.Application.AceBar = null;
                }
                if (AceBase.Application.AceBar == this)
                {
                    AceBase.Application.AceBar = null;
                }
            }
            base.Dispose(disposing);
        }

        #endregion

        #region layout

        /// <summary>Writes the layout: a "Layout" document with the control's element (saved as the terminal saves layouts).</summary>
        public void SaveLayout(string fileName)
        {
            if (m_Control == null)
            {
                return;
            }
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Layout");
            doc.AppendChild(root);
            XmlElement el;
            AceBase.Application.SavingLayout = true;
            try
            {
                el = m_Control.GetXmlElement(doc);
            }
            finally
            {
                AceBase.Application.SavingLayout = false;
            }
            if (el == null)
            {
                throw new AceException("The control gave no layout");
            }
            root.AppendChild(el);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            doc.Save(fileName);
            ShowStatus("הפריסה נשמרה: " + fileName, false);
        }

        /// <summary>Reads a layout: creates the control its element names (given the element) and hosts it.</summary>
        public AceRTControlBase RestoreLayout(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(fileName);
            XmlElement el = doc.DocumentElement.SelectSingleNode("Control") as XmlElement;
            if (el == null)
            {
                throw new AceException("No control in layout {0}", fileName);
            }
            AceRTControlBase control = CreateControl(el);
            AddControl(control);
            return control;
        }

        public static AceRTControlBase CreateControl(XmlElement el)
        {
            string typeName = el.GetAttribute("Type");
            Type type = Type.GetType(typeName);
            if (type == null)
            {
                string name = typeName.Split(',')[0].Trim();
                type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);
            }
            if (type == null || !typeof(AceRTControlBase).IsAssignableFrom(type))
            {
                throw new AceException("Unknown control type {0}", typeName);
            }
            ConstructorInfo ctor = type.GetConstructor(new[] { typeof(XmlElement) });
            if (ctor != null)
            {
                return (AceRTControlBase)ctor.Invoke(new object[] { el });
            }
            AceRTControlBase control = (AceRTControlBase)Activator.CreateInstance(type);
            control.XmlElement = el;
            return control;
        }

        #endregion

        #region toolbars

        void BuildHostItems()
        {
            m_Account.DropDownStyle = ComboBoxStyle.DropDown;
            m_Account.AutoSize = false;
            m_Account.Width = 80;
            m_Account.Name = "Account";
            m_Account.ToolTipText = "חשבון מקושר (ריק = ללא קישור)";
            m_Account.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) LinkAccount(m_Account.Text); };
            m_Account.SelectedIndexChanged += (s, e) => LinkAccount(m_Account.Text);
            foreach (Skin skin in MziGui.Application.Skins)
            {
                m_Skin.Items.Add(skin.Name);
            }
            m_Skin.DropDownStyle = ComboBoxStyle.DropDownList;
            m_Skin.SelectedIndex = MziGui.Application.Skins.IndexOf(MziGui.Application.CurrentSkin);
            m_Skin.SelectedIndexChanged += (s, e) => MziGui.Application.CurrentSkin = MziGui.Application.Skins[m_Skin.SelectedIndex];
            m_PropertyBar.Items.AddRange(new ToolStripItem[]
            {
                new ToolStripSeparator(),
                new ToolStripLabel("חשבון:"),
                m_Account,
                new ToolStripSeparator(),
                new ToolStripLabel("סקין:"),
                m_Skin,
                new ToolStripSeparator(),
                HostButton("SaveLayout", "שמור פריסה", () => SaveLayout(LayoutFile)),
                HostButton("RestoreLayout", "טען פריסה", () => RestoreLayout(LayoutFile)),
                HostButton("Print", "הדפס", () => { if (m_Control != null) m_Control.Print(); }),
            });
        }

        ToolStripButton HostButton(string name, string text, Action a)
        {
            ToolStripButton b = new ToolStripButton(text);
            b.Name = name;
            b.Click += (s, e) =>
            {
                try
                {
                    a();
                }
                catch (Exception x)
                {
                    Logger.WriteException(x, text + " failed");
                }
            };
            return b;
        }

        /// <summary>Links the hosted control to an account (empty text unlinks).</summary>
        public void LinkAccount(string account)
        {
            if (m_Control == null)
            {
                return;
            }
            try
            {
                m_Control.LinkToAccount(account);
                account = m_Control.Account ?? string.Empty;
                if (account != "" && !m_Account.Items.Contains(account))
                {
                    m_Account.Items.Add(account);
                }
                if (m_Account.Text != account)
                {
                    m_Account.Text = account;
                }
            }
            catch (Exception e)
            {
                Logger.WriteException(e, "Link account failed");
            }
        }

        void ClearToolbars()
        {
            foreach (KeyValuePair<AceSimpleCommand, EventHandler> b in m_Bound)
            {
                b.Key.Changed -= b.Value;
            }
            m_Bound.Clear();
            foreach (ToolStripItem item in m_CommandBar.Items.Cast<ToolStripItem>().ToList())
            {
                item.Dispose();
            }
            m_CommandBar.Items.Clear();
            foreach (KeyValuePair<PropertyInfo, ToolStripItem> p in m_PropertyItems)
            {
                m_PropertyBar.Items.Remove(p.Value);
                p.Value.Dispose();
            }
            m_PropertyItems.Clear();
        }

        /// <summary>Rebuilds both toolbars from the hosted control's commands and [MziProperty] properties.</summary>
        public void BuildToolbars()
        {
            ClearToolbars();
            if (m_Control == null)
            {
                return;
            }
            List<ICommand> cmds = null;
            try
            {
                cmds = m_Control.GetCurrentCommands(null);
            }
            catch (Exception e)
            {
                Logger.WriteException(e, "Cannot read the control's commands");
            }
            if (cmds != null)
            {
                foreach (ICommand c in cmds)
                {
                    m_CommandBar.Items.Add(c is AceSeparatorCommand ? new ToolStripSeparator() : CreateCommandItem(c));
                }
            }
            int at = 0;
            foreach (PropertyInfo p in m_Control.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                MziPropertyAttribute attr = (MziPropertyAttribute)Attribute.GetCustomAttribute(p, typeof(MziPropertyAttribute), true);
                if (attr == null || !p.CanRead)
                {
                    continue;
                }
                ToolStripItem item = CreatePropertyItem(p, attr);
                m_PropertyItems.Add(new KeyValuePair<PropertyInfo, ToolStripItem>(p, item));
                m_PropertyBar.Items.Insert(at++, item);
            }
            RefreshPropertyItems();
        }

        ToolStripItem CreateCommandItem(ICommand c)
        {
            AceSimpleCommand cmd = c as AceSimpleCommand;
            ToolStripItem item;
            AceColorPickerCommand picker = c as AceColorPickerCommand;
            if (picker != null)
            {
                ToolStripSplitButton split = new ToolStripSplitButton();
                split.ButtonClick += (s, e) => RunCommand(picker);
                split.DropDownItems.Add(ColorItem("אוטומטי", picker.AutoColor, picker));
                foreach (Color color in new[] { Color.Black, Color.White, Color.Red, Color.Green, Color.Blue, Color.Yellow, Color.Orange, Color.Gray, Color.LightGray, Color.Transparent })
                {
                    split.DropDownItems.Add(ColorItem(color.Name, color, picker));
                }
                ToolStripMenuItem more = new ToolStripMenuItem("צבעים נוספים...");
                more.Click += (s, e) =>
                {
                    using (ColorDialog dlg = new ColorDialog())
                    {
                        dlg.Color = picker.Color;
                        if (dlg.ShowDialog(this) == DialogResult.OK)
                        {
                            RunCommand(() => picker.Execute(dlg.Color));
                        }
                    }
                };
                split.DropDownItems.Add(more);
                item = split;
            }
            else if (c.SubCommands != null && c.SubCommands.Count > 0)
            {
                ToolStripDropDownButton drop = new ToolStripDropDownButton();
                drop.DropDownOpening += (s, e) =>
                {
                    drop.DropDownItems.Clear();
                    foreach (ToolStripItem sub in new CommandToolStripMenuItem(c).DropDownItems.Cast<ToolStripItem>().ToList())
                    {
                        drop.DropDownItems.Add(sub);
                    }
                };
                drop.DropDownItems.Add(new ToolStripMenuItem("..."));
                item = drop;
            }
            else
            {
                ToolStripButton button = new ToolStripButton();
                button.Click += (s, e) => RunCommand(c);
                item = button;
            }
            NameItem(c, item);
            if (cmd != null)
            {
                EventHandler h = (s, e) => UpdateCommandItem(item, cmd);
                cmd.Changed += h;
                m_Bound.Add(new KeyValuePair<AceSimpleCommand, EventHandler>(cmd, h));
                UpdateCommandItem(item, cmd);
            }
            else
            {
                item.Text = c.Caption;
            }
            return item;
        }

        // The item is named after the command's Id when it has one (AceItemCommand and its kin).
        static void NameItem(ICommand c, ToolStripItem item)
        {
            PropertyInfo id = c.GetType().GetProperty("Id");
            item.Name = id != null ? Convert.ToString(id.GetValue(c, null)) : c.Caption;
        }

        ToolStripMenuItem ColorItem(string text, Color color, AceColorPickerCommand picker)
        {
            ToolStripMenuItem mi = new ToolStripMenuItem(text, Swatch(color, null));
            mi.Click += (s, e) => RunCommand(() => picker.Execute(color));
            return mi;
        }

        static Image Swatch(Color color, Image over)
        {
            Bitmap bmp = new Bitmap(16, 16);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                if (over != null)
                {
                    g.DrawImage(over, 0, 0, 16, 12);
                }
                using (SolidBrush b = new SolidBrush(color))
                {
                    g.FillRectangle(b, 0, over != null ? 12 : 0, 16, over != null ? 4 : 16);
                }
                g.DrawRectangle(Pens.Gray, 0, 0, 15, 15);
            }
            return bmp;
        }

        void UpdateCommandItem(ToolStripItem item, AceSimpleCommand cmd)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateCommandItem(item, cmd)));
                return;
            }
            AceSimpleBoolCommand b = cmd as AceSimpleBoolCommand;
            AceColorPickerCommand picker = cmd as AceColorPickerCommand;
            item.Text = b != null ? b.CurrentCaption : cmd.Caption;
            item.ToolTipText = item.Text;
            Image image = b != null ? b.CurrentImage : cmd.Image;
            if (picker != null)
            {
                image = Swatch(picker.Color.IsEmpty ? picker.AutoColor : picker.Color, image);
            }
            item.Image = image;
            item.DisplayStyle = image != null && picker == null ? ToolStripItemDisplayStyle.Image : ToolStripItemDisplayStyle.ImageAndText;
            item.Enabled = cmd.Enabled;
            item.Visible = cmd.Visible;
            ToolStripButton button = item as ToolStripButton;
            if (button != null)
            {
                button.Checked = b != null && b.Checked;
            }
        }

        /// <summary>Runs a command as a click does; a failure is logged and shown in the status line.</summary>
        public static void RunCommand(ICommand c)
        {
            RunCommand(() => c.Execute());
        }

        static void RunCommand(Action a)
        {
            try
            {
                a();
            }
            catch (Exception e)
            {
                Logger.WriteException(e, "Command failed");
            }
            XMziBar bar = MziGui.Application.AceBar;
            if (bar != null)
            {
                bar.RefreshPropertyItems();
            }
        }

        ToolStripItem CreatePropertyItem(PropertyInfo p, MziPropertyAttribute attr)
        {
            ToolStripItem item = null;
            if (attr.ToolStripItemType != null && typeof(ToolStripItem).IsAssignableFrom(attr.ToolStripItemType))
            {
                try
                {
                    item = (ToolStripItem)Activator.CreateInstance(attr.ToolStripItemType);
                }
                catch (Exception e)
                {
                    Logger.WriteException(e, "Cannot make toolbar item for " + p.Name);
                }
            }
            if (item == null)
            {
                item = p.PropertyType == typeof(bool) ? new ToolStripButton() : (ToolStripItem)new ToolStripTextBox();
            }
            item.Name = p.Name;
            string caption = attr.Caption ?? DisplayName(p);
            Image image = ImageLoader.Load(attr.Image);
            if (!(item is ToolStripComboBox || item is ToolStripTextBox))
            {
                item.Text = caption;
                item.Image = image;
                item.DisplayStyle = image != null ? ToolStripItemDisplayStyle.Image : ToolStripItemDisplayStyle.Text;
                ToolStripControlHost host = item as ToolStripControlHost;
                if (host != null && image == null)
                {
                    // A hosted box sized for an image shows the whole caption instead.
                    host.Control.AutoSize = true;
                    host.Size = host.Control.PreferredSize;
                }
            }
            item.ToolTipText = caption;
            HookPropertyItem(p, item);
            return item;
        }

        static string DisplayName(PropertyInfo p)
        {
            GlobalizedDisplayNameAttribute g = (GlobalizedDisplayNameAttribute)Attribute.GetCustomAttribute(p, typeof(GlobalizedDisplayNameAttribute));
            if (g != null)
            {
                return g.DisplayName;
            }
            DisplayNameAttribute d = (DisplayNameAttribute)Attribute.GetCustomAttribute(p, typeof(DisplayNameAttribute));
            return d != null ? d.DisplayName : p.Name;
        }

        // A user change of the item sets the property: a zoom box's Value, a check item's Checked
        // (a button or a hosted CheckBox), else the text.
        void HookPropertyItem(PropertyInfo p, ToolStripItem item)
        {
            Action<object> set = v =>
            {
                if (m_Updating || m_Control == null || !p.CanWrite) return;
                RunCommand(() => p.SetValue(m_Control, Convert.ChangeType(v, p.PropertyType), null));
            };
            AceToolStripZoomItem1 zoom = item as AceToolStripZoomItem1;
            ToolStripButton button = item as ToolStripButton;
            CheckBox box = item is ToolStripControlHost ? ((ToolStripControlHost)item).Control as CheckBox : null;
            if (zoom != null)
            {
                zoom.ValueChanged += (s, e) => set(zoom.Value);
            }
            else if (button != null)
            {
                button.CheckOnClick = true;
                button.CheckedChanged += (s, e) => set(button.Checked);
            }
            else if (box != null)
            {
                box.CheckedChanged += (s, e) => set(box.Checked);
            }
            else if (item.GetType().GetProperty("Checked", typeof(bool)) != null && item.GetType().GetEvent("CheckedChanged") != null)
            {
                PropertyInfo chk = item.GetType().GetProperty("Checked", typeof(bool));
                item.GetType().GetEvent("CheckedChanged").AddEventHandler(item, new EventHandler((s, e) => set(chk.GetValue(item, null))));
            }
            else if (item is ToolStripControlHost)
            {
                ((ToolStripControlHost)item).KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) set(item.Text); };
            }
        }

        /// <summary>Shows the current values of the [MziProperty] properties on their items.</summary>
        public void RefreshPropertyItems()
        {
            if (m_Control == null || m_PropertyItems.Count == 0 || IsDisposed)
            {
                return;
            }
            m_Updating = true;
            try
            {
                foreach (KeyValuePair<PropertyInfo, ToolStripItem> p in m_PropertyItems)
                {
                    object v;
                    try
                    {
                        v = p.Key.GetValue(m_Control, null);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    ToolStripItem item = p.Value;
                    PropertyInfo chk = item.GetType().GetProperty("Checked", typeof(bool));
                    CheckBox box = item is ToolStripControlHost ? ((ToolStripControlHost)item).Control as CheckBox : null;
                    if (item is AceToolStripZoomItem1)
                    {
                        if (!item.Selected && ((AceToolStripZoomItem1)item).Value != Convert.ToInt32(v))
                        {
                            ((AceToolStripZoomItem1)item).Value = Convert.ToInt32(v);
                        }
                    }
                    else if (v is bool && box != null)
                    {
                        box.Checked = (bool)v;
                    }
                    else if (v is bool && chk != null && chk.CanWrite)
                    {
                        chk.SetValue(item, v, null);
                    }
                    else if (!item.Selected)
                    {
                        item.Text = Convert.ToString(v);
                    }
                }
            }
            finally
            {
                m_Updating = false;
            }
        }

        #endregion

        #region control events

        void HandleToolbarsRefreshed(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => HandleToolbarsRefreshed(sender, e)));
                return;
            }
            BuildToolbars();
        }

        void HandlePropertyChanged(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(RefreshPropertyItems));
                return;
            }
            RefreshPropertyItems();
        }

        void HandleCaptionChanged(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(UpdateCaption));
                return;
            }
            UpdateCaption();
        }

        void UpdateCaption()
        {
            string caption = null;
            try
            {
                caption = m_Control == null ? null : PlainText(m_Control.Caption).Trim();
            }
            catch (Exception e)
            {
                Logger.WriteException(e, "Cannot read the caption");
            }
            Text = string.IsNullOrEmpty(caption) ? "Terminal" : "Terminal - " + caption;
            m_Account.Text = m_Control == null ? string.Empty : m_Control.Account ?? string.Empty;
        }

        /// <summary>A caption without its link markup (&lt;btn ...&gt;text&lt;/btn&gt; shows as text).</summary>
        public static string PlainText(string caption)
        {
            return caption == null ? string.Empty : Regex.Replace(caption, "<[^>]*>", string.Empty);
        }

        void HandleBusyChanged(object sender, EventArgs e)
        {
            MziArticle a = (MziArticle)sender;
            MziGui.Application.BeginInvoke(() => { UseWaitCursor = a.BusyIndicator; });
        }

        void HandleDragDropDispatched(object sender, DragEventArgs e)
        {
            Logger.WriteInfo("Drop of {0} not taken", string.Join(", ", e.Data.GetFormats()));
        }

        void HandleErrorWritten(string text)
        {
            ShowStatus(text, true);
        }

        public void ShowStatus(string text, bool error)
        {
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => ShowStatus(text, error)));
                return;
            }
            m_StatusLabel.Text = text == null ? string.Empty : text.Split('\n')[0];
            m_StatusLabel.ForeColor = error ? Color.DarkRed : ForeColor;
        }

        void HandleSkinChanged(object sender, EventArgs e)
        {
            m_Skin.SelectedIndex = MziGui.Application.Skins.IndexOf(MziGui.Application.CurrentSkin);
            ApplySkin();
            if (m_Control != null)
            {
                Step("skin", () => m_Control.HostSkinChanged());
            }
        }

        void ApplySkin()
        {
            DrawStyle ds = MziGui.Application.GetDrawStyle(null);
            m_Article.BackColor = ds.BackColor;
        }

        #endregion
    }

    #endregion
}
