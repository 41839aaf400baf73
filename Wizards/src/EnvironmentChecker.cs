/*
 * Checks that Outlook can be reached: it takes the default profile, logs on, reads the default
 * exclude folders and logs off again. checkOutlookAccess returns true only when both logon and
 * logoff succeed. On any failure it logs, puts a localized error text into message and returns
 * false. The folders read after a successful logon are kept in a static list, so
 * getDefaultExcludeFolders only has data after a check has passed logon.
 */
using System;
using System.Windows.Forms;
using System.Collections;

using Synopsis.Email;
using Synopsis.Globals;

namespace Synopsis.Wizards {
    public class EnvironmentChecker {

        /// <summary>
        /// Empty until a check gets past logon, then replaced by the folders the wrapper returns.
        /// </summary>
        private static ArrayList defaultExcludeFolders = new ArrayList();

        public EnvironmentChecker() {	   
		}

        /// <summary>
        /// Returns the stored list itself, so changes a caller makes land in the shared list.
        /// </summary>
        public static ArrayList getDefaultExcludeFolders() {
            return defaultExcludeFolders;
        }

        public static bool checkOutlookAccess(out string message) {
            message = String.Empty;
            OutlookWrapper iFace;
            string profile = string.Empty;

            // get default Profile
            try {
                Logging.infoMsg("attempt to get profile");
                iFace = new OutlookWrapper();
                profile = iFace.getDefaultProfile();

            } catch (Exception e) {
                Logging.errMsg("could not get profile", e);
                message = ContentAccess.getString("err_noprofile");
                return false;
            }

            // start a session
            try {
                Logging.infoMsg("attempt to logon with " + profile);

                // A false logon result still tries a logoff. An exception from logon or from
                // reading the exclude folders falls to the outer catch, which also logs off.
                if (iFace.logon(profile)) {
                    Logging.infoMsg("logon success");
                    defaultExcludeFolders = iFace.getDefaultExcludeFolders();

                } else {
                    Logging.errMsg("Logon not successful");
                    message = ContentAccess.getString("err_nologon");

                    // try to logoff, if logon was not successful!
                    try {
                        iFace.logoff();
                    } catch (Exception e) {
                        Logging.errMsg("err logoff", e);
                    }

                    return false;
                }

                // logoff again
                try {
                    // The exclude folders are already stored here, so they stay set even when
                    // logoff fails and the check returns false.
                    if (iFace.logoff()) {
                        Logging.infoMsg("Logoff success");
                        return true;
                    } else {
                        Logging.errMsg("could not logoff");
                        message = ContentAccess.getString("err_nologoff");
                        return false;
                    }
                } catch (Exception e) {
                    Logging.errMsg("could not logoff", e);
                    message = ContentAccess.getString("err_nologoff");
                    return false;
                }

                
            } catch (Exception e) {
                Logging.errMsg("could not logon", e);
                message = ContentAccess.getString("err_nologon");

                // the session may be open if reading the exclude folders failed
                try {
                    iFace.logoff();
                } catch (Exception e1) {
                    Logging.errMsg("err logoff", e1);
                }

                return false;
            }   
        }
    }
}
