using System;
using System.Windows.Forms;

namespace ZenreNex
{
    partial class ProxySettings
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose( bool disposing )
        {
            if ( disposing && ( components != null ) ) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
         System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager( typeof( ProxySettings ) );
         this.mBtnApply = new System.Windows.Forms.Button();
         this.groupBox2 = new System.Windows.Forms.GroupBox();
         this.mCheckUseProxy = new System.Windows.Forms.CheckBox();
         this.mLabelConfig = new System.Windows.Forms.Label();
         this.mLabelConfPassword = new System.Windows.Forms.Label();
         this.mTextConfPassword = new System.Windows.Forms.TextBox();
         this.mTextProxy = new System.Windows.Forms.TextBox();
         this.mLabelProxy = new System.Windows.Forms.Label();
         this.mLabelPassword = new System.Windows.Forms.Label();
         this.mTextUser = new System.Windows.Forms.TextBox();
         this.mLabelUser = new System.Windows.Forms.Label();
         this.mTextPassword = new System.Windows.Forms.TextBox();
         this.groupBox2.SuspendLayout();
         this.SuspendLayout();
         // 
         // mBtnApply
         // 
         resources.ApplyResources( this.mBtnApply, "mBtnApply" );
         this.mBtnApply.Name = "mBtnApply";
         this.mBtnApply.UseVisualStyleBackColor = true;
         this.mBtnApply.Click += new System.EventHandler( this.ApplyButton_Click );
         // 
         // groupBox2
         // 
         this.groupBox2.Controls.Add( this.mCheckUseProxy );
         this.groupBox2.Controls.Add( this.mLabelConfig );
         this.groupBox2.Controls.Add( this.mLabelConfPassword );
         this.groupBox2.Controls.Add( this.mTextConfPassword );
         this.groupBox2.Controls.Add( this.mBtnApply );
         this.groupBox2.Controls.Add( this.mTextProxy );
         this.groupBox2.Controls.Add( this.mLabelProxy );
         this.groupBox2.Controls.Add( this.mLabelPassword );
         this.groupBox2.Controls.Add( this.mTextUser );
         this.groupBox2.Controls.Add( this.mLabelUser );
         this.groupBox2.Controls.Add( this.mTextPassword );
         resources.ApplyResources( this.groupBox2, "groupBox2" );
         this.groupBox2.Name = "groupBox2";
         this.groupBox2.TabStop = false;
         // 
         // mCheckUseProxy
         // 
         resources.ApplyResources( this.mCheckUseProxy, "mCheckUseProxy" );
         this.mCheckUseProxy.Checked = true;
         this.mCheckUseProxy.CheckState = System.Windows.Forms.CheckState.Checked;
         this.mCheckUseProxy.Name = "mCheckUseProxy";
         this.mCheckUseProxy.UseVisualStyleBackColor = true;
         this.mCheckUseProxy.CheckedChanged += new System.EventHandler( this.CheckUseProxy_CheckedChanged );
         // 
         // mLabelConfig
         // 
         resources.ApplyResources( this.mLabelConfig, "mLabelConfig" );
         this.mLabelConfig.Name = "mLabelConfig";
         // 
         // mLabelConfPassword
         // 
         resources.ApplyResources( this.mLabelConfPassword, "mLabelConfPassword" );
         this.mLabelConfPassword.Name = "mLabelConfPassword";
         // 
         // mTextConfPassword
         // 
         resources.ApplyResources( this.mTextConfPassword, "mTextConfPassword" );
         this.mTextConfPassword.Name = "mTextConfPassword";
         this.mTextConfPassword.UseSystemPasswordChar = true;
         this.mTextConfPassword.TextChanged += new System.EventHandler( this.OnUITextChanged );
         this.mTextConfPassword.KeyDown += new System.Windows.Forms.KeyEventHandler( this.OnConfPassKeyDown );
         // 
         // mTextProxy
         // 
         this.mTextProxy.BackColor = System.Drawing.SystemColors.Window;
         resources.ApplyResources( this.mTextProxy, "mTextProxy" );
         this.mTextProxy.Name = "mTextProxy";
         this.mTextProxy.TextChanged += new System.EventHandler( this.OnUITextChanged );
         // 
         // mLabelProxy
         // 
         resources.ApplyResources( this.mLabelProxy, "mLabelProxy" );
         this.mLabelProxy.Name = "mLabelProxy";
         // 
         // mLabelPassword
         // 
         resources.ApplyResources( this.mLabelPassword, "mLabelPassword" );
         this.mLabelPassword.Name = "mLabelPassword";
         // 
         // mTextUser
         // 
         resources.ApplyResources( this.mTextUser, "mTextUser" );
         this.mTextUser.Name = "mTextUser";
         this.mTextUser.TextChanged += new System.EventHandler( this.OnUITextChanged );
         // 
         // mLabelUser
         // 
         resources.ApplyResources( this.mLabelUser, "mLabelUser" );
         this.mLabelUser.Name = "mLabelUser";
         // 
         // mTextPassword
         // 
         resources.ApplyResources( this.mTextPassword, "mTextPassword" );
         this.mTextPassword.Name = "mTextPassword";
         this.mTextPassword.UseSystemPasswordChar = true;
         this.mTextPassword.TextChanged += new System.EventHandler( this.OnUITextChanged );
         // 
         // ProxySettings
         // 
         resources.ApplyResources( this, "$this" );
         this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
         this.Controls.Add( this.groupBox2 );
         this.Name = "ProxySettings";
         this.Load += new System.EventHandler( this.OnProxyFormLoad );
         this.groupBox2.ResumeLayout( false );
         this.groupBox2.PerformLayout();
         this.ResumeLayout( false );
        }

        #endregion
        private Button mBtnApply;

        private GroupBox groupBox2;
        private TextBox mTextProxy;
        private Label mLabelProxy;
        private Label mLabelPassword;
        private TextBox mTextUser;
        private Label mLabelUser;
        private TextBox mTextPassword;

        private System.Windows.Forms.TextBox mTextConfPassword;
        private System.Windows.Forms.Label mLabelConfPassword;
        private System.Windows.Forms.Label mLabelConfig;
        private System.Windows.Forms.CheckBox mCheckUseProxy;
    }
}
