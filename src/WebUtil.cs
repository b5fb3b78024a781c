/*
 * Talks to a server whose base address comes from application settings, over HTTP(S) and over a
 * raw socket. check_connection starts an asynchronous ping and returns at once. Its callback later
 * fills the static serverConnected and serverResponse fields, while connectionInProgress tells
 * pollers that the answer is still pending. getWeb, getWebJson and postWeb block until the whole
 * body has been read as UTF-8. On an HTTP error they return the error body (parsed as JSON where
 * possible), or the exception message, instead of throwing. Each HTTP method resets the
 * process-wide certificate check, and conditionally the protocol setting, before building its
 * request.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;

namespace IxneTo
{
    public class WebUtil
    {
        /// <summary>
        /// sendSocket calls Send on this directly, so it must be assigned and connected before that
        /// call.
        /// </summary>
        public static System.Net.Sockets.Socket serverSocket;
        /// <summary>
        /// Written only by ResponseCallback: true once a response arrives, false after a
        /// WebException; check_connection itself never sets it.
        /// </summary>
        public static bool serverConnected;
        /// <summary>
        /// True from just before BeginGetResponse until the callback runs, or cleared at once when
        /// check_connection catches a WebException; poll it before trusting serverConnected.
        /// </summary>
        public static bool connectionInProgress;
        /// <summary>
        /// Holds the status code name (for example "OK") on success, or the exception message on
        /// failure.
        /// </summary>
        public static string serverResponse;
        public const string serverName = "device-server.example";
        
        /// <summary>
        /// The fields are static, so constructing any instance resets state shared by all callers,
        /// even while a check is still in flight whose callback will overwrite it later.
        /// </summary>
        public WebUtil() 
        {
            serverConnected = false;
            connectionInProgress = false;
            serverResponse = "";
        }

        public static bool check_connection() 
        {
            // Plain concatenation: the settings value needs its trailing separator for ping.php to
            // land as a path segment.
            string url = Properties.Settings.Default.serverAddress + "ping.php";

            // Create the web request
            try
            {

                // Replaces the process-wide validation hook used by every request: a certificate
                // is accepted only when the SslPolicyErrors argument is None.
                ServicePointManager.ServerCertificateValidationCallback = (b, c, e, g) => g == System.Net.Security.SslPolicyErrors.None;

                // Equals tests the exact flag combination, so the protocol switches to TLS 1.2
                // only when the setting is precisely Ssl3|Tls; any other value, including one that
                // already contains Tls12, is left unchanged.
                if (ServicePointManager.SecurityProtocol.Equals(SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls))
                {
                    //Poor man's update: nuke all the old protocols.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }

                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;

                request.Timeout = 5000;
                request.ReadWriteTimeout = 5000; //its due the read of the request

                request.PreAuthenticate = true;
                request.AllowWriteStreamBuffering = false;

                // Set before the request starts, so that a callback that runs at once clears it.
                connectionInProgress = true;

                // Returns immediately; true from this method only means the request was started,
                // not that the server answered.
                IAsyncResult result = request.BeginGetResponse(new AsyncCallback(ResponseCallback), request);
                // Timeout holds for GetResponse only: the asynchronous request is aborted once it passes.
                System.Threading.ThreadPool.RegisterWaitForSingleObject(result.AsyncWaitHandle, (state, timedOut) => { if (timedOut) request.Abort(); }, null, request.Timeout, true);

                return true;
            }
            catch (WebException ex)
            {
                System.Console.WriteLine("Failure Code: {" + ex.Message + "}");
                // A WebException while starting means no callback will run to clear the flag, so
                // it is cleared here.
                connectionInProgress = false;
                serverResponse = ex.Message;
                return false;
            }

        }
        /// <summary>
        /// Runs on a thread-pool thread when the response completes or when the timeout wait aborts
        /// the request; an abort surfaces from EndGetResponse as a WebException and lands in the
        /// catch branch.
        /// </summary>
        private static void ResponseCallback(IAsyncResult asyncResult)
        {
            // get the HttpWebRequest object from asynchronous state object.
            HttpWebRequest request = (HttpWebRequest)asyncResult.AsyncState;
            // Cleared before the outcome fields are written, so a poller that already sees false
            // may briefly read the previous serverConnected and serverResponse.
            connectionInProgress = false;
            try
            {
                // Disposing the response releases the connection; only the status is kept and the
                // body is never read.
                using (WebResponse wr = request.EndGetResponse(asyncResult))
                {
                    serverConnected = true;
                    serverResponse = ((HttpWebResponse)wr).StatusCode.ToString();
                }
            }
            catch (WebException ex)
            {
                System.Console.WriteLine("Failure Code: {" + ex.Message + "}");
                serverConnected = false;
                serverResponse = ex.Message;
            }
        }

        /// <summary>
        /// ASCII encoding turns each non-ASCII character into a question mark; the result is the
        /// byte count that Send reports.
        /// </summary>
        public static int sendSocket(string msgString)
        {
            
            byte[] msg = System.Text.Encoding.ASCII.GetBytes(msgString);
            return serverSocket.Send(msg);
        }


        /// <summary>
        /// With absolutePath true, args is the full URL; otherwise it is appended to the configured
        /// base address. Only WebException is caught, so other exception types reach the caller.
        /// </summary>
        public static string getWeb(string args, bool absolutePath=false)
        {
            byte[] buf = new byte[8192];
            // UTF-8, decoded across reads, so that a character split by a read stays whole.
            char[] chars = new char[buf.Length];
            System.Text.Decoder utf8 = System.Text.Encoding.UTF8.GetDecoder();

            string url;
            if (absolutePath)
                url = args;
            else
            {
                url = Properties.Settings.Default.serverAddress;
                url += args;
            }

            string responseString = "";

            // Create the web request
            try
            {

                ServicePointManager.ServerCertificateValidationCallback = (b, c, e, g) => g == System.Net.Security.SslPolicyErrors.None;

                if (ServicePointManager.SecurityProtocol.Equals(SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls))
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                }

                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;

                request.PreAuthenticate = true;
                request.AllowWriteStreamBuffering = false;

                Stream stream = request.GetResponse().GetResponseStream();
                int count = 0;

                // Reads until Read returns 0, appending each decoded chunk; for example a
                // 20000-byte body can arrive as 8192, 8192 and 3616 bytes, and a fourth Read
                // returning 0 ends the loop.
                do
                {
                    count = stream.Read(buf, 0, buf.Length);

                    // Check to see if the end of responseString
                    // string was reached. If so, count is zero.
                    if (count != 0)
                    {
                        responseString += new string(chars, 0, utf8.GetChars(buf, 0, count, chars, 0));
                    }
                }
                while (count > 0);
                stream.Close();

                return responseString;
            }
            catch (WebException ex)
            {
                // No response means a transport failure such as name resolution, connection or
                // timeout, so the exception text is returned in place of a body.
                if (ex.Response == null)
                {
                    return ex.Message;
                }
                else
                {
                    
                    // An HTTP error status still carries a body; StreamReader reads it whole using
                    // its default UTF-8 decoding.
                    responseString = new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                    ex.Response.Close();
                    try
                    {
                        // A body such as {"error":"bad id"} yields "bad id"; a non-JSON body or a
                        // missing error member throws inside the try, and the raw body is returned
                        // instead.
                        dynamic error = JsonConvert.DeserializeObject(responseString);
                        Console.WriteLine(error.error.Value);
                        return error.error.Value;


                    }
                    catch
                    {
                        return responseString;
                    }
                }

            }
        }

        /// <summary>
        /// Same request and read loop as getWeb, without the absolute-URL option, but it returns
        /// the Json.NET parse of the body. On an HTTP error it returns the parsed error body, or
        /// the raw error text, or the exception message when there is no response. A parse failure
        /// on a successful body is not caught here.
        /// </summary>
        public static object getWebJson(string args)
        {
            byte[] buf = new byte[8192];
            // UTF-8, decoded across reads, so that a character split by a read stays whole.
            char[] chars = new char[buf.Length];
            System.Text.Decoder utf8 = System.Text.Encoding.UTF8.GetDecoder();

            string url = Properties.Settings.Default.serverAddress;
            url += args;
            string responseString = "";

            // Create the web request
            try
            {

                ServicePointManager.ServerCertificateValidationCallback = (b, c, e, g) => g == System.Net.Security.SslPolicyErrors.None;

                if (ServicePointManager.SecurityProtocol.Equals(SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls))
                {
                    //Poor man's update: nuke all the old protocols.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }

                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;

                request.PreAuthenticate = true;

                Stream stream = request.GetResponse().GetResponseStream();
                int count = 0;

                do
                {
                    count = stream.Read(buf, 0, buf.Length);

                    // Check to see if the end of responseString
                    // string was reached. If so, count is zero.
                    if (count != 0)
                    {
                        responseString += new string(chars, 0, utf8.GetChars(buf, 0, count, chars, 0));
                    }
                }
                while (count > 0);
                stream.Close();

                return JsonConvert.DeserializeObject(responseString);
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                {
                    return ex.Message;
                }
                else
                {
                    responseString = new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                    ex.Response.Close();
                    try
                    {
                        return JsonConvert.DeserializeObject(responseString);
                    }
                    catch
                    {
                        return responseString;
                    }
                }
            }
        }

        /// <summary>
        /// POSTs caller-encoded bytes as a JSON body with a bearer token header, then reads and
        /// parses the reply the same way as getWebJson.
        /// </summary>
        public static object postWeb(string args, byte[] byteArray, string accessToken)
        {
            string url = Properties.Settings.Default.serverAddress;
            url += args;

            byte[] buf = new byte[8192];
            // UTF-8, decoded across reads, so that a character split by a read stays whole.
            char[] chars = new char[buf.Length];
            System.Text.Decoder utf8 = System.Text.Encoding.UTF8.GetDecoder();

            string responseString = "";

            // Create the web request
            try
            {

                ServicePointManager.ServerCertificateValidationCallback = (b, c, e, g) => g == System.Net.Security.SslPolicyErrors.None;

                if (ServicePointManager.SecurityProtocol.Equals(SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls))
                {
                    //Poor man's update: nuke all the old protocols.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }

                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;

                request.PreAuthenticate = true;
                request.Headers.Add("Authorization", "Bearer " + accessToken);
                request.Method = "POST";
                // ContentLength must be set before GetRequestStream and must match the bytes
                // written, otherwise the request fails when the stream is closed.
                request.ContentLength = byteArray.Length;
                request.ContentType = "application/json";
                using (Stream dataStream = request.GetRequestStream())
                {
                    dataStream.Write(byteArray, 0, byteArray.Length);
                    dataStream.Close();
                }

                // Response
                using (Stream stream = request.GetResponse().GetResponseStream())
                {
                    int count = 0;

                    do
                    {
                        count = stream.Read(buf, 0, buf.Length);

                        // Check to see if the end of responseString
                        // string was reached. If so, count is zero.
                        if (count != 0)
                        {
                            responseString += new string(chars, 0, utf8.GetChars(buf, 0, count, chars, 0));
                        }
                    }
                    while (count > 0);
                }

                // Parsing happens after the response stream is disposed, and a malformed success
                // body throws to the caller rather than falling back to the raw text.
                return JsonConvert.DeserializeObject(responseString);
            }
            catch (WebException ex)
            {
                if (ex.Response == null)
                {
                    return ex.Message;
                }
                else
                {
                    responseString = new StreamReader(ex.Response.GetResponseStream()).ReadToEnd();
                    ex.Response.Close();
                    try
                    {
                        return JsonConvert.DeserializeObject(responseString);
                    }
                    catch
                    {
                        return responseString;
                    }
                }
            }
        }
    }
}
