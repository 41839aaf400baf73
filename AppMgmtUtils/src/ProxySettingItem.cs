/*
 * Holds one saved proxy entry as public fields for XML serialization and builds a WebProxy from
 * it, attaching credentials only when a user name is set.
 */
using System.Net;

namespace Synopsis.Globals
{
    public class ProxySettingItem
    {
        public int Port;
        public string Host = string.Empty;

        public string Username = string.Empty;
        public string PasswordPlain = string.Empty;
        public string PasswordEncrypted = string.Empty;

        public ProxySettingItem()
        {
        }

        public WebProxy createProxy()
        {
            WebProxy wp = new WebProxy(Host, Port);
            if (Username != string.Empty)
            {
                wp.Credentials = new NetworkCredential(Username, finalPwd());
            }
            return wp;
        }
        /// <summary>
        /// Prefers the encrypted field, passed through AppMgmtUtils.de, otherwise the plain one.
        /// </summary>
        private string finalPwd()
        {
            if (PasswordEncrypted != string.Empty)
                return AppMgmtUtils.de(PasswordEncrypted);

            return PasswordPlain;
        }

    }

}
