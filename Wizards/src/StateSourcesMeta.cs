/*
 * Records which sources are selected as four flags; shallowCopy copies them into a new instance,
 * and because bools copy by value the two never share state.
 */
namespace Synopsis.Wizards
{
    public class StateSourcesMeta
    {
        public bool doFile;
        public bool doEmail;
        public bool doIe;
        public bool doNetwork;

        public StateSourcesMeta()
        {
        }

        public StateSourcesMeta shallowCopy()
        {
            StateSourcesMeta sc = new StateSourcesMeta();
            sc.doFile = doFile;
            sc.doEmail = doEmail;
            sc.doIe = doIe;
            sc.doNetwork = doNetwork;
            return sc;
        }
    }
}
