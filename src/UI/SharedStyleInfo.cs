/*
 * Extends a spreadsheet style with one boolean flag per style property, recording whether that
 * value is shared. A static map built once from StyleHelper.KnownProps links each property to its
 * IsShared flag by name. Writes made through the map go to SetIsSharedProperty, which calls
 * ResetProperty whenever a flag becomes false. Flags start all false, or all true when wrapping an
 * existing style, and are copied from the source on Clone. SetIsSharedIfEqual can only turn true
 * flags false, and equality checks the flags before the style contents.
 */
using System;
using System.Collections.Generic;

using FarPoint.Win.Spread;
using System.Reflection;
using Lanralin;
namespace Solvelin.Ace.UI
{
    public class SharedStyleInfo : StyleInfo
    {
        /// <summary>
        /// Style properties with no matching flag are absent, so IsPropertyShared returns false for
        /// them and SetIsSharedProperty ignores them.
        /// </summary>
        private static Dictionary<SheetStyleProperty, PropertyInfo> PropertiesInfo;
        static SharedStyleInfo()
        {
            PropertiesInfo = new Dictionary<SheetStyleProperty, PropertyInfo>();
            // A KnownProps value named Font maps to IsSharedFont; a value repeated in KnownProps
            // would make Add throw.
            foreach(SheetStyleProperty ss in StyleHelper.KnownProps)
            {                
                PropertyInfo pi = typeof(SharedStyleInfo).GetProperty("IsShared" + ss.ToString());
                if (pi == null) continue;
                PropertiesInfo.Add(ss, pi);
            }
        }
        public SharedStyleInfo():this(false)
        {
        }
        /// <summary>
        /// Passing false resets every mapped style property, because clearing a flag calls
        /// ResetProperty.
        /// </summary>
        public SharedStyleInfo(bool shared)
        {
            SetIsSharedProperties(shared);
        }
        /// <summary>
        /// Copies the given style and marks every mapped property as shared.
        /// </summary>
        public SharedStyleInfo(StyleInfo si):base(si)
        {
            SetIsSharedProperties(true);
        }
        public bool IsSharedBorder { get; set; }
        public bool IsSharedLocked { get; set; }
        public bool IsSharedHorizontalAlignment { get; set; }
        public bool IsSharedVerticalAlignment { get; set; }
        public bool IsSharedFont { get; set; }
        public bool IsSharedBackColor { get; set;}
        public bool IsSharedForeColor { get; set; }
        private bool m_IsSharedCellType;
        /// <summary>
        /// Clearing this flag resets the editor, formatter and renderer together.
        /// </summary>
        public bool IsSharedCellType
        {
            get { return m_IsSharedCellType; } 
            set
            {
                m_IsSharedCellType=value;
                if(!value)
                {     
                     ResetEditor();
                     ResetFormatter();
                     ResetRenderer();
                }
            }
        }
        /// <summary>
        /// Tests seven flags; IsSharedCellType is not part of this check.
        /// </summary>
        public bool IsAllShared()
        {
            return IsSharedBorder && IsSharedLocked
                && IsSharedHorizontalAlignment
                && IsSharedVerticalAlignment &&
                IsSharedFont && IsSharedBackColor
                && IsSharedForeColor;
        }
        /// <summary>
        /// The copy constructor marks every flag true; copying this instance's flags then calls
        /// ResetProperty on the clone for each flag that is false here.
        /// </summary>
        public override object Clone()
        {
            SharedStyleInfo si = new SharedStyleInfo(base.Clone() as StyleInfo);
            si.SetIsSharedProperties(this);
            return si;
        }
       
        /// <summary>
        /// Sets a style property by its enum name through reflection and then marks it shared. A
        /// name with no property throws AceException, and a value of the wrong type makes the
        /// reflection setter throw.
        /// </summary>
        public void SetProperty(SheetStyleProperty prop, Object val)
        {
            string propName = prop.ToString();
            PropertyInfo pi = this.GetType().GetProperty(propName);
            if(pi==null) throw new AceException("No Such property " + propName);
            pi.SetValue(this, val, null);
            SetIsSharedProperty(prop, true);
            
        }
        /// <summary>
        /// Reads the flag through the map; a property with no flag counts as not shared.
        /// </summary>
        public bool IsPropertyShared(SheetStyleProperty prop)
        {
            PropertyInfo pi;
            if (!PropertiesInfo.TryGetValue(prop, out pi))
            {
                return false;
            }
            return Convert.ToBoolean(pi.GetValue(this, null));
        }
        
        public void SetIsSharedIfEqual(StyleInfo si)
        {
            foreach (SheetStyleProperty sp in StyleHelper.KnownProps)
            {
                SetIsSharedIfEqual(sp, si);
            }
        }
        /// <summary>
        /// Only narrows sharing. A flag that is already false returns false without comparing. A
        /// true flag stays true when the values match, and is cleared with ResetProperty when they
        /// differ. The name must exist on StyleInfo, because Compare uses the lookup result
        /// directly.
        /// </summary>
        public bool SetIsSharedIfEqual(SheetStyleProperty prop, StyleInfo src)
        {
            if (!IsPropertyShared(prop))
            {
                return false;
            }
            bool b = Compare(prop.ToString(), this, src);
            SetIsSharedProperty(prop, b);
            return b;
        }
        /// <summary>
        /// Copies each mapped flag from src; a copied false also resets that property here.
        /// </summary>
        private void SetIsSharedProperties(SharedStyleInfo src)
        {
            foreach (KeyValuePair<SheetStyleProperty, PropertyInfo> t in PropertiesInfo)
            {
                bool val = (bool)(t.Value.GetValue(src, null));
                SetIsSharedProperty(t.Value, t.Key, val);

            }
        }
        public void SetIsSharedProperties(bool shared)
        {
            foreach (KeyValuePair<SheetStyleProperty, PropertyInfo> t in PropertiesInfo)
            {
                SetIsSharedProperty(t.Value, t.Key, shared);
            }
        }
        public void SetIsSharedProperty(SheetStyleProperty prop, bool shared)
        {
            PropertyInfo pi;
            if (!PropertiesInfo.TryGetValue(prop, out pi))
            {
                return;
            }
            SetIsSharedProperty(pi, prop, shared);
        }
        /// <summary>
        /// Every flag write made through the map passes here, so a false value always resets the
        /// matching style property.
        /// </summary>
        private void SetIsSharedProperty(PropertyInfo pi, SheetStyleProperty sp, bool shared)
        {
            pi.SetValue(this, shared, null);
            if (!shared)
            {
                ResetProperty(sp);
                
            }
        }
        public static bool Compare(string propName, StyleInfo si1, StyleInfo si2)
        {
            PropertyInfo pi = typeof(StyleInfo).GetProperty(propName);
            return Compare(pi, si1, si2);
        }
        public static bool Compare(PropertyInfo pi, StyleInfo si1, StyleInfo si2)
        {
            object o = pi.GetValue(si1, null);
            object o1 = pi.GetValue(si2, null);

            return Compare(o, o1);
           
        }
        /// <summary>
        /// Two nulls are equal and one null is not; otherwise the first value's Equals decides.
        /// </summary>
        public static  bool Compare(object o, object o1)
        {
             return o == null && o1 == null || (o != null && o1 != null && o.Equals(o1));
        }
        /// <summary>
        /// All eight flags, IsSharedCellType included, must match before the style contents are
        /// compared.
        /// </summary>
        internal bool Equals(SharedStyleInfo b)
        {
            if(b==null) return false;
            if ( IsSharedBackColor!= b.IsSharedBackColor
                || IsSharedForeColor!= b.IsSharedForeColor
                || IsSharedFont!= b.IsSharedFont
                || !IsSharedCellType.Equals(b.IsSharedCellType)
                || !IsSharedBorder.Equals(b.IsSharedBorder)
                || IsSharedHorizontalAlignment != b.IsSharedHorizontalAlignment
                || IsSharedVerticalAlignment != b.IsSharedVerticalAlignment
                || IsSharedLocked != b.IsSharedLocked) 
            {
                return false;
            }
            return Equals(this, b);
        }
        /// <summary>
        /// The set-or-unset state of eighteen properties must match first. Values are then compared
        /// only for properties set on a, and for thirteen of them. TabStop, NoteIndicatorColor,
        /// NoteIndicatorSize, VisualStyle and TextIndent therefore count only by whether they are
        /// set.
        /// </summary>
        internal static bool Equals(StyleInfo a, StyleInfo b)
        {
            if (b == null && a == null) return true ;
            if (b == null || a == null) return false ;
            bool bbc = a.IsBackColorSet();
            bool bfc = a.IsForeColorSet();
            bool bha = a.IsHorizontalAlignmentSet();
            bool bva = a.IsVerticalAlignmentSet();
            bool bft = a.IsFontSet();
            bool bbo = a.IsBorderSet();
            bool bce = a.IsEditorSet();
            bool bcr = a.IsRendererSet();
            bool bcf = a.IsFormatterSet();
            bool blo = a.IsLockedSet();
            bool bp = a.IsParentSet();
            bool bns = a.IsNoteStyleSet();
            bool bcf1 = a.IsCanFocusSet();
            bool bts = a.IsTabStopSet();
            bool bnic = a.IsNoteIndicatorColorSet();
            bool bnis = a.IsNoteIndicatorSizeSet();
            bool bvs = a.IsVisualStyleSet();
            bool bti = a.IsTextIndentSet();

            

            if (bp != b.IsParentSet() || bbc != b.IsBackColorSet()
                || bfc != b.IsForeColorSet() || bha != b.IsHorizontalAlignmentSet()
                || bva != b.IsVerticalAlignmentSet() || bft != b.IsFontSet()
                || bbo != b.IsBorderSet() || bce != b.IsEditorSet()
                || bcr != b.IsRendererSet() || bcf != b.IsFormatterSet()
                || bns != b.IsNoteStyleSet() || bcf1 != b.IsCanFocusSet()
                || bts != b.IsTabStopSet() || bnic != b.IsNoteIndicatorColorSet()
                || bnis != b.IsNoteIndicatorSizeSet() || bvs != b.IsVisualStyleSet()
                || bti != b.IsTextIndentSet() || blo != b.IsLockedSet())
            {
                return false;
            }

            // Font, Border, Editor, Renderer and Formatter use Equals on a's value; the other
            // properties use the != operator.
            if ((bp && a.Parent != b.Parent)
                || (bbc && a.BackColor != b.BackColor)
                || (bfc && a.ForeColor != b.ForeColor)
                || (bha && a.HorizontalAlignment != b.HorizontalAlignment)
                || (bva && a.VerticalAlignment != b.VerticalAlignment)
                || (bft && !a.Font.Equals(b.Font))
                || (bbo && !a.Border.Equals(b.Border))
                || (bce && !a.Editor.Equals(b.Editor))
                || (bcr && !a.Renderer.Equals(b.Renderer))
                || (bcf && !a.Formatter.Equals(b.Formatter))
                || (bns && a.NoteStyle != b.NoteStyle)
                || (bcf1 && a.CanFocus != b.CanFocus)
                || (blo && a.Locked!=b.Locked))
            {
                return false;
            }

            return true;
        }
    }
}
