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
using FarPoint.Win.Spread.CellType;
using FarPoint.Win.Spread.Design;
using FarPoint.Win.Spread.Model;
using FarPoint.Win.Spread.UndoRedo;

namespace FarPoint.Win.Spread
{
    public partial class FpSpread
    {
        public bool Open(Stream stream) { throw new NotImplementedException(); }
        public bool OpenExcel(string fileName, ExcelOpenFlags flags, ExcelWarningList warnings) { throw new NotImplementedException(); }
        public void Save(Stream stream, bool dataOnly) { throw new NotImplementedException(); }
        public void Save(string fileName, bool dataOnly) { throw new NotImplementedException(); }
        public void SaveExcel(string fileName, ExcelSaveFlags flags) { throw new NotImplementedException(); }
    }

    public partial class SheetView
    {
        public void LoadFormulas(bool b) { throw new NotImplementedException(); }
        public void SaveTextFileRange(int row, int column, int rowCount, int columnCount, string fileName, TextFileFlags textFileFlags, IncludeHeaders includeHeaders, string rowDelimiter, string columnDelimiter, string cellDelimiter) { throw new NotImplementedException(); }
    }
}

namespace FarPoint.Win
{
    public static class Serializer
    {
        public static string GetObjectXml(object obj, string name) { throw new NotImplementedException(); }
        public static object LoadObjectXml(Type type, string xml, string name) { throw new NotImplementedException(); }
    }
}
