using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;

using System.Windows.Forms;

using Microsoft.Win32;

using Synopsis.Globals;


namespace Synopsis.DisplayCore
{
	/// <summary>
	/// Shell utils for UI
	/// </summary>
	public class ShellUtils
	{
		/// <summary>
		/// Data structure describing a only open with application
		/// </summary>
		public struct LaunchWith {
			public string appName;
			public string appScreenName;
			public string appExePath;
		}
		
		
		public static bool launchFileAndSelectApp(string path) {
			try{
				Process proc = new Process();
				// The path is appended without quotes.
				ProcessStartInfo info = new ProcessStartInfo("rundll32.exe","shell32.dll,OpenAs_RunDLL "+path);
				proc.StartInfo = info;
				proc.Start();
				proc.Close();
				return true;
			}
			catch (Exception e) {
				Logging.errMsg("could not show original", e);
				return false;
			}
		}
		

		public static bool showExplorerOriginal(string path) {
			try{
				Process proc = new Process();
				// Quoting the path keeps spaces from splitting the select argument.
				ProcessStartInfo info = new ProcessStartInfo("explorer.exe","/select,\""+path+"\"");
				proc.StartInfo = info;
				proc.Start();
				proc.Close();
				return true;
			}
			catch (Exception e) {
				Logging.errMsg("could not show original", e);
				return false;
			}
		}


		/// <summary>
		/// Launches a file or directory, flexibly
		/// </summary>
		/// <param name="path">the path to launch</param>
		/// <param name="appPath">the application to launch with</param>
		/// <returns>succ</returns>
		public static bool launchFileOrDir(string path, string appPath) {
			if (appPath == null) {
                try
				{
                    // These are the arguments to Shell.Application.ShellExecute: file, arguments,
                    // directory, verb "open", and show flag 1. Late binding avoids referencing a
                    // COM interop assembly.
                    object[] parameters = new object[5] { path, string.Empty, string.Empty, "open", 1 };

                    Type shellApp = Type.GetTypeFromProgID("Shell.Application");
                    Object shell = Activator.CreateInstance(shellApp);

                    shellApp.InvokeMember("ShellExecute", BindingFlags.InvokeMethod, null, shell, parameters);
                    return true;
				}
				catch (Exception e) {
					Logging.errMsg("could not launch file path ",e);
					return false;
				}
			}
			else {
				try {
					Process proc = new Process();
					// The file path is quoted and passed as the only argument to the chosen
					// application.
					ProcessStartInfo info = new ProcessStartInfo(appPath,"\""+path+"\"");
					proc.StartInfo = info;
					proc.Start();
					proc.Close();
					return true;
				}
				catch (Exception e) {
					Logging.errMsg("could not launch file path in launch proc",e);
					return false;
				}
			}
		}


		/// <summary>
		/// Copies text to clip , and add some formats useful fo copying to other apps
		/// </summary>
		/// <param name="text">the text</param>
		/// <returns>succ</returns>
		public static bool copyTextToClipboard(string text) {
			try {
                // Both Unicode and ANSI text formats are set so apps that read only one of them
                // can still paste.
                DataObject o = new DataObject(DataFormats.UnicodeText, text);
                o.SetData(DataFormats.Text, text);
				
				// clear clip and set data
                Clipboard.SetDataObject(o);

                return true;
			}
			catch (Exception e) {
				Logging.errMsg("could not set text to clipboard",e);
				return false;
			}
		}


		/// <summary>
		/// Copies a file to the local clipboard
		/// </summary>
		/// <param name="path">the file to copy</param>
		/// <returns>succ</returns>
		public static bool copyFileToClipboard(string path) {
			try {
				string[] files = {path};
                
				// FileDrop makes the file pasteable in Explorer. The string format carries the
				// path for text targets.
				DataObject o = new DataObject(DataFormats.FileDrop, files);
				o.SetData(DataFormats.StringFormat, files[0]);
				
				// clear clip and set data
                Clipboard.SetDataObject(o);
			}
			catch (Exception e) {
				Logging.errMsg("could not copy to clipboard",e);
				return false;
			}

			return true;
		}


		/// <summary>
		/// Gets the submenu of applications installed to launch files with 
		/// a certain extension
		/// </summary>
		/// <param name="ext">the file extension</param>
		/// <param name="eventHandler">handler to create</param>
		/// <returns>the submenus or null</returns>
		public static MenuItem[] getLaunchWithMenu(string ext, EventHandler eventHandler, out ArrayList launchWithDetail) {
			MenuItem[] menus = null;

			launchWithDetail = getLaunchWith(ext);

			if (launchWithDetail != null) {
				
				// Entries follow the order of launchWithDetail, so a click handler can map a menu
				// index back to its LaunchWith. The result is never null, because getLaunchWith
				// always returns a list.
				menus = new MenuItem[launchWithDetail.Count];
				int resInd = 0;

				foreach (LaunchWith lw in launchWithDetail) {
					MenuItem mItem = new MenuItem(lw.appScreenName);
					mItem.Click += eventHandler;
					menus[resInd] = mItem;
					resInd++;
				}
				
			}
			return menus;
		}


		/// <summary>
		/// Gets all application that can open a certain file extension
		/// </summary>
		/// <param name="ext">the extension</param>
		/// <returns>the list of applications</returns>
		private static ArrayList getLaunchWith(string ext) {
            Hashtable seenApps = new Hashtable();
			ArrayList baseList = new ArrayList();

			if (ext == null) 
				return baseList;
			
			ext = ext.Trim();

			// Per-user entries are merged first, so they win over global entries with the same
			// name and keep their order first. Each source fails independently.
			try {
				mergeItems(seenApps, baseList, getLaunchWithCurrentUser(ext));
			}
			catch (Exception e) {
				Logging.errMsg("could not get launch with ",e);
			}

			try {
				mergeItems(seenApps, baseList, getLaunchWithGlobal(ext));
			}
			catch (Exception e) {
                Logging.errMsg("could not get launch with2 ", e);
			}

			return baseList;
		}


		/// <summary>
		/// Merges the two list of applications
		/// </summary>
		/// <param name="seen">tracking duplicates</param>
		/// <param name="baseList">the result list</param>
		/// <param name="toaddList">the new list</param>
		private static void mergeItems(Hashtable seen, ArrayList baseList, ArrayList toaddList) {
			if ((baseList == null) || (toaddList == null))
				return;

			foreach (LaunchWith lw in toaddList) {
				// only add if not found before
				if (!seen.ContainsKey(lw.appName.ToLower())) {
					seen.Add(lw.appName.ToLower(), null);
					baseList.Add(lw);
				}
			}
		}
		
		
		/// <summary>
		/// Gets all application that can open a certain file extension
		/// </summary>
		/// <param name="ext">the file extension</param>
		/// <returns>the open with applicatons</returns>
		private static ArrayList getLaunchWithGlobal(string ext) {

			ArrayList appNames = new ArrayList();
			
			if (ext == null) 
				return appNames;
			
			ext = ext.ToLower();
	
			string appsKey = ext+"\\OpenWithList";

			RegistryKey appListRel = Registry.ClassesRoot.OpenSubKey(appsKey);

			if (appListRel != null) {
				
				string[] appNamesArr = appListRel.GetSubKeyNames();

				foreach (string appName in appNamesArr) {
					if ((appName != null) && (appName != String.Empty)) {
						// got an app, check whether an open string exists
						LaunchWith lw = new LaunchWith();
						
						lw.appName = appName;

						if (getAppDetails(appName, out lw.appScreenName, out lw.appExePath))
							appNames.Add(lw);
					}
				}
				appListRel.Close();
			}
			
			return appNames;
		}
		
		
		/// <summary>
		/// Gets all application that can open a certain file extension
		/// </summary>
		/// <param name="ext">the file extension</param>
		/// <returns>open with application</returns>
		private static ArrayList getLaunchWithCurrentUser(string ext) {

			ArrayList appNames = new ArrayList();
			if (ext == null) 
				return appNames;
			
			ext = ext.Trim();

			string appsKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\"+ext+@"\OpenWithList";

			RegistryKey appListCurrUser = Registry.CurrentUser.OpenSubKey(appsKey);

			if (appListCurrUser != null) {
				
				// Value names are enumerated, and MRUList is skipped because it is not an app
				// entry.
				string[] appNamesArr = appListCurrUser.GetValueNames();

				foreach (string appNameVal in appNamesArr) {
					if (String.Compare(appNameVal,"MRUList",true) != 0) {
						string appName = (string) appListCurrUser.GetValue(appNameVal);
				
						if ((appName != null) && (appName != String.Empty)) {
							// got an app, check whether an open string exists
							LaunchWith lw = new LaunchWith();
							
							lw.appName = appName;
							if (getAppDetails(appName, out lw.appScreenName, out lw.appExePath))
								appNames.Add(lw);
						}
					}
				}
				appListCurrUser.Close();
			}
			return appNames;
		}
		
		
		/// <summary>
		/// Tests whether an app supports a command
		/// </summary>
		/// <param name="appName">the app to test</param>
		/// <param name="cmd">the command to test</param>
		/// <param name="execpath">get the exe command</param>
		/// <returns>exists</returns>
		private static bool hasAppCmd(string appName, string cmd, out string execpath) {
			// open key
			string appsKey = @"Software\Classes\Applications\"+appName+@"\shell\"+cmd;
			
			// A shell verb key alone counts as support. A missing command subkey still returns
			// true, with an empty path.
			RegistryKey appPar = Registry.LocalMachine.OpenSubKey(appsKey);

			if (appPar != null) {
				// got an app with it, check

				RegistryKey appCmd = appPar.OpenSubKey(@"command");
				// get path
				if (appCmd != null) {
					execpath = (string) appCmd.GetValue(null);
					appCmd.Close();
				}
				else
					execpath = string.Empty;
				appPar.Close();
					
				// successful
				return true;
			}

			execpath = string.Empty;
			return false;

		}


		/// <summary>
		/// Tests whether an app supports the edit command
		/// </summary>
		/// <param name="appName">the app to test</param>
		/// <param name="execpath">the path to launch it with</param>
		/// <returns>succ</returns>
		private static bool hasAppEditCmd(string appName, out string execpath) {
			return hasAppCmd(appName, "edit", out execpath);
		}


		/// <summary>
		/// Tests whether an app supports the open command
		/// </summary>
		/// <param name="appName">the app to test</param>
		/// <param name="execpath">the path to launch it with</param>
		/// <returns>succ</returns>
		private static bool hasAppOpenCmd(string appName, out string execpath) {
			return hasAppCmd(appName, "open", out execpath);
		}


		/// <summary>
		/// Gets the nice screen name of an open with application, and the path to launch it
		/// </summary>
		/// <param name="appName">the name of the app</param>
		/// <param name="appScreenName">nice UI name</param>
		/// <param name="appPath">path to launch it</param>
		/// <returns>succ</returns>
		private static bool getAppDetails(string appName, out string appScreenName, out string appPath) {
			appScreenName = string.Empty;
			appPath = string.Empty;
			
			string execCmd;

			// The open verb is tried before edit. Only apps with one of these verbs are listed.
			if (hasAppOpenCmd(appName, out execCmd) 
					||hasAppEditCmd(appName, out execCmd)) {

				string realAppKey = @"Software\Microsoft\Windows\CurrentVersion\App Paths\"+appName;
				RegistryKey realApp = Registry.LocalMachine.OpenSubKey(realAppKey);

				// Without an App Paths entry, the bare app name is used as the launch path.
				if (realApp == null) 
					// file is missing or registered elsewhere
					appPath = appName;
				else
					appPath = (string) realApp.GetValue(null);
				
				// try to get a friendly name
				string appInfo = @"Software\Classes\Applications\"+appName+@"\shell";
				RegistryKey appParent = Registry.LocalMachine.OpenSubKey(appInfo);

				if (appParent != null) {
					appScreenName = (string) appParent.GetValue("FriendlyCache");
					appParent.Close();
				}

				if ((appScreenName == null) || (appScreenName == string.Empty)) {
					string appClassKey = @"Software\Classes\Applications\"+appName;

					RegistryKey appClass = Registry.LocalMachine.OpenSubKey(appClassKey);
					if (appClass != null) {
						appScreenName = (string) appClass.GetValue("FriendlyAppName");
						appClass.Close();
					}
				
				}
				if (realApp != null) 
					realApp.Close();

				// The fallback is the exe name without its extension.
				if ((appScreenName == string.Empty)||(appScreenName == null))
					appScreenName = Path.GetFileNameWithoutExtension(appName);
				
				// success
				return true;
			}
			return false;
		}
		
	}
}
