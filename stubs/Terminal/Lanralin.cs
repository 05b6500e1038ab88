using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Linq;
using System.Text;
using FarPoint.CalcEngine;
using FarPoint.Excel;
using FarPoint.Win;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.CellType;
using FarPoint.Win.Spread.Design;
using FarPoint.Win.Spread.Model;
using FarPoint.Win.Spread.UndoRedo;
using Lanralin.Collections;
using Lanralin.Core;
using Lanralin.CoreClient;
using Lanralin.MIS;
using Lanralin.Misc;
using Lanralin.Misc.Utility;
using Lanralin.SpreadSheet;
using AceBase;
using Mzi;
using Solvelin.Ace;
using Solvelin.Ace.Excel;
using Solvelin.Ace.Util;

namespace Lanralin
{
    public class AceApplicationOptions
    {
        public SpreadOptions SpreadOptions { get; set; }
    }

    public class AceBridgeAttribute : System.Attribute
    {
        public AceBridgeAttribute(AceBridgeType type) { }
    }

    public enum AceBridgeType
    {
        Article
    }

    public class AceControlBase : System.Windows.Forms.UserControl
    {
        public DrawStyle GetDrawStyle(string category) { throw new NotImplementedException(); }
    }

    public class AceException : System.Exception
    {
        public AceException(string message) : base(message) { }
        public AceException(string format, params object[] args) : base(string.Format(format, args)) { }
    }

    public class AceFile
    {
        public static AceFile Instance { get; set; }
        public bool IsSysPath(string path) { throw new NotImplementedException(); }
        public string GetNewFileName(string dir, string fileName, string suffix) { throw new NotImplementedException(); }
        public bool TryCopyFile(string dir, string fileName, string destFileName) { throw new NotImplementedException(); }
        public string GetTempExcelFolderName(string dir, bool create) { throw new NotImplementedException(); }
    }

    public class AceParamArguments
    {
        public string Id { get; set; }
        public string GroupId { get; set; }
        public string Path { get; set; }
    }

    public class AceRTControlBase : System.Windows.Forms.UserControl
    {
        protected AceRTControlBase() { }
        public bool ActiveStatus { get; set; }
        public bool IsSingleItem { get; set; }
        protected bool m_SupportAccount;
        public bool Dirty { get; set; }
        public DragDropEffects DefaultDragDropEffect { get; set; }
        public bool RightMouseDrop { get; set; }
        public void SetBridge(DragBridgeData data) { throw new NotImplementedException(); }
        protected void OnCaptionChanged() { throw new NotImplementedException(); }
        public Context Context { get; set; }
        public Cluster Cluster { get; set; }
        public XmlElement XmlElement { get; set; }
        public Lanralin.CoreClient.CoreClient CoreClient { get; set; }
        public string Id { get; set; }
        public bool IsLoading { get; set; }
        protected void OnPropertyChanged() { throw new NotImplementedException(); }
        public void ShowMenu(Point location) { throw new NotImplementedException(); }
        public void SetCluster(string clusterStr) { throw new NotImplementedException(); }
        protected string TitleAccountLink() { throw new NotImplementedException(); }
        public LinkAccountsOptions LinkAccount { get; set; }
        public void OpenFieldChooser(string fieldSymbol, bool b) { throw new NotImplementedException(); }
        public FieldInfoList GetFieldInfoList(IDataObject data) { throw new NotImplementedException(); }
        public DrawStyle GetDrawStyle(string category) { throw new NotImplementedException(); }
        public XmlElement GetXmlElement(XmlDocument doc) { throw new NotImplementedException(); }
        public virtual void Print() { throw new NotImplementedException(); }
        public virtual bool Locked { get; set; }
        public virtual XmlElement GetXmlElement(XmlDocument doc, SaveableOption saveableOption) { throw new NotImplementedException(); }
        protected virtual bool InternalLoadFromElement() { throw new NotImplementedException(); }
        public virtual bool CanAcceptDragDrop(IDataObject data) { throw new NotImplementedException(); }
        protected virtual void OnControlActivate(bool firstTime) { throw new NotImplementedException(); }
        protected virtual void OnControlDeactivated() { throw new NotImplementedException(); }
        protected virtual void OnControlActivateDone() { throw new NotImplementedException(); }
        protected virtual bool OnConnectToCore() { throw new NotImplementedException(); }
        public virtual DrawStyle GetDrawStyle() { throw new NotImplementedException(); }
        protected virtual void OnSkinChanged() { throw new NotImplementedException(); }
        protected virtual void RefreshToolbars(bool force = true) { throw new NotImplementedException(); }
        protected virtual void OnClusterChanged() { throw new NotImplementedException(); }
        protected virtual void OnContextChanged(Context newContext) { throw new NotImplementedException(); }
        public virtual bool ReplaceActiveItem(Item item) { throw new NotImplementedException(); }
        public virtual Item GetActiveItem() { throw new NotImplementedException(); }
        public virtual string Caption { get; set; }
        protected virtual string GetMenuComponent(Point at) { throw new NotImplementedException(); }
        public virtual void MenuClick(string component, string cmd, string parm) { throw new NotImplementedException(); }
        public virtual List<ICommand> GetCurrentCommands(object caller) { throw new NotImplementedException(); }
        protected virtual void HandleDoubleClick(object sender, EventArgs e) { throw new NotImplementedException(); }
        public virtual bool CanPaste { get; set; }
        public virtual object Clone() { throw new NotImplementedException(); }
        protected virtual void HandleDragOver(object sender, DragEventArgs e) { throw new NotImplementedException(); }
        protected virtual void HandleDragDrop(object sender, DragEventArgs e) { throw new NotImplementedException(); }
    }

    public class AceToolStripZoomItem1
    {
    }

    public class CommandToolStripMenuItem : System.Windows.Forms.ToolStripMenuItem
    {
        public CommandToolStripMenuItem(ICommand command) { }
    }

    public class DragBridgeData
    {
    }

    public static class DragEventsDispatcher
    {
        public static void DispatchDragDrop(Control control, MziArticle article, DragEventArgs e) { throw new NotImplementedException(); }
    }

    public class E : System.Exception
    {
        public E(string message) { }
    }

    public enum Edge
    {
        Top
    }

    public class GlobalizedCategoryAttribute : System.Attribute
    {
        public GlobalizedCategoryAttribute(string category) { }
    }

    public class GlobalizedDisplayNameAttribute : System.Attribute
    {
        public GlobalizedDisplayNameAttribute(string displayName) { }
    }

    public interface IAutoSaveControl
    {
    }

    public interface IExcelExportControl
    {
    }

    public class KVPair<TKey, TValue>
    {
        public KVPair(TKey key, TValue value) { }
    }

    public class LanralinMenuManager
    {
        public static LanralinMenuManager Instance { get; set; }
        public ToolStripRenderer CreateMenuRenderer() { throw new NotImplementedException(); }
    }

    public enum LinkAccountsOptions
    {
        None
    }

    public static class Locale
    {
        public static string GetString(string s) { throw new NotImplementedException(); }
    }

    public static class Logger
    {
        public static string WriteException(Exception e)
        {
            WriteLine("Exception: " + e);
            return e.Message;
        }
        public static void WriteException(Exception e, string message) { WriteLine(message + ": " + e); }
        public static void WriteError(string format, params object[] args) { WriteLine("Error: " + Format(format, args)); }
        public static void WriteInfo(string format, params object[] args) { WriteLine(Format(format, args)); }
        public static void WriteVerbose(string format, params object[] args) { if (Verbose) WriteLine(Format(format, args)); }
        public static void WriteLine(string message) { Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + message); }
        public static bool Verbose { get; set; }
        static string Format(string format, object[] args) { return args == null || args.Length == 0 ? format : string.Format(format, args); }
    }

    public class MakeMeResAttribute : System.Attribute
    {
    }

    public class MziArticle
    {
        public bool BusyIndicator { get; set; }
        public static MziArticle GetArticle(Control control) { throw new NotImplementedException(); }
    }

    public class MziControlAttribute : System.Attribute
    {
        public MziControlAttribute(bool b) { }
        public MziControlAttribute(string caption, string description, string image, MziControlUsage usage, string category, bool b) { }
    }

    public static class MziControlHelper
    {
        public static string Color2LinkString(Color color) { throw new NotImplementedException(); }
        public static void SetActive(Control control) { throw new NotImplementedException(); }
    }

    public class MziControlTypeConverter
    {
    }

    public enum MziControlUsage
    {
        All
    }

    public class MziPropertyAttribute : System.Attribute
    {
        public MziPropertyAttribute(Type toolStripItemType) { }
        public MziPropertyAttribute(Type toolStripItemType, string caption, string image) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class NeededToolAttribute : System.Attribute
    {
        public NeededToolAttribute(string toolTypeName) { }
    }

    public class rx
    {
        public rx(string pattern) { }
        public rx _i() { throw new NotImplementedException(); }
        public static explicit operator rx(string pattern) { throw new NotImplementedException(); }
        public static explicit operator rx(rx_i pattern) { throw new NotImplementedException(); }
        public static bool operator ==(string s, rx r) { throw new NotImplementedException(); }
        public static bool operator !=(string s, rx r) { throw new NotImplementedException(); }
        public static string operator /(rx r, string replacement) { throw new NotImplementedException(); }
        public static string D1 { get; set; }
        public static string D2 { get; set; }
        public static string Pre { get; set; }
        public static string Post { get; set; }
    }

    public class rx_i
    {
        public static explicit operator rx_i(string pattern) { throw new NotImplementedException(); }
    }

    public class SaveableAttribute : System.Attribute
    {
    }

    public class SaveableHelper
    {
        public SaveableHelper(object obj) { }
        public void LoadProperties(XmlElement element) { throw new NotImplementedException(); }
    }

    public enum SaveableOption
    {
        None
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

    public class ToolBarLayoutAttribute : System.Attribute
    {
        public ToolBarLayoutAttribute(string name, bool b, Edge edge) { }
    }

    public enum TradingModeOptions
    {
        ProTrader
    }

    public class XMziBar : System.Windows.Forms.Control
    {
    }

}
