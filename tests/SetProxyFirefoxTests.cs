/*
 * Checks the Firefox proxy plug-in against throwaway profile folders: each test builds a
 * profiles.ini and some prefs.js files under a fresh temporary config directory, gives the plug-in
 * a dictionary-backed host holding a profile name, then applies proxy settings and reads the files
 * back. Together the tests cover which profile is chosen, the exact prefs.js text written, the
 * single-proxy mode with its backups, the failing cases and the panel's round trip of the profile
 * name through the host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using GalroNix.WeChangeIP.Domain;
using GalroNix.WeChangeIP.PluginFirefox;
using Xunit;

namespace GalroNix.WeChangeIP.PluginFirefox.Tests
{
    class TestHost : IPluginHost
    {
        /// <summary>
        /// Keys are Section.Key, as in the example host's file; nothing is persisted, so each test
        /// starts from an empty or hand-filled dictionary.
        /// </summary>
        public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();

        public string GetPluginSetting(string section, string key)
        {
            string value;
            return Settings.TryGetValue(section + "." + key, out value) ? value : "";
        }

        public void SetPluginSetting(string section, string key, string value)
        {
            Settings[section + "." + key] = value;
        }

        public string GetTranslation(string section, string key, string defaultText)
        {
            return defaultText;
        }
    }

    // ApplicationData comes from the process environment, so these tests stay in one class and
    // never run in parallel.
    public class SetProxyFirefoxTests
    {
        /// <summary>
        /// Every profile starts with these prefs: two unrelated lines, one with non-ASCII text,
        /// around two proxy lines, so a test can see that untouched lines survive unchanged and old
        /// proxy lines are replaced.
        /// </summary>
        const string OldPrefs =
            "user_pref(\"browser.download.dir\", \"/home/j\u00f6rg\");\n" +
            "user_pref(\"network.proxy.http\", \"old.example\");\n" +
            "user_pref(\"network.proxy.type\", 0);\n" +
            "user_pref(\"general.useragent.locale\", \"en-US\");\n";

        readonly string firefoxDir;

        public SetProxyFirefoxTests()
        {
            // xUnit builds a new instance for each test, so every test gets its own empty
            // directory and never sees another test's files.
            string appData = Path.Combine(Path.GetTempPath(), "proxytest-" + Guid.NewGuid().ToString("N"));
            // Redirects the application-data folder the plug-in reads, and the Mozilla/Firefox
            // folder below is where the passing tests show it finds profiles.ini.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            firefoxDir = Path.Combine(appData, "Mozilla", "Firefox");
            Directory.CreateDirectory(firefoxDir);
        }

        string Prefs(string folder)
        {
            return Path.Combine(firefoxDir, "Profiles", folder, "prefs.js");
        }

        /// <summary>
        /// Only the listed folders get a prefs.js, so a test can leave a profile from the ini
        /// without one.
        /// </summary>
        void WriteProfiles(string ini, params string[] foldersWithPrefs)
        {
            File.WriteAllText(Path.Combine(firefoxDir, "profiles.ini"), ini);
            foreach (string folder in foldersWithPrefs)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Prefs(folder)));
                File.WriteAllText(Prefs(folder), OldPrefs);
            }
        }

        /// <summary>
        /// Profile1 lists Path before Name, so the tests cover a profile entry whose keys come in a
        /// different order; both paths are relative to the Firefox folder, matching Prefs.
        /// </summary>
        const string TwoProfiles =
            "[General]\nStartWithLastProfile=1\n\n" +
            "[Profile0]\nName=default\nIsRelative=1\nPath=Profiles/a.default\n\n" +
            "[Profile1]\nPath=Profiles/b.work\nIsRelative=1\nName=work\n";

        static SetProxyFirefox Plugin(TestHost host)
        {
            var plugin = new SetProxyFirefox();
            plugin.SetPluginHost(host);
            return plugin;
        }

        /// <summary>
        /// Stores the name under Firefox.Profile, the setting the plug-in reads to pick a profile;
        /// null is stored as given.
        /// </summary>
        static TestHost HostWithProfile(string name)
        {
            var host = new TestHost();
            host.SetPluginSetting("Firefox", "Profile", name);
            return host;
        }

        /// <summary>
        /// Each protocol has its own host and port, so the written prefs show which value went
        /// where.
        /// </summary>
        static ProxySettings Manual()
        {
            return new ProxySettings
            {
                Enabled = true, ProxyType = ProxyTypes.Manual,
                HTTPProxy = "http.local", HTTPPort = 3128, FTPProxy = "ftp.local", FTPPort = 21,
                GopherProxy = "gopher.local", GopherPort = 70, SSLProxy = "ssl.local", SSLPort = 443,
                SOCKSProxy = "socks.local", SOCKSPort = 1080,
                AutoConfigURL = "", LocalAddresses = "localhost, 127.0.0.1"
            };
        }

        [Fact]
        public void AppliesProfileSettingsToTheNamedProfile()
        {
            WriteProfiles(TwoProfiles, "a.default", "b.work");
            SetProxyFirefox plugin = Plugin(HostWithProfile("work"));

            // Applies through ISettingActivator, with the proxy wrapped in ProfileSettings.
            Assert.True(((ISettingActivator)plugin).ApplySettings(new ProfileSettings { Proxy = Manual() }));

            // The profile that was not named is left byte for byte.
            Assert.Equal(OldPrefs, File.ReadAllText(Prefs("a.default")));
            string prefs = File.ReadAllText(Prefs("b.work"));
            // Unrelated lines keep their order and come first; the old proxy lines are gone and
            // all proxy prefs follow in a fixed order. share_proxy_settings is false because
            // OneProxyForAll was left unset, and type is 1, the Manual value. TrimEnd plus one
            // newline ignores how the file ends.
            Assert.Equal(
                "user_pref(\"browser.download.dir\", \"/home/j\u00f6rg\");\n" +
                "user_pref(\"general.useragent.locale\", \"en-US\");\n" +
                "user_pref(\"network.proxy.ftp\", \"ftp.local\");\n" +
                "user_pref(\"network.proxy.ftp_port\", 21);\n" +
                "user_pref(\"network.proxy.gopher\", \"gopher.local\");\n" +
                "user_pref(\"network.proxy.gopher_port\", 70);\n" +
                "user_pref(\"network.proxy.http\", \"http.local\");\n" +
                "user_pref(\"network.proxy.http_port\", 3128);\n" +
                "user_pref(\"network.proxy.ssl\", \"ssl.local\");\n" +
                "user_pref(\"network.proxy.ssl_port\", 443);\n" +
                "user_pref(\"network.proxy.socks\", \"socks.local\");\n" +
                "user_pref(\"network.proxy.socks_port\", 1080);\n" +
                "user_pref(\"network.proxy.share_proxy_settings\", false);\n" +
                "user_pref(\"network.proxy.type\", 1);\n" +
                "user_pref(\"network.proxy.autoconfig_url\", \"\");\n" +
                "user_pref(\"network.proxy.no_proxies_on\", \"localhost, 127.0.0.1\");\n",
                prefs.TrimEnd() + "\n");
        }

        [Fact]
        public void NoStoredProfileNameWritesTheDefaultProfile()
        {
            WriteProfiles(TwoProfiles, "a.default", "b.work");

            // An empty stored name and a null one both fall back to the profile named default.
            Assert.True(Plugin(new TestHost()).ApplySettings(Manual()));
            Assert.True(Plugin(HostWithProfile(null)).ApplySettings(Manual()));

            Assert.Contains("\"network.proxy.http\", \"http.local\"", File.ReadAllText(Prefs("a.default")));
            Assert.Equal(OldPrefs, File.ReadAllText(Prefs("b.work")));
        }

        [Fact]
        public void OneProxyForAllPointsEveryProtocolAtTheHttpProxy()
        {
            WriteProfiles(TwoProfiles, "a.default", "b.work");
            ProxySettings settings = Manual();
            settings.OneProxyForAll = true;

            Assert.True(Plugin(HostWithProfile("work")).ApplySettings(settings));

            string prefs = File.ReadAllText(Prefs("b.work"));
            // With OneProxyForAll, each protocol gets the HTTP host and port 3128.
            foreach (string protocol in new[] { "ftp", "gopher", "http", "ssl", "socks" })
            {
                Assert.Contains("user_pref(\"network.proxy." + protocol + "\", \"http.local\");\n", prefs);
                Assert.Contains("user_pref(\"network.proxy." + protocol + "_port\", 3128);\n", prefs);
            }
            // The per-protocol values from the settings are kept under network.proxy.backup keys
            // instead.
            Assert.Contains("user_pref(\"network.proxy.backup.ftp\", \"ftp.local\");\n", prefs);
            Assert.Contains("user_pref(\"network.proxy.backup.socks_port\", 1080);\n", prefs);
            Assert.Contains("user_pref(\"network.proxy.share_proxy_settings\", true);\n", prefs);
            // The old HTTP proxy line is replaced, not left beside the new one.
            Assert.DoesNotContain("old.example", prefs);
        }

        [Fact]
        public void MissingProfileOrPrefsReturnsFalseAndDisabledProxyLeavesPrefsAlone()
        {
            // No profiles.ini exists yet, so applying fails.
            Assert.False(Plugin(HostWithProfile("work")).ApplySettings(Manual()));

            WriteProfiles(TwoProfiles, "a.default");
            Directory.CreateDirectory(Path.GetDirectoryName(Prefs("b.work")));
            // A name missing from profiles.ini fails, and so does a listed profile whose folder
            // has no prefs.js.
            Assert.False(Plugin(HostWithProfile("nosuch")).ApplySettings(Manual()));
            Assert.False(Plugin(HostWithProfile("work")).ApplySettings(Manual()));

            ProxySettings disabled = Manual();
            disabled.Enabled = false;
            // A disabled proxy counts as success yet leaves prefs.js untouched.
            Assert.True(Plugin(HostWithProfile("default")).ApplySettings(disabled));
            Assert.Equal(OldPrefs, File.ReadAllText(Prefs("a.default")));
        }

        [Fact]
        public void PanelShowsDefaultOrTheStoredNameAndSavesWhatIsTyped()
        {
            var empty = Plugin(new TestHost());
            var emptyPanel = empty.GetUserInterface();
            Assert.True(empty.LoadUISettings());
            // With nothing stored, the text box shows default.
            Assert.Equal("default", emptyPanel.Controls.Find("txtFirefoxProfile", true)[0].Text);

            TestHost host = HostWithProfile("work");
            var plugin = Plugin(host);
            Control textBox = plugin.GetUserInterface().Controls.Find("txtFirefoxProfile", true)[0];
            // The panel is built once and returned on each call, so the text box found above is
            // the one LoadUISettings fills.
            Assert.Same(plugin.GetUserInterface(), plugin.GetUserInterface());
            plugin.LoadUISettings();
            Assert.Equal("work", textBox.Text);

            textBox.Text = "typed";
            // Saving writes the typed text back under Firefox.Profile.
            Assert.True(plugin.SaveUISettings());
            Assert.Equal("typed", host.GetPluginSetting("Firefox", "Profile"));
        }
    }
}
