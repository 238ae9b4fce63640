/*
 * Runs the example site from start to finish. It copies the site's binaries and configuration into
 * fresh folders with paths and ports replaced, patches TraceSite.dll with the command-line tool,
 * then starts fastcgi-mono-server4 and nginx as child processes. A request that sends the Traces
 * header gets its own trace back in the X-Traces response header, as base64 of gzip. A request
 * without the header, or from an address that is not local, gets none. The monitor log in the work
 * folder must hold only the traced requests, and both servers are stopped in the finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using static AppCodeTrace.Tests.Helpers;

namespace AppCodeTrace.Tests
{
    /// <summary>
    /// The example site of examples/TraceMonitorSite, copied and patched, in the host the README
    /// starts: fastcgi-mono-server4 behind nginx.
    /// </summary>
    public class MonitorTests
    {
        /// <summary>
        /// Binding to port 0 makes the system pick an unused port; the listener is stopped at once
        /// so a server can bind that port.
        /// </summary>
        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// replacements holds old/new pairs applied in order to the whole text, e.g. 8080 to web,
        /// then 9000 to fastcgi.
        /// </summary>
        static void CopySite(string site, string from, string to, params string[] replacements)
        {
            string text = File.ReadAllText(Path.Combine(site, from));
            for (int i = 0; i < replacements.Length; i += 2)
                text = text.Replace(replacements[i], replacements[i + 1]);
            File.WriteAllText(Path.Combine(to, from), text);
        }

        static Process Start(string file, string args, string dir, string tmp)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, args);
            info.WorkingDirectory = dir;
            info.UseShellExecute = false;
            info.RedirectStandardError = true;
            // MONO_IOMAP=all makes Mono resolve file paths without regard to case or separator
            // style; TMPDIR gives each child the test's own temporary folder.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["TMPDIR"] = tmp;
            Process process = Process.Start(info);
            // Standard error is drained asynchronously, so the child does not stall on a full
            // pipe.
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>The X-Traces header decoded, or null when the answer has none.</summary>
        static string Request(string url, bool traces, string from = null)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            // With no proxy, the request goes straight to the local nginx.
            request.Proxy = null;
            if (traces)
                request.Headers["Traces"] = "Yes";
            if (from != null)
                request.Headers["X-Forwarded-For"] = from;
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                string header = response.Headers["X-Traces"];
                if (header == null)
                    return null;
                // The header value is decoded from base64, then gunzipped, then read as UTF-8.
                using (GZipStream zip = new GZipStream(new MemoryStream(Convert.FromBase64String(header)), CompressionMode.Decompress))
                    return new StreamReader(zip, Encoding.UTF8).ReadToEnd();
            }
        }

        [Fact]
        public void J15_RequestWithTracesHeaderGetsItsTrace()
        {
            string example = Path.Combine(RepoDir, "examples/TraceMonitorSite"), site = NewDir(), work = NewDir();
            string web = FreePort().ToString(), fastcgi = FreePort().ToString();
            Directory.CreateDirectory(Path.Combine(work, "traces"));
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            foreach (string file in Directory.GetFiles(Path.Combine(example, "bin")))
                File.Copy(file, Path.Combine(site, "bin", Path.GetFileName(file)));
            CopySite(example, "Default.aspx", site);
            // Paths under the example's fixed folder are rewritten to the work folder, which is
            // where traces and monitor.log are written.
            CopySite(example, "web.config", site, "/tmp/TraceMonitorSite", work);
            CopySite(example, "AppCodeTrace.config", site, "/tmp/TraceMonitorSite", work);
            // The test's nginx takes a client address from X-Forwarded-For, as behind a proxy.
            CopySite(example, "nginx.conf", site, "8080", web, "9000", fastcgi,
                "location / {", "set_real_ip_from 127.0.0.1; real_ip_header X-Forwarded-For; location / {");
            // Patching happens before the host starts, so the host loads the patched assembly.
            Assert.Contains("patched successfully", RunTool("-input " + site + "/bin/TraceSite.dll -config " + site + "/AppCodeTrace.config"));

            string tmp = NewDir();
            Process host = Start("fastcgi-mono-server4", "--applications=/:" + site + " --socket=tcp:127.0.0.1:" + fastcgi, site, tmp);
            Process nginx = Start("nginx", "-p " + site + " -c nginx.conf -g 'daemon off;'", site, tmp);
            try
            {
                string url = "http://127.0.0.1:" + web + "/Default.aspx?name=";
                // Polls every 200 ms until the servers answer; after 150 failed tries (about 30
                // seconds) the exception filter no longer matches and the WebException fails the
                // test.
                for (int i = 0; ; i++)
                {
                    try
                    {
                        Assert.Null(Request(url + "plain", false));
                        break;
                    }
                    catch (WebException) when (i < 150)
                    {
                        Thread.Sleep(200);
                    }
                }

                // Two traced requests in turn show that each trace holds only the records of its
                // own request.
                string first = Request(url + "one", true), second = Request(url + "two", true);
                // A trace begins with a header line naming the URL, ended by \n, followed by
                // records ended by \r\n; it starts at the page constructor and ends at OnLoad's
                // return.
                Assert.StartsWith("Trace for request: " + url + "one\n   Entered;System.Void TraceSite.DefaultPage::.ctor();-?-?-\r\n", first);
                Assert.Contains("\r\n      Entered;System.String TraceSite.Greeter::Greet(System.String);-?-?-;[one]\r\n", first);
                Assert.EndsWith("\r\n   Returned System.Void TraceSite.DefaultPage::OnLoad(System.EventArgs);-?-?-\r\n", first);
                Assert.DoesNotContain("[two]", first);
                Assert.StartsWith("Trace for request: " + url + "two\n", second);
                Assert.Contains(";[two]\r\n", second);
                Assert.DoesNotContain("[one]", second);
                // Traces go only to clients on this machine.
                Assert.Null(Request(url + "far", true, "203.0.113.9"));

                string monitor = File.ReadAllText(Path.Combine(work, "monitor.log"));
                // Each traced request is logged with method and URL, referer, form parameters and
                // response code, followed by the same trace text the client received.
                Assert.Contains("GET " + url + "one\r\nReferer: \r\nForm Parameters: \r\nResponse Code: 200\r\nTraces: \r\n" + first, monitor);
                Assert.Contains("GET " + url + "two", monitor);
                // Neither the untraced request nor the non-local one leaves a monitor entry.
                Assert.DoesNotContain("plain", monitor);
                Assert.DoesNotContain("far", monitor);
                Assert.False(File.Exists(Path.Combine(OutDir, "logs", "TraceSite.dll.log")));
            }
            finally
            {
                // nginx is stopped through its own -s stop signal, so its foreground process exits
                // and can be waited on; the host is simply killed.
                Start("nginx", "-p " + site + " -c nginx.conf -s stop", site, tmp).WaitForExit();
                nginx.WaitForExit();
                host.Kill();
            }
        }
    }
}
