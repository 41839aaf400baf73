/*
 * Persists an optional proxy configuration as an XML file under the machine-wide application data
 * folder and turns it back into a WebProxy. The write path stores host, port, user and the
 * password run through AppMgmtUtils.en, or deletes the file when no proxy is wanted. The read
 * paths deserialize that same file, so the file's presence alone means a proxy is in use. When the
 * file is absent or unreadable, readers fall back to the system default proxy or to empty values.
 */
using Synopsis.Products;
using System;
using System.IO;
using System.Windows.Forms;
using System.Net;

namespace Synopsis.Globals
{

    public class ProxyMgr
    {
        /// <summary>
        /// True when AppMgmtUtils.CheckConnection succeeds through the saved proxy, or through the
        /// default proxy if none is saved.
        /// </summary>
        public static bool getProxySettingsOk()
        {
            return AppMgmtUtils.CheckConnection(getProxySettings());
        }
        

        public static WebProxy getProxySettings()
        {
            WebProxy p = getSavedProxy();
            // A missing or unreadable file yields null here, so the default proxy is used instead
            // of failing.
            if (p == null)
                return WebProxy.GetDefaultProxy();
            return p;
        }


        /// <summary>
        /// Returns the saved settings as separate values; useProxy is true only when the file
        /// exists and deserializes to a non-null item.
        /// </summary>
        public static void getProxySettings(out bool useProxy, out string host, out int port, out string username, out string pwd)
        {
            // default values
            useProxy = false;
            host = string.Empty;
            port = 0;
            username = string.Empty;
            pwd = string.Empty;

            try
            {
                if (File.Exists(ProxySettingsPath))
                {
                    ProxySettingItem item = (ProxySettingItem)AppMgmtUtils.deserializeXml(ProxySettingsPath, typeof(ProxySettingItem));
                    if (item != null)
                    {
                        useProxy = true;
                        host = item.Host;
                        port = item.Port;
                        username = item.Username;
                        // The encrypted password wins over the plain one; setProxySettings writes
                        // only the encrypted field, so PasswordPlain matters only for files
                        // written some other way.
                        if (!string.IsNullOrEmpty(item.PasswordEncrypted))
                        {
                            pwd = AppMgmtUtils.de(item.PasswordEncrypted);
                        }
                        else
                        {
                            pwd = item.PasswordPlain;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any read or parse error reports no proxy, but host, port and username may
                // already hold values read before the failure.
                useProxy = false;
            }
        }



        private static string ProxySettingsFolder
        {
            get
            {
                // The trailing separator keeps this a directory path, so Path.Combine below just
                // appends the file name.
                return Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "calrarex\\");
            }
        }
        private static string ProxySettingsPath
        {
            get
            {
                return Path.Combine(ProxySettingsFolder, "proxySettings.xml");
            }
        }


        private static WebProxy getSavedProxy()
        {
            try
            {
                if (File.Exists(ProxySettingsPath))
                {
                    ProxySettingItem item = (ProxySettingItem)AppMgmtUtils.deserializeXml(ProxySettingsPath, typeof(ProxySettingItem));
                    if (item != null)
                    {
                        return item.createProxy();
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
            return null;
        }

        public static void setProxySettings()
        {
            ProxyForm form = new ProxyForm();

            form.ShowDialog();
        }

        public static bool setProxySettings(bool useProxy, string host, int port, string user, string pwd)
        {
            if (useProxy)
            {
                try
                {
                    ProxySettingItem item = new ProxySettingItem();
                    item.Host = host;
                    item.Port = port;
                    if (user != null)
                        item.Username = user;
                    // A null or empty password leaves PasswordEncrypted empty, so readers fall
                    // back to PasswordPlain, which is also empty.
                    if (pwd != null && pwd.Length > 0)
                        item.PasswordEncrypted = AppMgmtUtils.en(pwd);

                    if (!Directory.Exists(ProxySettingsFolder))
                    {
                        // A failure here is ignored; the result of serializeXml is what the caller
                        // gets instead.
                        try { Directory.CreateDirectory(ProxySettingsFolder); }
                        catch (Exception) { }
                    }
                    
                    return AppMgmtUtils.serializeXml(item, ProxySettingsPath);
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else
            {
                try
                {
                    // Turning the proxy off means removing the file, which makes every reader fall
                    // back to defaults; a missing file counts as success.
                    if (File.Exists(ProxySettingsPath))
                    {
                        File.Delete(ProxySettingsPath);
                    }
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
        }
    }

}
