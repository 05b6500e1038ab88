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
using FarPoint.Win.Spread.Design;
using FarPoint.Win.Spread.Model;
using FarPoint.Win.Spread.UndoRedo;

namespace FarPoint.Win.Spread.CellType
{
    public class BaseCellType
    {
    }

    public class ButtonCellType : FarPoint.Win.Spread.CellType.BaseCellType
    {
        public ButtonCellType() { }
        public string Text { get; set; }
    }

    public class CheckBoxCellType : FarPoint.Win.Spread.CellType.BaseCellType
    {
        public CheckBoxCellType() { }
        public string Caption { get; set; }
        public bool ThreeState { get; set; }
    }

    public class ComboBoxCellType : FarPoint.Win.Spread.CellType.EditBaseCellType
    {
        public ComboBoxCellType() { }
        public bool Editable { get; set; }
        public EditorValue EditorValue { get; set; }
        public string[] ItemData { get; set; }
        public string[] Items { get; set; }
        public int MaxDrop { get; set; }
    }

    public class DateTimeCellType
    {
        public DateTimeFormat DateTimeFormat { get; set; }
        public string UserDefinedFormat { get; set; }
    }

    public enum DateTimeFormat
    {
        TimeOnly, ShortDate, ShortDateWithTime, LongDate, LongDateWithTime, UserDefined
    }

    public class EditBaseCellType : FarPoint.Win.Spread.CellType.BaseCellType
    {
    }

    public enum EditorValue
    {
        ItemData
    }

    public class GeneralCellType : FarPoint.Win.Spread.CellType.EditBaseCellType
    {
        public GeneralCellType() { }
        protected GeneralCellType(SerializationInfo info, StreamingContext context) { }
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context) { throw new NotImplementedException(); }
        public virtual bool Serialize(XmlTextWriter w) { throw new NotImplementedException(); }
        public virtual bool Deserialize(XmlNodeReader r) { throw new NotImplementedException(); }
        public virtual object Clone() { throw new NotImplementedException(); }
        public virtual void PaintCell(Graphics g, Rectangle r, Appearance appearance, object value, bool isSelected, bool isLocked, float zoomFactor) { throw new NotImplementedException(); }
        public string FormatString { get; set; }
        public bool IsDateFormat { get; set; }
        public bool WordWrap { get; set; }
        public bool NegativeRed { get; set; }
        public NumberFormatInfo NumberFormat { get; set; }
        public string Format(object value) { throw new NotImplementedException(); }
    }

    public class NumberCellType
    {
        public int DecimalPlaces { get; set; }
        public bool ShowSeparator { get; set; }
    }

    public class PercentCellType
    {
        public int DecimalPlaces { get; set; }
        public bool ShowSeparator { get; set; }
    }

}
