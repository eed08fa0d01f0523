/*
 * Shows a "Firefox" group box with one text box for the Firefox profile name. The value is read
 * from and written back to the host's "Firefox"/"Profile" plugin setting, and both load and save
 * report success.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GalroNix.WeChangeIP.Domain;

namespace GalroNix.WeChangeIP.PluginFirefox
{
    public class PluginUI : UserControl
    {
        /// <summary>
        /// Settings store for this page, set after InitializeComponent; LoadSettings and
        /// SaveSettings dereference it, so it has to be non-null before either is called.
        /// </summary>
        private IPluginHost host;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TextBox txtFirefoxProfile;
        private System.Windows.Forms.Label lblFirefoxProfile;
        private System.Windows.Forms.GroupBox groupBox1;

        public PluginUI(IPluginHost host)
        {
            InitializeComponent();
            this.host = host;
        }

        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.txtFirefoxProfile = new System.Windows.Forms.TextBox();
            this.lblFirefoxProfile = new System.Windows.Forms.Label();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.txtFirefoxProfile);
            this.groupBox1.Controls.Add(this.lblFirefoxProfile);
            this.groupBox1.Location = new System.Drawing.Point(0, 0);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(244, 138);
            this.groupBox1.TabIndex = 2;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Firefox";
            // 
            // txtFirefoxProfile
            // 
            this.txtFirefoxProfile.Location = new System.Drawing.Point(6, 35);
            this.txtFirefoxProfile.Name = "txtFirefoxProfile";
            this.txtFirefoxProfile.Size = new System.Drawing.Size(113, 21);
            this.txtFirefoxProfile.TabIndex = 1;
            // 
            // lblFirefoxProfile
            // 
            this.lblFirefoxProfile.Location = new System.Drawing.Point(6, 17);
            this.lblFirefoxProfile.Name = "lblFirefoxProfile";
            this.lblFirefoxProfile.Size = new System.Drawing.Size(90, 15);
            this.lblFirefoxProfile.TabIndex = 0;
            this.lblFirefoxProfile.Text = "Firefox Profile:";
            // 
            // PluginUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox1);
            this.Name = "PluginUI";
            this.Size = new System.Drawing.Size(244, 155);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

        }

        public bool LoadSettings()
        {
            txtFirefoxProfile.Text = host.GetPluginSetting("Firefox", "Profile");
            // An empty stored value is shown as "default", the same fallback
            // SetProxyFirefox.SetPluginHost applies.
            if (txtFirefoxProfile.Text.Equals(String.Empty))
            {
                txtFirefoxProfile.Text = "default";
            }

            return true;
        }

        public bool SaveSettings()
        {
            // Whatever the text box holds is stored as is, including an empty string.
            host.SetPluginSetting("Firefox", "Profile", txtFirefoxProfile.Text);

            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
    }
}
