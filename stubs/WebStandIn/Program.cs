// STAND-IN, not part of the product: one small web server on 127.0.0.1 that answers for every
// server FeedTray talks to (feed servers, the vendors' check.php, MonthlyAdvert.php,
// fabrikamVersions.xml, personalMessage.php, log.php and the wfw comment addresses).
// Mono sends each request through the proxy named in http_proxy with the full address in the
// request line, so pointing http_proxy at this server needs no change to the program.
//   GET           the file <data>/<host>/<path> (the query left out), or 404
//   any check.php an expired licence with a past date: a licence server that always refuses
//   POST          stores the posted <item>; a later GET of that address returns every item
//                 posted there (after those of the file, if there is one) as an RSS feed
// Usage: mono WebStandIn.exe <port> [data folder]; it logs each request on one line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;

namespace WebStandIn
{
    public static class Program
    {
        public const string Refusal = "Licence Expired 2020-01-01";

        private static readonly Dictionary<string, List<string>> Posts = new Dictionary<string, List<string>>();

        public static void Main(string[] args)
        {
            string data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            Start(int.Parse(args[0]), data);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Listens on 127.0.0.1 (port 0 takes a free one) and serves on a background thread.
        /// </summary>
        public static int Start(int port, string data)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread thread = new Thread(delegate ()
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(delegate { Serve(client, data); });
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static void Serve(TcpClient client, string data)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                string[] request = ReadLine(stream).Split(' ');
                int length = 0;
                bool expectContinue = false;
                for (string header = ReadLine(stream); header != ""; header = ReadLine(stream))
                {
                    if (header.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        length = int.Parse(header.Substring(15).Trim());
                    if (header.StartsWith("Expect:", StringComparison.OrdinalIgnoreCase))
                        expectContinue = true;
                }
                if (expectContinue)
                    Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                byte[] body = new byte[length];
                for (int read = 0; read < length; )
                    read += stream.Read(body, read, length - read);

                Uri url = new Uri(request[1]);
                string address = url.Host + url.AbsolutePath;
                string file = Path.Combine(Path.Combine(data, url.Host), url.AbsolutePath.TrimStart('/'));
                string answer = null;
                if (url.AbsolutePath.EndsWith("/check.php"))
                    answer = Refusal;
                else if (request[0] == "POST")
                {
                    XmlDocument item = new XmlDocument();
                    // Read as bytes, so the encoding that the item declares is the one used.
                    item.Load(new MemoryStream(body));
                    lock (Posts)
                        Comments(address, file).Add(item.DocumentElement.OuterXml);
                    answer = "OK";
                }
                else
                    lock (Posts)
                        if (Posts.ContainsKey(address))
                            answer = "<?xml version=\"1.0\"?>\n<rss version=\"2.0\"><channel><title>Comments</title>"
                                + string.Join("", Posts[address].ToArray()) + "</channel></rss>";

                byte[] content = answer != null ? Encoding.UTF8.GetBytes(answer) : File.Exists(file) ? File.ReadAllBytes(file) : null;
                bool found = content != null;
                Console.WriteLine(request[0] + " " + url + " " + (found ? 200 : 404));
                if (!found)
                    content = Encoding.ASCII.GetBytes("Not Found");
                Write(stream, Encoding.ASCII.GetBytes(string.Format("HTTP/1.1 {0}\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n",
                    found ? "200 OK" : "404 Not Found", content.Length)));
                Write(stream, content);
            }
        }

        /// <summary>
        /// The items posted to an address, which start as the items of its file, if it has one.
        /// </summary>
        private static List<string> Comments(string address, string file)
        {
            if (!Posts.ContainsKey(address))
            {
                Posts[address] = new List<string>();
                if (File.Exists(file))
                {
                    XmlDocument feed = new XmlDocument();
                    feed.Load(file);
                    foreach (XmlElement item in feed.SelectNodes("//item"))
                        Posts[address].Add(item.OuterXml);
                }
            }
            return Posts[address];
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            for (int c = stream.ReadByte(); c >= 0 && c != '\n'; c = stream.ReadByte())
                if (c != '\r')
                    line.Append((char)c);
            return line.ToString();
        }

        private static void Write(Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
