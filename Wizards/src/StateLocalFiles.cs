/*
 * Holds local-file wizard state as an ArrayList and a StringCollection; shallowCopy fills new
 * collections with the same elements, so the copy can be edited without changing the source.
 */
namespace Synopsis.Wizards
{
    using System.Collections;
    using System.Collections.Specialized;

    public class StateLocalFiles
    {
        public ArrayList fileLibPaths = new ArrayList();
        public StringCollection fileSeedPaths = new StringCollection();

        public StateLocalFiles()
        {
        }

        public StateLocalFiles shallowCopy()
        {
            StateLocalFiles sc = new StateLocalFiles();
            sc.fileLibPaths = new ArrayList();
            if (fileLibPaths != null)
            {
                foreach (object aS in fileLibPaths)
                {
                    sc.fileLibPaths.Add(aS);
                }
            }
            sc.fileSeedPaths = new StringCollection();
            // As with fileLibPaths, a null source collection leaves the copy with an empty
            // collection rather than null.
            if (fileSeedPaths != null)
            {
                foreach (string aS in fileSeedPaths)
                {
                    sc.fileSeedPaths.Add(aS);
                }
            }
            return sc;
        }
    }
}
