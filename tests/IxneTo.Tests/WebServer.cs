/*
 * Starts the WebStandIn executable under mono on a loopback port and serves the data file the test
 * wrote. It points serverAddress at that port until Dispose. Dispose puts back the https address
 * built from WebUtil.serverName, kills the process and deletes the file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace IxneTo.Tests
{
    /// <summary>
    /// Runs the web stand-in on a free local port, from a data file the test writes, and points
    /// the program's server setting at it.
    /// </summary>
    public sealed class WebServer : IDisposable
    {
        readonly Process process;
        public readonly string DataFile = Path.GetTempFileName();

        public WebServer(string data)
        {
            File.WriteAllText(DataFile, data);
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            // The path is relative to the test's bin directory, five levels up.
            string standIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/WebStandIn/bin/Debug/net48/WebStandIn.exe");
            process = Process.Start(new ProcessStartInfo("mono", "\"" + standIn + "\" " + port + " \"" + DataFile + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            process.StandardOutput.ReadLine();
            Properties.Settings.Default.serverAddress = "http://127.0.0.1:" + port + "/";
        }

        public void Dispose()
        {
            Properties.Settings.Default.serverAddress = "https://" + WebUtil.serverName + "/";
            process.Kill();
            File.Delete(DataFile);
        }
    }
}
