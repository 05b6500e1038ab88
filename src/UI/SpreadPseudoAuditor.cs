/*
 * Lets the user add or edit a computed field on the active spreadsheet, stored as a NEWFIELD
 * formula that wraps another cell's expression. DefineNewField looks at the active cell and the
 * sheet's existing NEWFIELD cells to choose between adding, editing, prompting or refusing. Adding
 * starts from a field template fetched from the core client; editing parses the current formula
 * back into field info. Both paths run NewFieldWizard, write the rebuilt formula, recalculate, and
 * save the whole sheet as XML. Only a successful save leads to the confirmation and the
 * field-chooser refresh. The namespace kept by DefineNewField is read by the add and parse paths.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Windows.Forms;
using Lanralin;
using Lanralin.CoreClient;
using Lanralin.Core;
using Lanralin.SpreadSheet;
using Lanralin.Misc;
using System.Xml.Linq;
using FarPoint.Win.Spread;

namespace Solvelin.Ace.UI
{
    public class SpreadPseudoAuditor
    {
        /// <summary>
        /// Kept lower case because DefineNewField compares it against lower-cased formulas;
        /// GetNewFieldFormula writes it as is, and ParseUdfFunction matches it ignoring case.
        /// </summary>
        private const string FuncName = "newfield";

        private FRSpread m_FrSpread;
        private ICoreClient m_CoreClient;
        /// <summary>
        /// Set on each DefineNewField call and copied into every UserFieldInfo built by
        /// AddNewFieldCell and ParseUdfFunction.
        /// </summary>
        private string m_NameSpace;

        public SpreadPseudoAuditor(FRSpread frspread, ICoreClient coreClient)
        {
            m_FrSpread = frspread;
            m_CoreClient = coreClient;
        }

        /// <summary>
        /// Null makes SaveToCore insert a new stored sheet; any non-null value, even an empty one,
        /// makes it an update carrying that id.
        /// </summary>
        public string UserFileId { get; set; }

        /// <summary>
        /// Null or empty makes SaveToCore return false without saving, which also skips
        /// AfterFieldChanged.
        /// </summary>
        public string UserKind
        {
            get { return m_FrSpread.FuncsExecuter.UserPseudoKind; }
        }

        public void DefineNewField(string nameSpace)
        {
            m_NameSpace = nameSpace;

            // With no active cell there is nothing to anchor a new field or to pick for editing,
            // so the call does nothing.
            Cell activeCell = m_FrSpread.ActiveSheet.ActiveCell;
            if (activeCell == null)
                return;
            // The number of cells already holding a NEWFIELD call sets the mode: none means add,
            // one allows editing it from any empty cell, and several require the user to select
            // the one to edit.
            var locations = m_FrSpread.ActiveSheetData.SearchForFunctions(FuncName);
            if (locations == null || locations.Count == 0)
            {
                // When there is no field yet, the active cell must hold the expression the new
                // field will wrap; otherwise only a message is shown.
                if (String.IsNullOrEmpty(activeCell.Formula))
                {
                    string msg = "על מנת להגדיר שדה חדש עליך ללחוץ על 'הגדר שדה' מתוך תא שמכיל נוסחא.";
                    AceMessageBox.Show("הגדרת שדה", msg);
                    return;
                }

                // No formulas, insert new on here.
                AddNewFieldCell(activeCell);
            }
            else if (locations.Count == 1)
            {
                // Lower-casing the formula and comparing it with the lower-case FuncName makes
                // this test case-insensitive, matching the parser's IgnoreCase.
                if (!String.IsNullOrEmpty(activeCell.Formula))
                {
                    // check if the cell is a UDF.
                    if (activeCell.Formula.ToLower().StartsWith(FuncName))
                    {
                        // edit it
                        EditNewFieldCell(activeCell);
                    }
                    else
                    {
                        // Prompt: the user may want to add new field to this existing formula.
                        if (PromptToAddNewField(activeCell.Formula, m_FrSpread.GetCellName(activeCell)) == AceMessageBoxResult.Yes)
                            AddNewFieldCell(activeCell);
                    }
                }
                else
                {
                    // Edit existing.
                    Cell cell = m_FrSpread.ActiveSheet.Cells[locations[0].Row, locations[0].Column];
                    // With one field on the sheet and an empty active cell, the existing field is
                    // edited in its own cell, not in the active cell.
                    EditNewFieldCell(cell);
                }
            }
            else
            {
                // more than 1
                if (String.IsNullOrEmpty(activeCell.Formula))
                {
                    // Several fields and an empty active cell leave it unclear which one to edit,
                    // so only a message is shown.
                    string msg = string.Format("{0}\n{1}", "גיליון זה מכיל יותר מהגדרת שדה אחד.",
                        "עלמנת לערוך את אחד השדות, בחר אותו ולחץ על 'הגדר שדה'.");
                    AceMessageBox.Show("הגדרת שדה", msg);
                }
                else if (activeCell.Formula.ToLower().StartsWith(FuncName))
                {
                    EditNewFieldCell(activeCell);
                }
                else
                {
                    // Prompt: the user may want to add new field to this existing formula.
                    if (PromptToAddNewField(activeCell.Formula, m_FrSpread.GetCellName(activeCell)) == AceMessageBoxResult.Yes)
                        AddNewFieldCell(activeCell);
                }
            }
        }

        private void AddNewFieldCell(Cell cell)
        {
            string exprCellName = m_FrSpread.GetCellName(cell);
            // The core client supplies the template for a new field. A null reply, an Error
            // element or a missing Field child aborts with a message, which shows the reply text
            // when there is a reply.
            XElement userFormula = m_CoreClient.GetUserMetadata("userformula", null, UserActionType.Unknown);
            if (userFormula == null || userFormula.Name == "Error" || userFormula.Element("Field") == null)
            {
                string msg = "Core בעיה ב";
                if (userFormula != null) msg = userFormula.Value;
                AceMessageBox.Show("לא ניתן לערוך איחסון זה", msg);
                return;
            }
            var fieldElem = userFormula.Element("Field");
            // The template's Field element must carry Format, Symbol, Name and Header attributes;
            // these seed the wizard, and the kind is fixed to "userformula".
            string fieldFormat = fieldElem.Attribute("Format").Value;
            UserFieldInfo field = new UserFieldInfo(
                fieldElem.Attribute("Symbol").Value, m_NameSpace, fieldElem.Attribute("Name").Value, fieldElem.Attribute("Header").Value, "userformula", fieldFormat);

            NewFieldWizard wizard = new NewFieldWizard();
            // True marks the wizard as defining a new field, in contrast to the false passed when
            // editing.
            wizard.Define(field, true);
            if (wizard.ShowDialog(m_FrSpread) != DialogResult.OK)
                return;

            UserFieldInfo fieldInfo = wizard.FieldInfo;
            // The field formula is written into the cell returned by GetCellBelow, replacing its
            // content, and refers back to the expression cell by name.
            Cell newFldCell = m_FrSpread.GetCellBelow(cell);
            SetFormulaAndSave(fieldInfo, exprCellName, newFldCell);
        }

        private void EditNewFieldCell(Cell cell)
        {
            string exprCellName;
            // Both the field and the expression cell name come from parsing; an unrecognised
            // NEWFIELD formula is left as it is.
            UserFieldInfo field = ParseUdfFunction(cell.Formula, out exprCellName);
            if (field == null)
                return;

            NewFieldWizard wizard = new NewFieldWizard();
            wizard.Define(field, false);
            if (wizard.ShowDialog(m_FrSpread) != DialogResult.OK)
                return;

            // The rebuilt formula replaces the old one in the same cell and keeps the parsed
            // expression-cell reference.
            SetFormulaAndSave(wizard.FieldInfo, exprCellName, cell);
        }

        private void SetFormulaAndSave(UserFieldInfo fieldInfo, string exprCellName, Cell newFldCell)
        {
            // The formula is written and the sheet recalculated before SaveToCore serialises the
            // whole sheet. AfterFieldChanged runs only when that save returns true.
            string formula = GetNewFieldFormula(fieldInfo, exprCellName);
            m_FrSpread.ActiveSheet.SetFormula(newFldCell.Row.Index, newFldCell.Column.Index, formula);
            m_FrSpread.ActiveSheet.Recalculate();

            if (SaveToCore())
                AfterFieldChanged(fieldInfo);
        }

        private AceMessageBoxResult PromptToAddNewField(string formula, string cellName)
        {
            string msg = string.Format("{0}.\n{1} '{2}' {3} '{4}'?", "גיליון זה כבר מכיל שדה/ות",
                "האם ברצונך להגדיר שדה נוסף על בסיס הנוסחא", formula, "בתא", cellName);
            // Callers add a field only when this returns Yes.
            return AceMessageBox.Show(AceMessageBoxButtons.YesNo, AceMessageBoxResult.Yes, "הגדרת שדה", msg);
        }

        private UserFieldInfo ParseUdfFunction(string formula, out string formulaCell)
        {
            formulaCell = null;
            if (string.IsNullOrEmpty(formula))
                return null;

            // NEWFIELD(symbol,IF(ISERROR(formmulaCell),"",formmulaCell),"Name","Header","FormatString"[,"Stance"])
            // or in english => NEWFIELD(symbol,[Sheet##]A1,"Name","Header","FormatString"[,"Stance"])
            UserFieldInfo fieldInfo = null;
            // Matches the form written by GetNewFieldFormula. Group 1 is the symbol with its
            // quotes, group 2 the cell inside ISERROR, groups 3 to 5 the name, header and format,
            // and group 7 the optional stance. Name and header must be non-empty; the format may
            // be empty. The second cell reference is matched but not compared with the first.
            // Example: NEWFIELD("X1",IF(ISERROR(B2),"",B2),"Total","Sum","0.00","Pre::") gives
            // symbol X1, cell B2, and stance Pre with compare field ":".
            Match m = Regex.Match(formula, @"^NEWFIELD\(([^,]+),\s*IF\(ISERROR\((\$?[a-zA-Z]+\$?\d+)\)\s*,""""," +
                @"\$?[a-zA-Z]+\$?\d+\)\s*,""([^""]+)"",""([^""]+)"",""([^""]*)""(,""([^""]+)"")?\)$",
                RegexOptions.IgnoreCase);
            if (m.Success)
            {
                formulaCell = RemoveQuotes(m.Groups[2].Value);
                fieldInfo = new UserFieldInfo(RemoveQuotes(m.Groups[1].Value), m_NameSpace, RemoveQuotes(m.Groups[3].Value),
                    RemoveQuotes(m.Groups[4].Value), "userformula", RemoveQuotes(m.Groups[5].Value));
                // Group 7 is empty when the stance argument is absent, and then no stance is
                // assigned.
                string stance = RemoveQuotes(m.Groups[7].Value);
                if (!String.IsNullOrEmpty(stance))
                    fieldInfo.Stance = GetStance(stance);
            }
            else
            {
                // Fallback for the plain form, whose second argument is a bare cell reference such
                // as $A$1 with at most one space around it; the groups mean the same as above.
                m = Regex.Match(formula, @"^NEWFIELD\(([^,]+), ?(\$?[a-zA-Z]+\$?\d+)\s?,""([^""]+)"",""([^""]+)"",""([^""]*)""(,""([^""]+)"")?\)$",
                RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    formulaCell = RemoveQuotes(m.Groups[2].Value);
                    fieldInfo = new UserFieldInfo(RemoveQuotes(m.Groups[1].Value), m_NameSpace, RemoveQuotes(m.Groups[3].Value),
                        RemoveQuotes(m.Groups[4].Value), "userformula", RemoveQuotes(m.Groups[5].Value));
                    string stance = RemoveQuotes(m.Groups[7].Value);
                    if (!String.IsNullOrEmpty(stance))
                        fieldInfo.Stance = GetStance(stance);
                }
            }
            
            // When neither pattern matches, this is null and formulaCell stays null.
            return fieldInfo;
        }

        private static string RemoveQuotes(string s)
        {
            if (String.IsNullOrEmpty(s))
                return s;
            // Removes every double quote anywhere in the value, not only the outer pair, so "X1"
            // becomes X1; null and empty values come back unchanged.
            return s.Replace(@"""", "");
        }

        private static Stance GetStance(string s)
        {
            if (s == null) return new Stance();
            string field = null;
            // A lone ":" stands for the Pre type with ":" as its compare field; "Type:Field"
            // gives the type and its compare field.
            if (s == ":")
            {
                field = ":";
                s = "Pre";
            }
            else if (s.IndexOf(':') > 0)
            {
                // IndexOf greater than zero requires text before the colon. The type is the part
                // before the first colon and the compare field is everything after it, so "Pre::"
                // gives Pre and ":".
                field = s.Substring(s.IndexOf(':') + 1);
                s = s.Substring(0, s.IndexOf(':'));
            }
            StanceType type;
            // An unknown type name, or one that differs in case, falls back to the enum's default
            // value instead of failing. For example, ":x" has its colon at index 0, so the whole
            // text is parsed, fails, and gives the default type with no compare field.
            if (!Enum.TryParse(s, out type)) type = default(StanceType);
            return new Stance(type, field);
        }

        private string GetNewFieldFormula(FieldInfo fieldInfo, string formulaCell)
        {
            string stance = GetStanceString(fieldInfo.Stance);
            // Builds newfield("sym",IF(ISERROR(cell),"",cell),"name","header","format" and then
            // closes it with or without a stance argument. The IF(ISERROR(...)) wrapper yields an
            // empty string in place of an error value. The text arguments are escaped, but the
            // cell reference is inserted raw.
            string retVal = string.Format("{0}(\"{1}\",IF(ISERROR({2}),\"\",{2}),\"{3}\",\"{4}\",\"{5}\"",
                FuncName, esc(fieldInfo.Symbol), formulaCell, esc(fieldInfo.Name), esc(fieldInfo.Header),
                esc(fieldInfo.Formatter.FormatString));
            if (!String.IsNullOrEmpty(stance))
                retVal += string.Format(",\"{0}\")", esc(stance));
            else
                retVal += ")";
            return retVal;
        }

        private static string esc(string s)
        {
            return FRSpreadBase.EscapeFunctionParam(s);
        }

        private string GetStanceString(Stance stance)
        {
            if (stance == null)
                return null;
            if (String.IsNullOrEmpty(stance.CompareField))
                return stance.Type.ToString();
            // Produces e.g. "Pre:X", which GetStance reads back as the type and its compare field.
            return string.Format("{0}:{1}", stance.Type, stance.CompareField);
        }

        public bool SaveToCore()
        {
            try
            {
                if (String.IsNullOrEmpty(UserKind))
                    return false;
                // A null XML result from the spread ends the save with false and no message.
                string spreadAsXml = m_FrSpread.SaveSpreadAsXml();
                if (spreadAsXml == null)
                    return false;
                XmlDocument doc = new XmlDocument();
                XmlElement spElem = doc.CreateElement("LanralinSpreadSheet");
                // Assigning InnerXml parses the spread XML under a LanralinSpreadSheet root;
                // malformed XML throws and is handled by the catch below.
                spElem.InnerXml = spreadAsXml;
                UserActionType uactype = UserActionType.Insert;
                if (UserFileId != null)
                {
                    spElem.SetAttribute("UserFileId", UserFileId);
                    uactype = UserActionType.Update;
                }
                doc.AppendChild(spElem);
                // Sends through the shared CoreClient.Instance, not through the client passed to
                // the constructor.
                string result = CoreClient.Instance.SetUserMetadata(UserKind, uactype, doc.OuterXml);
                // A null or empty reply also counts as success. Any other text except the marker
                // is logged and shown as the reason for the failure.
                if (!String.IsNullOrEmpty(result))
                {
                    if (result == "^Success!")
                    {
                        // After the exact success marker the id is kept, so a later save updates
                        // the same stored sheet.
                    }
                    else
                    {
                        Logger.WriteError(result);
                        AceMessageBox.Show("שמירת קובץ נכשלה", result);
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Every exception, including XML parse errors, is logged and reported with a
                // generic message, and the method returns false instead of throwing.
                Logger.WriteException(ex);
                AceMessageBox.Show(" שמירת קובץ נכשלה", "ראה לוג לפרטים נוספים");
                return false;
            }
        }

        private void AfterFieldChanged(FieldInfo fldInfo)
        {
            // The message contains a {0} placeholder, and the field header is passed to
            // ShowAnnoying along with it.
            StringBuilder sb = new StringBuilder("הנוסחא");
            sb.Append(" '{0}'\n");
            sb.Append("שמורה, הינך יכול לגרור אותה מתוך חלון שדות, ענף נוסחאות משתמש.");
            sb.Append("\n");
            sb.Append("לחץ על \"הצג\" לפתיחת חלון השדות.");
            var res = AceMessageBox.ShowAnnoying(AceMessageBoxButtons.OKCancel, AceMessageBoxResult.None, "הגדרת שדה", sb.ToString(), fldInfo.Header);
            // Listeners are refreshed whichever button is pressed; OK also opens the field chooser
            // with the field's full symbol.
            FieldChooserHelper.Instance.RefreshListeners(true);
            if (res == AceMessageBoxResult.OK)
                m_FrSpread.OpenFieldChooser(fldInfo.FullSymbol, true);

            // The caption is refreshed in both cases.
            m_FrSpread.RefreshCaption();
        }
    }
}
