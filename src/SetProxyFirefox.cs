/*
 * Applies a proxy configuration to one Firefox profile by rewriting that profile's prefs.js.
 * ApplySettings finds the profile directory in profiles.ini through GetProfilePath and offers to
 * close a running Firefox. It then strips the existing network.proxy user_pref lines with
 * CleanPrefFile and appends the lines built by BuildProxyString with AppendToPrefFile. The profile
 * name and the host used for translations and the settings page come from SetPluginHost, so that
 * call belongs before ApplySettings and GetUserInterface. The settings page is created on first
 * request and reused, and LoadUISettings and SaveUISettings depend on it already existing.
 */
using System;
using System.Text;
using GalroNix.WeChangeIP.Domain;
using System.IO;
using System.Windows.Forms;

namespace GalroNix.WeChangeIP.PluginFirefox
{
    public class SetProxyFirefox : IProxyPlugin, ISettingActivator
    {
        /// <summary>
        /// Name matched against the Name= entries in profiles.ini; starts as "default" and is
        /// replaced by the host setting in SetPluginHost.
        /// </summary>
        string profileName = "default";

        /// <summary>
        /// Directory computed once in the constructor; ApplySettings resolves its own local path
        /// from profileName rather than reading this field.
        /// </summary>
        string profilePath;

        IPluginHost pluginHost = null;

        /// <summary>
        /// Created by the first GetUserInterface call; LoadUISettings and SaveUISettings
        /// dereference it, so they need that call first.
        /// </summary>
        private PluginUI userInterface = null;

        /// <summary>
        /// Keeps the host and re-reads the profile name, falling back to "default" when the stored
        /// value is null or empty.
        /// </summary>
        public void SetPluginHost(IPluginHost pluginHost)
        {
            this.pluginHost = pluginHost;
            this.profileName = pluginHost.GetPluginSetting("Firefox", "Profile");

            if (string.IsNullOrEmpty(profileName))
            {
                profileName = "default";
            }
        }

        /// <summary>
        /// This runs before SetPluginHost, so the lookup here uses the initial "default" name;
        /// SetPluginHost turns an empty or missing stored name into "default" too.
        /// </summary>
        public SetProxyFirefox()
        {
            this.profilePath = GetApplicationDataDir() + @"\Mozilla\Firefox";

            // When no profile matches, GetProfilePath returns "" and this field ends in a trailing
            // backslash.
            this.profilePath = profilePath + @"\" + GetProfilePath(profileName);
        }


        public bool LoadUISettings()
        {
            return userInterface.LoadSettings();
        }

        /// <summary>
        /// Returns false if the profile or its prefs.js cannot be found, the user declines to close
        /// Firefox, or either file rewrite fails.
        /// </summary>
        public bool ApplySettings(ProxySettings settings)
        {
            string data = BuildProxyString(settings);

            string profilePath = GetProfilePath(profileName);

            if (profilePath.Equals(string.Empty)) return false;

            if (!File.Exists(profilePath + @"\prefs.js")) return false;

            // Disabled settings return true after the existence checks and leave prefs.js
            // untouched, including any earlier proxy lines.
            if (!settings.Enabled) return true;

            // prefs.js is only edited with Firefox closed here: the user can quit it now, or the
            // call returns false with no file changed.
            if (Native.NativeWindows.SearchForRunningProcess("firefox"))
            {
                // Each translation has an English fallback, and {0} becomes "Firefox" from
                // GetName.
                string message = string.Format(pluginHost.GetTranslation("General", "AppRunning", "{0} is still running!"), this.GetName());
                string ask = string.Format(pluginHost.GetTranslation("General", "AskCloseApp", "Do you want to exit {0} now?"), this.GetName());

                if (MessageBox.Show(message + " " + ask,
                    message, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    Native.NativeWindows.QuitApp("firefox");
                }
                else
                {
                    return false;
                }
            }

            // Old proxy lines are removed first so the appended block is the only proxy
            // configuration in the file.
            if (!CleanPrefFile(profilePath + @"\prefs.js")) return false;

            return AppendToPrefFile(profilePath + @"\prefs.js", data);
        }

        public bool SaveUISettings()
        {
            return userInterface.SaveSettings();
        }

        private string GetApplicationDataDir()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        }

        /// <summary>
        /// Resets the collected Name and Path at each line containing "[profile" in any case. It
        /// returns the directory of the first section whose Name equals profile exactly, with case
        /// counting. Returns "" if nothing matches, profiles.ini is missing, or any read error is
        /// thrown.
        /// </summary>
        private string GetProfilePath(string profile)
        {
            string path = "";
            string name = "";
            StreamReader sr = null;
            FileStream fs = null;

            try
            {
                fs = new FileStream(GetApplicationDataDir() + @"\Mozilla\Firefox\profiles.ini",
                    FileMode.Open);

                sr = new StreamReader(fs, Encoding.UTF8);

                string line;

                while (!sr.EndOfStream)
                {
                    line = sr.ReadLine().Trim();

                    if (line.ToLower().IndexOf("[profile") >= 0)
                    {
                        path = "";
                        name = "";
                    }

                    if (line.IndexOf("=") >= 0)
                    {
                        // Only the text between the first and second '=' is kept, so "Path=a=b"
                        // yields "a".
                        string[] splits = line.Split('=');
                        if (splits[0].Trim().ToLower().Equals("path"))
                        {
                            path = splits[1].Trim();
                        }
                        if (splits[0].Trim().ToLower().Equals("name"))
                        {
                            name = splits[1].Trim();
                        }
                    }

                    // This is checked after every line, so Name and Path may come in either order
                    // within a section. Example: Path=Profiles/x.default becomes
                    // <AppData>\Mozilla\Firefox\Profiles\x.default; an absolute Path is used as is.
                    if (profile.Equals(name) && !path.Equals(""))
                    {
                        if (Path.IsPathRooted(path)) return path;

                        path = path.Replace('/', '\\');

                        return GetApplicationDataDir() + @"\Mozilla\Firefox\" + path;
                    }
                }

            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs on every exit, including the early returns from inside the loop.
                if (sr != null)
                {
                    sr.Close();
                    sr.Dispose();
                }
                if (fs != null)
                {
                    fs.Dispose();
                }
            }

            return "";
        }

        /// <summary>
        /// 清除Firefox配置文件中的代理设置
        /// </summary>
        private bool CleanPrefFile(string filename)
        {
            string line;
            StringBuilder sb = new StringBuilder();


            StreamReader sr = null;
            StreamWriter sw = null;

            FileStream fs = null;
            try
            {
                fs = new FileStream(filename, FileMode.Open);

                sr = new StreamReader(fs, Encoding.UTF8);

                while (!sr.EndOfStream)
                {
                    line = sr.ReadLine();

                    if (line.IndexOf("user_pref(\"network.proxy.") < 0)
                    {
                        sb.Append(line + "\n");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                return false;
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                    sr.Dispose();
                    fs.Dispose();
                }
            }

            try
            {
                // FileMode.Create truncates the file, which is why the read above must finish and
                // close first.
                fs = new FileStream(filename, FileMode.Create);

                sw = new StreamWriter(fs);
                sw.Write(sb.ToString());
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                return false;
            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                    sw.Dispose();
                    fs.Dispose();

                }
            }

            return true;
        }

        /// <summary>
        /// 在Firefox的配置文件添加新的设置选项
        /// </summary>
        private bool AppendToPrefFile(string filename, string data)
        {
            StreamWriter sw = null;

            FileStream fs = null;
            try
            {
                fs = new FileStream(filename, FileMode.Append);
                sw = new StreamWriter(fs);
                sw.WriteLine(data);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                return false;
            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                    sw.Dispose();
                    fs.Dispose();
                }
            }

            return true;
        }

        private string BuildProxySetting(string name, string value)
        {
            return "user_pref(\"" + name + "\", \"" + value + "\");\n";
        }

        /// <summary>
        /// Integer values are unquoted: ("network.proxy.http_port", 8080) gives
        /// user_pref("network.proxy.http_port", 8080);.
        /// </summary>
        private string BuildProxySetting(string name, int value)
        {
            return "user_pref(\"" + name + "\", " + value + ");\n";

        }

        private string BuildProxySetting(string name, bool value)
        {
            // Written in lowercase, because bool's own ToString would give "True" or "False".
            return "user_pref(\"" + name + "\", " + (value ? "true" : "false") + ");\n";

        }

        /// <summary>
        /// 根据给出的配置参数生成用于写配置文件的字符串
        /// </summary>
        private string BuildProxyString(ProxySettings ps)
        {
            StringBuilder sb = new StringBuilder();

            if (ps.ProxyType == ProxyTypes.Manual && ps.OneProxyForAll)
            {
                sb.Append(BuildProxySetting("network.proxy.backup.ftp", ps.FTPProxy));
                sb.Append(BuildProxySetting("network.proxy.backup.ftp_port", ps.FTPPort));
                sb.Append(BuildProxySetting("network.proxy.backup.gopher", ps.GopherProxy));
                sb.Append(BuildProxySetting("network.proxy.backup.gopher_port", ps.GopherPort));
                sb.Append(BuildProxySetting("network.proxy.backup.ssl", ps.SSLProxy));
                sb.Append(BuildProxySetting("network.proxy.backup.ssl_port", ps.SSLPort));
                sb.Append(BuildProxySetting("network.proxy.backup.socks", ps.SOCKSProxy));
                sb.Append(BuildProxySetting("network.proxy.backup.socks_port", ps.SOCKSPort));

                sb.Append(BuildProxySetting("network.proxy.ftp", ps.HTTPProxy));
                sb.Append(BuildProxySetting("network.proxy.ftp_port", ps.HTTPPort));
                sb.Append(BuildProxySetting("network.proxy.gopher", ps.HTTPProxy));
                sb.Append(BuildProxySetting("network.proxy.gopher_port", ps.HTTPPort));
                sb.Append(BuildProxySetting("network.proxy.http", ps.HTTPProxy));
                sb.Append(BuildProxySetting("network.proxy.http_port", ps.HTTPPort));
                sb.Append(BuildProxySetting("network.proxy.ssl", ps.HTTPProxy));
                sb.Append(BuildProxySetting("network.proxy.ssl_port", ps.HTTPPort));
                sb.Append(BuildProxySetting("network.proxy.socks", ps.HTTPProxy));
                sb.Append(BuildProxySetting("network.proxy.socks_port", ps.HTTPPort));

            }
            else
            {
                sb.Append(BuildProxySetting("network.proxy.ftp", ps.FTPProxy));
                sb.Append(BuildProxySetting("network.proxy.ftp_port", ps.FTPPort));
                sb.Append(BuildProxySetting("network.proxy.gopher", ps.GopherProxy));
                sb.Append(BuildProxySetting("network.proxy.gopher_port", ps.GopherPort));
                sb.Append(BuildProxySetting("network.proxy.http", ps.HTTPProxy));
                sb.Append(BuildProxySetting("network.proxy.http_port", ps.HTTPPort));
                sb.Append(BuildProxySetting("network.proxy.ssl", ps.SSLProxy));
                sb.Append(BuildProxySetting("network.proxy.ssl_port", ps.SSLPort));
                sb.Append(BuildProxySetting("network.proxy.socks", ps.SOCKSProxy));
                sb.Append(BuildProxySetting("network.proxy.socks_port", ps.SOCKSPort));

            }

            // These four keys are written in both branches.
            sb.Append(BuildProxySetting("network.proxy.share_proxy_settings", ps.OneProxyForAll));
            // The enum's integer value is written directly, so the ProxyTypes numbering is what
            // Firefox receives as network.proxy.type.
            sb.Append(BuildProxySetting("network.proxy.type", (int)ps.ProxyType));
            sb.Append(BuildProxySetting("network.proxy.autoconfig_url", ps.AutoConfigURL));
            sb.Append(BuildProxySetting("network.proxy.no_proxies_on", ps.LocalAddresses));

            return sb.ToString();
        }

        /// <summary>
        /// Only the Proxy part of the profile is applied.
        /// </summary>
        public bool ApplySettings(ProfileSettings settings)
        {
            return ApplySettings(settings.Proxy);
        }

        public string GetName()
        {
            return "Firefox";
        }

        public string GetInternalName()
        {
            return "Firefox";
        }

        public PluginRole GetPluginType()
        {
            return PluginRole.ProxyPlugin;
        }

        /// <summary>
        /// The page keeps the host it was built with; a later SetPluginHost call does not reach an
        /// existing page.
        /// </summary>
        public UserControl GetUserInterface()
        {

            if (this.userInterface == null)
            {
                userInterface = new PluginUI(this.pluginHost);
            }

            return userInterface;
        }
    }
}
