namespace Synopsis.Wizards
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Security.Principal;

	public class LibraryList : System.Windows.Forms.UserControl
	{
        public struct LibraryDisplayItem
        {
            public string name;
            public string location;
            public string owner;
            public long size;
            public string status;
        }

        public delegate void LibraryCheckedHandler(LibraryDisplayItem d);
        public event LibraryCheckedHandler LibraryChecked;

        public delegate void LibraryUncheckedHandler(LibraryDisplayItem d);
        public event LibraryUncheckedHandler LibraryUnchecked;

        private System.Windows.Forms.ListView lvLibraries;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.Windows.Forms.ColumnHeader columnHeader4;
		private System.Windows.Forms.ColumnHeader columnHeader5;
		private System.Windows.Forms.ColumnHeader columnHeader6;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

        private System.Collections.ArrayList checkedItems = new System.Collections.ArrayList();

		public LibraryList()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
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
			this.lvLibraries = new System.Windows.Forms.ListView();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
			this.SuspendLayout();
			// 
			// lvLibraries
			// 
			this.lvLibraries.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.lvLibraries.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.lvLibraries.CheckBoxes = true;
			this.lvLibraries.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						  this.columnHeader2,
																						  this.columnHeader3,
																						  this.columnHeader4,
																						  this.columnHeader5,
																						  this.columnHeader6});
			this.lvLibraries.FullRowSelect = true;
			this.lvLibraries.Location = new System.Drawing.Point(0, 0);
			this.lvLibraries.MultiSelect = false;
			this.lvLibraries.Name = "lvLibraries";
			this.lvLibraries.Size = new System.Drawing.Size(640, 360);
			this.lvLibraries.TabIndex = 19;
			this.lvLibraries.View = System.Windows.Forms.View.Details;
			this.lvLibraries.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.lvLibraries_ItemCheck);
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Name";
			this.columnHeader2.Width = 102;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "Location";
			this.columnHeader3.Width = 240;
			// 
			// columnHeader4
			// 
			this.columnHeader4.Text = "Owner";
			this.columnHeader4.Width = 91;
			// 
			// columnHeader5
			// 
			this.columnHeader5.Text = "Size";
			// 
			// columnHeader6
			// 
			this.columnHeader6.Text = "Status";
			this.columnHeader6.Width = 140;
			// 
			// LibraryList
			// 
			this.Controls.Add(this.lvLibraries);
			this.Name = "LibraryList";
			this.Size = new System.Drawing.Size(640, 360);
			this.ResumeLayout(false);

		}
		#endregion

        public void Add (LibraryDisplayItem dispItem)
        {
            // The order must match the column headers: Name, Location, Owner, Size, Status.
            string[] s = new string[5];
            s[0] = dispItem.name;
            s[1] = dispItem.location;
            s[2] = dispItem.owner;
            s[3] = sizeToString (dispItem.size);
            s[4] = dispItem.status;

            ListViewItem item = new ListViewItem (s, -1);
            // The struct is boxed into Tag, so Items and CheckedItems return copies and changing
            // them does not alter the row.
            item.Tag = dispItem;

            lvLibraries.Items.Add (item);
        }

        public ArrayList Items
        {
            get
            {
                ArrayList a = new ArrayList();

                foreach (ListViewItem lvi in lvLibraries.Items)
                {
                    a.Add(lvi.Tag);
                }

                return a;
            }
        }

        public void ClearList()
        {
            lvLibraries.Items.Clear ();

            // A new list replaces the old one, so any list taken earlier from CheckedItems is left
            // as it was.
            checkedItems = new ArrayList ();
        }

        /// <summary>
        /// A array of item Tags which are checked in this LibraryList object
        /// </summary>
        public ArrayList CheckedItems
        {
            get
            {
                ArrayList list = new ArrayList ();

                // Order follows the order in which items were checked, not the order of rows.
                foreach (ListViewItem item in checkedItems)
                {
                    list.Add (item.Tag);
                }

                return list;
            }
        }

        /// <summary>
        /// Converts a file length in bytes to a string representation
        /// </summary>
        /// <param name="size">size of file in bytes</param>
        /// <returns>formatted string</returns>
        private string sizeToString (long size)
        {
            
            // Units are powers of 1024 and division truncates, so 1610612736 bytes (1.5 GB) shows
            // as "1 GB" and 1536 bytes as "1 KB".
            if (size >= 1073741824L)
            {
                long giga = size / 1073741824L;
                return giga.ToString () + " GB";
            }

            if (size >= 1048576L)
            {
                long mega = size / 1048576L;
                return mega.ToString () + " MB";
            }

            if (size >= 1024L)
            {
                long kilo = size / 1024L;
                return kilo.ToString () + " KB";
            }

            // Sizes from 1 to 1023 bytes round up to "1 KB" so a non-empty library never reads as
            // empty; zero and negative sizes give "0 KB".
            if (size > 0L)
            {
                return "1 KB";
            }

            return "0 KB";
        }

        /// <summary>
        /// This handler is called every time the check state of an item changes. The CheckState can be Checked or Unchecked.
        /// </summary>
        /// <param name="sender">The object which sent the event</param>
        /// <param name="e">arguments describing the event, including the item index and the new check value.</param>
        private void lvLibraries_ItemCheck (object sender, System.Windows.Forms.ItemCheckEventArgs e)
        {
            // Indeterminate is ignored, so neither the tracked list nor any listener changes for
            // it.
            switch (e.NewValue)
            {
                case CheckState.Checked:
                    // ItemCheck fires before the item's Checked property changes, so the item is
                    // tracked here by the new value; reading lvi.Checked in this handler would
                    // still give the old state.
                    checkedItems.Add (lvLibraries.Items [e.Index]);
                    OnItemChecked (lvLibraries.Items [e.Index]);
                    break;
                case CheckState.Unchecked:
                    // Remove on an item not in the list does nothing, so an uncheck of an item
                    // never tracked is harmless.
                    checkedItems.Remove (lvLibraries.Items [e.Index]);
                    OnItemUnchecked (lvLibraries.Items [e.Index]);
                    break;
            }
            
        }

        /// <summary>
        /// Uncheks a library based on the it's location
        /// </summary>
        /// <param name="path">The location of the library to uncheck</param>
        public void UncheckLib (string path)
        {
            LibraryDisplayItem ld;

            foreach (ListViewItem lvi in lvLibraries.Items)
            {
                // Every Tag must be a LibraryDisplayItem, as Add stores it; any other Tag throws
                // on this cast.
                ld = (LibraryDisplayItem) lvi.Tag;

                // The match ignores case, and every row with that location is unchecked, not just
                // the first; each change raises LibraryUnchecked through the ItemCheck handler.
                if (String.Compare (ld.location, path, true) == 0)
                {
                    // Setting Checked raises ItemCheck only when the state actually changes, so
                    // rows already unchecked raise no event.
                    lvi.Checked = false;
                }
            }
        }

        /// <summary>
        /// Calls the LibraryChecked event
        /// </summary>
        /// <param name="item">The ListViewItem which has been checked.</param>
        private void OnItemChecked (System.Windows.Forms.ListViewItem item)
        {
            // With no subscribers the change is still tracked in checkedItems, only the
            // notification is skipped.
            if (LibraryChecked != null)
            {
                LibraryChecked ((LibraryDisplayItem) item.Tag);
            }
        }

        /// <summary>
        /// Calls the LibraryUnchecked event
        /// </summary>
        /// <param name="item">The ListViewItem which has been unchecked.</param>
        private void OnItemUnchecked (System.Windows.Forms.ListViewItem item)
        {
            if (LibraryUnchecked != null)
            {
                LibraryUnchecked ((LibraryDisplayItem) item.Tag);
            }
        }
	}
}
