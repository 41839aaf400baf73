/*
 * Shows the first-indexing dialog for one library and reports whether it closed with OK. For email
 * libraries an OutlookWrapper is created for the dialog and logged off after it closes.
 */
using System;
using System.Windows.Forms;

using Synopsis.Grep;
using Synopsis.Globals;
using Synopsis.Email;

namespace Synopsis.Wizards
{
    /// <summary>
    /// This class should only be used ONCE
    /// </summary>
    public class WizIndexLibFirst
    {
        public WizIndexLibFirst()
        {
        }

        public bool startWizard(string libPath, Synopsis.Globals.LocationType locType)
        {
            try
            {
                OutlookWrapper oa = null;
                if (locType == LocationType.Email)
                {
                    // Only email locations get a wrapper; other kinds pass null.
                    oa = new OutlookWrapper();
                }

                IndexTracker dlgFirstIndex = new IndexTracker(libPath, locType, oa);

                DialogResult dlgRes = dlgFirstIndex.ShowDialog();

                if (locType == LocationType.Email && oa != null)
                {
                    oa.logoff();
                }

                if (dlgRes == DialogResult.OK)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("wizard index lib first err", e);
                // Exceptions report false, the same as a non-OK dialog result.
                return false;
            }
        }
    }
}
