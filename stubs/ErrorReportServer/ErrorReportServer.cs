// Stand-in for the error-report server (a bug tracker's "scout submit" page) that ErrSender posts
// to through FogbugzSender; written from FogbugzSender.Post and ParseResults. The real server is
// not rebuilt.
//
// Start: mono bin/ErrorReportServer.exe <port> <folder>. It listens on 127.0.0.1:<port>, takes any
// path, and files into <folder> (created if missing). Point ErrSender at it with the environment
// variable ERROR_REPORT_URL=http://127.0.0.1:<port>/scoutSubmit.asp, or save it as the proxy
// (ProxyMgr): a request sent through a proxy (absolute URL in the request line) is handled alike.
// - A GET whose path ends in /proxytest/test.txt (the file AppMgmtUtils.CheckConnection fetches
//   to test the proxy settings) is answered with the body "testok" and nothing is filed.
// - Fields are read from the query string, then from the form body for those the query lacks.
// - Answers (XML, as ParseResults reads it): <Error>User not valid: ...</Error> when ScoutUserName
//   is missing or empty; likewise "Project not valid:" for ScoutProject and "Area not valid:" for
//   ScoutArea (missing, empty or "-1", which FogbugzSender sends for an empty value). Otherwise
//   the report is filed and the answer is <Success>Report filed as case N</Success>.
// - Filing: one file per report, <folder>/case<N>.txt (N counts on from the files there): a line
//   "Request: <method> <URL without query>", one "<field>: <value>" line per field, a blank line,
//   then Extra (the error text).
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace Synopsis.Stubs
{
   public class ErrorReportServer
   {
      static readonly string[] fields = { "ScoutUserName", "ScoutProject", "ScoutArea", "Description", "Email", "ScoutDefaultMessage", "FriendlyResponse", "ForceNewBug" };

      public static void Main(string[] args)
      {
         int port = int.Parse(args[0]);
         Directory.CreateDirectory(args[1]);
         var listener = new TcpListener(IPAddress.Loopback, port);
         listener.Start();
         Console.WriteLine("listening on 127.0.0.1:" + port + ", filing into " + args[1]);
         while (true)
         {
            using (TcpClient client = listener.AcceptTcpClient())
            {
               try { handle(client.GetStream(), args[1]); }
               catch (Exception e) { Console.WriteLine("bad request: " + e.Message); }
            }
         }
      }

      static void handle(NetworkStream stream, string folder)
      {
         var reader = new StreamReader(stream, Encoding.ASCII);
         string[] request = reader.ReadLine().Split(' ');
         int length = 0;
         for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
         {
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
               length = int.Parse(line.Substring(15).Trim());
            else if (line.Equals("Expect: 100-continue", StringComparison.OrdinalIgnoreCase))
               write(stream, "HTTP/1.1 100 Continue\r\n\r\n");
         }
         var body = new char[length];
         for (int n = 0, r = 1; n < length && r > 0; n += r)
            r = reader.Read(body, n, length - n);

         string target = request[1];
         int q = target.IndexOf('?');
         string url = request[0] + " " + (q < 0 ? target : target.Substring(0, q));
         NameValueCollection values = HttpUtility.ParseQueryString(q < 0 ? "" : target.Substring(q + 1), Encoding.UTF8);
         NameValueCollection form = HttpUtility.ParseQueryString(new string(body), Encoding.UTF8);
         foreach (string key in form.AllKeys)
            if (key != null && values[key] == null)
               values[key] = form[key];

         string answer;
         if (request[0] == "GET" && url.EndsWith("/proxytest/test.txt"))
            answer = "testok";
         else if (string.IsNullOrEmpty(values["ScoutUserName"]))
            answer = "<Error>User not valid: ScoutUserName is missing or empty</Error>";
         else if (string.IsNullOrEmpty(values["ScoutProject"]) || values["ScoutProject"] == "-1")
            answer = "<Error>Project not valid: ScoutProject is missing or empty</Error>";
         else if (string.IsNullOrEmpty(values["ScoutArea"]) || values["ScoutArea"] == "-1")
            answer = "<Error>Area not valid: ScoutArea is missing or empty</Error>";
         else
         {
            int number = Directory.GetFiles(folder, "case*.txt").Length + 1;
            var text = new StringBuilder("Request: " + url + "\n");
            foreach (string field in fields)
               text.Append(field + ": " + values[field] + "\n");
            text.Append("\n" + values["Extra"]);
            File.WriteAllText(Path.Combine(folder, "case" + number + ".txt"), text.ToString());
            answer = "<Success>Report filed as case " + number + "</Success>";
         }
         Console.WriteLine(url + " -> " + answer);
         byte[] bytes = Encoding.UTF8.GetBytes(answer);
         write(stream, "HTTP/1.1 200 OK\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
         stream.Write(bytes, 0, bytes.Length);
      }

      static void write(Stream stream, string text)
      {
         byte[] bytes = Encoding.ASCII.GetBytes(text);
         stream.Write(bytes, 0, bytes.Length);
      }
   }
}
