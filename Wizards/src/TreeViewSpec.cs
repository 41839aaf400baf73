/*
 * Wraps a checkbox TreeView and reports, through two argument-less events, whether any node is
 * checked. Checking or unchecking a top node, or a tagged node with children, copies the state to
 * its direct children. Each of those changes raises AfterCheck again, so the state spreads down
 * the subtree. After every AfterCheck the whole tree is scanned and SelectionHandler or
 * NoSelectionHandler is raised. getAllUncheckedTags hands back the Tag objects of the nodes left
 * unchecked.
 */
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

using Synopsis.Globals;

namespace Synopsis.Wizards
{
    /// <summary>
    /// Summary description for TreeViewSpec.
    /// </summary>
    public class TreeViewSpec : System.Windows.Forms.UserControl
    {
        private System.Windows.Forms.TreeView treeView;

        public event HasNoSelectionHandler NoSelectionHandler;
        public event HasSelectionHandler SelectionHandler;

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public TreeViewSpec()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

        }
        /// <summary>
        /// Exposed so callers can fill the tree directly; nodes added this way take part in the
        /// cascade and the scans below.
        /// </summary>
        public TreeView MainTreeView
        {
            get {return treeView;}
        }
        private void OnHasSelection()
        {
            if(SelectionHandler!=null) SelectionHandler();
        }
        private void OnHasNoSelection()
        {
            if(NoSelectionHandler!=null) NoSelectionHandler();
        }
        /// <summary>
        /// Walks every node in pre-order and collects the Tag of each unchecked node that has one.
        /// Untagged nodes are skipped, but their children are still visited. An empty tree gives an
        /// empty list, never null.
        /// </summary>
        public ArrayList getAllUncheckedTags()
        {
            ArrayList tagNodes=new ArrayList();
            if(treeView!=null && treeView.Nodes!=null && treeView.Nodes.Count>0)
            {
                foreach(TreeNode node in treeView.Nodes)
                {
                    getUncheckedTagNode(node,tagNodes);
                }
            }
            return tagNodes;
        }

        public bool hasCheckedItems()
        {
            if(treeView!=null && treeView.Nodes!=null && treeView.Nodes.Count>0)
            {
                foreach (TreeNode node in treeView.Nodes)
                {
                    if(hasCheckedNode(node))return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Tests the node before its descendants and stops at the first checked one found.
        /// </summary>
        private bool hasCheckedNode(TreeNode node)
        {
            if(node.Checked)return true;
            foreach(TreeNode child in node.Nodes)
            {
                if (hasCheckedNode(child))return true;
            }
            return false;
        }
        private void getUncheckedTagNode(TreeNode node,ArrayList res)
        {
            if(node==null || res==null)return;
            if(!node.Checked && node.Tag!=null)
                res.Add(node.Tag);
            if(node.Nodes!=null && node.Nodes.Count>0)
            {
                foreach(TreeNode child in node.Nodes) 
                {
                    getUncheckedTagNode(child,res) ;  
                }

            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if (components != null) 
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
            this.treeView = new System.Windows.Forms.TreeView();
            this.SuspendLayout();
            // 
            // treeView
            // 
            this.treeView.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right));
            this.treeView.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.treeView.CheckBoxes = true;
            this.treeView.ImageIndex = -1;
            this.treeView.Location = new System.Drawing.Point(0, 0);
            this.treeView.Name = "treeView";
            this.treeView.SelectedImageIndex = -1;
            this.treeView.Size = new System.Drawing.Size(150, 150);
            this.treeView.TabIndex = 0;
            this.treeView.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.treeView_AfterCheck);
            // 
            // TreeViewSpec
            // 
            this.Controls.Add(this.treeView);
            this.Name = "TreeViewSpec";
            this.ResumeLayout(false);

        }
        #endregion

        private void treeView_AfterCheck(object sender, System.Windows.Forms.TreeViewEventArgs e)
        {
            // Unchecking a top node with two children sets each child unchecked, and both changes
            // raise AfterCheck again, so the selection events fire three times for one click. An
            // untagged node that is not at the top does not pass its state down.
            if((e.Node.Tag!=null &&e.Node.Nodes!=null && e.Node.Nodes.Count>0) || isTopNode(e.Node)) 
            {
                foreach( TreeNode node in e.Node.Nodes)
                {
                    node.Checked=e.Node.Checked;
                }
            }
            // Scans the whole tree rather than just this node, since another branch may still hold
            // a checked node.
            if(hasCheckedItems())
            {
                OnHasSelection();
            }
            else
            {
                OnHasNoSelection();
            }
        }
        private bool isTopNode(TreeNode node)
        {
            return (node.Parent==null);
        }
    }
}
