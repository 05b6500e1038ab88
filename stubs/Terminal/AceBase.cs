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
using Lanralin.Core;
using Lanralin.CoreClient;
using Lanralin.MIS;
using Lanralin.Misc;
using Lanralin.Misc.Utility;
using Lanralin.SpreadSheet;
using Mzi;
using Solvelin.Ace;
using Solvelin.Ace.Excel;
using Solvelin.Ace.Util;

namespace AceBase
{
    public static class Application
    {
        public static XMziBar AceBar { get; set; }
        public static object Options { get; set; }
        public static bool SavingLayout { get; set; }
        public static void DoAfterExportToSpread(IExcelExportControl control) { throw new NotImplementedException(); }
    }

    public static class ApplicationOptions
    {
        public static TradingModeOptions TradingMode { get; set; }
        public static SpreadOptions SpreadOptions { get; set; }
    }

    public class OrderParams
    {
        public OrderParams() { }
        public string AccountId { get; set; }
        public decimal Amount { get; set; }
        public object ExtData { get; set; }
        public string Instructions { get; set; }
        public bool IsJumbo { get; set; }
        public string ItemSymbol { get; set; }
        public string Op { get; set; }
        public decimal Rate { get; set; }
        public string SubOp { get; set; }
    }

    public static class TradeHelper
    {
        public static bool Connected { get; set; }
        public static string SubmitOrder(int account, string op, string subOp, string symbol, decimal amount, decimal rate, string instructions) { throw new NotImplementedException(); }
        public static string UpdateOrder(int account, int orderId, string op, string subOp, string symbol, decimal amount, decimal rate, string instructions) { throw new NotImplementedException(); }
        public static string CancelOrder(int account, int orderId, string symbol) { throw new NotImplementedException(); }
        public static object GetAccountRecordFieldValue(string account, string source, string field) { throw new NotImplementedException(); }
    }

}
