/*
 * Finds the child window of class "Internet Explorer_Server" under a given window and replaces
 * that window's procedure so that a right click shows a supplied context menu. IEFromhWnd starts
 * the search; EnumChildWindows calls EnumChild for each child, and EnumChild writes the first
 * match into GhWnd. StartSubclass installs MyWndProc and keeps the previous procedure in
 * oldWndProc, and StopSubclass puts it back. CurrForm must be set before the first right click,
 * because MyWndProc shows the menu relative to that form.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
namespace Synopsis.DisplayCore{
/// <summary>
///  sets the right button context menu
/// </summary>
	public class IEHwd
	{
		public IntPtr oldWndProc = System.IntPtr.Zero;
		/// <summary>
		/// Kept in a field so the delegate handed to SetWindowLong stays referenced for as long as
		/// this object lives.
		/// </summary>
		private Win32WndProc  newWndProc = null;
		private delegate int EnumChildProcedure (IntPtr hWnd, IntPtr lParam);
		private delegate int Win32WndProc (IntPtr hWnd, int Msg, int wParam, int lParam);
		private const int GWL_WNDPROC = -4;
		private  const int WM_LBUTTONDOWN = 513;
		private  const int WM_RBUTTONDOWN = 516;
		private  const int WM_RBUTTONDBLCLK = 518;
		private IntPtr GhWnd;
		private ContextMenu ieContextMenu;
		private Form currForm;

		[DllImport("user32")]   
		public static extern int GetClassName 
               (int hwnd, StringBuilder lpClassName, int nMaxCount);       
		[DllImport("user32")]   
		public static extern int EnumChildWindows
               (int hwndParent, Delegate lpEnumFunc, int lParam);        
		[DllImport("user32")]   
		private static extern IntPtr SetWindowLong 
               (IntPtr hWnd, int nIndex, Win32WndProc newProc);
		[DllImport("user32")]   
				private static extern  int CallWindowProc
               (IntPtr lpPrevWndFunc, IntPtr hWnd, int Msg, int wParam, int lParam);
				[DllImport("user32")]   
				private static extern IntPtr SetWindowLong 
					(IntPtr hWnd, int nIndex, IntPtr newProc);
		[DllImport("user32")]
		public static extern int GetCursorPos(ref Point lpPoint);

		[DllImport("user32")] 
		public static extern int ScreenToClient(int hwnd, ref Point lpPoint); 
		public ContextMenu IEContextMenu
		{
			set {
				ieContextMenu = value;
			}
		}
		public Form CurrForm
		{
			set {
				currForm = value;
			}
		}

		/// <summary>
		/// NULL, when not found
		/// </summary>
		/// <param name="hWnd"></param>
		/// <returns></returns>
		public IntPtr IEFromhWnd(IntPtr hWnd){
			//no server?
			
			GhWnd = hWnd;
			// A zero handle skips the search.
			if (hWnd.Equals(IntPtr.Zero)==false && !IsIEServerWindow(hWnd))
			{
				GhWnd = IntPtr.Zero;
				EnumChildProcedure ecp = new EnumChildProcedure(EnumChild)	;
				EnumChildWindows(hWnd.ToInt32(),ecp ,hWnd.ToInt32());     
			}
			// If hWnd is zero or is already the server window, no search runs and hWnd itself
			// is returned.
			return GhWnd;
		}
		/// <summary>
		/// Returning 0 stops EnumChildWindows at the first server window, so GhWnd holds that one;
		/// 1 continues the enumeration.
		/// </summary>
		private int EnumChild(IntPtr hWnd, IntPtr lParam)
		{
			if (IsIEServerWindow(hWnd))
			{
				GhWnd = hWnd;
				return 0;
			}
             
			return 1;
		}
		private Boolean IsIEServerWindow(IntPtr hWnd)
		{
			try
			{
				StringBuilder ClassName=new StringBuilder(256);     
				GetClassName(hWnd.ToInt32(),ClassName,ClassName.MaxCapacity);     
				if(ClassName.ToString()=="Internet Explorer_Server")     
				{     
					return true;
				}
				else      
					return false;
			}
			catch(Exception exc)
			{
				Globals.Logging.errMsg("IsIEServerWindow",exc);
			}
			return false;

		}
		public void StartSubclass(IntPtr hWnd)
		{
			try
			{                    
				newWndProc=new Win32WndProc(MyWndProc) ;     
				//have we already started and now wanting to restart         

				if(oldWndProc.ToInt32()!= 0)
				{
					SetWindowLong(hWnd,GWL_WNDPROC ,newWndProc) ;    
				}
				else
				{
					oldWndProc= SetWindowLong(hWnd,GWL_WNDPROC ,newWndProc) ;    
				}
			}
			catch(Exception exc)
			{
				Globals.Logging.errMsg("StartSubclass",exc);
			}
		}



		public void StopSubclass(IntPtr hWnd)
		{
			// Restores the procedure saved by the first StartSubclass call.
			SetWindowLong(hWnd,GWL_WNDPROC ,oldWndProc) ;    
		}


		private int MyWndProc (IntPtr hWnd, int Msg, int wParam, int lParam)
		{
			
			switch(Msg)
			{
				// The cursor position comes in screen coordinates and is mapped into currForm's
				// client area so the menu opens under the pointer. Returning 0 without calling the
				// old procedure keeps the right click from the control.
				case WM_RBUTTONDOWN:        
				{
				
					Point MousePos=new Point();     
					GetCursorPos(ref MousePos);
					ScreenToClient(currForm.Handle.ToInt32(),ref MousePos);  
					if (ieContextMenu != null)
						ieContextMenu.Show(currForm,MousePos);
					return 0;
					 
				}  
				// Right double clicks are swallowed as well.
				case WM_RBUTTONDBLCLK: 
				{
					return 0;
				}  

				default:
				{
				    
					// Every other message goes to the saved procedure unchanged.
					return CallWindowProc(oldWndProc,hWnd,Msg,wParam,lParam);
				}
				 
			}
			
		}
	}
}
