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

namespace FarPoint.Win.Spread.UndoRedo
{
    public class ClipboardPasteUndoAction : FarPoint.Win.Spread.UndoRedo.UndoAction
    {
        public ClipboardPasteUndoAction(ClipboardPasteOptions options) { }
        public override bool PerformUndoAction(object sender) { throw new NotImplementedException(); }
        public override bool Undo(object sender) { throw new NotImplementedException(); }
        protected override bool SaveUndoState() { throw new NotImplementedException(); }
    }

    public abstract class UndoAction
    {
        protected UndoAction() { }
        public abstract bool PerformUndoAction(object sender);
        public abstract bool Undo(object sender);
        protected abstract bool SaveUndoState();
    }

}
