/*
 * Shared test helpers: a file writer that creates missing directories, a background thread that
 * answers the first form this process opens, and a loopback HTTP listener that records a fixed
 * number of requests while the caller's code sends them. CaptureRequests blocks until all the
 * requests arrive or ten seconds pass, whichever comes first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BrilaLix.Tests
{
    static class TestHelpers
    {
        public static void Write(string path, string text)
        {
            // Creates every missing parent directory so that WriteAllText does not fail on a new
            // path.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        // Answers the next message box that this process shows.
        public static void AnswerMessageBox(DialogResult answer)
        {
            // A background thread, so it never keeps the test process alive if no form appears.
            new Thread(() =>
            {
                while (Application.OpenForms.Count == 0)
                {
                    Thread.Sleep(100);
                }
                Form box = Application.OpenForms[0];
                // Invoke runs the assignment on the form's own UI thread, and setting DialogResult
                // closes a modally shown form.
                box.Invoke((Action)(() => box.DialogResult = answer));
            }) { IsBackground = true }.Start();
        }

        // Runs send against an HttpListener on a free 127.0.0.1 port (its base URL, no trailing slash), which
        // answers "ok0", "ok1", ...; returns the requests it got, each as "path\ncontent type\nbody".
        public static List<string> CaptureRequests(int count, Action<string> send)
        {
            // Binding to port 0 lets the OS pick a free port, which is read back and released for
            // the HttpListener to take.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            List<string> requests = new List<string>();
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
                listener.Start();
                Thread server = new Thread(() =>
                {
                    try
                    {
                        for (int i = 0; i < count; i++)
                        {
                            HttpListenerContext ctx = listener.GetContext();
                            using (StreamReader reader = new StreamReader(ctx.Request.InputStream))
                            {
                                requests.Add(ctx.Request.Url.AbsolutePath + "\n" + ctx.Request.ContentType + "\n" + reader.ReadToEnd());
                            }
                            // The i-th request gets the body "ok" followed by i, so the first is
                            // answered with "ok0".
                            ctx.Response.Close(Encoding.UTF8.GetBytes("ok" + i), false);
                        }
                    }
                    catch (Exception)
                    {
                        // the listener was closed before all the requests came
                    }
                });
                server.Start();
                send(string.Format("http://127.0.0.1:{0}", port));
                // Waits at most 10 seconds; leaving the using block then closes the listener,
                // which ends any pending GetContext with an exception.
                server.Join(10000);
            }
            return requests;
        }
    }
}
