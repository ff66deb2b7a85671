/*
 * Tests settings persistence and the program's start-up. One test writes pimweb.xml beside the
 * test binaries, starts PIMWeb.exe as a separate process, and polls its port until the logon form
 * appears. The others load and save ConfigInfo files through PIMServer, start TestServers with the
 * enable flags or the domain changed, and check that refused licence keys leave validKey false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace PIMWeb.Tests
{
    public class SettingsAndStart
    {
        [Fact]
        public void TheProgramServesThePortOfItsSettingsFile()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string file = Path.Combine(dir, "pimweb.xml");
            PIMServer settings = new PIMServer();
            // A free port keeps the program from colliding with anything else that is listening.
            settings.config.port = TestServer.FreePort();
            settings.saveConfig(file);
            // Under Mono the exe has to be launched through the mono runtime.
            ProcessStartInfo info = Type.GetType("Mono.Runtime") != null
                ? new ProcessStartInfo("mono", "PIMWeb.exe") : new ProcessStartInfo(Path.Combine(dir, "PIMWeb.exe"));
            info.WorkingDirectory = dir;
            info.UseShellExecute = false;
            // Without this, the child would inherit the fixture store path that a TestServer may
            // have set in this process.
            info.EnvironmentVariables.Remove("OUTLOOK_STORE");
            using (Process program = Process.Start(info))
            {
                try
                {
                    string page = "";
                    // Up to 150 tries 200 ms apart, about 30 seconds, stopping early if the
                    // program exits or serves the logon form.
                    for (int i = 0; i < 150 && !program.HasExited && !page.Contains("action=\"/plogon\""); i++)
                    {
                        Thread.Sleep(200);
                        // Refused connections while the program is still starting are ignored.
                        try { page = TestServer.Request(settings.config.port, "GET /", null, null); }
                        catch (SocketException) { }
                    }
                    Assert.Contains("action=\"/plogon\"", page);
                }
                finally
                {
                    // Kills the program whether or not the assertion passed, and then removes the
                    // settings file.
                    if (!program.HasExited)
                        program.Kill();
                    File.Delete(file);
                }
            }
        }

        [Fact]
        public void LoadConfigAndSaveConfig()
        {
            string file = Path.GetTempFileName();
            // Only three elements are given, so the other settings keep the values a new PIMServer
            // starts with.
            File.WriteAllText(file, "<ConfigInfo><port>9123</port><username>me</username><guestUsername>friend</guestUsername></ConfigInfo>");
            PIMServer server = new PIMServer();
            Assert.True(server.loadConfig(file));
            Assert.Equal(9123, server.config.port);
            Assert.Equal("me", server.config.username);
            Assert.Equal("friend", server.config.guestUsername);
            server.config.enableWML = false;
            server.config.domainName = "example.org";
            // Saving writes the changed settings, so they come back in a fresh PIMServer.
            server.saveConfig(file);
            PIMServer again = new PIMServer();
            Assert.True(again.loadConfig(file));
            Assert.Equal(9123, again.config.port);
            Assert.False(again.config.enableWML);
            Assert.Equal("example.org", again.config.domainName);
            File.WriteAllText(file, "<ConfigInfo><port>nine");
            // Malformed XML still loads, and the port falls back to 8080.
            Assert.True(again.loadConfig(file));
            Assert.Equal(8080, again.config.port);
            File.Delete(file);
            // A missing file makes loadConfig return false.
            Assert.False(again.loadConfig(file));
        }

        [Fact]
        public void EnableFlagsAndDomainTakeEffect()
        {
            using (TestServer t = new TestServer(c => { c.enableWML = false; c.domainName = "example.org"; }))
            {
                // With WML off, the WML path gets an entirely empty response, without even
                // headers.
                Assert.Equal("", t.Get("/wml/", null));
                Assert.Contains("action=\"/plogon\"", t.Get("/", null));
                string page;
                t.Logon("/plogon", "owner", "secret", out page);
                // The logon cookie carries the configured domain.
                Assert.Contains("; domain=example.org", page);
            }
            using (TestServer t = new TestServer(c => { c.enableHTML = false; }))
            {
                // With HTML off, the root is empty while WML still serves its logon card.
                Assert.Equal("", t.Get("/", null));
                Assert.Contains("/wml/plogon", t.Get("/wml/", null));
            }
        }

        [Fact]
        public void WrongOrEmptyKeysAreRefused()
        {
            // An empty name, an empty key and text that is not Base64 are each refused.
            Assert.False(LicenseForm.validKey("", "AAAA"));
            Assert.False(LicenseForm.validKey("Jane Doe", ""));
            Assert.False(LicenseForm.validKey("Jane Doe", "not a key"));
            Assert.False(LicenseForm.validKey("Jane Doe", Convert.ToBase64String(new byte[128])));
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<ConfigInfo><regName>Jane Doe</regName><licenseKey>" + Convert.ToBase64String(new byte[128]) + "</licenseKey></ConfigInfo>");
            PIMServer server = new PIMServer();
            Assert.True(server.loadConfig(file));
            // Loading succeeds, but the key it holds leaves validKey false.
            Assert.False(server.validKey);
            File.Delete(file);
        }
    }
}
