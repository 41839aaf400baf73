/*
 * Wraps one SearchGui form behind the ICSynServer members, so that a client can show, close,
 * query, fill and focus it through this COM-visible class. Each public member forwards to the form
 * inside a try/catch that logs failures through Logging.errMsg instead of throwing. Setting
 * EditBoxText before the form has loaded also starts a background thread that asks the form, one
 * second later, to resend its input content.
 */
using System;
using System.Threading;
using System.Windows.Forms;

using Synopsis.DisplayCore;
using Synopsis.Globals;

namespace SynServer
{
	/// Make sure to use this with the exact same Guid and ClassInterface, that the .tlb file
	/// was build with, otherwise you will run into trouble!
	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
	[System.Runtime.InteropServices.Guid("681D1570-C325-438a-B57A-30FF42CF3CE6")]
	public class CSynServer : ICSynServer
	{
		private Synopsis.DisplayCore.SearchGui myForm;
		/// <summary>
		/// Created at most once per instance: resendTextboxDetails starts a thread only while this
		/// is null and never resets it, so later sets made before loading start no further thread.
		/// </summary>
		private Thread resender = null;
		
		public CSynServer()
		{
			try
			{
				myForm = new Synopsis.DisplayCore.SearchGui();
			}
			catch (Exception err)
			{
				Logging.errMsg("could not get new form", err);
			}
		}
		public void ShowForm()
		{
			try
			{
				myForm.Show();
			}
			catch(Exception err)
			{
				Logging.errMsg("could not show form", err);
			}
		}
		public void CloseForm()
		{
			try
			{
				myForm.Close();
			}
			catch (Exception err)
			{
				Logging.errMsg("could not close form", err);
			}
		}
		public bool FormIsVisible 
		{ 
			get
			{ 
				try
				{
					return myForm.Visible;
				}
				catch (Exception err)
				{
					Logging.errMsg("could not query form visible", err);
					// A failed query reports the form as hidden rather than propagating the error.
					return false;
				}
			}
		}
		public string EditBoxText 
		{ 
			get 
			{ 
				try
				{
					return myForm.EditBoxText;
				}
				catch (Exception err)
				{
					Logging.errMsg("could not get text", err);
					return string.Empty;
				}
			}
			set 
			{ 
				try
				{
					if (!myForm.hasLoaded())
					{ // if the win gui has started but has not loaded this method is failing
						resendTextboxDetails();
					}
				}
				catch (Exception err)
				{
					Logging.errMsg("err in set edit box", err);
				}
				// Kept separate from the load check above, so the text is still applied
				// immediately even if that check threw.
				try
				{
					myForm.ensureVisible();
					myForm.EditBoxText = value; 
				}
				catch (Exception err)
				{
					Logging.errMsg("could not set text", err);
				}
			}
		}
		public void SetFocusToDotNetForm()
		{
			try
			{
				if (myForm.WindowState == FormWindowState.Minimized)
				{
					myForm.WindowState = FormWindowState.Normal;
				}
				myForm.Focus();
			}
			catch (Exception err)
			{
				Logging.errMsg("could not set focus to form", err);
			}
		}
		public void ShowMoreDetails()
		{
			try
			{
				myForm.MoreDetail();
			}
			catch (Exception err)
			{
				Logging.errMsg("could not show more details", err);
			}
		}
		public void ShowLessDetails()
		{
			try
			{
				myForm.LessDetail();
			}
			catch (Exception err)
			{
				Logging.errMsg("could not show less details", err);
			}
		}
		// ------ private methods ------
		
		private void resendTextboxDetails()
		{
			if (resender == null)
			{
				ThreadStart threadStart = new ThreadStart(doSend);
				resender = new Thread(threadStart);
				resender.Start();
			}		
		}
		
		private void doSend()
		{
			// Waits one second on the worker thread before resending, so the setter that started
			// it is not blocked.
			Thread.Sleep(1000);
			if (myForm != null) // if not then must have been closed down externally
			{
				myForm.resendInputContent();
			}
		}
	}
}
