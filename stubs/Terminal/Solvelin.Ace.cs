// Stand-in for the host terminal: its command classes, which run a method of a control by name.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Lanralin;

namespace Solvelin.Ace
{
    public interface ICommand
    {
        List<ICommand> SubCommands { get; }
        string Caption { get; }
        void Execute();
    }

    /// <summary>
    /// Runs the method named methodName of obj with Parameters. The host shows it as a toolbar or
    /// menu item and calls Execute when the user clicks it; Changed tells the item to redraw.
    /// </summary>
    public class AceSimpleCommand : ICommand
    {
        string m_Caption;
        Image m_Image;
        bool m_Visible = true;
        bool m_Enabled = true;
        List<ICommand> m_SubCommands = new List<ICommand>();

        public AceSimpleCommand(string caption, Image image, object obj, string methodName)
            : this(caption, image, obj, methodName, null)
        {
        }

        public AceSimpleCommand(string caption, Image image, object obj, string methodName, object[] parameters)
        {
            m_Caption = caption;
            m_Image = image;
            Object = obj;
            MethodName = methodName;
            Parameters = parameters;
            ShowInMenu = true;
        }

        public event EventHandler Changed;

        public object Object { get; private set; }
        public string MethodName { get; private set; }
        public object[] Parameters { get; set; }
        public string ToolbarName { get; set; }
        public bool ShowInMenu { get; set; }

        public virtual string Caption
        {
            get { return m_Caption; }
            set { m_Caption = value; OnChanged(); }
        }

        public virtual Image Image
        {
            get { return m_Image; }
            set { m_Image = value; OnChanged(); }
        }

        public virtual bool Visible
        {
            get { return m_Visible; }
            set { if (m_Visible == value) return; m_Visible = value; OnChanged(); }
        }

        public bool Enabled
        {
            get { return m_Enabled; }
            set { if (m_Enabled == value) return; m_Enabled = value; OnChanged(); }
        }

        public List<ICommand> SubCommands
        {
            get { return m_SubCommands; }
        }

        public void RefreshImage()
        {
            OnChanged();
        }

        protected void AddSubCommand(AceSimpleCommand command)
        {
            m_SubCommands.Add(command);
        }

        protected void OnChanged()
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        public virtual void Execute()
        {
            Invoke(Parameters ?? new object[0]);
        }

        /// <summary>
        /// Calls the method by name on the object (public or not, declared on its type or a base),
        /// choosing the overload whose parameters take the arguments.
        /// </summary>
        protected object Invoke(object[] args)
        {
            if (Object == null || string.IsNullOrEmpty(MethodName))
            {
                return null;
            }
            MethodInfo method = FindMethod(Object.GetType(), MethodName, args);
            if (method == null)
            {
                throw new AceException("No method {0}({1} parameters) on {2}", MethodName, args.Length, Object.GetType().Name);
            }
            try
            {
                return method.Invoke(Object, args);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        static MethodInfo FindMethod(Type type, string name, object[] args)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(flags).Where(x => x.Name == name))
                {
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length != args.Length)
                    {
                        continue;
                    }
                    bool fits = true;
                    for (int i = 0; i < ps.Length && fits; i++)
                    {
                        Type pt = ps[i].ParameterType;
                        fits = args[i] == null ? !pt.IsValueType || Nullable.GetUnderlyingType(pt) != null : pt.IsInstanceOfType(args[i]);
                    }
                    if (fits)
                    {
                        return m;
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// A check button: Execute flips Checked and passes the new state as the first parameter.
    /// </summary>
    public class AceSimpleBoolCommand : AceSimpleCommand
    {
        bool m_Checked;
        string m_CaptionTrue;
        Image m_ImageTrue;

        public AceSimpleBoolCommand(string captionFalse, string captionTrue, Image imageFalse, Image imageTrue, object obj, string methodName)
            : base(captionFalse, imageFalse, obj, methodName)
        {
            m_CaptionTrue = captionTrue;
            m_ImageTrue = imageTrue;
        }

        public bool Checked
        {
            get { return m_Checked; }
            set { if (m_Checked == value) return; m_Checked = value; OnChanged(); }
        }

        public Image ImageTrue
        {
            get { return m_ImageTrue; }
            set { m_ImageTrue = value; OnChanged(); }
        }

        /// <summary>The caption and image of the current state (the "true" ones fall back to the others).</summary>
        public string CurrentCaption
        {
            get { return Checked && !string.IsNullOrEmpty(m_CaptionTrue) ? m_CaptionTrue : Caption; }
        }

        public Image CurrentImage
        {
            get { return Checked && m_ImageTrue != null ? m_ImageTrue : Image; }
        }

        public override void Execute()
        {
            Execute(!Checked);
        }

        public void Execute(bool check)
        {
            Checked = check;
            object[] args = Parameters == null || Parameters.Length == 0 ? new object[1] : (object[])Parameters.Clone();
            args[0] = check;
            Invoke(args);
        }
    }

    /// <summary>
    /// A colour button: Execute passes the chosen colour to the method; AutoColor is the
    /// "automatic" choice.
    /// </summary>
    public class AceColorPickerCommand : AceSimpleCommand
    {
        Color m_Color;

        public AceColorPickerCommand(string caption, Image image, Color autoColor, Color color, object obj, string methodName)
            : base(caption, image, obj, methodName)
        {
            AutoColor = autoColor;
            m_Color = color;
        }

        public event EventHandler ColorChanged;

        public Color AutoColor { get; set; }

        public Color Color
        {
            get { return m_Color; }
            set
            {
                if (m_Color == value) return;
                m_Color = value;
                ColorChanged?.Invoke(this, EventArgs.Empty);
                OnChanged();
            }
        }

        public override void Execute()
        {
            Execute(Color.IsEmpty ? AutoColor : Color);
        }

        public void Execute(Color color)
        {
            Color = color;
            Invoke(new object[] { color });
        }
    }

    public class AceSeparatorCommand : AceSimpleCommand
    {
        public AceSeparatorCommand()
            : base(null, null, null, null)
        {
        }

        public override void Execute()
        {
        }
    }
}
