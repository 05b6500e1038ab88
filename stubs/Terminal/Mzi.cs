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
using Solvelin.Ace;
using Solvelin.Ace.Excel;
using Solvelin.Ace.Util;

namespace Mzi
{
    public class DrawStyle
    {
        public Color BackColor { get; set; }
        public Color ForeColor { get; set; }
        public Font Font { get; set; }
        public static void ApplyDrawStyle(Control control, DrawStyle ds) { throw new NotImplementedException(); }
    }

    public class MziApplication
    {
        public event SkinEventHandler CurrentSkinChanged;
        public DrawStyle GetDrawStyle(string category) { throw new NotImplementedException(); }
        public XMziBar AceBar { get; set; }
        public void ErrorMessage(string message, string caption, string text) { throw new NotImplementedException(); }
    }

    public static class MziGui
    {
        public static MziApplication Application { get; set; }
    }

    public delegate void SkinEventHandler(object sender, EventArgs e);

}
