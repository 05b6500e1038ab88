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
using FarPoint.Win.Spread.Model;
using FarPoint.Win.Spread.UndoRedo;

namespace FarPoint.Win.Spread.Design
{
    public class BorderEditor : System.Windows.Forms.Form
    {
        public BorderEditor(FpSpread spread) { }
    }

    public class FontPicker : System.Windows.Forms.Control
    {
        public FontPicker() { }
        public Font Value { get; set; }
        public bool ReadOnly { get; set; }
        public object Context { get; set; }
    }

}
