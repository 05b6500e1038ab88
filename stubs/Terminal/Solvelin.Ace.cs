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
using Solvelin.Ace.Excel;
using Solvelin.Ace.Util;

namespace Solvelin.Ace
{
    public class AceColorPickerCommand : Solvelin.Ace.AceSimpleCommand
    {
        public AceColorPickerCommand(string caption, Image image, Color autoColor, Color color, object obj, string methodName) : base(caption, image, obj, methodName) { }
        public Color AutoColor { get; set; }
        public Color Color { get; set; }
        public event EventHandler ColorChanged;
    }

    public class AceSeparatorCommand : Solvelin.Ace.AceSimpleCommand
    {
        public AceSeparatorCommand() : base(null, null, null, null) { }
    }

    public class AceSimpleBoolCommand : Solvelin.Ace.AceSimpleCommand
    {
        public AceSimpleBoolCommand(string captionFalse, string captionTrue, Image imageFalse, Image imageTrue, object obj, string methodName) : base(captionFalse, imageFalse, obj, methodName) { }
        public Image ImageTrue { get; set; }
        public bool Checked { get; set; }
    }

    public class AceSimpleCommand : Solvelin.Ace.ICommand
    {
        public AceSimpleCommand(string caption, Image image, object obj, string methodName) { }
        public AceSimpleCommand(string caption, Image image, object obj, string methodName, object[] parameters) { }
        public virtual bool Visible { get; set; }
        public string ToolbarName { get; set; }
        public bool ShowInMenu { get; set; }
        public bool Enabled { get; set; }
        public object[] Parameters { get; set; }
        public Image Image { get; set; }
        public void RefreshImage() { throw new NotImplementedException(); }
        protected void AddSubCommand(AceSimpleCommand command) { throw new NotImplementedException(); }
        public List<ICommand> SubCommands { get; set; }
    }

    public interface ICommand
    {
        List<ICommand> SubCommands { get; }
    }

}
