/*
 * Serves as the plugin entry point, registering the checkbox region under the "checkbox" tag. It
 * offers one menu item that inserts a new unchecked region. Initialize fills the dependency list
 * and an empty drag-and-drop list, and both stay null until it runs.
 */
using System;
using SMath.Controls;
using SMath.Manager;

namespace CheckBoxPlugin
{
	public class Implementer: IPluginCustomRegion, IPlugin, IDisposable
	{	
		private AssemblyInfo[] dependences;
		private DragAndDropFileType[] dragAndDropFileTypes;

		string IPluginCustomRegion.TagName
		{
			get
			{
				return "checkbox";
			}
		}

		Type IPluginCustomRegion.RegionType => typeof(CheckBoxRegion);

		RegionBase IPluginCustomRegion.CreateNew(SessionProfile sessionProfile)
		{
			return new CheckBoxRegion(sessionProfile);
		}

		DragAndDropFileType[] IPluginCustomRegion.DragAndDropFileTypes
		{
			get
			{
				return dragAndDropFileTypes;
			}
		}

		string[] IPluginCustomRegion.SupportedClipboardFormats
		{
			get
			{
				return new string[0];
			}
		}

		MenuButton[] IPluginCustomRegion.GetContextMenuItems(MenuContext context)
		{
			return new MenuButton[0];
		}

		MenuButton[] IPluginCustomRegion.GetMenuItems(SessionProfile sessionProfile)
		{
			// The label is Russian when the session language abbreviation is "RUS" and English
			// otherwise.
			return new MenuButton[]
			{
				new MenuButton($"{(sessionProfile.CurrentLanguage.Abbr == "RUS" ? "Флажок" : "Checkbox")}", InsertCheckbox) { Behavior = MenuButtonBehavior.Silent }
			};
		}

		AssemblyInfo[] IPlugin.Dependences
		{
			get
			{
				return dependences;
			}
		}
		
		private void InsertCheckbox(MenuButtonArgs args)
		{
			args.CurrentRegion = new CheckBoxRegion(args.SessionProfile);
		}
		
		void IPlugin.Initialize()
		{
			// Declares a dependency on the host at version 0.95, identified by the given GUID.
			this.dependences = new AssemblyInfo[]
			{
				new AssemblyInfo("SMath Studio", new Version(0, 95), new Guid("a37cba83-b69c-4c71-9992-55ff666763bd"))
			};
			this.dragAndDropFileTypes = new DragAndDropFileType[0];
		}

		void IDisposable.Dispose()
		{
		}
	}
}
