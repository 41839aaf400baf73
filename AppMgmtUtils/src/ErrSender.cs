/*
 * Sends an error text to the bug-report endpoint through FogbugzSender, using the proxy from
 * ProxyMgr or one passed in, and turns every outcome into a bool.
 */
using System.Net;
using System.Reflection;

namespace Synopsis.Globals
{
    public class ErrSender
    {
        public static bool SendData(string data, string from)
        {
            var webProxy = ProxyMgr.getProxySettings();
            return SendDataProxy(data, webProxy, from);
        }

        public static bool SendDataProxy(string data, System.Net.WebProxy webProxy, string from)
        {
            try
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                if (data == null) data = string.Empty;
                if (from == null) from = string.Empty;

                // The ERROR_REPORT_URL environment variable, when set, replaces the built-in
                // endpoint; reports go out with ForceNewBug=0 through AppendToBug.
                var f = new FogbugzSender(System.Environment.GetEnvironmentVariable("ERROR_REPORT_URL") ?? "http://support.vendor.example/FogBUGZ/scoutSubmit.asp")
                {
                    AlwaysCreateNew = FogbugzSender.CreateStatus.AppendToBug,
                    Area = "Misc",
                    Project = "External Bugreports",
                    CustomersEmail = from + " (V" + v + ")",
                    DefaultMessage = "Default Msg"

                };

                // The first 20 characters become the title: a 50-character message gives a
                // 20-character Description, while ExtraInfo keeps all 50.
                if (data.Length > 20)
                {
                    f.Description = data.Substring(0, 20);
                }
                else
                {
                    f.Description = data;
                }

                f.ExtraInfo = data;
                f.FriendlyResponse = FogbugzSender.ResponseStatus.Xml;
                f.UserName = "Administrator";

                f.Post(webProxy);

                // Post throws on any failure, which the catch below turns into false, so true
                // means the server answered and parsing left Status at NoError.
                return f.Status == FogbugzSender.ErrorCode.NoError;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
