// Stand-in for the host program's assembly (the network-profile switcher that loads the plug-in):
// the contract types the plug-in uses, with only the members it calls.
using System.Windows.Forms;

namespace GalroNix.WeChangeIP.Domain
{
    /// <summary>
    /// The host's services for a plug-in; the program that loads the plug-in hands it in.
    /// </summary>
    public interface IPluginHost
    {
        string GetPluginSetting(string section, string key);

        void SetPluginSetting(string section, string key, string value);

        string GetTranslation(string section, string key, string defaultText);
    }

    public interface IProxyPlugin
    {
        void SetPluginHost(IPluginHost pluginHost);

        string GetName();

        string GetInternalName();

        PluginRole GetPluginType();

        UserControl GetUserInterface();

        bool LoadUISettings();

        bool SaveUISettings();

        bool ApplySettings(ProxySettings settings);
    }

    public interface ISettingActivator
    {
        bool ApplySettings(ProfileSettings settings);
    }

    public enum PluginRole
    {
        ProxyPlugin
    }

    /// <summary>
    /// The values are the browser's numbers for network.proxy.type.
    /// </summary>
    public enum ProxyTypes
    {
        Manual = 1
    }

    public class ProxySettings
    {
        public bool Enabled { get; set; }
        public bool OneProxyForAll { get; set; }
        public ProxyTypes ProxyType { get; set; }
        public string HTTPProxy { get; set; }
        public int HTTPPort { get; set; }
        public string FTPProxy { get; set; }
        public int FTPPort { get; set; }
        public string GopherProxy { get; set; }
        public int GopherPort { get; set; }
        public string SSLProxy { get; set; }
        public int SSLPort { get; set; }
        public string SOCKSProxy { get; set; }
        public int SOCKSPort { get; set; }
        public string AutoConfigURL { get; set; }
        public string LocalAddresses { get; set; }
    }

    public class ProfileSettings
    {
        public ProxySettings Proxy { get; set; }
    }
}
