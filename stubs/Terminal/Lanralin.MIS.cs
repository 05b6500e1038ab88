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
using Lanralin.Misc;
using Lanralin.Misc.Utility;
using Lanralin.SpreadSheet;
using AceBase;
using Mzi;
using Solvelin.Ace;
using Solvelin.Ace.Excel;
using Solvelin.Ace.Util;

namespace Lanralin.MIS
{
    public static class LanralinEncoder
    {
        public static string EncodeString(string s, string key) { throw new NotImplementedException(); }
        public static bool IsDevVer(string version) { throw new NotImplementedException(); }
    }

}
