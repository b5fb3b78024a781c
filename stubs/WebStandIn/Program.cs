/*
 * Stand-in, not part of IxneTo: the web server that IxneTo asks for device serial numbers and
 * newer versions, which these machines can't reach. It listens on 127.0.0.1 only and answers
 * from a data file (web-data.txt beside this file), read again at each request:
 *   ping.php                                      -> 200
 *   api/GetSerialFromID.php?EnOceanID=<8 hex>     -> {"response": <serial>}, or 404 {"error": ...}
 *   software/?csv=1&product=<name>                -> one "link,product,version" line a version
 *   software/releasenote.php?ver='<v>'&product='<p>' -> that version's note
 *   a POST with a Bearer token                    -> the JSON it was sent; without one, 401
 *
 * Usage: mono WebStandIn.exe <port> <data file>
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace IxneTo.Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Web stand-in on http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                int status = 200;
                string answer;
                try
                {
                    answer = Answer(context.Request, File.ReadAllLines(args[1]), ref status);
                }
                catch (Exception ex)
                {
                    status = 500;
                    answer = "{\"error\": \"" + ex.Message.Replace("\"", "'") + "\"}";
                }
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " -> " + status);
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// The data lines whose first word is kind, split in at most count fields.
        /// </summary>
        static string[][] Entries(string[] data, string kind, int count)
        {
            return data.Select(line => line.Split(new char[] { ' ' }, count, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length == count && fields[0] == kind).ToArray();
        }

        static string Answer(HttpListenerRequest request, string[] data, ref int status)
        {
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "POST")
            {
                string authorization = request.Headers["Authorization"] ?? "";
                if (!authorization.StartsWith("Bearer ") || authorization.Substring(7).Trim() == "")
                {
                    status = 401;
                    return "{\"error\": \"Jeton d'acces manquant\"}";
                }
                return new StreamReader(request.InputStream).ReadToEnd();
            }
            if (path == "/ping.php")
            {
                return "pong";
            }
            if (path == "/api/GetSerialFromID.php")
            {
                string[] device = Entries(data, "serial", 3).FirstOrDefault(fields => fields[1].Equals(request.QueryString["EnOceanID"], StringComparison.OrdinalIgnoreCase));
                if (device == null)
                {
                    status = 404;
                    return "{\"error\": \"Identifiant inconnu\"}";
                }
                return "{\"response\": " + device[2] + "}";
            }
            if (path == "/software/" && request.QueryString["csv"] == "1")
            {
                return string.Join("\n", Entries(data, "software", 5).Where(fields => fields[1] == request.QueryString["product"])
                    .Select(fields => fields[3] + "," + fields[1] + "," + fields[2]));
            }
            if (path == "/software/releasenote.php")
            {
                string version = (request.QueryString["ver"] ?? "").Trim('\'');
                string product = (request.QueryString["product"] ?? "").Trim('\'');
                string[] software = Entries(data, "software", 5).FirstOrDefault(fields => fields[1] == product && fields[2] == version);
                if (software != null)
                {
                    return software[4];
                }
            }
            status = 404;
            return "{\"error\": \"Introuvable\"}";
        }
    }
}
