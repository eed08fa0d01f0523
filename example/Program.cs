// Example host program: plays the host's part for the plug-in (settings, panel window, apply).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using GalroNix.WeChangeIP.Domain;
using GalroNix.WeChangeIP.PluginFirefox;

namespace GalroNix.WeChangeIP.Example
{
    /// <summary>
    /// Plug-in settings in settings.txt in the working directory, one Section.Key=Value a line.
    /// </summary>
    class SettingsFileHost : IPluginHost
    {
        /// <summary>
        /// The path is relative to the working directory, so the example reads and writes the file
        /// wherever it is started from.
        /// </summary>
        const string FileName = "settings.txt";

        /// <summary>
        /// Keys are section and key joined with a dot, e.g. Firefox.Profile; values are kept as raw
        /// text.
        /// </summary>
        readonly Dictionary<string, string> settings = new Dictionary<string, string>();

        public SettingsFileHost()
        {
            // A missing file leaves the dictionary empty, so every lookup returns an empty string.
            if (!File.Exists(FileName)) return;
            foreach (string line in File.ReadAllLines(FileName))
            {
                // Splits at the first '=', so a value may contain '='; lines without '=' or
                // starting with it are skipped, and a repeated key keeps its last value.
                int split = line.IndexOf('=');
                if (split > 0) settings[line.Substring(0, split)] = line.Substring(split + 1);
            }
        }

        public string GetPluginSetting(string section, string key)
        {
            string value;
            // An unknown key gives an empty string rather than null.
            return settings.TryGetValue(section + "." + key, out value) ? value : "";
        }

        public void SetPluginSetting(string section, string key, string value)
        {
            // Every call rewrites the whole file from the dictionary, so lines skipped at start-up
            // are dropped from it.
            settings[section + "." + key] = value;
            var lines = new List<string>();
            foreach (KeyValuePair<string, string> setting in settings)
            {
                lines.Add(setting.Key + "=" + setting.Value);
            }
            File.WriteAllLines(FileName, lines);
        }

        public string GetTranslation(string section, string key, string defaultText)
        {
            // No translations: the plug-in always gets its own default text.
            return defaultText;
        }
    }

    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            var plugin = new SetProxyFirefox();
            IProxyPlugin proxyPlugin = plugin;
            // One object serves both roles: panel and settings calls go through IProxyPlugin,
            // applying a profile through ISettingActivator.
            ISettingActivator activator = plugin;
            proxyPlugin.SetPluginHost(new SettingsFileHost());

            // With no arguments the program only shows the plug-in's panel; with arguments it
            // applies them without a window.
            if (args.Length == 0)
            {
                UserControl panel = proxyPlugin.GetUserInterface();
                var ok = new Button { Text = "OK", Dock = DockStyle.Bottom };
                var form = new Form { Text = proxyPlugin.GetName(), AcceptButton = ok };
                // Leaves room for the panel above the button, e.g. a 300×200 panel and a 23-pixel
                // button give a 300×223 client area.
                form.ClientSize = new Size(panel.Width, panel.Height + ok.Height);
                panel.Dock = DockStyle.Fill;
                form.Controls.Add(panel);
                form.Controls.Add(ok);
                // Stored settings reach the panel when the form loads; only OK saves them, so
                // closing the window any other way discards edits.
                form.Load += (sender, e) => proxyPlugin.LoadUISettings();
                ok.Click += (sender, e) => { proxyPlugin.SaveUISettings(); form.Close(); };
                Application.Run(form);
                return 0;
            }

            var proxy = new ProxySettings();
            foreach (string arg in args)
            {
                int split = arg.IndexOf('=');
                // GetProperty matches the name exactly; an argument with no '=', one starting with
                // '=', or an unknown name prints the usage and exits with 2.
                PropertyInfo member = split > 0 ? typeof(ProxySettings).GetProperty(arg.Substring(0, split)) : null;
                if (member == null)
                {
                    Console.WriteLine("usage: Example.exe [Member=Value ...], Member a ProxySettings member, "
                        + "e.g. Enabled=true ProxyType=Manual HTTPProxy=127.0.0.1 HTTPPort=3128");
                    return 2;
                }
                string value = arg.Substring(split + 1);
                // Enums parse by name or number, e.g. ProxyType=Manual or ProxyType=1; other types
                // go through Convert.ChangeType, which throws on text like HTTPPort=abc. Members
                // not given keep their defaults.
                member.SetValue(proxy, member.PropertyType.IsEnum
                    ? Enum.Parse(member.PropertyType, value)
                    : Convert.ChangeType(value, member.PropertyType));
            }

            bool applied = activator.ApplySettings(new ProfileSettings { Proxy = proxy });
            Console.WriteLine(proxyPlugin.GetName() + (applied ? ": applied" : ": not applied"));
            // Exit code 0 means applied, 1 not applied, 2 bad arguments.
            return applied ? 0 : 1;
        }
    }
}
