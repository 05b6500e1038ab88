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
using FarPoint.Excel;
using FarPoint.Win;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.CellType;
using FarPoint.Win.Spread.Design;
using FarPoint.Win.Spread.Model;
using FarPoint.Win.Spread.UndoRedo;

namespace FarPoint.CalcEngine
{
    public class CalcError
    {
        public static readonly CalcError NotAvailable;
        public static readonly CalcError Null;
        public static readonly CalcError Value;
        public static bool TryParse(string s, out CalcError error) { throw new NotImplementedException(); }
    }

}
