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
using AceBase;
using Mzi;
using Solvelin.Ace;
using Solvelin.Ace.Util;

namespace Solvelin.Ace.Excel
{
    public class AceXlsConvertor : Solvelin.Ace.Excel.IAceExcelConvertor
    {
        public AceXlsConvertor() { }
        public string CheckFile(string fileName, out ExcelFileProps props) { throw new NotImplementedException(); }
        public string ConvertToAce(string fileName, string destFileName) { throw new NotImplementedException(); }
        public bool Is2007 { get; set; }
    }

    public class AceXlsXConvertor : Solvelin.Ace.Excel.IAceExcelConvertor
    {
        public AceXlsXConvertor() { }
        public string CheckFile(string fileName, out ExcelFileProps props) { throw new NotImplementedException(); }
        public string ConvertToAce(string fileName, string destFileName) { throw new NotImplementedException(); }
        public bool Is2007 { get; set; }
    }

    public static class ExcelAddInUtil
    {
        public static bool ChechkAndInstallAddin() { throw new NotImplementedException(); }
    }

    public struct ExcelFileProps
    {
        public ExcelFileType Type { get; set; }
        public bool Macro { get; set; }
    }

    public enum ExcelFileType
    {
        Normal
    }

    public static class ExcelUtil
    {
        public static string DefaultExcelExtension { get; set; }
    }

    public interface IAceExcelConvertor
    {
        string CheckFile(string fileName, out ExcelFileProps props);
        string ConvertToAce(string fileName, string destFileName);
        bool Is2007 { get; }
    }

}
