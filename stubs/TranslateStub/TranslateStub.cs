// A stand-in for the Google Translate web page (http://www.google.com/translate_t) that
// TranslationDlg reads; the real service can't be reached here. It is not a translator: the
// language list is the runtime's neutral cultures, and a "translation" is the text marked with the
// target language, each {n} sent back as (n), e.g. "Saved {0} files" to "[de] Saved (0) files".
// Start: mono TranslateStub.exe 8123, then run the program with http_proxy=http://127.0.0.1:8123.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Swiss
{
    public static class TranslateStub
    {
        public static void Main(string[] args)
        {
            Run(Start(args.Length > 0 ? int.Parse(args[0]) : 8123));
        }

        /// <summary>
        /// Listens on 127.0.0.1; port 0 takes a free one.
        /// </summary>
        public static TcpListener Start(int Port)
        {
            TcpListener Listener = new TcpListener(IPAddress.Loopback, Port);
            Listener.Start();
            Console.WriteLine("Translate stand-in on " + Listener.LocalEndpoint);
            return Listener;
        }

        /// <summary>
        /// Answers one request a connection, by path and query whatever the host, so that it
        /// serves both proxy requests (absolute URL) and plain ones.
        /// </summary>
        public static void Run(TcpListener Listener)
        {
            while (true)
            {
                using (TcpClient Client = Listener.AcceptTcpClient())
                using (NetworkStream Stream = Client.GetStream())
                {
                    StreamReader Reader = new StreamReader(Stream, Encoding.ASCII);
                    string[] RequestLine = (Reader.ReadLine() ?? "").Split(' ');
                    while (!string.IsNullOrEmpty(Reader.ReadLine())) { }
                    if (RequestLine.Length < 2) continue;

                    Uri Url = new Uri(new Uri("http://localhost/"), RequestLine[1]);
                    string Status = "200 OK";
                    string Page;
                    NameValueCollection Query = HttpUtility.ParseQueryString(Url.Query);
                    if (Url.AbsolutePath != "/translate_t")
                    {
                        Status = "404 Not Found";
                        Page = "<html><body>Not found</body></html>";
                    }
                    else if (Query["text"] == null)
                    {
                        Page = LanguagePage();
                    }
                    else
                    {
                        string[] LanguagePair = (Query["langpair"] ?? "").Split('|');
                        string Result = "[" + LanguagePair[LanguagePair.Length - 1] + "] " + Regex.Replace(Query["text"], @"\{(\d)\}", "($1)");
                        Page = "<html><body>\n<span id=result_box class=\"short_text\"><span class=\"hps\">" + HttpUtility.HtmlEncode(Result) + "</span></span>\n</body></html>";
                    }

                    byte[] Body = Encoding.UTF8.GetBytes(Page);
                    byte[] Head = Encoding.ASCII.GetBytes("HTTP/1.1 " + Status + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + Body.Length + "\r\nConnection: close\r\n\r\n");
                    Stream.Write(Head, 0, Head.Length);
                    Stream.Write(Body, 0, Body.Length);
                }
            }
        }

        private static string LanguagePage()
        {
            StringBuilder Page = new StringBuilder("<html><body><select name=tl>\n");
            foreach (CultureInfo Culture in CultureInfo.GetCultures(CultureTypes.NeutralCultures))
            {
                if (Culture.Name.Length == 2)
                {
                    Page.AppendFormat("<option value=\"{0}\">{1}</option>\n", Culture.Name, HttpUtility.HtmlEncode(Culture.EnglishName));
                }
            }
            return Page.Append("</select></body></html>").ToString();
        }
    }
}
