/*
 * Builds a bug-report submission from settable fields, sends it by HTTP POST and records the
 * server's verdict in Status. Callers set the fields directly or through a constructor, call Post
 * with a proxy, then read Status and WebResults. Post URL-encodes each field into a query string,
 * sends the request, stores the response body and hands it to ParseResults, which maps top-level
 * XML nodes to an ErrorCode, with ParseErrorCode narrowing down error texts. A failure is recorded
 * in Status and also rethrown wrapped, so callers need their own catch.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;

namespace Synopsis.Globals
{
    public class FogbugzSender
    {
        string scoutUrl = "";
        string userName = "";
        string project = "";
        string area = "";
        string description = "";
        string extraInfo = "";
        string customersEmail = "";
        string defaultMessage = "";
        ResponseStatus friendlyResponse = ResponseStatus.Xml;
        CreateStatus alwaysCreateNew = CreateStatus.CreateNew;

        /// <summary>
        /// webResults stays null until Post receives a response; status starts as NoError and
        /// changes only through Post, the parsing it calls, or the public setter.
        /// </summary>
        string webResults = null;
        ErrorCode status = ErrorCode.NoError;

        public enum ResponseStatus
        {
            /// <summary>
            /// Html is sent as FriendlyResponse=1 and Xml as 0; ParseResults only recognises
            /// Success and Error nodes, so a non-XML reply ends in an exception or UnknownError.
            /// </summary>
            Xml = 0, Html = 1
        }

        public enum CreateStatus
        {
            /// <summary>
            /// CreateNew sends ForceNewBug=1 and AppendToBug sends 0; a new instance defaults to
            /// CreateNew.
            /// </summary>
            AppendToBug = 0, CreateNew = 1
        }

        public enum ErrorCode
        {
            NoError = 0, UserInvalid = 1, ProjectInvalid = 2,
            AreaInvalid = 3, ServerNotFound = 4, UnknownError = 5
        }

        public FogbugzSender()
        {
            // no-op
        }

        public FogbugzSender(string passedScoutUrl)
        {
            ScoutUrl = passedScoutUrl;
        }

        public FogbugzSender(string passedScoutUrl, ResponseStatus passedFriendlyResponse,
                              CreateStatus passedAlwaysCreateNew)
        {
            ScoutUrl = passedScoutUrl;
            FriendlyResponse = passedFriendlyResponse;
            AlwaysCreateNew = passedAlwaysCreateNew;
        }

        public FogbugzSender(string passedScoutUrl, string passedUserName, string passedProject,
                              string passedArea, string passedDescription, string passedExtraInfo,
                              string passedCustomersEmail, string passedDefaultMessage,
                              ResponseStatus passedFriendlyResponse, CreateStatus passedAlwaysCreateNew)
        {
            ScoutUrl = passedScoutUrl;
            UserName = passedUserName;
            Project = passedProject;
            Area = passedArea;
            Description = passedDescription;
            ExtraInfo = passedExtraInfo;
            CustomersEmail = passedCustomersEmail;
            DefaultMessage = passedDefaultMessage;
            FriendlyResponse = passedFriendlyResponse;
            AlwaysCreateNew = passedAlwaysCreateNew;
        }

        public string ScoutUrl
        {
            get { return scoutUrl; }
            set { scoutUrl = value; }
        }

        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }

        public string Project
        {
            get { return project; }
            // An empty string is stored as "-1"; a null value throws NullReferenceException at
            // value.Length.
            set { if (value.Length == 0) { value = "-1"; } project = value; }
        }

        public string Area
        {
            get { return area; }
            // Same empty-to-"-1" rule and null behaviour as Project.
            set { if (value.Length == 0) { value = "-1"; } area = value; }
        }

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        public string ExtraInfo
        {
            get { return extraInfo; }
            set { extraInfo = value; }
        }

        public string CustomersEmail
        {
            get { return customersEmail; }
            set { customersEmail = value; }
        }

        public string DefaultMessage
        {
            get { return defaultMessage; }
            set { defaultMessage = value; }
        }

        public ResponseStatus FriendlyResponse
        {
            get { return friendlyResponse; }
            set { friendlyResponse = value; }
        }

        public CreateStatus AlwaysCreateNew
        {
            get { return alwaysCreateNew; }
            set { alwaysCreateNew = value; }
        }

        public string WebResults
        {
            get { return webResults; }
            // Assignments are ignored; only Post fills webResults.
            set { }
        }

        public ErrorCode Status
        {
            get { return status; }
            set { status = value; }
        }

        /// <summary>
        /// Returns the raw response body after setting WebResults and Status; on any failure it
        /// sets Status and throws instead of returning.
        /// </summary>
        public string Post(WebProxy proxy)
        {
            WebResponse response = null;
            try
            {
                var sb = new StringBuilder(2048);

                // make sb the FB submit URL
                sb.Append(ScoutUrl);

                // add all the info
                sb.Append("?ScoutUserName=");
                // Each value is URL-encoded as UTF-8 so spaces, & and = in user text can't split
                // the query; for example "a b&c" becomes "a+b%26c".
                sb.Append(HttpUtility.UrlEncode(UserName, Encoding.UTF8));

                sb.Append("&ScoutProject=");
                sb.Append(HttpUtility.UrlEncode(Project, Encoding.UTF8));

                sb.Append("&ScoutArea=");
                sb.Append(HttpUtility.UrlEncode(Area, Encoding.UTF8));

                sb.Append("&Description=");
                sb.Append(HttpUtility.UrlEncode(Description, Encoding.UTF8));

                sb.Append("&Extra=");
                sb.Append(HttpUtility.UrlEncode(ExtraInfo, Encoding.UTF8));

                sb.Append("&Email=");
                sb.Append(HttpUtility.UrlEncode(CustomersEmail, Encoding.UTF8));

                sb.Append("&ScoutDefaultMessage=");
                sb.Append(HttpUtility.UrlEncode(DefaultMessage, Encoding.UTF8));

                sb.Append("&FriendlyResponse=");
                // Only the two defined enum values append a digit; any other cast value leaves the
                // parameter empty.
                switch (FriendlyResponse)
                {
                    case ResponseStatus.Html:
                        sb.Append(HttpUtility.UrlEncode("1", Encoding.UTF8));
                        break;
                    case ResponseStatus.Xml:
                        sb.Append(HttpUtility.UrlEncode("0", Encoding.UTF8));
                        break;
                }

                sb.Append("&ForceNewBug=");
                switch (AlwaysCreateNew)
                {
                    case CreateStatus.CreateNew:
                        sb.Append(HttpUtility.UrlEncode("1", Encoding.UTF8));
                        break;
                    case CreateStatus.AppendToBug:
                        sb.Append(HttpUtility.UrlEncode("0", Encoding.UTF8));
                        break;
                }

                // The finished string, with every parameter in it, is used as the request URL.
                var webReq = WebRequest.Create(sb.ToString());

                webReq.Method = "POST";
                webReq.ContentType = "application/x-www-form-urlencoded";
                webReq.Proxy = proxy;

                byte[] bytes = null;
                bytes = Encoding.UTF8.GetBytes(sb.ToString());

                // ContentLength must equal the number of bytes written, so it is taken from the
                // same array that is written below.
                webReq.ContentLength = bytes.Length;
                System.IO.Stream reqStream = webReq.GetRequestStream();
                reqStream.Write(bytes, 0, bytes.Length);
                reqStream.Close();

                // GetResponse throws WebException on connection failures and on non-success HTTP
                // status codes, which the first catch maps to ServerNotFound.
                response = webReq.GetResponse();
                System.IO.Stream resStream = response.GetResponseStream();
                var srResult = new StreamReader(resStream, Encoding.UTF8);

                var result = new StringBuilder(2048);
                result.Append(srResult.ReadToEnd());
                webResults = result.ToString();

                // ParseResults throws ArgumentException for an empty body or XmlException for
                // non-XML; both reach the general catch and become UnknownError.
                ParseResults();

                return result.ToString();
            }
            catch (WebException we)
            {
                status = ErrorCode.ServerNotFound;
                // The original exception is kept as InnerException so the real cause stays
                // available.
                throw new WebException("Server not found, unavailable, or request is malformed.", we);
            }
            catch (Exception e)
            {
                Status = ErrorCode.UnknownError;
                throw new Exception("An unknown error occurred.", e);
            }
            finally
            {
                // Runs on success and failure alike; response is still null if the request failed
                // before a response arrived.
                if (response != null)
                {
                    response.Close();
                }
            }
        }

        void ParseResults()
        {
            if (WebResults == null || WebResults.Length == 0)
            {
                throw new ArgumentException(
                    "Web results are null or invalid after post.");
            }

            var xMLDoc = new XmlDocument();
            xMLDoc.LoadXml(WebResults);

            // Only top-level nodes are visited and each one overwrites Status, so the last one
            // wins: for "<?xml version="1.0"?><Success/>" the declaration node "xml" first sets
            // UnknownError, then Success sets NoError, while a trailing comment node would leave
            // UnknownError.
            foreach (XmlNode node in xMLDoc.ChildNodes)
            {
                switch (node.Name)
                {
                    case "Success":
                        Status = ErrorCode.NoError;
                        break;
                    case "Error":
                        ParseErrorCode(node.InnerText);
                        break;
                    default:
                        Status = ErrorCode.UnknownError;
                        break;
                }
            }
        }

        void ParseErrorCode(string passedErrorText)
        {
            // Matching is by message prefix; text with none of the three prefixes leaves status as
            // it was.
            if (passedErrorText.StartsWith("User not valid:"))
            {
                status = ErrorCode.UserInvalid;
            }

            if (passedErrorText.StartsWith("Project not valid:"))
            {
                status = ErrorCode.ProjectInvalid;
            }

            if (passedErrorText.StartsWith("Area not valid:"))
            {
                status = ErrorCode.AreaInvalid;
            }
        }
    }
}
