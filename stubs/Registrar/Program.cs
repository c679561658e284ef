// Stands in for a Delivery Controller's registrar endpoint (the port VDAs register on), which
// DDCConnectionTester.TestAddress probes: it answers the SOAP 1.2 POST header for
// /Obrotro/CdsController/IRegistrar that carries "Expect: 100-continue" with "HTTP/1.1 100 Continue".
// Usage: mono Registrar.exe <site.xml | port> [--ignore-stdin]
//   With a site file, the port is the vdaPort of the controller that is this machine ({MACHINE}).
//   It listens on 127.0.0.1 and on every address this machine's name resolves to, prints one
//   "Listening on ..." line, and stops on Ctrl+C or when stdin closes (unless --ignore-stdin: then it
//   runs until killed).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Obrotro.LTSRAssistant.Stubs.Registrar
{
    public static class Program
    {
        private const string RegistrarPath = "/Obrotro/CdsController/IRegistrar";

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: Registrar.exe <site.xml | port> [--ignore-stdin]");
                return 2;
            }
            int port;
            if (!int.TryParse(args[0], out port))
            {
                port = ReadVdaPort(args[0]);
            }

            var listeners = new List<TcpListener>();
            var addresses = new List<IPAddress> { IPAddress.Loopback };
            try
            {
                addresses.AddRange(Dns.GetHostEntry(Environment.MachineName).AddressList);
            }
            catch (SocketException)
            {
                // This machine's name does not resolve: loopback only.
            }
            foreach (IPAddress address in addresses.Distinct())
            {
                try
                {
                    var listener = new TcpListener(address, port);
                    listener.Start();
                    listeners.Add(listener);
                }
                catch (SocketException ex)
                {
                    Console.Error.WriteLine("Cannot listen on {0}:{1}: {2}", address, port, ex.Message);
                }
            }
            if (listeners.Count == 0)
            {
                return 1;
            }

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            if (!args.Contains("--ignore-stdin"))
            {
                new Thread(() => { while (Console.In.ReadLine() != null) { } stop.Set(); }) { IsBackground = true }.Start();
            }
            foreach (TcpListener listener in listeners)
            {
                TcpListener current = listener;
                new Thread(() => AcceptLoop(current)) { IsBackground = true }.Start();
            }
            Console.WriteLine("Listening on {0}", string.Join(", ", listeners.Select(l => l.LocalEndpoint)));

            stop.WaitOne();
            foreach (TcpListener listener in listeners)
            {
                listener.Stop();
            }
            return 0;
        }

        /// <summary>The vdaPort of the site file's controller that is this machine.</summary>
        private static int ReadVdaPort(string siteFile)
        {
            XElement site = XDocument.Parse(File.ReadAllText(siteFile).Replace("{MACHINE}", Environment.MachineName)).Root;
            XElement controller = site.Elements("host")
                .Where(h => string.Equals(((string)h.Attribute("name")).Split('.')[0], Environment.MachineName, StringComparison.OrdinalIgnoreCase))
                .Select(h => h.Element("controller")).FirstOrDefault(c => c != null);
            if (controller == null)
            {
                throw new InvalidOperationException("The site file has no controller named after this machine ({MACHINE}).");
            }
            return (int)controller.Attribute("vdaPort");
        }

        private static void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                Socket client;
                try
                {
                    client = listener.AcceptSocket();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                new Thread(() => Answer(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>Reads the request header and answers it; then waits for the client to close.</summary>
        private static void Answer(Socket client)
        {
            using (client)
            {
                try
                {
                    client.ReceiveTimeout = 5000;
                    string header = ReadHeader(client);
                    string[] requestLine = header.Split(new[] { "\r\n" }, StringSplitOptions.None)[0].Split(' ');
                    bool expectsContinue = header.IndexOf("\r\nExpect: 100-continue", StringComparison.OrdinalIgnoreCase) >= 0;
                    string answer;
                    if (requestLine.Length == 3 && requestLine[0] == "POST" && requestLine[1] == RegistrarPath && expectsContinue)
                    {
                        answer = "HTTP/1.1 100 Continue";
                    }
                    else
                    {
                        answer = "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
                    }
                    client.Send(Encoding.ASCII.GetBytes(answer));
                    var rest = new byte[256];
                    while (client.Receive(rest) > 0)
                    {
                    }
                }
                catch (SocketException)
                {
                    // The client went away or timed out.
                }
            }
        }

        private static string ReadHeader(Socket client)
        {
            var header = new StringBuilder();
            var one = new byte[1];
            while (header.Length < 8192 && !header.ToString().EndsWith("\r\n\r\n") && client.Receive(one) == 1)
            {
                header.Append((char)one[0]);
            }
            return header.ToString();
        }
    }
}
