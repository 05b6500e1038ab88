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
using Lanralin.Misc.Utility;
using Lanralin.SpreadSheet;
using AceBase;
using Mzi;
using Solvelin.Ace;
using Solvelin.Ace.Excel;
using Solvelin.Ace.Util;

namespace Lanralin.Misc
{
    public class FieldChooserHelper
    {
        public static FieldChooserHelper Instance { get; set; }
        public void RefreshListeners(bool b) { throw new NotImplementedException(); }
    }

    public static class Misc
    {
        public static XmlElement CopyXmlElement(XmlElement element, XmlDocument doc) { throw new NotImplementedException(); }
    }

    public class NewFieldWizard : System.Windows.Forms.Form
    {
        public NewFieldWizard() { }
        public void Define(UserFieldInfo field, bool isNew) { throw new NotImplementedException(); }
        public UserFieldInfo FieldInfo { get; set; }
    }

}
