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
using FarPoint.Win.Spread.CellType;
using FarPoint.Win.Spread.Design;
using FarPoint.Win.Spread.Model;
using FarPoint.Win.Spread.UndoRedo;

namespace FarPoint.Win.Spread
{
    public class ActionMap
    {
        public void Put(object key, UndoAction action) { throw new NotImplementedException(); }
    }

    public class Appearance
    {
        public CellHorizontalAlignment HorizontalAlignment { get; set; }
        public bool RightToLeft { get; set; }
    }

    public class Cell
    {
        public Row Row { get; set; }
        public Column Column { get; set; }
        public object Value { get; set; }
        public string Formula { get; set; }
        public string Text { get; set; }
        public BaseCellType CellType { get; set; }
        public Color BackColor { get; set; }
        public Color ForeColor { get; set; }
        public CellHorizontalAlignment HorizontalAlignment { get; set; }
        public string StyleName { get; set; }
        public int RowSpan { get; set; }
        public int ColumnSpan { get; set; }
    }

    public enum CellHorizontalAlignment
    {
        General, Left, Center, Right
    }

    public class CellInfoRange
    {
        public static CellInfoRange FromCellRange(SheetView sheet, CellRange range, ref RowClipInfoRange rowInfo, ref ColumnClipInfoRange columnInfo) { throw new NotImplementedException(); }
    }

    public class Cells
    {
        public Cell this[int row, int column] { get { throw new NotImplementedException(); } }
        public Cell this[string label] { get { throw new NotImplementedException(); } }
    }

    public enum CellVerticalAlignment
    {
        General, Top, Center, Bottom
    }

    public enum ClipboardPasteOptions
    {
        All, Formatting
    }

    public class Column
    {
        public int Index { get; set; }
        public string Label { get; set; }
    }

    public class ColumnClipInfoRange
    {
    }

    public class Columns
    {
        public int Count { get; set; }
    }

    public class EditorNotifyEventArgs
    {
        public int Row { get; set; }
        public int Column { get; set; }
    }

    public delegate void EditorNotifyEventHandler(object sender, EditorNotifyEventArgs e);

    public partial class FpSpread : System.Windows.Forms.Control
    {
        public FpSpread() { }
        public SheetView ActiveSheet { get; set; }
        public int ActiveSheetIndex { get; set; }
        public bool AllowUserFormulas { get; set; }
        public event EditorNotifyEventHandler ButtonClicked;
        public event EditorNotifyEventHandler ComboCloseUp;
        public bool EditMode { get; set; }
        public event EventHandler EditModeOn;
        public event EventHandler EditModeOff;
        public NamedStyleCollection NamedStyles { get; set; }
        public SheetViewCollection Sheets { get; set; }
        public SpreadSkin Skin { get; set; }
        public UndoManager UndoManager { get; set; }
        public float ZoomFactor { get; set; }
        public void StopCellEditing() { throw new NotImplementedException(); }
        public TabStripPolicy TabStripPolicy { get; set; }
        public object FocusRenderer { get; set; }
        public ActionMap GetActionMap() { throw new NotImplementedException(); }
        public InputMap GetInputMap(InputMapMode mode) { throw new NotImplementedException(); }
        public CellRange GetCellFromPixel(int rowViewportIndex, int columnViewportIndex, int x, int y) { throw new NotImplementedException(); }
    }

    public class InputMap
    {
        public void Put(Keystroke keystroke, object actionMapKey) { throw new NotImplementedException(); }
    }

    public enum InputMapMode
    {
        WhenFocused
    }

    public class Keystroke
    {
        public Keystroke(Keys keyCode, Keys modifiers) { }
    }

    public class NamedStyle : FarPoint.Win.Spread.StyleInfo
    {
        public NamedStyle(string name, string parent, StyleInfo si) { }
        public string Name { get; set; }
    }

    public class NamedStyleCollection
    {
        public int Count { get; set; }
        public NamedStyle this[int index] { get { throw new NotImplementedException(); } }
        public NamedStyle Find(string name) { throw new NotImplementedException(); }
        public void Add(NamedStyle style) { throw new NotImplementedException(); }
        public void Remove(NamedStyle style) { throw new NotImplementedException(); }
        public void Clear() { throw new NotImplementedException(); }
        public void CopyTo(NamedStyle[] array, int index) { throw new NotImplementedException(); }
        public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
    }

    public enum NonEmptyItemFlag
    {
        Data
    }

    public class Row
    {
        public int Index { get; set; }
        public string Label { get; set; }
    }

    public class RowClipInfoRange
    {
    }

    public class Rows
    {
        public int Count { get; set; }
    }

    public class SheetStyleProperty
    {
        public static readonly SheetStyleProperty BackColor;
        public static readonly SheetStyleProperty ForeColor;
        public static readonly SheetStyleProperty Font;
        public static readonly SheetStyleProperty Border;
        public static readonly SheetStyleProperty CellType;
        public static readonly SheetStyleProperty HorizontalAlignment;
        public static readonly SheetStyleProperty VerticalAlignment;
    }

    public partial class SheetView
    {
        public Cell ActiveCell { get; set; }
        public int ActiveRowIndex { get; set; }
        public int ActiveColumnIndex { get; set; }
        public bool AutoCalculation { get; set; }
        public bool AutoUpdateNotes { get; set; }
        public Cells Cells { get; set; }
        public Rows Rows { get; set; }
        public Columns Columns { get; set; }
        public int RowCount { get; set; }
        public int ColumnCount { get; set; }
        public int NonEmptyRowCount { get; set; }
        public int NonEmptyColumnCount { get; set; }
        public SheetView.DocumentModels Models { get; set; }
        public bool Protect { get; set; }
        public Color GrayAreaBackColor { get; set; }
        public string SheetName { get; set; }
        public int SelectionCount { get; set; }
        public void SetActiveCell(int row, int column) { throw new NotImplementedException(); }
        public void ClipboardPaste(ClipboardPasteOptions options, IDataObject data) { throw new NotImplementedException(); }
        public CellRange GetSpanCell(int row, int column) { throw new NotImplementedException(); }
        public void AddSpanCell(int row, int column, int rowCount, int columnCount) { throw new NotImplementedException(); }
        public void RemoveSpanCell(int row, int column) { throw new NotImplementedException(); }
        public void AddRows(int row, int count) { throw new NotImplementedException(); }
        public void AddColumns(int column, int count) { throw new NotImplementedException(); }
        public void Recalculate() { throw new NotImplementedException(); }
        public void RecalculateAll() { throw new NotImplementedException(); }
        public void SetText(int row, int column, string value) { throw new NotImplementedException(); }
        public void SetValue(int row, int column, object value) { throw new NotImplementedException(); }
        public void SetFormula(int row, int column, string value) { throw new NotImplementedException(); }
        public int GetLastNonEmptyRow(NonEmptyItemFlag flags) { throw new NotImplementedException(); }
        public int GetLastNonEmptyColumn(NonEmptyItemFlag flags) { throw new NotImplementedException(); }
        public class DocumentModels
        {
            public ISheetDataModel Data { get; set; }
            public ISheetStyleModel Style { get; set; }
        }
    }

    public class SheetViewCollection
    {
        public int Count { get; set; }
        public SheetView this[int index] { get { throw new NotImplementedException(); } }
        public SheetView this[string name] { get { throw new NotImplementedException(); } }
        public IEnumerator GetEnumerator() { throw new NotImplementedException(); }
    }

    public class SpreadSkin
    {
        public object FocusRenderer { get; set; }
        public SpreadSkin(SpreadSkin baseSkin) { }
        public NamedStyle DefaultStyle { get; set; }
        public string Name { get; set; }
        public void Apply(FpSpread spread) { throw new NotImplementedException(); }
    }

    public class StyleInfo
    {
        public StyleInfo() { }
        public StyleInfo(StyleInfo si) { }
        public virtual object Clone() { throw new NotImplementedException(); }
        public Color BackColor { get; set; }
        public Color ForeColor { get; set; }
        public Font Font { get; set; }
        public object Border { get; set; }
        public bool CanFocus { get; set; }
        public BaseCellType CellType { get; set; }
        public object Editor { get; set; }
        public object Renderer { get; set; }
        public object Formatter { get; set; }
        public CellHorizontalAlignment HorizontalAlignment { get; set; }
        public CellVerticalAlignment VerticalAlignment { get; set; }
        public bool Locked { get; set; }
        public object NoteStyle { get; set; }
        public string Parent { get; set; }
        public bool IsEmpty { get; set; }
        public bool IsBackColorSet() { throw new NotImplementedException(); }
        public bool IsBorderSet() { throw new NotImplementedException(); }
        public bool IsCanFocusSet() { throw new NotImplementedException(); }
        public bool IsCellTypeSet() { throw new NotImplementedException(); }
        public bool IsEditorSet() { throw new NotImplementedException(); }
        public bool IsFontSet() { throw new NotImplementedException(); }
        public bool IsForeColorSet() { throw new NotImplementedException(); }
        public bool IsFormatterSet() { throw new NotImplementedException(); }
        public bool IsHorizontalAlignmentSet() { throw new NotImplementedException(); }
        public bool IsLockedSet() { throw new NotImplementedException(); }
        public bool IsNoteIndicatorColorSet() { throw new NotImplementedException(); }
        public bool IsNoteIndicatorSizeSet() { throw new NotImplementedException(); }
        public bool IsNoteStyleSet() { throw new NotImplementedException(); }
        public bool IsParentSet() { throw new NotImplementedException(); }
        public bool IsRendererSet() { throw new NotImplementedException(); }
        public bool IsTabStopSet() { throw new NotImplementedException(); }
        public bool IsTextIndentSet() { throw new NotImplementedException(); }
        public bool IsVerticalAlignmentSet() { throw new NotImplementedException(); }
        public bool IsVisualStyleSet() { throw new NotImplementedException(); }
        public bool IsPropertySet(SheetStyleProperty prop) { throw new NotImplementedException(); }
        public void Reset() { throw new NotImplementedException(); }
        public void ResetBackColor() { throw new NotImplementedException(); }
        public void ResetForeColor() { throw new NotImplementedException(); }
        public void ResetFont() { throw new NotImplementedException(); }
        public void ResetBorder() { throw new NotImplementedException(); }
        public void ResetEditor() { throw new NotImplementedException(); }
        public void ResetFormatter() { throw new NotImplementedException(); }
        public void ResetRenderer() { throw new NotImplementedException(); }
        public void ResetProperty(SheetStyleProperty prop) { throw new NotImplementedException(); }
    }

    public enum TabStripPolicy
    {
        Always, Never
    }

    [Flags]
    public enum TextFileFlags
    {
        None = 0
    }

    public class UndoManager
    {
        public void PerformUndoAction(UndoAction action) { throw new NotImplementedException(); }
    }

}
