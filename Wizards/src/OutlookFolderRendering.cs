/*
 * Builds a checkbox tree of mail folders from an EmailWrapper. Each root folder and, recursively,
 * its subfolders become nodes carrying the folder in Tag. The finished tree then replaces the
 * TreeView's contents in a single update.
 */
using System.Collections;
using System.Windows.Forms;
using Synopsis.Globals;

namespace Synopsis.Wizards
{
	/// <summary>
	/// Summary description for OutlookFolderRendering.
	/// </summary>
    public class OutlookFolderRendering
    {
        private delegate void treeNode_BeginUpdate();
        private delegate void treeNode_EndUpdate();
        private delegate int  treeNode_Add(TreeNode node);
        private delegate void treeNode_ExpandAll();
        public OutlookFolderRendering()
        {
        }
        /// <summary>
        /// Fills tree with the folders of the mail store, each store's top folder at the top; a
        /// folder starts unchecked when its unique id is one of excludeFolders'.
        /// </summary>
        public static void render(TreeView tree, EmailWrapper wrap, ArrayList excludeFolders)
        {
            // Keyed by unique id so each node's checked state is a single hash lookup; a null
            // excludeFolders leaves every node checked.
            Hashtable unchkIds = new Hashtable();
            if (excludeFolders != null)
                foreach (AddressFolder folder in excludeFolders)
                    unchkIds[folder.getUniqueId()] = folder;
            Hashtable seenFolders = new Hashtable();
            // Detached holder node, so the whole hierarchy is built off-screen before the visible
            // tree is touched.
            TreeNode top = new TreeNode();
            ArrayList roots = wrap.getRootFolders(seenFolders);
            if (roots != null)
                foreach (AddressFolder root in roots)
                    addSubfolders(root, unchkIds, seenFolders, top, wrap);
            tree.BeginUpdate();
            tree.Nodes.Clear();
            // Each node is removed from the holder before being added, because a TreeNode cannot
            // sit in two collections. Taking index 0 each time keeps the roots in their original
            // order.
            while (top.Nodes.Count > 0)
            {
                TreeNode node = top.Nodes[0];
                node.Remove();
                tree.Nodes.Add(node);
            }
            tree.ExpandAll();
            tree.EndUpdate();
        }
        /// <summary>
        /// Depth-first: a node's children are attached before the node itself joins basenode, so
        /// each subtree is complete when added. The same seenFolders table is passed to every
        /// getSubFolders call.
        /// </summary>
        private static void addSubfolders(AddressFolder folder,Hashtable unchkIds,Hashtable seenFolders,TreeNode basenode,EmailWrapper wrap)
        {
            TreeNode node = new TreeNode();
            node.Text = folder.folderName;
            node.Tag=folder;
            node.Checked=!unchkIds.ContainsKey(folder.getUniqueId());
            ArrayList children=wrap.getSubFolders(folder,seenFolders);
            if(children!=null)
            foreach(AddressFolder childFolder in children)
            {
                addSubfolders(childFolder,unchkIds,seenFolders,node,wrap);
            }
            basenode.Nodes.Add(node);
        }   
    }
}
