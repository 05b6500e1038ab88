using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;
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
using Lanralin;
using Lanralin.Collections;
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

namespace Lanralin.Core
{
    public static class AceMessageBox
    {
        public static void Show(string caption, string format, params object[] args) { throw new NotImplementedException(); }
        public static void Show(IWin32Window owner, string caption, string message) { throw new NotImplementedException(); }
        public static AceMessageBoxResult Show(AceMessageBoxButtons buttons, AceMessageBoxResult defaultResult, string caption, string message) { throw new NotImplementedException(); }
        public static AceMessageBoxResult ShowAnnoying(AceMessageBoxButtons buttons, AceMessageBoxResult defaultResult, string caption, string format, params object[] args) { throw new NotImplementedException(); }
    }

    public enum AceMessageBoxButtons
    {
        YesNo, YesNoCancel, OKCancel
    }

    public enum AceMessageBoxResult
    {
        None, OK, Cancel, Yes, No
    }

    public enum AggFunc
    {
        None
    }

    public class Cluster
    {
        public Cluster(Lanralin.CoreClient.CoreClient client) { }
        public FieldInfoList Columns { get; set; }
        public Context Context { get; set; }
        public List<ClusterElement> Elements { get; set; }
        public List<string> HeadersOption { get; set; }
        public void Parse(string clusterStr) { throw new NotImplementedException(); }
        public string Query { get; set; }
        public List<string> SortFields { get; set; }
    }

    public class ClusterElement
    {
        public ClusterElementKind Kind { get; set; }
        public string Symbol { get; set; }
    }

    public enum ClusterElementKind
    {
        Item
    }

    public class Context
    {
        public string Symbol { get; set; }
        public Dictionary<string, string> Values { get; set; }
    }

    public class CoreError
    {
        public CoreError() { }
    }

    public class CoreStringObject
    {
        public string Symbol { get; set; }
    }

    public class FieldInfo : Lanralin.Core.CoreStringObject
    {
        public AggFunc AggFunc { get; set; }
        public Type DataType { get; set; }
        public Formatter Formatter { get; set; }
        public string FullSymbol { get; set; }
        public string Header { get; set; }
        public string Name { get; set; }
        public Stance Stance { get; set; }
        public FieldInfo WavgField { get; set; }
        public int Width { get; set; }
    }

    public class FieldInfoList : System.Collections.IEnumerable
    {
        public FieldInfoList() { }
        public int Count { get; set; }
        public FieldInfo this[int index] { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
        public void Add(FieldInfo info) { throw new NotImplementedException(); }
        public void Insert(int index, FieldInfo info) { throw new NotImplementedException(); }
        public void Clear() { throw new NotImplementedException(); }
        public object Clone() { throw new NotImplementedException(); }
        IEnumerator System.Collections.IEnumerable.GetEnumerator() { throw new NotImplementedException(); }
    }

    public class Formatter
    {
        public Formatter(string formatString) { }
        public string FormatString { get; set; }
    }

    public class Item
    {
        public Item(string symbol) { }
        public string Symbol { get; set; }
    }

    public class ItemFooter : Lanralin.Core.Item
    {
        public ItemFooter() : base(null) { }
    }

    public class ItemHeader : Lanralin.Core.Item
    {
        public ItemHeader() : base(null) { }
    }

    public class ItemInfo : Lanralin.Core.Item
    {
        public string Name { get; set; }
        public ItemInfo() : base(null) { }
    }

    public class ItemList
    {
        public int Count { get; set; }
        public Item this[int index] { get { throw new NotImplementedException(); } }
    }

    public class ItemSearchInfo
    {
    }

    public class Stance
    {
        public Stance() { }
        public Stance(StanceType type, string compareField) { }
        public StanceType Type { get; set; }
        public string CompareField { get; set; }
    }

    public enum StanceType
    {
        None, Abs, AbsEm, Rel, RelEm
    }

    public enum StanceValue
    {
        Exact, Bad, Good, Worse, Better
    }

    public static class StanceValueExtensions
    {
        public static string StyleString(this StanceValue value) { throw new NotImplementedException(); }
    }

    public enum UserActionType
    {
        Unknown, Insert, Update
    }

    public class UserFieldInfo : Lanralin.Core.FieldInfo
    {
        public UserFieldInfo(string symbol, string nameSpace, string name, string header, string kind, string format) { }
    }

}
