/*
 * Keeps the named styles of a spreadsheet control in line with a skin's default style, and turns
 * style edits made in the UI into shared named styles. An edit goes from SetSelectedStyle to
 * SetCellsStyle, which wraps each selected range in an undoable SetSharedStyleAction. Performing
 * that action calls back into DoSetCellsStyle, which merges the shared properties into each cell's
 * direct style through SetCellStyle and names the result with GetNameForStyle, reusing an equal
 * named style or adding a new one. Reading goes the other way: GetCompositeStyle resolves each
 * property from cell, column, row, sheet default and skin, and GetCellsSharedStyle combines those
 * results over a selection. ReorganizeStyleModel folds duplicate named styles together and drops
 * unreferenced ones, while SetNamedStyles4Ace aligns loaded styles with the "Normal" style and the
 * private skin.
 */
#region using

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;
using System.Text.RegularExpressions;

using FarPoint.Win.Spread;
using FarPoint.Win.Spread.CellType;
using FarPoint.Win.Spread.Model;
using FarPoint.Win.Spread.UndoRedo;

using Lanralin;
using Lanralin.SpreadSheet;

using FPSpread = FarPoint.Win.Spread;

#endregion

namespace Solvelin.Ace.UI
{
    public class StyleHelper
    {
        /// <summary>
        /// Prefix of names made by CreateNewStyleName, which builds them as prefix, active sheet
        /// number (index + 1) and a counter, e.g. "ace-2-1" for the first free name while the sheet
        /// at index 1 is active.
        /// </summary>
        private const string AceNamePrefix = "ace";
        private readonly string ExcelNormalNamedStyle = "Normal";
        /// <summary>
        /// The pattern has no anchors, so it matches any name that contains one of these forms
        /// anywhere, for example any name that contains "Normal". Such styles are skipped as
        /// duplicate candidates and are the only ones InitDefaultStyle4Ace aligns with "Normal".
        /// </summary>
        private readonly string ExcelDefaultNamedStylesRegex = @"(Normal|x-\d-\d|x-\d-0-Sheet\d+)"; // Excell builtin named styles

        private SpreadControl m_SpreadCtrl;

        /// <summary>
        /// The two cached StyleInfo objects are reused as scratch buffers by OrganizeCell,
        /// SetCellStyle, ResetSharedProps and SetPrevFormatter. Those methods must not be nested, or
        /// one will overwrite the other's buffer.
        /// </summary>
        private FPSpread.StyleInfo m_CachedStyle;
        /// <summary>
        /// Second scratch buffer: GetCompositeStyle fills it with a cell's direct properties while
        /// m_CachedStyle receives the inherited ones.
        /// </summary>
        private FPSpread.StyleInfo m_CachedStyle1;
        /// <summary>
        /// Created on first use by SetCellStyleForFormatter. Its CellType is overwritten on each
        /// call, so it never holds state between calls.
        /// </summary>
        private SharedStyleInfo m_CachedSharedStyle;

        /// <summary>
        /// Reflected StyleInfo properties keyed by SheetStyleProperty.ToString(). A name with no
        /// matching property is not stored, so it is looked up again every time.
        /// </summary>
        private Dictionary<string, PropertyInfo> m_StyleInfoPropsInfo = new Dictionary<string, PropertyInfo>();
        /// <summary>
        /// The most recent style added by GetNameForStyle. It is reused only while the collection's
        /// Find still returns this exact instance.
        /// </summary>
        private FPSpread.NamedStyle m_LastNamedStyle;
        /// <summary>
        /// Exists only while GetCellsSharedStyle runs. The indices are offset by one so that row or
        /// column -1 (the column, row and sheet defaults) maps to index 0. Each slot holds false
        /// for an empty direct style or the fetched StyleInfo.
        /// </summary>
        private object[,] m_CacheCells;

        /// <summary>
        /// SetKnownProps rebuilds the static m_KnownProps on every construction, so the list is
        /// shared by and replaced for all instances.
        /// </summary>
        public StyleHelper(SpreadControl spread)
        {
            m_SpreadCtrl = spread;
            SetKnownProps();

            m_CachedStyle = new FPSpread.StyleInfo();
            m_CachedStyle1 = new FPSpread.StyleInfo();
        }

        private FpSpread FpSpread { get { return m_SpreadCtrl.FpSpread; } }

        /// <summary>
        /// Clears the control's named style collection and swaps in fresh scratch buffers.
        /// m_LastNamedStyle and m_Formatter2StyleName are left as they are, but both are used only
        /// after a Find identity check, so entries for cleared styles are ignored.
        /// </summary>
        public void Reset()
        {
            m_CachedStyle = new FPSpread.StyleInfo();
            m_CachedStyle1 = new FPSpread.StyleInfo();
            FPSpread.NamedStyleCollection styles = FpSpread.NamedStyles;
            if (styles != null)
            {
                styles.Clear();
            }
        }

        // StyleInfo known properties
        static List<SheetStyleProperty> m_DefaultPropsToSet;
        /// <summary>
        /// Every SheetStyleProperty constant, found by reflection in SetKnownProps.
        /// GetCompositeStyle, CopyPropsIfShared and ResetPropsIfShared walk it in this order.
        /// m_DefaultPropsToSet holds the six properties filled from the skin default.
        /// </summary>
        static List<SheetStyleProperty> m_KnownProps;

        /// <summary>
        /// The setter replaces the list for every instance, changing which properties composite
        /// lookups and shared copies consider.
        /// </summary>
        public static List<SheetStyleProperty> KnownProps
        {
            get { return m_KnownProps; }
            set { m_KnownProps = value; }
        }

        public SheetView ActiveSheet { get { return FpSpread.ActiveSheet; } }

        /// <summary>
        /// Null when the active sheet's style model is not a DefaultSheetStyleModel. Callers in
        /// this class dereference it without a check.
        /// </summary>
        public DefaultSheetStyleModel ActiveSheetStyleModel { get { return FpSpread.ActiveSheet.Models.Style as DefaultSheetStyleModel; } }

        #region load
        public void AfterReload()
        {
            // Loaded named styles are normalised against "Normal" and the private skin before use.
            SetNamedStyles4Ace();
        }

        public void ClearTrash()
        {
            Logger.WriteVerbose("Spread StyleHlper clear trash");
            // The returned message is not used here.
            ReorganizeStyleModel();
        }

        /// <summary>
        /// For each sheet, OrganizeCell visits the sheet default (-1,-1), every row default, every
        /// column default and then each non-empty cell. Each visit renames duplicates and records
        /// the name as used. Names that no direct style refers to are then removed from the
        /// control's collection. Only direct names count, so a style referred to by no sheet, row,
        /// column or cell is removed whatever its name.
        /// </summary>
        private string ReorganizeStyleModel()
        {
            if (FpSpread.NamedStyles == null && FpSpread.NamedStyles.Count == 0)
            {
                return null;
            }

            // Null when there are fewer than two styles or no duplicates; OrganizeCell accepts a
            // null map.
            Dictionary<string, string> duplicateStyle = GetDuplicateStyleMap();
            Dictionary<string, bool> usedStyle = new Dictionary<string, bool>();

            // The buffer is cleared once here because OrganizeCell reads each direct style into
            // it.
            m_CachedStyle.Reset();
            foreach (object o in FpSpread.Sheets)
            {
                var styleModel = (o as SheetView).Models.Style as FPSpread.Model.DefaultSheetStyleModel;
                if (styleModel != null)
                {
                    // A sheet whose own collection size differs from the control's is pointed at
                    // the control's collection, so the names written below resolve against the
                    // same set that is pruned afterwards.
                    if (FpSpread.NamedStyles.Count != styleModel.NamedStyles.Count)
                    {
                        Logger.WriteError("Spread NamedStyle no {0}!= Sheet NamedStyle no {1}!!!. Try to fix problem...",
                            styleModel.NamedStyles.Count, FpSpread.NamedStyles.Count);
                        styleModel.NamedStyles = FpSpread.NamedStyles;
                    }

                    OrganizeCell(styleModel, -1, -1, duplicateStyle, usedStyle);

                    for (int i = 0; i < styleModel.NonEmptyRowCount; i++)
                    {
                        OrganizeCell(styleModel, i, -1, duplicateStyle, usedStyle);
                    }

                    for (int j = 0; j < styleModel.NonEmptyColumnCount; j++)
                    {
                        OrganizeCell(styleModel, -1, j, duplicateStyle, usedStyle);
                    }

                    int i1 = -1;
                    // NextNonEmptyRow(-1) yields the first non-empty row and -1 ends the walk. The
                    // same holds for the column walk inside each row.
                    while ((i1 = styleModel.NextNonEmptyRow(i1)) != -1)
                    {
                        var j1 = -1;
                        while ((j1 = styleModel.NextNonEmptyColumnInRow(i1, j1)) != -1)
                        {
                            OrganizeCell(styleModel, i1, j1, duplicateStyle, usedStyle);
                        }
                    }
                }
            }

            // The names are copied to an array first, so that removing from the collection does
            // not disturb the enumeration.
            var unusedNames = new NamedStyle[FpSpread.NamedStyles.Count];
            FpSpread.NamedStyles.CopyTo(unusedNames, 0);
            
            string msg = null;
            foreach (NamedStyle namedStyle in unusedNames)
            {
                if(!usedStyle.ContainsKey(namedStyle.Name))
                {
                    Logger.WriteVerbose("Spread-Stylehlper-OrganizeCell- removed unused named style name={0}", namedStyle.Name);
                    FpSpread.NamedStyles.Remove(namedStyle);
                }
            }
            return msg;
        }

        /// <summary>
        /// Walks the styles from last to first and maps each one to the lowest-index earlier style
        /// that SharedStyleInfo.Equals calls equal. Example: with [A, B, C] where C equals A, C
        /// maps to A. Styles that are already a replacement target are skipped, and targets always
        /// sit below the key being scanned. As a result no replacement name is itself a key, so
        /// OrganizeCell needs a single lookup. The lowest index wins, just as in GetNameForStyle's
        /// scan.
        /// </summary>
        private Dictionary<string, string> GetDuplicateStyleMap()
        {
            FPSpread.NamedStyleCollection styles = FpSpread.NamedStyles;
            if (styles == null || styles.Count <= 1) { return null; }

            Dictionary<string, string> namesMaps = null;

            for (int i = styles.Count - 1; i >= 0; i--)
            {
                NamedStyle nameStyle = styles[i];
                if (namesMaps != null)
                {
                    bool needRework = false;
                    //reload from excel
                    foreach (string s in namesMaps.Values)
                    {
                        if (nameStyle.Name == s)
                        {
                            needRework = true;
                            break;
                        }
                    }
                    if (needRework) { continue; }
                }
                // Styles whose names match the Excel built-in pattern are never mapped away,
                // though another style may still be mapped onto them.
                if (Regex.IsMatch(nameStyle.Name, ExcelDefaultNamedStylesRegex)) { continue; }

                for (int j = 0; j < i; j++)
                {
                    NamedStyle nameStyle1 = styles[j];
                    if (SharedStyleInfo.Equals(nameStyle, nameStyle1))
                    {
                        if (namesMaps == null)
                        {
                            namesMaps = new Dictionary<string, string>();
                        }
                        namesMaps.Add(nameStyle.Name, nameStyle1.Name);
                        Logger.WriteVerbose("Spread-StyleHelper-GetDuplicateStyleMap- found {0} will replaced by {1}", nameStyle.Name, nameStyle1.Name);
                        break;
                    }
                }
            }

            return namesMaps;
        }

        /// <summary>
        /// Gives each direct style a name that exists in the collection and marks that name as
        /// used. An unnamed but non-empty direct style is turned into a named one through
        /// GetNameForStyle. A name that the duplicate map lists is replaced by its target.
        /// </summary>
        private void OrganizeCell(DefaultSheetStyleModel styleModel, int row, int col, Dictionary<string, string> namesMaps, Dictionary<string, bool> usedStyle)
        {
            string name = styleModel.GetDirectName(row, col);
            if (string.IsNullOrEmpty(name))
            {   
                // GetDirectInfo fills and returns the shared scratch buffer, so the value is only
                // valid until the next call that uses m_CachedStyle.
                m_CachedStyle = styleModel.GetDirectInfo(row, col, m_CachedStyle);
                // Button cells keep their unnamed direct style and are not marked as using any
                // name.
                if(m_CachedStyle==null || m_CachedStyle.IsEmpty || m_CachedStyle.CellType is ButtonCellType)
                {
                    return;
                }
                name = GetNameForStyle(m_CachedStyle);

                // An empty name means the style was empty, so nothing is assigned and nothing is
                // marked.
                if (string.IsNullOrEmpty(name)) { return; }
                SetStyleName(styleModel, row, col, name);
                Logger.WriteVerbose("Spread-Stylehlper-OrganizeCell-{0},{1} style name={2}", row, col, name);
            }
            else if (namesMaps != null && namesMaps.ContainsKey(name))
            {
                name = namesMaps[name];
                SetStyleName(styleModel, row, col, name);
                Logger.WriteVerbose("Spread-Stylehlper-OrganizeCell-{0},{1} style name={2}", row, col, name);
            }
            if (!usedStyle.ContainsKey(name))
            {
                usedStyle.Add(name, true);
            }
        }
        #endregion

        public void SetNamedStyles4Ace()
        {
            // Any exception is logged and swallowed, which leaves the later steps undone.
            try
            {
                // "Normal" is processed last. InitDefaultStyle4Ace called with Normal as both
                // arguments resets every set default property of it, and the other styles must be
                // compared against Normal's values before that happens.
                NamedStyle normalNs = FpSpread.NamedStyles.Find(ExcelNormalNamedStyle);
                foreach (NamedStyle ns in FpSpread.NamedStyles)
                {
                    if (normalNs != null && ns == normalNs) { continue; }
                    InitDefaultStyle4Ace(ns, normalNs);
                }

                if (normalNs != null)
                {
                    InitDefaultStyle4Ace(normalNs, normalNs);

                    FixControlsDefaultStyle(normalNs);
                }

                // Properties equal to the current skin default are cleared before
                // UpdateSpreadPrivateSkin changes that default to the control's own colors and
                // font. The remaining empty properties are then filled from the new default for
                // display.
                ResetPropsEqualToDefaultStyle();
                UpdateSpreadPrivateSkin();
                ApplyDefaultStyleToEmptyProps();
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex, "Failed on SetDefaultStyles");
            }
        }

        /// <summary>
        /// On the active sheet, finds combo box, button and check box cells whose resolved fore
        /// color equals Normal's or is the WindowText system color. It clears that fore color and
        /// reapplies the style through DoSetCellsStyle, so these controls fall back to the skin
        /// color. Cell (0,0) is always examined; after that the walk jumps with NextNonEmptyRow and
        /// NextNonEmptyColumnInRow, stopping on -1 or past the non-empty counts.
        /// </summary>
        private void FixControlsDefaultStyle(NamedStyle NormalNameStyle)
        {
            if (NormalNameStyle == null || ActiveSheet == null) { return; }

            int r = ActiveSheetStyleModel.NonEmptyRowCount;
            int c = ActiveSheetStyleModel.NonEmptyColumnCount;

            int i = 0;
            while (i < r)
            {
                int j = 0;
                while (j < c)
                {
                    Cell cell = FpSpread.ActiveSheet.Cells[i, j];
                    if (cell.CellType is ComboBoxCellType ||
                        cell.CellType is ButtonCellType ||
                        cell.CellType is CheckBoxCellType)
                    {
                        // GetCompositeStyle returns a new object, so resetting its fore color does
                        // not touch the scratch buffers.
                        var cellStyle = GetCompositeStyle(i, j);
                        if (cellStyle != null)
                        {
                            if ((cellStyle.IsForeColorSet() && cellStyle.ForeColor.Equals(NormalNameStyle.ForeColor)) ||
                                cellStyle.ForeColor.Name == "WindowText")
                            {
                                cellStyle.ResetForeColor();
                                CellRange cr = new CellRange(i, j, 1, 1);
                                // prop is null, so every property that the composite marks as
                                // shared is merged into the cell.
                                DoSetCellsStyle(cr, cellStyle, null);
                            }
                        }
                    }

                    j = ActiveSheetStyleModel.NextNonEmptyColumnInRow(i, j);
                    if (j < 0 || j > c) { break; }
                }

                i = ActiveSheetStyleModel.NextNonEmptyRow(i);
                if (i < 0 || i > r) { break; }
            }
        }

        #region remove

        /// <summary>
        /// Clears the direct style name of every cell in the range. Any exception stops the loop
        /// silently, and the cells before it stay cleared.
        /// </summary>
        public void RemoveCellsStyles(CellRange cells)
        {
            try
            {
                int rEnd = cells.Row + cells.RowCount;
                int cEnd = cells.Column + cells.ColumnCount;

                for (int i = cells.Row; i < rEnd; i++)
                {
                    for (int j = cells.Column; j < cEnd; j++)
                    {

                        ActiveSheet.Cells[i, j].StyleName = string.Empty;
                    }
                }
            }
            catch { }
        }
        #endregion

        /// <summary>
        /// Created once, by the first ApplyPrivateSkin. m_DefaultSkin is the skin that was active
        /// at that moment, and until then ApplyDefaultSkin does nothing.
        /// </summary>
        private SpreadSkin m_PrivateSkin;
        private SpreadSkin m_DefaultSkin;

        #region skins
        /// <summary>
        /// Copies the base skin and gives it an empty default named style, a name built from this
        /// helper's hash code, and the control's focus renderer.
        /// </summary>
        private SpreadSkin CreateSpreadSkin(SpreadSkin baseSkin)
        {
            SpreadSkin spreadSkin = new SpreadSkin(baseSkin);
            StyleInfo styleInfo = new StyleInfo();
            CreateNewStyleName();
            spreadSkin.DefaultStyle = new NamedStyle("MyDataAreaDefault", null, styleInfo);

            spreadSkin.Name = "Skin" + GetHashCode();
            spreadSkin.FocusRenderer = FpSpread.FocusRenderer;
            return spreadSkin;
        }

        /// <summary>
        /// Apply the default skin.
        /// Note: this does NOT set the Default NamedStyle.
        /// </summary>
        public void ApplyDefaultSkin(bool pairBackForeColor = false)
        {
            if (m_DefaultSkin == null)
            {
                return;
            }
            // Runs before the switch because it compares against the default of the skin still in
            // force, normally the private one.
            ResetPropsEqualToDefaultStyle(pairBackForeColor);
            m_DefaultSkin.Apply(FpSpread);
        }

        public void ApplyPrivateSkin()
        {
            // On first use, the control's current skin is kept as the default and the private skin
            // is built from it.
            if (m_PrivateSkin == null)
            {
                m_DefaultSkin = FpSpread.Skin;
                m_PrivateSkin = CreateSpreadSkin(FpSpread.Skin);
            }
            m_PrivateSkin.Apply(FpSpread);
        }

        /// <summary>
        /// Only names starting with "ace-" or "x-" and a number, such as "ace-1-3" or "x-1-0", are
        /// filled, so "Normal" keeps its unset properties.
        /// </summary>
        public void ApplyDefaultStyleToEmptyProps()
        {
            StyleInfo defStyle = FpSpread.Skin.DefaultStyle;
            foreach (NamedStyle ns in FpSpread.NamedStyles)
            {
                if (!Regex.IsMatch(ns.Name, @"^(ace|x)-\d+"))
                {
                    continue;
                }
                ApplyDefaultStyleToEmptyProps(ns, defStyle);
            }
        }

        /// <summary>
        /// For each of the six default properties that ns does not set, the skin default's value is
        /// assigned to ns.
        /// </summary>
        private void ApplyDefaultStyleToEmptyProps(StyleInfo ns, StyleInfo defStyle)
        {
            if (ns == null) { return; }
            foreach (SheetStyleProperty prop in m_DefaultPropsToSet)
            {
                if (ns.IsPropertySet(prop)) { continue; }
                ApplyDefaultStyleToEmptyProps(ns, defStyle, prop);
            }
        }

        /// <summary>
        /// Relies on the SheetStyleProperty text equalling a StyleInfo property name, e.g.
        /// BackColor maps to StyleInfo.BackColor. Returns null when no property has that name.
        /// </summary>
        private PropertyInfo GetPropertyInfo(SheetStyleProperty prop)
        {
            if (prop == null) { return null; }
            var  name = prop.ToString();
            PropertyInfo propInfo;
            if (!m_StyleInfoPropsInfo.TryGetValue(name, out propInfo))
            {
                propInfo = typeof(StyleInfo).GetProperty(name);
                if (propInfo != null)
                {
                    m_StyleInfoPropsInfo[name] = propInfo;
                }
            }
            return propInfo;
        }

        /// <summary>
        /// If prop of ns(StyleInfo) not set, GUI will use prop of defStyle
        /// to display.
        /// This is just display, will not save to file.
        /// </summary>
        private void ApplyDefaultStyleToEmptyProps(
            StyleInfo ns /* NamedStyle to be applied */, 
            StyleInfo defStyle /* Default StyleInfo */, 
            SheetStyleProperty prop /* Property to applied */)
        {
            // Nothing happens for a null ns or a property without a reflected counterpart.
            if (ns == null) { return; }

            var propInfo = GetPropertyInfo(prop);
            if (propInfo == null) { return; }

            // The default's value is copied whether or not defStyle itself has the property set.
            var val = propInfo.GetValue(defStyle, null);
            propInfo.SetValue(ns, val, null);
        }

        private void ApplyDefaultStyleToEmptyProps(StyleInfo ns, SheetStyleProperty prop)
        {
            // Uses the default style of whichever skin is active at call time.
            ApplyDefaultStyleToEmptyProps(ns, FpSpread.Skin.DefaultStyle, prop);
        }

        /// <summary>
        /// reset namedstyles' prop to unset if equal any prop of default style
        /// </summary>
        public void ResetPropsEqualToDefaultStyle(bool pairBackForeColor = false)
        {
            // Read once. Every comparison below is against the active skin's default style as it
            // stands now.
            StyleInfo defStyle = FpSpread.Skin.DefaultStyle;
            
            foreach (NamedStyle ns in FpSpread.NamedStyles)
            {
                bool doForeColor = true;
                // With pairing requested, a style that sets its own back color different from the
                // default gets its fore color pinned: it is set to the default's fore color if
                // unset, and both colors are kept out of the reset. Example: default white on
                // black, style back yellow with no fore color, so fore becomes black and yellow
                // stays. This runs before the name filter, so it applies to every named style.
                if (pairBackForeColor && ns.IsBackColorSet() && ns.BackColor != defStyle.BackColor)
                {
                    if(!ns.IsForeColorSet()) { ns.ForeColor = defStyle.ForeColor; }
                    doForeColor = false;
                }

                // Only "ace-" and "x-" numbered styles are reduced to their differences from the
                // default.
                if (!Regex.IsMatch(ns.Name, @"^(ace|x)-\d+"))
                {   
                    continue;
                }

                // A property is cleared only when it is set, has a reflected property, has a
                // non-null default value, and equals that default. Otherwise it is left as it is.
                foreach (SheetStyleProperty prop in m_DefaultPropsToSet)
                {
                    if (!doForeColor && (prop == SheetStyleProperty.BackColor || prop == SheetStyleProperty.ForeColor))
                    {
                        continue;
                    }
                    if(!ns.IsPropertySet(prop))
                    {
                        continue;
                    }
                    var propInfo = GetPropertyInfo(prop);
                    if(propInfo == null)
                    {
                        continue;
                    }
                    var defVal = propInfo.GetValue(defStyle, null);
                    if (defVal == null) { continue; }
                    if(!defVal.Equals(propInfo.GetValue(ns, null))) { continue; }
                    
                    ns.ResetProperty(prop);
                }
                
            }
        }

        /// <summary>
        /// Switches to the private skin if another one is active. It then overwrites that skin's
        /// default style with the host control's back color, fore color and font, locks it, and
        /// gives it a generic cell type. Refresh repaints the control with the new default.
        /// </summary>
        private void UpdateSpreadPrivateSkin()
        {
            if (!ReferenceEquals(FpSpread.Skin, m_PrivateSkin))
            {
                ApplyPrivateSkin();
            }

            FpSpread.Skin.DefaultStyle.BackColor = m_SpreadCtrl.BackColor;
            FpSpread.Skin.DefaultStyle.ForeColor = m_SpreadCtrl.ForeColor;
            FpSpread.Skin.DefaultStyle.Font = m_SpreadCtrl.Font;
            FpSpread.Skin.DefaultStyle.Locked = true;
            FpSpread.Skin.DefaultStyle.CellType = new GenericCellType();
            FpSpread.Refresh();
        }
        #endregion

        #region ace format cells
        /// <summary>
        /// Any editable cell type that is not yet a GenericCellType is replaced by a
        /// GenericCellType built from it. Then, only for built-in Excel names and when "Normal"
        /// exists, each default property equal to Normal's value is cleared so that it inherits.
        /// Example: "x-1-0-Sheet1" with BackColor white, the same as Normal, loses its BackColor.
        /// </summary>
        private void InitDefaultStyle4Ace(FPSpread.NamedStyle ns, FPSpread.NamedStyle normalNs)
        {
            if (ns.IsCellTypeSet() && !(ns.CellType is GenericCellType) &&
                ns.CellType is EditBaseCellType)
            {
                EditBaseCellType ect = ns.CellType as EditBaseCellType;
                ns.CellType = new GenericCellType(ect);
                Logger.WriteVerbose("FRSpread change cell type from {0} to {1}", 
                    ect, ns.CellType);
            }

            // Styles with other names keep every property, and so does everything when there is no
            // "Normal" style.
            if (normalNs == null || !Regex.IsMatch(ns.Name, ExcelDefaultNamedStylesRegex)) { return; }

            string resetProps = "";
            foreach (SheetStyleProperty prop in m_DefaultPropsToSet)
            {
                PropertyInfo pi = GetPropertyInfo(prop);
                if (pi == null) { continue; }
                if (!ns.IsPropertySet(prop)) { continue; }

                var nsVal = pi.GetValue(ns, null);
                if (nsVal == null) { continue; }
                if(!nsVal.Equals(pi.GetValue(normalNs, null))) { continue; }

                ns.ResetProperty(prop);
                resetProps += pi.Name + ",";
            }

            if (resetProps != "")
            {
                // The trailing comma is removed from the list before it is logged.
                Logger.WriteVerbose("FRSpread namedstyle {0} rest {1}", ns.Name, resetProps.Remove(resetProps.Length - 1));
            }
        }

        #endregion

        #region exce format cells
        public NamedStyle[] SetNamedStyles4Excel()
        {
            try
            {
                // Only the skin default is reset. Both paths return null.
                FpSpread.Skin.DefaultStyle.Reset();
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex, "Failed on SetNamedStyles4Excel");
            }
            return null;
        }
        #endregion

        #region Common format cell method

        /// <summary>
        /// Format string to the named style produced for a bare cell, filled by
        /// SetCellStyleForFormatter.
        /// </summary>
        private Dictionary<string, NamedStyle> m_Formatter2StyleName;

        /// <summary>
        /// Formats are memoised per format string for cells with no style of their own, while the
        /// remembered named style is still in the collection; a cell with its own style is styled
        /// afresh, and a failure is not remembered. The key ignores dataType, so the first type
        /// registered for a format wins.
        /// </summary>
        internal bool SetCellStyleForFormatter(Cell cell, Type dataType, string format)
        {
            if (format == null) { return false; }

            if (cell == null)
            {
                throw new AceException("Cell cannot be null");
            }

            if (m_Formatter2StyleName == null) { m_Formatter2StyleName = new Dictionary<string, NamedStyle>(); }

            // A cell is bare when its direct style is empty. For such a cell the result depends
            // only on the cell type, so one name fits every bare cell with the same format.
            bool bare = ActiveSheetStyleModel.GetDirectInfo(cell.Row.Index, cell.Column.Index, null).IsEmpty;
            NamedStyle ns;
            // The Find identity check drops entries whose style was removed or replaced with one
            // of the same name, for example by ReorganizeStyleModel or Reset.
            if (bare && m_Formatter2StyleName.TryGetValue(format, out ns) && FpSpread.NamedStyles.Find(ns.Name) == ns)
            {
                SetStyleName(cell.Row.Index, cell.Column.Index, ns.Name);
                return true;
            }

            GenericCellType cellType = new GenericCellType(dataType, format);
            if (m_CachedSharedStyle == null) { m_CachedSharedStyle = new SharedStyleInfo(); }
            m_CachedSharedStyle.SetProperty(FPSpread.SheetStyleProperty.CellType, cellType);
            // Only the CellType property is merged. SetCellStyle returns null for a button cell or
            // when CopyPropIfShared reports no change, and that counts as failure here.
            string styleName = SetCellStyle(cell.Row.Index, cell.Column.Index, m_CachedSharedStyle, FPSpread.SheetStyleProperty.CellType);
            // Styled cells are not remembered, because their resulting name also carries their
            // other direct properties.
            if (bare && styleName != null) { m_Formatter2StyleName[format] = FpSpread.NamedStyles.Find(styleName); }

            return styleName != null;
        }

        internal SharedStyleInfo GetSelectedSharedStyle()
        {
            SharedStyleInfo si;
            // The span state is discarded.
            GetSelectedSharedStyle(out si);
            return si;
        }

        /// <summary>
        /// Get styles of selected cells
        /// </summary>
        /// <param name="style">return</param>
        /// <returns>
        /// -1 if different cell is spanned
        /// 0 if cell is not spanned
        /// 1 if cell is spanned
        /// </returns>
        internal int GetSelectedSharedStyle(out SharedStyleInfo style)
        {
            var cellRanges = m_SpreadCtrl.GetSelectedCells(true);
            // Computed first so every return path below reports it.
            var spanState = IsCellsSpan(cellRanges);
            // With no selected ranges, the active cell's resolved style is used.
            if (cellRanges == null && ActiveSheet.ActiveCell != null)
            {
                style = GetCompositeStyle(ActiveSheet.ActiveRowIndex, ActiveSheet.ActiveColumnIndex);
                return spanState;
            }

            // A single cell is resolved directly, without building the cell cache that
            // GetCellsSharedStyle allocates.
            if (cellRanges.Length == 1 && cellRanges[0].RowCount == 1 && cellRanges[0].ColumnCount == 1)
            {
                style = GetCompositeStyle(cellRanges[0].Row, cellRanges[0].Column);
                return spanState;
            }
            style = GetCellsSharedStyle(cellRanges);
            return spanState;
        }

        /// <summary>
        /// Starts from the resolved style of the first non-button cell and folds each later cell in
        /// with SetIsSharedIfEqual. Returns null when every cell is a button or there are no cells.
        /// The cache lets each direct style be fetched once per call, although every cell also
        /// consults its column, its row and the sheet default. It is dropped afterwards so that
        /// single lookups read the model directly.
        /// </summary>
        internal SharedStyleInfo GetCellsSharedStyle(CellRange[] cellsArray)
        {
            // One extra row and column hold the -1 level at index 0.
            m_CacheCells = new object[ActiveSheet.Rows.Count + 1, ActiveSheet.Columns.Count + 1];
            SharedStyleInfo theSharedStyle = null;
            foreach (CellRange cr in cellsArray)
            {
                for (int i = 0; i < cr.RowCount; i++)
                {
                    for (int j = 0; j < cr.ColumnCount; j++)
                    {
                        // Consider -1 cell
                        int r = i + cr.Row;
                        int c = j + cr.Column;

                        SharedStyleInfo compositeStyle = GetCompositeStyle(r, c);

                        if(compositeStyle!=null && compositeStyle.CellType is ButtonCellType)
                        {
                            continue;
                        }

                        if (theSharedStyle == null)
                        {
                            // The first composite becomes the result object itself and is then
                            // changed in place by the later comparisons.
                            theSharedStyle = compositeStyle;
                        }
                        else
                        {
                            theSharedStyle.SetIsSharedIfEqual(compositeStyle);
                        }
                    }
                }
            }
            m_CacheCells = null;

            return theSharedStyle;
        }

        public SharedStyleInfo GetCompositeStyle(FPSpread.Model.CellRange cellRange)
        {
            return GetCompositeStyle(cellRange.Row, cellRange.Column);
        }
        
        public SharedStyleInfo GetCompositeStyle(int row, int col)
        {
            // A new object per call, so callers may change the result freely.
            SharedStyleInfo s = new SharedStyleInfo(true);
            GetCompositeStyle(row, col, s, null);
            return s;
            
        }

        /// <summary>
        /// With direct null, each known property comes from the cell, else the column default, else
        /// the row default, else the sheet default. The column wins over the row: with column 2
        /// yellow and row 5 blue, cell (5,2) resolves to yellow. Colors and font missing at every
        /// level stay unset here, and any other missing property is copied from the skin. With a
        /// direct buffer, the cell's own values go into direct while composite receives only the
        /// inherited values, including skin values for every property. SetCellStyle compares
        /// against these.
        /// </summary>
        private void GetCompositeStyle(int row, int col, StyleInfo composite, StyleInfo direct)
        {
            // Both buffers are cleared first, so nothing from a previous call survives.
            composite.Reset();
            StyleInfo dest = composite;
            if (direct != null)
            {
                direct.Reset();
                dest = direct;
            }

            foreach (SheetStyleProperty property in m_KnownProps)
            {
                // try 2d property first
                if (SetPropertyValue(property, row, col, dest) && direct==null)
                {
                    continue;
                }

                if (SetPropertyValue(property, -1, col, composite) ||
                    SetPropertyValue(property, row, -1, composite) ||
                    SetPropertyValue(property, -1, -1, composite))
                {
                    continue;
                }
                StyleInfo styleSkin = FpSpread.Skin.DefaultStyle;
                if (direct == null && property == SheetStyleProperty.BackColor)
                {
                    dest.ResetBackColor();
                }
                else if (direct == null && property == SheetStyleProperty.ForeColor)
                {
                    dest.ResetForeColor();
                }
                else if(direct == null && property == SheetStyleProperty.Font)
                {
                    dest.ResetFont();
                }
                else
                {
                    // Copy value of skin as base because sheet / rows / cols / cell are all empty
                    CopyProperty(property, styleSkin, composite);
                }
            }
            // The six default properties still unset in composite, including the colors and font
            // left unset above, are filled from the skin for display.
            ApplyDefaultStyleToEmptyProps(composite, FpSpread.Skin.DefaultStyle);
        }
        
        /// <summary>
        /// Copies prop from the direct style at (row, col) into dest and reports whether it was set
        /// there. With the cache active, each level is read once and empty levels are stored as
        /// false, so later lookups return at once.
        /// </summary>
        private bool SetPropertyValue(SheetStyleProperty prop, int row, int col, StyleInfo dest)
        {
            StyleInfo direct=null;
            if(m_CacheCells==null || m_CacheCells[row+1, col+1]==null)
            {
                direct = ActiveSheetStyleModel.GetDirectInfo(row, col, null);
                if (direct == null || direct.IsEmpty)
                {
                    if (m_CacheCells != null)
                    {
                        m_CacheCells[row + 1, col + 1] = false;
                    }
                    return false;
                }
                if (m_CacheCells != null)
                {
                    m_CacheCells[row + 1, col + 1] = direct;
                }
            }
            else
            {
                object cached = m_CacheCells[row + 1, col + 1];
                if (cached is bool)
                {
                    return false;
                }
                direct = cached as StyleInfo;
            }

            return CopyProperty(prop, direct, dest); 
        }

        /// <summary>
        /// Returns false for an empty source or an unset property. Unlike the other reflection
        /// users, a property with no reflected counterpart throws here. Otherwise the getter's
        /// value is assigned to dest through its setter.
        /// </summary>
        private bool CopyProperty(SheetStyleProperty prop, StyleInfo src, StyleInfo dest)
        {
            if (src.IsEmpty) { return false; }
            if (!src.IsPropertySet(prop)) { return false; }

            PropertyInfo pInfo = GetPropertyInfo(prop);
            if (pInfo == null)
            {
                throw new AceException("No Such property " + prop);
            }
            var v = pInfo.GetValue(src, null);
            pInfo.SetValue(dest, v, null);
            return true;
        }


        /// <summary>
        /// -1: two or more cell is check
        /// 0: cell is not span
        /// 1: cell is span
        /// </summary>
        /// <param name="cellRanges"></param>
        /// <returns></returns>
        private int IsCellsSpan(CellRange[] cellRanges)
        {
            // With no ranges, the result is 1 when the active cell spans more than one row or
            // column, else 0.
            if (cellRanges == null && ActiveSheet.ActiveCell != null)
            {
                return Convert.ToInt32(ActiveSheet.ActiveCell.ColumnSpan > 1 || ActiveSheet.ActiveCell.RowSpan > 1);
            }

            // More than one range counts as mixed.
            if(cellRanges.Length>1){return -1;}

            var cr = cellRanges[0];
            if (cr.RowCount == 1 && cr.ColumnCount == 1)
            {
                var cell = ActiveSheet.Cells[cr.Row, cr.Column];
                return Convert.ToInt32(cell.ColumnSpan > 1 || cell.RowSpan > 1);
            }

            // Ranges that start at a negative row or column, such as whole rows or columns, count
            // as mixed.
            if (cr.Column < 0 || cr.Row < 0) { return -1; }
            // The result is 1 when the span covering the range's top-left cell contains the whole
            // range. Example: a 2x2 span at (2,3) with a 2x2 selection at (2,3) gives 1, while a
            // 3x2 selection gives 0.
            var spanCell = ActiveSheet.GetSpanCell(cr.Row, cr.Column);
            if (spanCell == null) { return 0; }
            return Convert.ToInt32(spanCell.Contains(cr));
        }

        internal void SetSelectedStyle(StyleInfo styleInfo, int spanState)
        {
            // Nothing is done when there is neither a selection nor an active cell.
            if (ActiveSheet.SelectionCount == 0 && ActiveSheet.ActiveCell == null) { return; }
            if (styleInfo == null) { return; }

            var cellRanges = m_SpreadCtrl.GetSelectedCells(false, true);
            // A single range with -1 in all four fields is ignored entirely.
            if (cellRanges.Length == 1 && cellRanges[0].Column == -1 && cellRanges[0].ColumnCount == -1 &&
                cellRanges[0].Row == -1 && cellRanges[0].RowCount == -1) // excel has selected columns
            {
                return;
            }

            // A negative state means the span was mixed when read, so spans are left alone. Then
            // every property marked as shared is applied, with prop null.
            if (spanState >= 0)
            {
                SetCellsSpan(cellRanges, spanState > 0);
            }
            SetCellsStyle(cellRanges, styleInfo, null);
        }

        /// <summary>
        /// Recomputes the current state and acts only when it differs from the request and is not
        /// mixed. With several ranges the state is -1, so only cellRanges[0] ever matters.
        /// </summary>
        private void SetCellsSpan(FPSpread.Model.CellRange[] cellRanges, bool doSpan)
        {
            var spanState = IsCellsSpan(cellRanges);
            if (spanState < 0) { return; }

            // Relational operators bind before ==, so this compares "currently spanned" with
            // doSpan.
            if (spanState > 0 == doSpan) { return; }

            // Without ranges only the active cell can be un-spanned; a request to span does
            // nothing.
            if (cellRanges == null)
            {
                if (ActiveSheet.ActiveCell != null && !doSpan)
                {
                    ActiveSheet.RemoveSpanCell(ActiveSheet.ActiveRowIndex, ActiveSheet.ActiveColumnIndex);
                }
            }
            else
            {
                var cr = cellRanges[0];
                if (doSpan)
                {
                    ActiveSheet.AddSpanCell(cr.Row, cr.Column, cr.RowCount, cr.ColumnCount);
                }
                else
                {
                    ActiveSheet.RemoveSpanCell(cr.Row, cr.Column);
                }
            }
        }

        /// <summary>
        /// Changes one property: only prop is merged into each cell, and the other direct
        /// properties stay as they are.
        /// </summary>
        internal void SetSelectedStyle(SheetStyleProperty prop, object val)
        {
            if (ActiveSheet.SelectionCount == 0 && ActiveSheet.ActiveCell == null) { return; }

            SharedStyleInfo sharedStyle = new SharedStyleInfo();
            sharedStyle.SetProperty(prop, val);

            var cellRanges = m_SpreadCtrl.GetSelectedCells(false, true);
            SetCellsStyle(cellRanges, sharedStyle, prop);
        }

        /// <summary>
        /// A plain StyleInfo is wrapped as a SharedStyleInfo. The shared style's empty default
        /// properties are filled from the skin before the actions run. Automatic calculation is
        /// switched off while the actions run and then set back to its earlier value. Each range
        /// becomes its own undo action.
        /// </summary>
        private void SetCellsStyle(CellRange[] cellRanges, StyleInfo style, SheetStyleProperty prop)
        {
            SharedStyleInfo newSharedStyle = style as SharedStyleInfo;
            if (newSharedStyle == null)
            {
                newSharedStyle = new SharedStyleInfo(style);
            }

            ApplyDefaultStyleToEmptyProps(newSharedStyle, FpSpread.Skin.DefaultStyle);

            var autocal = ActiveSheet.AutoCalculation;
            ActiveSheet.AutoCalculation = false;
            foreach (var cr in cellRanges)
            {
                {
                    var acn = new SetSharedStyleAction(m_SpreadCtrl, cr, newSharedStyle, prop);
                    FpSpread.UndoManager.PerformUndoAction(acn);
                }          
            }
            ActiveSheet.AutoCalculation = autocal;
        }

        /// <summary>
        /// Shared colors set to Transparent are turned into Color.Empty. Negative counts make the
        /// end index 0, so a range such as Row=-1, RowCount=-1, Column=3, ColumnCount=1 visits only
        /// (-1,3), column 3's default, and then ResetDescendants clears the same properties beneath
        /// it.
        /// </summary>
        internal void DoSetCellsStyle(FPSpread.Model.CellRange cells, SharedStyleInfo newSharedStyle, FPSpread.SheetStyleProperty prop)
        {
            if (newSharedStyle.IsSharedBackColor && 
                newSharedStyle.IsBackColorSet() && newSharedStyle.BackColor == Color.Transparent)
            {
                newSharedStyle.BackColor = Color.Empty;
            }
            if (newSharedStyle.IsSharedForeColor && 
                newSharedStyle.IsForeColorSet() && newSharedStyle.ForeColor == Color.Transparent)
            {
                newSharedStyle.ForeColor = Color.Empty;
            }

            ApplyDefaultStyleToEmptyProps(newSharedStyle, FpSpread.Skin.DefaultStyle); // must after reset transparent

            int rEnd = cells.RowCount < 0 ? 0 : cells.Row + cells.RowCount;
            int cEnd = cells.ColumnCount < 0 ? 0 : cells.Column + cells.ColumnCount;

            for (int i = cells.Row; i < rEnd; i++)
            {
                for (int j = cells.Column; j < cEnd; j++)
                {
                    SetCellStyle(i, j, newSharedStyle, prop);

                    // After a row, column or sheet default changes, the same shared properties are
                    // cleared from the more specific levels so the new value shows through.
                    if(i < 0 || j < 0)
                    {
                        ResetDescendants(i, j, newSharedStyle, prop);
                    }
                }
            }
        }

        /// <summary>
        /// GetCompositeStyle leaves the inherited values in m_CachedStyle and the cell's direct
        /// values in m_CachedStyle1. Shared properties are merged into the direct buffer, and the
        /// result is named. Returns null, leaving the cell's name as it is, for a button cell or
        /// when nothing changed. Example: a shared blue back color on a cell whose direct back
        /// color is already blue gives null. A direct style emptied by the merge yields an empty
        /// name, which clears the cell's name.
        /// </summary>
        private string SetCellStyle(int row, int col, SharedStyleInfo newStyle, SheetStyleProperty prop)
        {
            GetCompositeStyle(row, col, m_CachedStyle, m_CachedStyle1);

            if (m_CachedStyle1 != null && m_CachedStyle1.CellType is ButtonCellType) { return null; }
            if (prop != null)
            {
                if (!CopyPropIfShared(prop, newStyle, m_CachedStyle, m_CachedStyle1)) { return null; }
            }
            else if(!CopyPropsIfShared(newStyle, m_CachedStyle, m_CachedStyle1)) { return null; }

            string name = GetNameForStyle(m_CachedStyle1);
            SetStyleName(row, col, name);
            return name;
        }

        /// <summary>
        /// Reset row -1 and col -1 and covered cells..,etc
        /// </summary>
        /// <param name="row"></param>
        /// <param name="col"></param>
        private void ResetDescendants(int row, int col, SharedStyleInfo sharedStyle, SheetStyleProperty prop)
        {
            // For the sheet default, shared properties are first cleared from every row and column
            // default.
            if (row < 0 && col < 0)
            {
                for (int i = 0; i < ActiveSheet.Rows.Count; i++)
                {
                    ResetSharedProps(i, -1, sharedStyle, prop);
                }
                for (int j = 0; j < ActiveSheet.Columns.Count; j++)
                {
                    ResetSharedProps(-1, j, sharedStyle, prop);
                }
            }

            // A start one below a real index lets NextNonEmpty land on that index itself. Example
            // (-1,3): every non-empty row, columns from 2 up to 3, so only column 3 is reset in
            // each row. A column that is empty in a row makes the next lookup jump past 3 and end
            // the row.
            int rStart = row < 0 ? -1 : row - 1;
            int cStart = col < 0 ? -1 : col-1;
            int rEnd = row < 0 ? ActiveSheetStyleModel.NonEmptyRowCount : row;
            int cEnd = col < 0 ? ActiveSheetStyleModel.NonEmptyColumnCount : col;

            int r = rStart;
            while (r < rEnd)
            {
                r = ActiveSheetStyleModel.NextNonEmptyRow(r);
                if (r < 0 || r > rEnd) { break; }
                int c = cStart;
                while (c < cEnd)
                {
                    c = ActiveSheetStyleModel.NextNonEmptyColumnInRow(r, c);
                    if (c < 0 || c > cEnd) { break; }
                    ResetSharedProps(r, c, sharedStyle, prop);
                }
            }
        }

        /// <summary>
        /// When every property is shared, the cell's name is cleared outright. Otherwise the direct
        /// style is read into m_CachedStyle1, the shared properties are removed from it, and the
        /// cell is renamed. It relies on GetDirectInfo filling the passed buffer; the return value
        /// is not used. The finally block fills sharedStyle's unset default properties from the
        /// skin on every exit, including the early returns.
        /// </summary>
        private void ResetSharedProps(int row, int col, SharedStyleInfo sharedStyle, SheetStyleProperty prop)
        {
            try
            {
                if (sharedStyle != null && sharedStyle.IsAllShared())
                {
                    SetStyleName(row, col, string.Empty);
                    return;
                }
                m_CachedStyle1.Reset();
                ActiveSheetStyleModel.GetDirectInfo(row, col, m_CachedStyle1);
                if (m_CachedStyle1 == null || m_CachedStyle1.IsEmpty) { return; }
                if (prop != null)
                {
                    if (!ResetPropIfShared(prop, sharedStyle, m_CachedStyle1)) { return; }
                }
                else if (!ResetPropsIfShared(sharedStyle, m_CachedStyle1)) { return; }

                SetStyleName(row, col, GetNameForStyle(m_CachedStyle1));
            }
            finally
            {
                ApplyDefaultStyleToEmptyProps(sharedStyle, FpSpread.Skin.DefaultStyle);
            }
        }

        /// <summary>
        /// The call comes before || rv so that every property is visited even after one has already
        /// changed. The same pattern is used in ResetPropsIfShared.
        /// </summary>
        private bool CopyPropsIfShared(SharedStyleInfo newStyle, StyleInfo parentStyle, StyleInfo directStyle)
        {
            bool rv = false;
            foreach (SheetStyleProperty knownProp in KnownProps)
            {
                rv = CopyPropIfShared(knownProp, newStyle, parentStyle, directStyle) || rv;
            }
            return rv;
        }

        /// <summary>
        /// Unshared properties are ignored. If the cell sets the property itself: an equal value
        /// means no change (false); a value equal to the inherited one clears the cell's own value
        /// and then copies the skin default's value for that property back in. In every other case,
        /// including a cell that does not set the property, the new value is written to the cell.
        /// </summary>
        private bool CopyPropIfShared(SheetStyleProperty prop, SharedStyleInfo newStyle, StyleInfo parentStyle, StyleInfo directStyle)
        {
            if (!newStyle.IsPropertyShared(prop)) { return false; }
            PropertyInfo pInfo = GetPropertyInfo(prop);
            
            var sv = pInfo.GetValue(newStyle, null);
            if (directStyle.IsPropertySet(prop))
            {
                var dv = pInfo.GetValue(directStyle, null);
                if (sv != null && dv != null && sv.Equals(dv))
                {
                    return false;
                }
                var pv = pInfo.GetValue(parentStyle, null);
                if (sv != null && pv != null && sv.Equals(pv))
                {
                    directStyle.ResetProperty(prop);
                    ApplyDefaultStyleToEmptyProps(directStyle, prop);
                    return true;
                }
            }

            pInfo.SetValue(directStyle, sv, null);
            return true;
        }

        private bool ResetPropsIfShared(SharedStyleInfo newStyle, StyleInfo destStyle)
        {
            bool rv = false;
            foreach (SheetStyleProperty knownProp in KnownProps)
            {
                rv = ResetPropIfShared(knownProp, newStyle, destStyle) || rv;
            }
            return rv;
        }

        private bool ResetPropIfShared(SheetStyleProperty prop, SharedStyleInfo newStyle, StyleInfo destStyle)
        {
            // Only properties that are both shared and set on the cell are cleared, and for those
            // the skin default's value is then copied back in.
            if (!newStyle.IsPropertyShared(prop)) { return false; }
            if (!destStyle.IsPropertySet(prop)) { return false; }

            destStyle.ResetProperty(prop);
            ApplyDefaultStyleToEmptyProps(destStyle, prop);
            return true;
        }
        #endregion

        #region Private method
        /// <summary>
        /// Returns null for a null style and an empty string for an empty style, which means "no
        /// style name". Otherwise returns the name of an equal existing named style, or adds a new
        /// one. The last added style, while still in the collection, is checked first as a shortcut.
        /// </summary>
        private string GetNameForStyle(StyleInfo newStyle)
        {
            if (newStyle == null) { return null; }
            if (newStyle.IsEmpty) { return string.Empty; }

            // Shortcut for the common case where consecutive cells receive the same style.
            if (SharedStyleInfo.Equals(newStyle, m_LastNamedStyle) && FpSpread.NamedStyles.Find(m_LastNamedStyle.Name) == m_LastNamedStyle) { return m_LastNamedStyle.Name; }

            // The first equal style wins, so among duplicates the lowest index is reused, the same
            // one GetDuplicateStyleMap keeps.
            for (int i = 0; i < FpSpread.NamedStyles.Count; i++)
            {
                NamedStyle ns = FpSpread.NamedStyles[i];
                if (SharedStyleInfo.Equals(ns, newStyle)) { return ns.Name; }
            }
            // Add a new styleInfo
            string name = CreateNewStyleName();
            m_LastNamedStyle = new NamedStyle(name, null, newStyle);
            FpSpread.NamedStyles.Add(m_LastNamedStyle);

            Logger.WriteVerbose("Spread -add new NamedStyle: {0}", name);

            return name;
        }

        /// <summary>
        /// Returns the first free counter for the active sheet. Example: with the sheet at index 0
        /// active and "ace-1-1" and "ace-1-2" taken, it returns "ace-1-3". The number comes from
        /// the active sheet even when ReorganizeStyleModel is naming another sheet's styles. Null
        /// only if every counter is taken.
        /// </summary>
        private string CreateNewStyleName()
        {
            var qualifiedName = string.Format("{0}-{1}-", AceNamePrefix, FpSpread.ActiveSheetIndex + 1);
            for (int i = 1; i < Int32.MaxValue; i++)
            {
                var name = qualifiedName + i;
                if (FpSpread.NamedStyles.Find(name) == null)
                {
                    return name;
                }
            }
            return null;
        }

        private bool SetStyleName(int row, int col, string styleName)
        {
            return SetStyleName(ActiveSheetStyleModel, row, col, styleName);
        }


        /// <summary>
        /// A null name means "leave unchanged" and returns false. An empty name clears the direct
        /// name by storing null.
        /// </summary>
        private bool SetStyleName(DefaultSheetStyleModel styleModel, int row, int col, string styleName)
        {
            if (styleName == null) { return false; }
            
            styleModel.SetDirectName(row, col, styleName == string.Empty ? null : styleName);
            return true;
        }

        #endregion

        #region Utility methods
        /// <summary>
        /// Takes a cloned snapshot of each sheet's style model for later use by SetPrevFormatter.
        /// The entry stays null for a sheet whose model is not a DefaultSheetStyleModel.
        /// </summary>
        public ISheetStyleModel[] GetStyleModels()
        {
            ISheetStyleModel[] styleModels = new ISheetStyleModel[FpSpread.Sheets.Count];
            for (int i = 0; i < FpSpread.Sheets.Count; i++)
            {
                DefaultSheetStyleModel styleModel = FpSpread.Sheets[i].Models.Style as DefaultSheetStyleModel;
                if (styleModel != null)
                {
                    styleModels[i] = SpreadControl.CloneObject(styleModel) as DefaultSheetStyleModel;
                }
            }
            return styleModels;
        }

        /// <summary>
        /// For every cell with a direct style both now and in the snapshot, where both cell types
        /// are GenericCellType with the same DataFmtType but different format strings, the
        /// snapshot's format string is assigned to the current cell type object. Nothing happens
        /// when the sheet counts differ. The first sheet with a non-default model ends the whole
        /// pass, so later sheets are skipped.
        /// </summary>
        public void SetPrevFormatter(ISheetStyleModel[] prevStyleModels)
        {
            if (FpSpread.Sheets.Count != prevStyleModels.Length) { return; }
            for (int j = 0; j < FpSpread.Sheets.Count; j++)
            {
                var curStyle = FpSpread.Sheets[j].Models.Style as DefaultSheetStyleModel;
                var prevStyle = prevStyleModels[j] as DefaultSheetStyleModel;
                if (curStyle == null || prevStyle == null) { return; }

                if (curStyle.IsEmpty())
                {
                    continue;
                }

                int i = -1;
                while ( (i = curStyle.NextNonEmptyRow(i)) != -1)
                {
                    int k = -1;
                    while ( (k = curStyle.NextNonEmptyColumnInRow(i, k)) != -1)
                    {
                        m_CachedStyle.Reset();
                        curStyle.GetDirectInfo(i, k, m_CachedStyle);
                        if (m_CachedStyle == null || m_CachedStyle.IsEmpty) { continue; }

                        m_CachedStyle1.Reset();
                        prevStyle.GetDirectInfo(i, k, m_CachedStyle1);
                        if (m_CachedStyle1 == null || m_CachedStyle1.IsEmpty) { continue; }

                        GenericCellType curCellType = m_CachedStyle.CellType as GenericCellType;
                        GenericCellType prevCellType = m_CachedStyle1.CellType as GenericCellType;

                        if (curCellType != null && prevCellType != null &&
                            curCellType.DataFmtType == prevCellType.DataFmtType && curCellType.FormatString != prevCellType.FormatString)
                        {
                            curCellType.FormatString = prevCellType.FormatString;
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Collects every public static field of SheetStyleProperty that holds an instance. The six
        /// default properties are added once per process, in this order, and that order is the
        /// order of filling and resetting.
        /// </summary>
        private void SetKnownProps()
        {
            m_KnownProps = new List<SheetStyleProperty>();

            FieldInfo[] fieldInfos = typeof(SheetStyleProperty).GetFields(BindingFlags.Public | BindingFlags.Static);
            foreach (FieldInfo fInfo in fieldInfos)
            {
                SheetStyleProperty stype = fInfo.GetValue(null) as SheetStyleProperty;
                if (stype != null)
                {
                    m_KnownProps.Add(stype);
                }
            }

            #region default
            if (m_DefaultPropsToSet == null)
            {
                m_DefaultPropsToSet = new List<SheetStyleProperty>();
                m_DefaultPropsToSet.Add(FPSpread.SheetStyleProperty.BackColor);
                m_DefaultPropsToSet.Add(FPSpread.SheetStyleProperty.ForeColor);
                m_DefaultPropsToSet.Add(FPSpread.SheetStyleProperty.Font);
                m_DefaultPropsToSet.Add(FPSpread.SheetStyleProperty.HorizontalAlignment);
                m_DefaultPropsToSet.Add(FPSpread.SheetStyleProperty.VerticalAlignment);
                m_DefaultPropsToSet.Add(FPSpread.SheetStyleProperty.Border);
            }
            #endregion default
        }

        /// <summary>
        /// An existing control of the requested kind is updated; anything else gets a new control.
        /// </summary>
        public void SetButton(int row, int col, ButtonInfo bi)
        {
            if (bi == null) { return; }
            if (TrySetExistButton(row, col, bi)) { return; }
            SetNewButton(row, col, bi);
        }

        /// <summary>
        /// Updates the control already on the cell in place and returns true. Returns false when
        /// the cell has no control of the requested kind, so a new control is created instead.
        /// </summary>
        private bool TrySetExistButton(int row, int col, ButtonInfo bi)
        {
            StyleInfo rcStyleInfo = ActiveSheetStyleModel.GetDirectInfo(row, col, null);
            // Only cells whose direct cell type is a BaseCellType are candidates for an update.
            if (rcStyleInfo == null || !(rcStyleInfo.CellType is BaseCellType))
            {
                return false;
            }
            
            ButtonCellType bct = rcStyleInfo.CellType as ButtonCellType;
            // An existing button is kept for every kind other than Boolean and Combo, and only its
            // text is updated.
            if (bct != null && bi.Kind != ButtonInfoKind.Boolean && bi.Kind != ButtonInfoKind.Combo)
            {
                if (bct.Text != bi.Caption)
                {
                    bct.Text = bi.Caption;
                }
                return true;
            }

            CheckBoxCellType ckb = rcStyleInfo.CellType as CheckBoxCellType;
            if (ckb != null && bi.Kind == ButtonInfoKind.Boolean)
            {
                if (ckb.Caption != bi.Caption)
                {
                    ckb.Caption = bi.Caption;
                }
                return true;
            }

            ComboBoxCellType combo = rcStyleInfo.CellType as ComboBoxCellType;
            if (combo != null && bi.Kind == ButtonInfoKind.Combo)
            {
                int selIndex = 0;
                // When parsing yields items, bi.Value is set to the data of the selected item.
                if (SetComboItems(combo, bi.Args, out selIndex))
                {
                    if (combo.ItemData.Length > selIndex)
                    { bi.Value = combo.ItemData[selIndex]; }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// The new StyleInfo carries only the cell type and Locked set to false, and it is set as
        /// the cell's direct info. Locked is set here because the private skin's default style is
        /// locked and would otherwise be inherited.
        /// </summary>
        private void SetNewButton(int row, int col, ButtonInfo bi)
        {
            StyleInfo si = new StyleInfo();
            if (bi.Kind == ButtonInfoKind.Boolean)
            {
                CheckBoxCellType cellType = new CheckBoxCellType();
                cellType.Caption = bi.Caption;
                cellType.ThreeState = false;
                si.CellType = cellType;
            }
            else if (bi.Kind == ButtonInfoKind.Combo)
            {
                var cellType = new ComboBoxCellType();
                // The combo accepts typed text as well as list choices.
                cellType.Editable = true;
                
                int selIndex = 0;
                if (SetComboItems(cellType, bi.Args, out selIndex))
                {
                    bi.Value = cellType.ItemData[selIndex];
                }
                si.CellType = cellType;
            }
            else
            {
                ButtonCellType cellType = new ButtonCellType();
                cellType.Text = bi.Caption;
                si.CellType = cellType;
            }
            si.Locked = false;
            ActiveSheetStyleModel.SetDirectInfo(row, col, si);
        }

        /// <summary>
        ///  Example args: "--0, --1, --2, --3" format is "Item, Data;index"
        ///  ";1" is optional
        /// </summary>
        /// <param name="selIndex">default index if not preset</param>
        /// <returns></returns>
        private bool SetComboItems(ComboBoxCellType combo, string[] orgArgs, out int selIndex)
        {
            // -1 is the starting index passed to TryParseComboItems. False is returned without
            // touching the combo when parsing fails.
            selIndex = -1;
            List< KeyValuePair<string, string>>  items;
            if (!ButtonInfo.TryParseComboItems(orgArgs, out items, ref selIndex)) { return false; }

            List<string> realItems = new List<string>();
            List<string> realData = new List<string>();
            // Each pair's Value becomes the shown item and its Key the item data. The editor value
            // is the item data, so the cell's value is the data string. True only when at least
            // one item was parsed.
            for (int i = 0; i < items.Count; i++)
            {
                realItems.Add(items[i].Value);
                realData.Add(items[i].Key);
            }
            combo.Items = realItems.ToArray();
            combo.ItemData = realData.ToArray();
            combo.EditorValue = EditorValue.ItemData;
            return combo.ItemData.Length > 0;
        }

        public void RemoveButton(int row, int col)
        {
            // Clears the whole direct style of the cell, not just its cell type.
            ActiveSheetStyleModel.SetDirectInfo(row, col, null);
        }

        #region uodo/undo
        /// <summary>
        /// Undoable formatting change for one range. The style and the optional property travel in
        /// a DataObject. Performing the action saves the undo state through the base class and then
        /// applies the style through DoSetCellsStyle. If saving fails, the action returns false and
        /// nothing is applied.
        /// </summary>
        internal class  SetSharedStyleAction : DoUndoActionBase
        {
            public  SetSharedStyleAction(SpreadControl spreadCtrl, FarPoint.Win.Spread.Model.CellRange cells, SharedStyleInfo newStyle, FarPoint.Win.Spread.SheetStyleProperty prop) : base(spreadCtrl, cells, null, ClipboardPasteOptions.Formatting)
            {
                var dobj = new DataObject(newStyle);
                // The property is stored only when non-null, so GetDataPresent tells a
                // one-property change from an all-shared-properties change when the action runs.
                if (prop != null) dobj.SetData(prop);
                DataForAction = dobj;
            }

            public override bool PerformUndoAction(object sender)
            {
                if (!SaveUndoState()) { return false; }
                SharedStyleInfo newStyle = (SharedStyleInfo)DataForAction.GetData(typeof(SharedStyleInfo));
                if (newStyle == null) { return false; }
                SheetStyleProperty prop = null;
                if (DataForAction.GetDataPresent(typeof(SheetStyleProperty)))
                {
                    prop = (SheetStyleProperty)DataForAction.GetData(typeof(SheetStyleProperty));
                }

                SpreadControl.StyleHelper.DoSetCellsStyle(CellRange, newStyle, prop);
                return true;
            }
        }

        #endregion
    }
}
