/*
 * Holds the network-files path list; shallowCopy gives the copy its own ArrayList with the same
 * element references, so adding or removing entries on one object does not affect the other.
 */
namespace Synopsis.Wizards
{
    using System.Collections;

    public class StateNetworkFiles
    {
        public ArrayList fileLibPaths = new ArrayList();

        public StateNetworkFiles()
        {
        }

        public StateNetworkFiles shallowCopy()
        {
            StateNetworkFiles sc = new StateNetworkFiles();
            sc.fileLibPaths = new ArrayList();
            if (fileLibPaths != null)
            {
                foreach (object aS in fileLibPaths)
                {
                    sc.fileLibPaths.Add(aS);
                }
            }
            return sc;
        }
    }
}
