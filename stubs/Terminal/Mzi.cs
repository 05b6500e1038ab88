// Stand-in for the host terminal's window framework: skins (draw styles per category) and the application object.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Lanralin;

namespace Mzi
{
    public delegate void SkinEventHandler(object sender, EventArgs e);

    public class DrawStyle
    {
        public DrawStyle(Color foreColor, Color backColor, Font font)
        {
            ForeColor = foreColor;
            BackColor = backColor;
            Font = font;
        }

        public Color BackColor { get; private set; }
        public Color ForeColor { get; private set; }
        public Font Font { get; private set; }

        public static void ApplyDrawStyle(Control control, DrawStyle ds, bool withFont = true)
        {
            if (control == null || ds == null)
            {
                return;
            }
            control.BackColor = ds.BackColor;
            control.ForeColor = ds.ForeColor;
            if (withFont)
            {
                control.Font = ds.Font;
            }
            foreach (Control child in control.Controls)
            {
                ApplyDrawStyle(child, ds, false);
            }
        }
    }

    /// <summary>
    /// A skin: a draw style per category (a control part, a dialog's type name, a cell style name
    /// such as "Good"); a category it lacks gets the skin's default.
    /// </summary>
    public class Skin
    {
        Dictionary<string, DrawStyle> m_Styles = new Dictionary<string, DrawStyle>(StringComparer.OrdinalIgnoreCase);

        public Skin(string name, DrawStyle defaultStyle)
        {
            Name = name;
            Default = defaultStyle;
        }

        public string Name { get; private set; }
        public DrawStyle Default { get; private set; }

        public Skin Add(string category, Color fore, Color back, FontStyle fontStyle = FontStyle.Regular)
        {
            m_Styles[category] = new DrawStyle(fore, back, new Font(Default.Font, fontStyle));
            return this;
        }

        public DrawStyle Get(string category)
        {
            DrawStyle ds;
            if (category != null && m_Styles.TryGetValue(category, out ds))
            {
                return ds;
            }
            return Default;
        }
    }

    public class MziApplication
    {
        Skin m_CurrentSkin;

        public MziApplication()
        {
            Font font = new Font(FontFamily.GenericSansSerif, 9f);
            Skins = new List<Skin>
            {
                new Skin("Light", new DrawStyle(Color.Black, Color.White, font))
                    .Add("Protected", Color.Black, Color.FromArgb(240, 240, 232))
                    .Add("FormulaEditor", Color.Black, Color.FromArgb(250, 250, 240))
                    .Add("ArticleTitleLink", Color.Blue, Color.White)
                    .Add("MessageBox", Color.Black, Color.FromArgb(236, 236, 236))
                    .Add("Good", Color.DarkGreen, Color.FromArgb(220, 245, 220))
                    .Add("Better", Color.Green, Color.White, FontStyle.Bold)
                    .Add("Bad", Color.DarkRed, Color.FromArgb(250, 220, 220))
                    .Add("Worse", Color.Red, Color.White, FontStyle.Bold)
                    .Add("Exact", Color.Black, Color.White),
                new Skin("Dark", new DrawStyle(Color.Gainsboro, Color.FromArgb(32, 32, 36), font))
                    .Add("Protected", Color.Gainsboro, Color.FromArgb(44, 40, 36))
                    .Add("FormulaEditor", Color.White, Color.FromArgb(48, 48, 54))
                    .Add("ArticleTitleLink", Color.SkyBlue, Color.FromArgb(32, 32, 36))
                    .Add("MessageBox", Color.White, Color.FromArgb(48, 48, 54))
                    .Add("Good", Color.LightGreen, Color.FromArgb(24, 56, 24))
                    .Add("Better", Color.Lime, Color.FromArgb(32, 32, 36), FontStyle.Bold)
                    .Add("Bad", Color.LightPink, Color.FromArgb(64, 24, 24))
                    .Add("Worse", Color.Red, Color.FromArgb(32, 32, 36), FontStyle.Bold)
                    .Add("Exact", Color.Gainsboro, Color.FromArgb(32, 32, 36)),
            };
            m_CurrentSkin = Skins[0];
        }

        public event SkinEventHandler CurrentSkinChanged;

        public List<Skin> Skins { get; private set; }

        public Skin CurrentSkin
        {
            get { return m_CurrentSkin; }
            set
            {
                if (value == null || value == m_CurrentSkin) return;
                m_CurrentSkin = value;
                CurrentSkinChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public DrawStyle GetDrawStyle(string category)
        {
            return m_CurrentSkin.Get(category);
        }

        /// <summary>The main window; null while none is open.</summary>
        public XMziBar AceBar { get; internal set; }

        /// <summary>Reports an error to the user without stopping: logged, and so shown in the main window's status line.</summary>
        public void ErrorMessage(string message, string caption, string text)
        {
            Logger.WriteError("{0}: {1} {2}", caption, text, message);
        }

        /// <summary>Runs a on the main window's thread (at once when there is no window or no other thread).</summary>
        public void Invoke(Action a)
        {
            XMziBar bar = AceBar;
            if (bar != null && bar.IsHandleCreated && bar.InvokeRequired)
            {
                bar.Invoke(a);
                return;
            }
            a();
        }

        public void BeginInvoke(Action a)
        {
            XMziBar bar = AceBar;
            if (bar != null && bar.IsHandleCreated)
            {
                bar.BeginInvoke(a);
                return;
            }
            a();
        }
    }

    public static class MziGui
    {
        static MziApplication s_Application = new MziApplication();

        public static MziApplication Application
        {
            get { return s_Application; }
        }
    }
}
