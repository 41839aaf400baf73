/*
 * Hosts the web browser ActiveX control and turns link clicks in displayed pages into application
 * commands. The constructor advises the control's DWebBrowserEvents connection point with this
 * object, so its BeforeNavigate receives every navigation; Dispose unadvises with the saved
 * cookie. A navigation to a URL carrying the application-command prefix raises UICommand with the
 * text after the prefix. Every navigation is cancelled except those ending in "main.html". After
 * the first navigation completes, the browser window is subclassed through IEHwd, using the
 * context menu and parent form set beforehand, and OnClosing stops that subclassing.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using SHDocVw;
using System.Runtime.InteropServices;
using Synopsis.Globals;



namespace Synopsis.DisplayCore
{
	public class HtmlDisplayer : System.Windows.Forms.UserControl, SHDocVw.DWebBrowserEvents
	{
		private System.Windows.Forms.ContextMenu IECustomContext;
		private System.Windows.Forms.Form parentForm;
		private AxSHDocVw.AxWebBrowser axWebBrowser1;
		private HtmlDisplayer.UICommandHandler uiCommandHandler;

		#region similar to doc_gui
		private System.Runtime.InteropServices.UCOMIConnectionPoint icp;

		private IEHwd ieHwnd = new IEHwd();

		#endregion

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// -1 means not advised, and Dispose skips Unadvise in that case.
		/// </summary>
		private int cookie = -1;
		[ComImport, Guid("00000114-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
			public interface IOleWindow
		{
			void GetWindow(out IntPtr phwnd);
			void ContextSensitiveHelp(bool fEnterMode);
		}

		public HtmlDisplayer()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// subscribe to Document Property event=
			UCOMIConnectionPointContainer icpc = (UCOMIConnectionPointContainer)
				axWebBrowser1.GetOcx();
			Guid g = typeof(DWebBrowserEvents).GUID;
			icpc.FindConnectionPoint(ref g, out icp);

			// The returned cookie identifies this subscription and is needed to unadvise it in
			// Dispose.
			icp.Advise(this, out cookie);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (-1 != cookie) 
				{
					icp.Unadvise(cookie);
				}
				cookie = -1;
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(HtmlDisplayer));
			this.axWebBrowser1 = new AxSHDocVw.AxWebBrowser();
			((System.ComponentModel.ISupportInitialize)(this.axWebBrowser1)).BeginInit();
			this.SuspendLayout();
			// 
			// axWebBrowser1
			// 
			this.axWebBrowser1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.axWebBrowser1.Enabled = true;
			this.axWebBrowser1.Location = new System.Drawing.Point(0, 0);
			this.axWebBrowser1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axWebBrowser1.OcxState")));
			this.axWebBrowser1.Size = new System.Drawing.Size(408, 264);
			this.axWebBrowser1.TabIndex = 0;
			this.axWebBrowser1.NavigateComplete2 += new AxSHDocVw.DWebBrowserEvents2_NavigateComplete2EventHandler(this.axWebBrowser1_NavigateComplete2);
			// 
			// HtmlDisplayer
			// 
			this.Controls.Add(this.axWebBrowser1);
			this.Name = "HtmlDisplayer";
			this.Size = new System.Drawing.Size(408, 264);
			((System.ComponentModel.ISupportInitialize)(this.axWebBrowser1)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		#region browser events

		#region UICommand

		public delegate void UICommandHandler(string guid);

		public event UICommandHandler UICommand
		{
			// The synchronized accessors lock this instance while changing the handler list.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { uiCommandHandler += value; }
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { uiCommandHandler -= value; }
		}

		#endregion


		#region Properties

		public ContextMenu MainContextMenu
		{
			get { return IECustomContext;}
			set { IECustomContext = value;}
		}

		public Form MainParentForm
		{
			get { return parentForm;}
			set { parentForm = value;}
		}

		public IntPtr BrowserHandle
		{
			get
			{
				IntPtr hwnd = IntPtr.Zero;
				try
				{
					// Any failure in the cast or the call is logged and yields IntPtr.Zero.
					IOleWindow oleWindow = (IOleWindow)axWebBrowser1.Document;
					oleWindow.GetWindow(out hwnd);
				}
				catch(Exception e)
				{
					Logging.errMsg("err get doc handle", e);
					hwnd=IntPtr.Zero;
				}
				return hwnd;
			}
		}
		#endregion
		#region New event handler for UICommand

		protected virtual void OnUICommand(string guid)
		{
			if(uiCommandHandler != null)
				uiCommandHandler(guid);
		}

		#endregion
			
		/// <summary>
		/// Call this before the control goes away so the browser window's subclassing is undone.
		/// Errors are only logged.
		/// </summary>
		public void OnClosing()
		{
			try
			{
				if(ieHwnd != null)
					if(this.axWebBrowser1!=null)
						ieHwnd.StopSubclass(ieHwnd.IEFromhWnd(this.axWebBrowser1.Handle));
			}
			catch(Exception e)
			{
				Logging.errMsg("could not close webbrowser",e);
			}

		}


		public void BeforeNavigate(string URL, int Flags, string TargetFrameName, ref Object PostData, string Headers, ref bool Cancel)
		{
			// The main page is allowed to load: returning here leaves Cancel unset.
			if(URL.EndsWith("main.html"))
				return;

			// For example, a URL made of the prefix followed by "abc" raises UICommand("abc"). A
			// URL equal to the prefix alone raises nothing but is still cancelled.
			if(URL.StartsWith(HtmlRendering.encode_AppCommand) && URL.Length > HtmlRendering.encode_AppCommand.Length)
			{
				string guid = URL.Substring(HtmlRendering.encode_AppCommand.Length);
				this.OnUICommand(guid);
			}
			// Every other navigation, command or not, is stopped so the displayed page stays in
			// place.
			Cancel = true;
		}


		public void navigateToFile(string path)
		{
			object o = null;
			axWebBrowser1.Navigate(path,ref o,ref o,ref o,ref o);
		}

		/// <summary>
		/// These members are part of the event interface advised in the constructor. They must
		/// exist to receive events but do nothing here.
		/// </summary>
		public void PropertyChange(string Property)
		{
		}

		public void NavigateComplete(string URL)
		{
		}

		public void WindowActivate()
		{
		}

		public void FrameBeforeNavigate(string URL, int Flags, string TargetFrameName, ref Object PostData, string Headers, ref bool Cancel)
		{
		}

		public void NewWindow(string URL, int Flags, string TargetFrameName, ref Object PostData, string Headers, ref bool Processed)
		{
		}

		public void FrameNewWindow(string URL, int Flags, string TargetFrameName, ref Object PostData, string Headers, ref bool Processed)
		{
		}

		public void TitleChange(string Text)
		{
		}

		public void DownloadBegin()
		{
		}

		public void DownloadComplete()
		{
		}

		public void WindowMove()
		{
		}

		public void WindowResize()
		{
		}

		public void Quit(ref bool Cancel)
		{
		}

		 

		public void ProgressChange(int Progress, int ProgressMax)
		{
		}

		public void StatusTextChange(string Text)
		{
		}

		public void CommandStateChange(int Command, bool Enable)
		{
		}

		public void FrameNavigateComplete(string URL)
		{
		}

		#endregion

		private void axWebBrowser1_NavigateComplete2(object sender, AxSHDocVw.DWebBrowserEvents2_NavigateComplete2Event e)
		{
			//
			// This is ok here for now because this method runs only once after the first
			// time the control is shown.
			//
			if(ieHwnd.oldWndProc.ToInt32() == 0)
			{
				IntPtr pBrwsr = ieHwnd.IEFromhWnd(this.axWebBrowser1.Handle);

				//
				// Keep the context menu and form to set as owner
				// of the context menu when time comes for it.
				//
				ieHwnd.IEContextMenu = IECustomContext;
				ieHwnd.CurrForm = this.parentForm;
                
				//
				// Set the EventNotification class to call back the
				// changes and start watching the message queue.
				//
				ieHwnd.StartSubclass(pBrwsr);
			}
		}


	}

}
