/*
 * Holds the email step's wizard state as two lists; shallowCopy gives the copy its own lists
 * holding the same element references, so adding or removing entries on one object does not change
 * the other.
 */
namespace Synopsis.Wizards
{
    using System.Collections;

    public class StateEmails
    {
        public ArrayList emailLibPaths = new ArrayList();
        public ArrayList excludeFolders = new ArrayList();

        public StateEmails()
        {
        }

        public StateEmails shallowCopy()
        {
            StateEmails sc = new StateEmails();
            sc.emailLibPaths = new ArrayList();
            // A null list on the source gives the copy an empty list instead of null;
            // excludeFolders below follows the same rule.
            if (emailLibPaths != null)
            {
                foreach (object aS in emailLibPaths)
                {
                    sc.emailLibPaths.Add(aS);
                }
            }
            sc.excludeFolders = new ArrayList();
            if (excludeFolders != null)
            {
                foreach (object aS in excludeFolders)
                {
                    sc.excludeFolders.Add(aS);
                }
            }
            return sc;
        }
    }
}
