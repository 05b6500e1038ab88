/*
 * Registers UI commands by Id and sorts their Ids into named groups, so menus, toolbars and
 * enable, visible and check state can be driven by Id. Each command list passed in opens a group
 * named by a running counter. A group separator command opens a group named by its own Id, and
 * container commands are flattened by recursing into their sub-commands. Lookups go through
 * GetItemByID, which throws for an unknown Id or the wrong command type, and every setter relies
 * on it. Toolbar lists are kept as given and resolved to commands again on each request.
 */
using System;
using System.Collections.Generic;
using Lanralin;
using Solvelin.Ace;
using System.Drawing;
using Solvelin.Ace.Util;
using Lanralin.Common.LocalizeManager;

namespace Solvelin.Ace.UI
{
    public class AceCommandsManager
    {
        List<ICommand> m_Commands;
        Dictionary<string, ICommand> m_ItemsDic;
        Dictionary<string, List<string>> m_GroupsDic;
        List<string[]> m_ToolbarsItems;

        /// <summary>
        /// Counter for the names of unnamed groups: the first list registered forms group "0", the
        /// next one "1", and so on.
        /// </summary>
        int m_Idx;
        /// <summary>
        /// Name of the group that receives the next registered Id. SetGroup(null) leaves it
        /// unchanged, so after a nested container the outer list keeps adding to the last group
        /// opened inside it.
        /// </summary>
        string m_LastId;

		public AceCommandsManager(ICommand[] commands)
        {
            m_Commands = new List<ICommand>();  
            m_ItemsDic = new Dictionary<string, ICommand>();
            // Needs a non-null array, since AddRange copies it straight into the list.
            AddRange(commands);
        }

        public void AddRange(ICommand[] commands)
        {
            // Only the new range is registered, so a later call adds its commands beside the
            // earlier ones.
            m_Commands.AddRange(commands);
            SetItemDic(new List<ICommand>(commands));
        }

        void SetItemDic(List<ICommand> cmdsList)
        {
            if(cmdsList == null || cmdsList.Count == 0)
            {
                return;
            }
            // Registering any non-empty list, including a container's sub-commands, opens a new
            // numbered group.
            SetGroup((m_Idx++).ToString());
            for (int i = 0; i < cmdsList.Count; i++)
            {
                ICommand cmd = cmdsList[i];
                if (cmd is AceGroupSeparatorCommand)
                {
                    // The separator's own Id becomes a group name and is then also registered as
                    // an item in that group.
                    SetGroup(((AceGroupSeparatorCommand)cmd).Id);
                }                
                AddItemToDic(cmd);
            }
            SetGroup(null);
        }

        List<string> SetGroup(string groupName)
        {
            if(string.IsNullOrEmpty(groupName))
            {
                return null;
            }
            if(m_GroupsDic == null)
            {
                m_GroupsDic = new Dictionary<string, List<string>>();
            }
            // Dictionary.Add throws on a name already used, such as two separators with the same
            // Id or one whose Id equals a numbered group name.
            m_GroupsDic.Add(groupName, new List<string>());
            m_LastId = groupName;
            return m_GroupsDic[groupName];
        }

        void AddItemToDic(ICommand cmd)
        {            
            INamedCommand namedCmd = cmd as INamedCommand;
            // Commands without an Id are neither registered nor grouped, although AddRange still
            // keeps them in m_Commands.
            if(namedCmd == null)
            {
                return;
            }
            // Only the sub-commands of a container are registered; the container's own Id is never
            // put in the lookup.
            if(cmd is AceContainerCommand)
            {
                SetItemDic(cmd.SubCommands);
                return;
            }
            string key = namedCmd.Id;
            if (string.IsNullOrEmpty(key))
            {
                throw new AceException("Missing Id for command");
            }
            // Ids must be unique across every range registered; a duplicate throws and leaves the
            // earlier registration in place.
            if(m_ItemsDic.ContainsKey(key))
            {
                throw new AceException("Id name must be unique {0}", key);
            }
            m_ItemsDic.Add(key, cmd);
            if(m_LastId != null)
            {                
                m_GroupsDic[m_LastId].Add(key);
            }
        }

        public void AddToolbarItems(string toolbarName, string[] toolbarItems)
        {
            if (m_ToolbarsItems == null)
            {
                m_ToolbarsItems = new List<string[]>();
            }
            foreach (string key in toolbarItems)
            {
                // Each Id must name an AceSimpleCommand, or this throws. Commands before the
                // failing Id are already changed, and the list is not stored.
                AceSimpleCommand cmd = (AceSimpleCommand)GetItemByID(typeof(AceSimpleCommand), key);
                if (!string.IsNullOrEmpty(toolbarName))
                {
                    cmd.ToolbarName = toolbarName;
                }
                // For AceItemCommand, setting Visible also sets ShowInMenu through its override.
                cmd.Visible = true;
            }
            m_ToolbarsItems.Add(toolbarItems);
        }

        public ICommand Command(string cmdId)
        {
            return GetItemByID(typeof(ICommand), cmdId);
        }

        ICommand GetItemByID(Type type, string cmdId)
        {
            ICommand cmd;
            if(!m_ItemsDic.TryGetValue(cmdId, out cmd))
            {
                throw new AceException("No such id {0} ", cmdId);
            }
            if(cmd == null || !type.IsAssignableFrom(cmd.GetType()))
            {
                // The message shows the expected type passed in, which need not be
                // AceSimpleCommand.
                throw new AceException("Command {0} expected to by an AceSimpleCommand type", type);
            }
            return cmd;
        }

        public List<ICommand> GetToolbarCommands()
        {
            List<ICommand> toolbarCmds = new List<ICommand>();
            if (m_ToolbarsItems == null)
            {
                return toolbarCmds;
            }
            foreach(string[] group in m_ToolbarsItems)
            {
                foreach(string cmdId in group)
                {
                    // Ids are looked up again on each call, so a toolbar follows the commands'
                    // current state.
                    toolbarCmds.Add(GetItemByID(typeof(ICommand), cmdId));
                }
            }
            return toolbarCmds;
        }
       
        public List<ICommand> GetMenuCommands()
        {
            List<ICommand> menuCmds = new List<ICommand>();
            // Only the top-level commands from AddRange are listed, not sub-commands of
            // containers. The foreach casts each one to AceSimpleCommand.
            foreach (AceSimpleCommand cmd in m_Commands)
            {
                if (cmd.ShowInMenu)
                {
                    menuCmds.Add(cmd);
                }
            }
            return menuCmds;
        }

        public void SetChecked(string cmdId, bool value)
        {
            AceBoolItemCommand cmd = (AceBoolItemCommand)GetItemByID(typeof(AceBoolItemCommand), cmdId);
            cmd.Checked = value;
        }

        public void SetEnable(string[] cmdIds, bool value)
        {
            foreach (string cmdId in cmdIds)
            {
                SetEnable(cmdId, value);
            }
        }
        public void SetEnable(string cmdId, bool value)
        {
            AceSimpleCommand cmd = (AceSimpleCommand)GetItemByID(typeof(AceSimpleCommand), cmdId);
            // Groups opened by a separator list the separator's own Id, so group-wide enabling can
            // reach separators; any AceSeparatorCommand is left as it is.
            if (cmd is AceSeparatorCommand)
            {
                return;
            }
            cmd.Enabled = value;
        }
        public void SetVisible(string cmdId, bool value)
        {            
            AceSimpleCommand cmd = (AceSimpleCommand)GetItemByID(typeof(AceSimpleCommand), cmdId);
            cmd.Visible = value;
            // Visibility and menu presence always move together through this call.
            cmd.ShowInMenu = value;
        }

        public void SetGroupVisible(string groupId, bool value)
        {
            List<string> cmdIDs = GetGroupItems(groupId);
            foreach(string cmdID in cmdIDs)
            {
                SetVisible(cmdID, value);
            }
        }
        public void SetGroupEnable(string groupId, bool value)
        {
            List<string> cmdIDs = GetGroupItems(groupId);
            foreach (string cmdID in cmdIDs)
            {
                SetEnable(cmdID, value);
            }
        }
        public void SetGroupParameters(string groupId, int paramIdx, object paramValue)
        {
            List<string> cmdIDs = GetGroupItems(groupId);
            foreach (string cmdID in cmdIDs)
            {
                AceSimpleCommand cmd = (AceSimpleCommand)GetItemByID(typeof(AceSimpleCommand), cmdID);
                // Commands with too few parameters are skipped. Example: an AceBoolItemCommand has
                // one parameter slot, so index 0 is written and index 1 is skipped.
                if(cmd.Parameters != null && cmd.Parameters.Length > paramIdx)
                {
                    cmd.Parameters[paramIdx] = paramValue;
                }
            }
        }

        public List<string> GetGroupItems(string groupId)
        {
            List<string> cmds;
            if (!m_GroupsDic.TryGetValue(groupId, out cmds))
            {
                throw new AceException("No such id {0} ", groupId);
            }
            // Returns the live list, so changes made by the caller alter the group itself.
            return cmds;
        }
    }  


    #region AceContainerCommand

    public class AceContainerCommand : AceSimpleCommand, INamedCommand
    {
        public string Id { get; private set; }

        public AceContainerCommand(string caption, Image image, object obj)
            : base(caption, image, obj, string.Empty)
        {
            // The caption doubles as the Id, but AddItemToDic never registers a container under
            // it.
            Id = caption;
            Visible = false;
        }

        internal AceContainerCommand AddSubCommands(AceSimpleCommand[] commands)
        {
            foreach (AceSimpleCommand cmd in commands)
            {
                AddSubCommand(cmd);
            }
            // Returns itself so that creation and filling can be written as one expression.
            return this;
        }
    }

    #endregion AceContainerCommand

    #region AceGroupSeparatorCommand

    public class AceGroupSeparatorCommand : AceSeparatorCommand, INamedCommand
    {
        public string Id { get; private set; }

        public AceGroupSeparatorCommand(string id)
            : base()
        {
            // The Id names the group that this separator opens in AceCommandsManager.
            Id = id;
        }
    }

    #endregion AceGroupSeparatorCommand

    #region AceItemCommand

    public class AceItemCommand : AceSimpleCommand, INamedCommand
    {
        public string Id { get; private set; }

        public AceItemCommand(string id, string caption, string imagePath, object obj, string methodName, object[] parameters)
            : this(id, caption, imagePath, obj, methodName, true)
        {
            Parameters = parameters;
        }

        public AceItemCommand(string id, string caption, string imagePath, object obj, string methodName)
            : this(id, caption, imagePath, obj, methodName, true)
        {
        }


        public AceItemCommand(string id, string caption, string imagePath, object obj, string methodName, bool showInMenu)
            : base(caption, null, obj, methodName)
        {
            // An empty Id is refused here, before registration, where AddItemToDic would also
            // refuse it.
            if(string.IsNullOrEmpty(id))
            {
                throw new AceException("must specified id!");
            }
            Id = id;
            if (!string.IsNullOrEmpty(imagePath))
            {
				// Images are resources under the "Solvelin.Ace.UI.Resources." prefix; the path is
				// only loaded when one is given.
				Image = ImageLoader.Load("Solvelin.Ace.UI.Resources." + imagePath + ";Mzi");
            }
            ShowInMenu = showInMenu;
            // Sets the base property directly so that the hidden start does not overwrite the
            // ShowInMenu value just set from the argument.
            base.Visible = false;
        }

        public override bool Visible
        {
            get
            {
                return base.Visible;
            }
            set
            {
                // Setting visibility keeps menu presence in step, so a command shown on a toolbar
                // also appears in the menu.
                base.Visible = value;
                ShowInMenu = value;
            }
        }
    }

    #endregion AceItemCommand

    #region AceBoolItemCommand

    public class AceBoolItemCommand : AceSimpleBoolCommand, INamedCommand
    {
        public string Id { get; private set; }

        internal bool Show { get; set; }

        public AceBoolItemCommand(string id, string captionFalse, string captionTrue, string imagePathFalse, string imagePathTrue, object obj, string methodName)
            : this(id, captionFalse, captionTrue, imagePathFalse, imagePathTrue, obj, methodName, true)
        {
        }

        public AceBoolItemCommand(string id, string captionFalse, string captionTrue, string imagePathFalse, string imagePathTrue, object obj, string methodName, bool showInMenu)
            : base(captionFalse, captionTrue, null, null, obj, methodName)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new AceException("must specified id!");
            }
            Id = id;
            if (!string.IsNullOrEmpty(imagePathTrue))
            {
				ImageTrue = ImageLoader.Load("Solvelin.Ace.UI.Resources." + imagePathTrue + ";Mzi");
            }
            if (!string.IsNullOrEmpty(imagePathFalse))
            {
				Image = ImageLoader.Load("Solvelin.Ace.UI.Resources." + imagePathFalse + ";Mzi");
            }
            ShowInMenu = showInMenu;
            // One parameter slot, which SetGroupParameters can fill at index 0.
            Parameters = new object[1];
            Visible = false;
            this.Show = true;
        }       
    }

    #endregion AceBoolItemCommand

    #region AceItemColorPickerCommand

    public class AceItemColorPickerCommand : AceColorPickerCommand, INamedCommand
    {
        public string Id { get; private set; }

        public AceItemColorPickerCommand(string id, string caption, Image image, Color autoColor, Color color, object obj, string methodName)
            : base(caption, image, autoColor, color, obj, methodName)
        {             
            // The Id is stored as given; an empty Id makes AddItemToDic throw when this command is
            // registered.
            Id = id;
        }
    }
    #endregion AceItemColorPickerCommand
}
