/*
 * Defines the default cell type, which adds a data format category to the spreadsheet's general
 * cell type. The category is chosen from a .NET type and format string, or left as it is when
 * settings are copied by reflection from another cell type. It is carried through binary and XML
 * serialization, cloning and equality. When painting right-to-left, the alignment on the passed
 * appearance is changed before the base drawing runs.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Drawing;
using System.ComponentModel;
using System.Xml;
using FarPoint.Win.Spread;
using FarPoint.Win.Spread.CellType;
using System.Reflection;
using Lanralin;
namespace Solvelin.Ace.UI
{
    /// <summary>
    /// Represents the default cell style in Ace.
    /// </summary>
    [Serializable]
    [Description("Represents the default cell style in Ace.")]
    public class GenericCellType : GeneralCellType
    {
        /// <summary>
        /// The only state this type adds, so GetObjectData, the deserialization constructor,
        /// Serialize, Deserialize, Clone and Equals each handle it.
        /// </summary>
        private CellDataType m_DataFmtType;
        /// <summary>
        /// Reads back the value GetObjectData stores under dataFmtType, so the two key strings must
        /// stay identical.
        /// </summary>
        protected GenericCellType(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            m_DataFmtType = (CellDataType)info.GetValue("dataFmtType", typeof(CellDataType));
        }
        public GenericCellType()
        { }
        public GenericCellType(EditBaseCellType baseCellType)
        {
            CopyMembers(baseCellType);
        }
        /// <summary>
        /// A date format wins over the type. Otherwise a numeric type gives Percent when the format
        /// contains a percent sign and Number otherwise: Double with 0.00% gives Percent, and with
        /// 0.00 or null gives Number. Types not listed, such as Int64, leave DataFmtType unchanged.
        /// </summary>
        public GenericCellType(Type dataType, string format)
        {
            this.FormatString = format;
            // IsDateFormat is read after FormatString is assigned; when it is true, dataType is
            // never touched, so it may be null on this path.
            if(IsDateFormat)
            {
                DataFmtType = CellDataType.DateTime;
                return;
            }
            switch (dataType.ToString())
            {
                case "System.Single":
                case "System.Double":
                case "System.Decimal":
                case "System.Int32":
                    if (!string.IsNullOrEmpty(format) && format.Contains("%"))
                    {
                        DataFmtType = CellDataType.Percent;
                        return;
                    }
                    DataFmtType = CellDataType.Number;
                    break;

                case "System.DateTime":
                    DataFmtType = CellDataType.DateTime;
                    // A DateTime type turns on date formatting even when the format string alone
                    // did not.
                    IsDateFormat = true;
                    break;
                case "System.String":
                    DataFmtType = CellDataType.String;
                    break;

            }
        }
        [DefaultValue(CellDataType.Unknown)]
        public CellDataType DataFmtType
        {
            get { return m_DataFmtType; }
            set { m_DataFmtType = value; }
        }
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("dataFmtType", m_DataFmtType);
        }
        /// <summary>
        /// The category is written ahead of the base content and only when it is not Unknown, so a
        /// missing DataType element must leave the current value.
        /// </summary>
        public override bool Serialize(XmlTextWriter w)
        {
            
            if (m_DataFmtType != CellDataType.Unknown)
            {
                w.WriteElementString("DataType", m_DataFmtType.ToString());
            }
            return base.Serialize(w);
        }
        public override bool Deserialize(XmlNodeReader r)
        {
            // Loading into a document lets the base class and the DataType lookup each read the
            // same XML through their own reader.
            XmlDocument doc = new XmlDocument();
            doc.Load(r);
            if(!base.Deserialize(new XmlNodeReader(doc)))
            {
                return false;
            }
            
            // Expects a CellType root element; an absent or empty DataType keeps the current
            // category, and a name that is not a CellDataType member makes Enum.Parse throw.
            XmlNode node = doc.SelectSingleNode("CellType/DataType");
            if(node!=null)
            {                
                string vt = node.InnerText;
                if(!string.IsNullOrEmpty(vt))
                {
                    m_DataFmtType = (CellDataType)Enum.Parse(typeof(CellDataType), vt);
                }
            }
            return true;
        }
        /// <summary>
        /// Only the category and four formatting properties decide equality; other base settings do
        /// not.
        /// </summary>
        public override bool Equals(object o)
        {
            if(o==null) return false;

            GenericCellType t = o as GenericCellType;
            if(t==null) return false;

            return this.DataFmtType == t.DataFmtType && FormatString==t.FormatString 
                && WordWrap == t.WordWrap && NegativeRed == t.NegativeRed && IsDateFormat== t.IsDateFormat;
        }
        public override object Clone()
        {
            GenericCellType t = (GenericCellType)base.Clone();
            if(t==this) return this;

            t.m_DataFmtType = this.m_DataFmtType;
            return t;

        }
        /// <summary>
        /// Right-to-left strings get Left and Right swapped, while other values have right-to-left
        /// turned off and General alignment replaced by Left.
        /// </summary>
        public override void PaintCell(System.Drawing.Graphics g, System.Drawing.Rectangle r, Appearance appearance, 
            object value, bool isSelected, bool isLocked, float zoomFactor)
        {
            if (value != null && appearance.RightToLeft)
            {
                if (value is string)
                {
                    if (appearance.HorizontalAlignment == CellHorizontalAlignment.Right)
                    {
                        appearance.HorizontalAlignment = CellHorizontalAlignment.Left;
                    }
                    else if (appearance.HorizontalAlignment == CellHorizontalAlignment.Left)
                    {
                        appearance.HorizontalAlignment = CellHorizontalAlignment.Right;
                    }
                }
                else
                {
                    appearance.RightToLeft = false;
                    if (appearance.HorizontalAlignment == CellHorizontalAlignment.General)
                    {
                        appearance.HorizontalAlignment = CellHorizontalAlignment.Left;
                    }
                }
            }
            base.PaintCell(g, r, appearance, value, isSelected, isLocked, zoomFactor);
        }
        public void FromBaseCellType(EditBaseCellType baseType)
        {
            if (baseType == null) return;
            CopyMembers(baseType);
        }        

        /// <summary>
        /// Copies every public writable instance property of GeneralCellType, or of
        /// EditBaseCellType when src is not a GeneralCellType, through this object's setters.
        /// Read-only properties are skipped, and DataFmtType is not among those copied.
        /// </summary>
        private void CopyMembers(EditBaseCellType src)
        {
            if(src==null) return;

            PropertyInfo[] pis;
            if (src is GeneralCellType)
            {
                pis = typeof(GeneralCellType).GetProperties(BindingFlags.Instance | BindingFlags.Public);
            }
            else
            {
                pis = typeof(EditBaseCellType).GetProperties(BindingFlags.Instance | BindingFlags.Public);
            }
            foreach(PropertyInfo pi in pis)
            {
                if (pi.CanWrite)
                {
                    object val = pi.GetValue(src, null);
                    pi.SetValue(this, val, null);
                }
            }
        }
    }
}
