using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Pandan.PandaTV.Room;
using Xunit;

namespace Pandan.PandaTV.Tests
{
    /// <summary>
    /// Starts the PandaTV stand-in of stubs/PandaTV on free loopback ports and points the library at it, trusting its certificate.
    /// </summary>
    public class StandIn : IDisposable
    {
        private Process process;

        public StandIn()
        {
            // Maps the test output folder onto the stub's, so ".../tests/PandaTV.Tests/bin/Debug/"
            // becomes ".../stubs/PandaTV/bin/Debug/".
            string folder = AppContext.BaseDirectory.Replace(Path.Combine("tests", "PandaTV.Tests"), Path.Combine("stubs", "PandaTV"));
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(folder, "PandaTVStub.dll"));
            start.ArgumentList.Add("0");
            start.ArgumentList.Add("0");
            process = Process.Start(start);
            // The output order is fixed: the second word of line one is the proxy address, line
            // two is skipped, and line three is split once so the certificate path may hold
            // spaces.
            string http = process.StandardOutput.ReadLine().Split(' ')[1];
            process.StandardOutput.ReadLine();
            string certificate = X509CertificateLoader.LoadCertificateFromFile(process.StandardOutput.ReadLine().Split(' ', 2)[1]).GetCertHashString();
            // The proxy setting is process-wide, so it applies to every test in the process.
            WebRequest.DefaultWebProxy = new WebProxy("http://" + http);
            // The library's HttpWebRequest checks the site's certificate through ServicePointManager: trust the stand-in's own.
#pragma warning disable SYSLIB0014
            ServicePointManager.ServerCertificateValidationCallback = (sender, site, chain, errors) => site.GetCertHashString() == certificate;
#pragma warning restore SYSLIB0014
        }

        public void Gift(string room, string account, int amount)
        {
            // Each command is one line, and Flush makes sure the process gets it right away.
            process.StandardInput.WriteLine("gift " + room + " " + account + " " + amount);
            process.StandardInput.Flush();
        }

        public void Dispose()
        {
            // The process is killed without waiting for it to exit.
            process.Kill();
        }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandIn> { }

    /// <summary>
    /// Takes a room's events as the windows do, as lines of text to wait for.
    /// </summary>
    public class Events
    {
        /// <summary>
        /// Handlers add lines to this queue and Wait and Has take them off, so each line is read at
        /// most once.
        /// </summary>
        private BlockingCollection<string> seen = new BlockingCollection<string>();

        public Events(Room.Room room)
        {
            room.ConnectedEvent += r => seen.Add("connected");
            room.DisconnectEvent += r => seen.Add("disconnect");
            room.DanmuEvent += (r, sender, text) => seen.Add("danmu " + sender.NickName + " " + sender.Identity + " " + text);
            room.GiftEvent += (r, sender, amount) => seen.Add("gift " + sender.NickName + " " + amount);
            // A single update adds two lines, viewers first and then bamboos.
            room.UpdatedEvent += (r, button) => { seen.Add("viewers " + r.Viewers); seen.Add("bamboos " + r.Bamboos); };
            room.UpdatedListEvent += (r, ok) => seen.Add("list " + ok);
            room.OPEvent += (r, member, up) => seen.Add("op " + member.NickName + " " + up);
        }

        public string Wait(string start)
        {
            string item;
            // Lines that don't match are thrown away, and the 10-second limit restarts after each
            // line taken.
            while (seen.TryTake(out item, TimeSpan.FromSeconds(10)))
                if (item.StartsWith(start)) return item;
            throw new TimeoutException("no event " + start);
        }

        public bool Has(string start)
        {
            string item;
            // Returns at once, and removes every line up to the first match, or all of them if
            // none matches.
            while (seen.TryTake(out item))
                if (item.StartsWith(start)) return true;
            return false;
        }
    }
}
