/*
 * Holds the IE step's path list; shallowCopy builds a new list with the same elements and turns a
 * null source list into an empty one.
 */
namespace Synopsis.Wizards
{
    using System.Collections;

    public class StateIe
    {
        public ArrayList ieLibPaths = new ArrayList();

        public StateIe()
        {
        }

        public StateIe shallowCopy()
        {
            StateIe sc = new StateIe();
            sc.ieLibPaths = new ArrayList();
            if (ieLibPaths != null)
            {
                foreach (object aS in ieLibPaths)
                {
                    sc.ieLibPaths.Add(aS);
                }
            }
            return sc;
        }
    }
}
