// Stand-in for the host terminal: field chooser notifications, XML helper and the new-field dialog.
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using Lanralin.Core;

namespace Lanralin.Misc
{
    public class FieldChooserHelper
    {
        static readonly FieldChooserHelper m_Instance = new FieldChooserHelper();

        public static FieldChooserHelper Instance
        {
            get { return m_Instance; }
        }

        /// <summary>
        /// Raised when the user fields changed, so field lists can reload them.
        /// </summary>
        public event EventHandler Refresh;

        public void RefreshListeners(bool b)
        {
            var handler = Refresh;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }

    public static class Misc
    {
        public static XmlElement CopyXmlElement(XmlElement element, XmlDocument doc)
        {
            if (element == null)
                return null;
            return (XmlElement)doc.ImportNode(element, true);
        }
    }

    /// <summary>
    /// Name, header and format of a user field, with OK and Cancel. When AutoAnswer is set (tests,
    /// unattended runs) nothing is shown and AutoAnswer is returned with the field as defined.
    /// </summary>
    public class NewFieldWizard : System.Windows.Forms.Form
    {
        public static DialogResult? AutoAnswer { get; set; }

        readonly TextBox m_Name = new TextBox();
        readonly TextBox m_Header = new TextBox();
        readonly TextBox m_Format = new TextBox();
        UserFieldInfo m_Field;

        public NewFieldWizard()
        {
            Text = "שדה חדש";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(320, 150);

            AddRow("שם", m_Name, 12);
            AddRow("כותרת", m_Header, 42);
            AddRow("תבנית", m_Format, 72);

            var ok = new Button { Text = "אישור", DialogResult = DialogResult.OK, Location = new Point(150, 110), Width = 75 };
            var cancel = new Button { Text = "ביטול", DialogResult = DialogResult.Cancel, Location = new Point(235, 110), Width = 75 };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        void AddRow(string caption, TextBox box, int top)
        {
            Controls.Add(new Label { Text = caption, Location = new Point(10, top + 3), Width = 70 });
            box.Location = new Point(90, top);
            box.Width = 220;
            Controls.Add(box);
        }

        public void Define(UserFieldInfo field, bool isNew)
        {
            m_Field = field;
            Text = isNew ? "שדה חדש" : "עריכת שדה";
            m_Name.Text = field == null ? "" : field.Name;
            m_Header.Text = field == null ? "" : field.Header;
            m_Format.Text = field == null || field.Formatter == null ? "" : field.Formatter.FormatString;
        }

        public new DialogResult ShowDialog(IWin32Window owner)
        {
            if (AutoAnswer.HasValue)
                return AutoAnswer.Value;
            return base.ShowDialog(owner);
        }

        /// <summary>
        /// The field as edited in the dialog.
        /// </summary>
        public UserFieldInfo FieldInfo
        {
            get
            {
                string symbol = m_Field == null ? "user" + m_Name.Text.Replace(" ", "") : m_Field.Symbol;
                return new UserFieldInfo(symbol, m_Field == null ? null : m_Field.NameSpace, m_Name.Text, m_Header.Text,
                    m_Field == null ? "userformula" : m_Field.Kind, m_Format.Text);
            }
        }
    }

}
