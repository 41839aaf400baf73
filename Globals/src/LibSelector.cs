using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace Synopsis.Globals
{
	/// <summary>
	/// the liblist control is here
	/// </summary>
	public class LibSelector : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.TreeView libTree;

		/// <summary>
		/// the libs shown in the tree
		/// </summary>
		private ArrayList myLibs;

		/// <summary>
		/// the container
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// creates a liblist
		/// </summary>
		public LibSelector()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// Checkboxes are enabled after designer setup; CheckedLibs reads their state.
			libTree.CheckBoxes = true;
		}

		/// <summary>
		/// dispose the control
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.libTree = new System.Windows.Forms.TreeView();
			this.SuspendLayout();
			// 
			// libTree
			// 
			this.libTree.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.libTree.BackColor = System.Drawing.SystemColors.ControlLightLight;
			this.libTree.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.libTree.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F);
			this.libTree.ImageIndex = -1;
			this.libTree.Location = new System.Drawing.Point(0, 0);
			this.libTree.Name = "libTree";
			this.libTree.SelectedImageIndex = -1;
			this.libTree.ShowLines = false;
			this.libTree.Size = new System.Drawing.Size(240, 176);
			this.libTree.TabIndex = 0;
			this.libTree.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.libTree_AfterCheck);
			// 
			// LibSelector
			// 
			this.Controls.Add(this.libTree);
			this.Name = "LibSelector";
			this.Size = new System.Drawing.Size(240, 176);
			this.ResumeLayout(false);
		}

		/// <summary>
		/// get all selected libs
		/// </summary>
		public ArrayList CheckedLibs
		{
			get
			{
				// Never returns null; with no nodes it returns an empty list.
				if (libTree != null &&
					libTree.Nodes != null &&
					libTree.Nodes.Count > 0)
				{
					ArrayList ret = new ArrayList();
					foreach (TreeNode tn in libTree.Nodes)
					{
						if (tn.Checked)
						{
							// Tag holds the library path string that repaintLibs assigned.
							ret.Add(tn.Tag);
						}
					}
					return ret;
				}
                return new ArrayList();
			}
		}

        public bool HasCheckedLibs()
        {
            ArrayList ar = CheckedLibs;
            if (ar == null)
                return false;
            return ar.Count > 0;
        }

		/// <summary>
		/// the available libs without their preferences, preferences are added on by
		/// repaintlibs in a seperate call
		/// </summary>
		public ArrayList Libs
		{
			get
			{
				return this.myLibs;
			}
			set
			{
				// Rebuilding the tree recreates the nodes, so all earlier checks are lost.
				myLibs = value;
				repaintLibs();
			}
		}

		/// <summary>
		/// checkes all libs
		/// </summary>
		public void checkAll()
		{
			setNodes(true);
		}

		/// <summary>
		/// dechecks all libs
		/// </summary>
		public void uncheckAll()
		{
			setNodes(false);
		}

        private void setNodes(bool isChecked)
        {
			if (libTree != null && libTree.Nodes != null)
			{
				foreach (TreeNode tn in this.libTree.Nodes)
				{
                    // Each change of Checked fires AfterCheck, so subscribers get one
                    // CheckChangedLib call per node.
                    tn.Checked = isChecked;
				}
			}
        }

        /// <summary>
        /// shows the current content of libconfig
        /// </summary>
        private void repaintLibs()
        {
            try
            {
                this.libTree.BeginUpdate();
                this.libTree.Nodes.Clear();
                if (this.myLibs != null)
                {
                    foreach (string libPath in this.myLibs)
                    {
                        LibConfig lc = ConfigMgr.getLibConfig(libPath);
                        // Only libraries that index files and have at least one seed path get a
                        // node, so the tree can list fewer entries than Libs.
                        if (lc != null && lc.doIndexFiles && lc.seedPaths != null && lc.seedPaths.Count > 0)
                        {
                            TreeNode fileNode = new TreeNode();
                            fileNode.Text = ContentAccess.getString("index") + " " + libPath;
                            fileNode.Tag = libPath;
                            this.libTree.Nodes.Add(fileNode);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.errMsg("could not update tree in libselector", ex);
            }
            finally
            {
                // EndUpdate runs in finally so the tree redraws even if loading a config throws.
                // Nodes added before the failure stay in the tree.
                this.libTree.EndUpdate();
            }
         }

		/// <summary>
		/// sends the event to all subscribers that the check has changed
		/// </summary>
        private void OnCheckedChanged()
		{
			// The check avoids calling the event when nobody has subscribed.
			if (this.CheckChangedLib != null)
			{
				this.CheckChangedLib();
			}
		}

		/// <summary>
		/// raises event if check has changed
		/// </summary>
		private void libTree_AfterCheck(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			this.OnCheckedChanged();
		}

        public event CheckedChanged CheckChangedLib;
	}
}
