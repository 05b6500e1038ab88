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
using FarPoint.Win;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.CellType;
using FarPoint.Win.Spread.Design;
using FarPoint.Win.Spread.Model;
using FarPoint.Win.Spread.UndoRedo;

namespace FarPoint.Excel
{
    [Flags]
    public enum ExcelOpenFlags
    {
        DefaultValues = 1, UseOoxmlReader = 2
    }

    [Flags]
    public enum ExcelSaveFlags
    {
        SaveAsViewed = 1, Exchangeable = 2, ProtectCells = 4, UseOOXMLFormat = 8
    }

    public class ExcelWarningList
    {
        public ExcelWarningList() { }
    }

}
