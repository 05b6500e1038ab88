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
using Lanralin.Core;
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

namespace Lanralin.Collections
{
    public class DS<T>
    {
        public DS() { }
        public T this[string key] { set { throw new NotImplementedException(); } }
        public bool TryGetValue(string key, out T value) { throw new NotImplementedException(); }
        public bool ContainsKey(string key) { throw new NotImplementedException(); }
        public void Remove(string key) { throw new NotImplementedException(); }
        public void Clear() { throw new NotImplementedException(); }
        public ICollection<string> Keys { get; set; }
        public IEnumerator<KeyValuePair<string, T>> GetEnumerator() { throw new NotImplementedException(); }
    }

}
