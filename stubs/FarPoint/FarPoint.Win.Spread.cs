// Stand-in for FarPoint Spread: styles, named styles, skins, key maps and the undo manager.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using FarPoint.Win.Spread.CellType;
using FarPoint.Win.Spread.Model;
using FarPoint.Win.Spread.UndoRedo;

namespace FarPoint.Win.Spread
{
    public enum CellHorizontalAlignment
    {
        General, Left, Center, Right
    }

    public enum CellVerticalAlignment
    {
        General, Top, Center, Bottom
    }

    public enum ClipboardPasteOptions
    {
        All, Values, Formatting, Formulas
    }

    public enum NonEmptyItemFlag
    {
        Data, Style
    }

    public enum TabStripPolicy
    {
        AsNeeded, Always, Never
    }

    [Flags]
    public enum TextFileFlags
    {
        None = 0
    }

    public enum InputMapMode
    {
        WhenFocused, WhenAncestorOfFocused
    }

    /// <summary>
    /// What a cell type paints with.
    /// </summary>
    public class Appearance
    {
        public CellHorizontalAlignment HorizontalAlignment { get; set; }
        public CellVerticalAlignment VerticalAlignment { get; set; }
        public bool RightToLeft { get; set; }
        public Color BackColor { get; set; }
        public Color ForeColor { get; set; }
        public Font Font { get; set; }
    }

    /// <summary>
    /// A style property by name (the names of StyleInfo's properties).
    /// </summary>
    public class SheetStyleProperty
    {
        public static readonly SheetStyleProperty BackColor = new SheetStyleProperty("BackColor");
        public static readonly SheetStyleProperty ForeColor = new SheetStyleProperty("ForeColor");
        public static readonly SheetStyleProperty Font = new SheetStyleProperty("Font");
        public static readonly SheetStyleProperty Border = new SheetStyleProperty("Border");
        public static readonly SheetStyleProperty CellType = new SheetStyleProperty("CellType");
        public static readonly SheetStyleProperty HorizontalAlignment = new SheetStyleProperty("HorizontalAlignment");
        public static readonly SheetStyleProperty VerticalAlignment = new SheetStyleProperty("VerticalAlignment");
        public static readonly SheetStyleProperty Locked = new SheetStyleProperty("Locked");

        private readonly string m_Name;

        private SheetStyleProperty(string name)
        {
            m_Name = name;
        }

        public override string ToString()
        {
            return m_Name;
        }
    }

    /// <summary>
    /// A set of cell settings; each setting is either set or inherited from the level above.
    /// </summary>
    [Serializable]
    public class StyleInfo
    {
        [Flags]
        private enum P
        {
            None = 0, BackColor = 1, ForeColor = 2, Font = 4, Border = 8, CanFocus = 16, CellType = 32,
            HorizontalAlignment = 64, VerticalAlignment = 128, Locked = 256, NoteStyle = 512, Parent = 1024
        }

        private P m_Set;
        private Color m_BackColor, m_ForeColor;
        private Font m_Font;
        private object m_Border;
        private bool m_CanFocus = true;
        private BaseCellType m_CellType;
        private CellHorizontalAlignment m_HAlign;
        private CellVerticalAlignment m_VAlign;
        private bool m_Locked;
        private object m_NoteStyle;
        private string m_Parent;

        public StyleInfo()
        {
        }

        public StyleInfo(StyleInfo si)
        {
            if (si != null) CopySetFrom(si, true);
        }

        public virtual object Clone()
        {
            return MemberwiseClone();
        }

        public Color BackColor
        {
            get { return m_BackColor; }
            set { m_BackColor = value; Mark(P.BackColor, !value.IsEmpty); }
        }

        public Color ForeColor
        {
            get { return m_ForeColor; }
            set { m_ForeColor = value; Mark(P.ForeColor, !value.IsEmpty); }
        }

        public Font Font
        {
            get { return m_Font; }
            set { m_Font = value; Mark(P.Font, value != null); }
        }

        /// <summary>A LineBorder (or null).</summary>
        public object Border
        {
            get { return m_Border; }
            set { m_Border = value; Mark(P.Border, value != null); }
        }

        public bool CanFocus
        {
            get { return m_CanFocus; }
            set { m_CanFocus = value; Mark(P.CanFocus, true); }
        }

        public BaseCellType CellType
        {
            get { return m_CellType; }
            set { m_CellType = value; Mark(P.CellType, value != null); }
        }

        // The cell type edits, paints and formats the cell.
        public object Editor { get { return m_CellType; } }
        public object Renderer { get { return m_CellType; } }
        public object Formatter { get { return m_CellType; } }

        public CellHorizontalAlignment HorizontalAlignment
        {
            get { return m_HAlign; }
            set { m_HAlign = value; Mark(P.HorizontalAlignment, true); }
        }

        public CellVerticalAlignment VerticalAlignment
        {
            get { return m_VAlign; }
            set { m_VAlign = value; Mark(P.VerticalAlignment, true); }
        }

        public bool Locked
        {
            get { return m_Locked; }
            set { m_Locked = value; Mark(P.Locked, true); }
        }

        public object NoteStyle
        {
            get { return m_NoteStyle; }
            set { m_NoteStyle = value; Mark(P.NoteStyle, value != null); }
        }

        /// <summary>The name of the named style this one inherits from.</summary>
        public string Parent
        {
            get { return m_Parent; }
            set { m_Parent = value; Mark(P.Parent, !string.IsNullOrEmpty(value)); }
        }

        public bool IsEmpty { get { return m_Set == P.None; } }

        private void Mark(P p, bool set)
        {
            if (set) m_Set |= p;
            else m_Set &= ~p;
        }

        private bool Has(P p)
        {
            return (m_Set & p) != 0;
        }

        public bool IsBackColorSet() { return Has(P.BackColor); }
        public bool IsBorderSet() { return Has(P.Border); }
        public bool IsCanFocusSet() { return Has(P.CanFocus); }
        public bool IsCellTypeSet() { return Has(P.CellType); }
        /// <summary>
        /// Editor, Renderer and Formatter here only read back the cell type and share its flag, so
        /// setting or resetting any one of the four changes all of them; the library's StyleInfo
        /// lets Editor, Renderer and Formatter be set each on its own.
        /// </summary>
        public bool IsEditorSet() { return Has(P.CellType); }
        public bool IsFontSet() { return Has(P.Font); }
        public bool IsForeColorSet() { return Has(P.ForeColor); }
        public bool IsFormatterSet() { return Has(P.CellType); }
        public bool IsHorizontalAlignmentSet() { return Has(P.HorizontalAlignment); }
        public bool IsLockedSet() { return Has(P.Locked); }
        /// <summary>
        /// Fixed at false: this stub stores no note indicator colour or size, tab stop, text indent
        /// or visual style, while the library's StyleInfo keeps these settings and reports whether
        /// each is set.
        /// </summary>
        public bool IsNoteIndicatorColorSet() { return false; }
        public bool IsNoteIndicatorSizeSet() { return false; }
        public bool IsNoteStyleSet() { return Has(P.NoteStyle); }
        public bool IsParentSet() { return Has(P.Parent); }
        public bool IsRendererSet() { return Has(P.CellType); }
        public bool IsTabStopSet() { return false; }
        public bool IsTextIndentSet() { return false; }
        public bool IsVerticalAlignmentSet() { return Has(P.VerticalAlignment); }
        public bool IsVisualStyleSet() { return false; }

        public bool IsPropertySet(SheetStyleProperty prop)
        {
            return prop != null && Has(ToP(prop));
        }

        public void Reset()
        {
            m_Set = P.None;
            m_BackColor = m_ForeColor = Color.Empty;
            m_Font = null;
            m_Border = null;
            m_CanFocus = true;
            m_CellType = null;
            m_HAlign = CellHorizontalAlignment.General;
            m_VAlign = CellVerticalAlignment.General;
            m_Locked = false;
            m_NoteStyle = null;
            m_Parent = null;
        }

        public void ResetBackColor() { BackColor = Color.Empty; }
        public void ResetForeColor() { ForeColor = Color.Empty; }
        public void ResetFont() { Font = null; }
        public void ResetBorder() { Border = null; }
        public void ResetEditor() { CellType = null; }
        public void ResetFormatter() { CellType = null; }
        public void ResetRenderer() { CellType = null; }
        public void ResetCellType() { CellType = null; }
        public void ResetLocked() { m_Locked = false; Mark(P.Locked, false); }
        public void ResetHorizontalAlignment() { m_HAlign = CellHorizontalAlignment.General; Mark(P.HorizontalAlignment, false); }
        public void ResetVerticalAlignment() { m_VAlign = CellVerticalAlignment.General; Mark(P.VerticalAlignment, false); }

        public void ResetProperty(SheetStyleProperty prop)
        {
            switch (ToP(prop))
            {
                case P.BackColor: ResetBackColor(); break;
                case P.ForeColor: ResetForeColor(); break;
                case P.Font: ResetFont(); break;
                case P.Border: ResetBorder(); break;
                case P.CellType: ResetCellType(); break;
                case P.HorizontalAlignment: ResetHorizontalAlignment(); break;
                case P.VerticalAlignment: ResetVerticalAlignment(); break;
                case P.Locked: ResetLocked(); break;
            }
        }

        private static P ToP(SheetStyleProperty prop)
        {
            P p;
            return prop != null && Enum.TryParse(prop.ToString(), out p) ? p : P.None;
        }

        /// <summary>
        /// Copies the settings set on src over this style's.
        /// </summary>
        internal void CopySetFrom(StyleInfo src, bool withParent)
        {
            if (src.Has(P.BackColor)) BackColor = src.m_BackColor;
            if (src.Has(P.ForeColor)) ForeColor = src.m_ForeColor;
            if (src.Has(P.Font)) Font = src.m_Font;
            if (src.Has(P.Border)) Border = src.m_Border;
            if (src.Has(P.CanFocus)) CanFocus = src.m_CanFocus;
            if (src.Has(P.CellType)) CellType = src.m_CellType;
            if (src.Has(P.HorizontalAlignment)) HorizontalAlignment = src.m_HAlign;
            if (src.Has(P.VerticalAlignment)) VerticalAlignment = src.m_VAlign;
            if (src.Has(P.Locked)) Locked = src.m_Locked;
            if (src.Has(P.NoteStyle)) NoteStyle = src.m_NoteStyle;
            if (withParent && src.Has(P.Parent)) Parent = src.m_Parent;
        }

        /// <summary>
        /// Fills the settings not set here from src (a lower-priority level).
        /// </summary>
        internal void FillUnsetFrom(StyleInfo src)
        {
            if (src == null) return;
            StyleInfo own = new StyleInfo(this);
            CopySetFrom(src, false);
            CopySetFrom(own, true);
        }
    }

    [Serializable]
    public class NamedStyle : FarPoint.Win.Spread.StyleInfo
    {
        public NamedStyle(string name)
            : this(name, null, null)
        {
        }

        public NamedStyle(string name, string parent, StyleInfo si)
            : base(si)
        {
            Name = name;
            if (parent != null) Parent = parent;
        }

        public string Name { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    [Serializable]
    public class NamedStyleCollection : IEnumerable
    {
        private List<NamedStyle> m_List = new List<NamedStyle>();

        public int Count { get { return m_List.Count; } }

        public NamedStyle this[int index] { get { return m_List[index]; } }

        public NamedStyle this[string name] { get { return Find(name); } }

        public NamedStyle Find(string name)
        {
            return m_List.Find(s => s.Name == name);
        }

        /// <summary>
        /// Adds a style; one with the same name is replaced.
        /// </summary>
        public void Add(NamedStyle style)
        {
            int i = m_List.FindIndex(s => s.Name == style.Name);
            if (i >= 0) m_List[i] = style;
            else m_List.Add(style);
        }

        public void Remove(NamedStyle style)
        {
            m_List.Remove(style);
        }

        public void Clear()
        {
            m_List.Clear();
        }

        public void CopyTo(NamedStyle[] array, int index)
        {
            m_List.CopyTo(array, index);
        }

        public IEnumerator GetEnumerator()
        {
            return m_List.GetEnumerator();
        }
    }

    /// <summary>
    /// The look of a spread: its default style (below sheets, rows, columns and cells).
    /// </summary>
    public class SpreadSkin
    {
        public SpreadSkin()
        {
            DefaultStyle = new NamedStyle("DataAreaDefault");
            DefaultStyle.BackColor = SystemColors.Window;
            DefaultStyle.ForeColor = SystemColors.WindowText;
            DefaultStyle.Font = Control.DefaultFont;
            DefaultStyle.HorizontalAlignment = CellHorizontalAlignment.General;
            DefaultStyle.VerticalAlignment = CellVerticalAlignment.Center;
            DefaultStyle.Locked = true;
            DefaultStyle.CellType = new GeneralCellType();
            Name = "Default";
        }

        public SpreadSkin(SpreadSkin baseSkin)
        {
            if (baseSkin == null) baseSkin = new SpreadSkin();
            DefaultStyle = (NamedStyle)baseSkin.DefaultStyle.Clone();
            Name = baseSkin.Name;
            FocusRenderer = baseSkin.FocusRenderer;
        }

        public object FocusRenderer { get; set; }
        public NamedStyle DefaultStyle { get; set; }
        public string Name { get; set; }

        public void Apply(FpSpread spread)
        {
            spread.Skin = this;
        }
    }

    public class Keystroke
    {
        public Keystroke(Keys keyCode, Keys modifiers)
        {
            KeyCode = keyCode;
            Modifiers = modifiers;
        }

        public Keys KeyCode { get; private set; }
        public Keys Modifiers { get; private set; }

        public override bool Equals(object obj)
        {
            Keystroke k = obj as Keystroke;
            return k != null && k.KeyCode == KeyCode && k.Modifiers == Modifiers;
        }

        public override int GetHashCode()
        {
            return (int)KeyCode ^ ((int)Modifiers >> 8);
        }
    }

    /// <summary>
    /// Keystrokes to action names.
    /// </summary>
    public class InputMap
    {
        private Dictionary<Keystroke, object> m_Map = new Dictionary<Keystroke, object>();

        public void Put(Keystroke keystroke, object actionMapKey)
        {
            if (actionMapKey == null) m_Map.Remove(keystroke);
            else m_Map[keystroke] = actionMapKey;
        }

        public object Get(Keystroke keystroke)
        {
            object o;
            return m_Map.TryGetValue(keystroke, out o) ? o : null;
        }
    }

    /// <summary>
    /// Action names to actions.
    /// </summary>
    public class ActionMap
    {
        private Dictionary<object, UndoAction> m_Map = new Dictionary<object, UndoAction>();

        public void Put(object key, UndoAction action)
        {
            if (action == null) m_Map.Remove(key);
            else m_Map[key] = action;
        }

        public UndoAction Get(object key)
        {
            UndoAction a;
            return key != null && m_Map.TryGetValue(key, out a) ? a : null;
        }
    }

    /// <summary>
    /// Runs undoable actions and keeps them for Undo and Redo.
    /// </summary>
    public class UndoManager
    {
        private readonly object m_Sender;
        private Stack<UndoAction> m_Undo = new Stack<UndoAction>();
        private Stack<UndoAction> m_Redo = new Stack<UndoAction>();

        public UndoManager(object sender)
        {
            m_Sender = sender;
        }

        public bool CanUndo { get { return m_Undo.Count > 0; } }
        public bool CanRedo { get { return m_Redo.Count > 0; } }

        public void PerformUndoAction(UndoAction action)
        {
            if (action.PerformUndoAction(m_Sender))
            {
                m_Undo.Push(action);
                m_Redo.Clear();
            }
        }

        public bool Undo()
        {
            if (m_Undo.Count == 0) return false;
            UndoAction a = m_Undo.Pop();
            if (!a.Undo(m_Sender)) return false;
            m_Redo.Push(a);
            return true;
        }

        public bool Redo()
        {
            if (m_Redo.Count == 0) return false;
            UndoAction a = m_Redo.Pop();
            if (!a.PerformUndoAction(m_Sender)) return false;
            m_Undo.Push(a);
            return true;
        }

        public void Clear()
        {
            m_Undo.Clear();
            m_Redo.Clear();
        }
    }

    public class EditorNotifyEventArgs : EventArgs
    {
        public EditorNotifyEventArgs(SheetView sheet, int row, int column)
        {
            Sheet = sheet;
            Row = row;
            Column = column;
        }

        public SheetView Sheet { get; private set; }
        public int Row { get; private set; }
        public int Column { get; private set; }
    }

    public delegate void EditorNotifyEventHandler(object sender, EditorNotifyEventArgs e);

    /// <summary>
    /// A user changed cells (typing, paste, cut, delete, a checkbox click): Range is what changed.
    /// </summary>
    public class ChangeEventArgs : EventArgs
    {
        public ChangeEventArgs(SheetView sheet, CellRange range)
        {
            Sheet = sheet;
            Range = range;
        }

        public SheetView Sheet { get; private set; }
        public CellRange Range { get; private set; }
        public int Row { get { return Range.Row; } }
        public int Column { get { return Range.Column; } }
    }

    public delegate void ChangeEventHandler(object sender, ChangeEventArgs e);
}

namespace FarPoint.Win
{
    /// <summary>
    /// A cell border: a line of one colour and thickness on the chosen sides.
    /// </summary>
    [Serializable]
    public class LineBorder
    {
        public LineBorder(Color color)
            : this(color, 1, true, true, true, true)
        {
        }

        public LineBorder(Color color, int thickness, bool left, bool top, bool right, bool bottom)
        {
            Color = color;
            Thickness = thickness;
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public Color Color { get; private set; }
        public int Thickness { get; private set; }
        public bool Left { get; private set; }
        public bool Top { get; private set; }
        public bool Right { get; private set; }
        public bool Bottom { get; private set; }

        public override bool Equals(object obj)
        {
            LineBorder b = obj as LineBorder;
            return b != null && b.Color.ToArgb() == Color.ToArgb() && b.Thickness == Thickness
                && b.Left == Left && b.Top == Top && b.Right == Right && b.Bottom == Bottom;
        }

        public override int GetHashCode()
        {
            return Color.ToArgb() ^ Thickness;
        }

        public void Paint(Graphics g, Rectangle r)
        {
            using (Pen pen = new Pen(Color, Thickness))
            {
                int o = Thickness / 2;
                if (Left) g.DrawLine(pen, r.Left + o, r.Top, r.Left + o, r.Bottom - 1);
                if (Top) g.DrawLine(pen, r.Left, r.Top + o, r.Right - 1, r.Top + o);
                if (Right) g.DrawLine(pen, r.Right - 1 - o, r.Top, r.Right - 1 - o, r.Bottom - 1);
                if (Bottom) g.DrawLine(pen, r.Left, r.Bottom - 1 - o, r.Right - 1, r.Bottom - 1 - o);
            }
        }
    }
}
