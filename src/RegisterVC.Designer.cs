namespace ZenreNex
{
    partial class RegisterVC
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RegisterVC));
            this.mBtnApply = new System.Windows.Forms.Button();
            this.mTextVC = new System.Windows.Forms.TextBox();
            this.mLabelVC = new System.Windows.Forms.Label();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.mLabelConfig = new System.Windows.Forms.Label();
            this.mLabelPassword = new System.Windows.Forms.Label();
            this.mTextUser = new System.Windows.Forms.TextBox();
            this.mLabelUser = new System.Windows.Forms.Label();
            this.mTextPassword = new System.Windows.Forms.TextBox();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // mBtnApply
            // 
            resources.ApplyResources(this.mBtnApply, "mBtnApply");
            this.mBtnApply.Name = "mBtnApply";
            this.mBtnApply.UseVisualStyleBackColor = true;
            this.mBtnApply.Click += new System.EventHandler(this.ApplyButton_Click);
            // 
            // mTextVC
            // 
            resources.ApplyResources(this.mTextVC, "mTextVC");
            this.mTextVC.Name = "mTextVC";
            this.mTextVC.TextChanged += new System.EventHandler(this.OnUITextChanged);
            // 
            // mLabelVC
            // 
            resources.ApplyResources(this.mLabelVC, "mLabelVC");
            this.mLabelVC.Name = "mLabelVC";
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.mLabelConfig);
            this.groupBox2.Controls.Add(this.mBtnApply);
            this.groupBox2.Controls.Add(this.mTextVC);
            this.groupBox2.Controls.Add(this.mLabelVC);
            this.groupBox2.Controls.Add(this.mLabelPassword);
            this.groupBox2.Controls.Add(this.mTextUser);
            this.groupBox2.Controls.Add(this.mLabelUser);
            this.groupBox2.Controls.Add(this.mTextPassword);
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // mLabelConfig
            // 
            resources.ApplyResources(this.mLabelConfig, "mLabelConfig");
            this.mLabelConfig.Name = "mLabelConfig";
            // 
            // mLabelPassword
            // 
            resources.ApplyResources(this.mLabelPassword, "mLabelPassword");
            this.mLabelPassword.Name = "mLabelPassword";
            // 
            // mTextUser
            // 
            resources.ApplyResources(this.mTextUser, "mTextUser");
            this.mTextUser.Name = "mTextUser";
            this.mTextUser.TextChanged += new System.EventHandler(this.OnUITextChanged);
            // 
            // mLabelUser
            // 
            resources.ApplyResources(this.mLabelUser, "mLabelUser");
            this.mLabelUser.Name = "mLabelUser";
            // 
            // mTextPassword
            // 
            resources.ApplyResources(this.mTextPassword, "mTextPassword");
            this.mTextPassword.Name = "mTextPassword";
            this.mTextPassword.UseSystemPasswordChar = true;
            this.mTextPassword.TextChanged += new System.EventHandler(this.OnUITextChanged);
            this.mTextPassword.KeyDown += new System.Windows.Forms.KeyEventHandler(this.mTextPassword_KeyDown);
            // 
            // RegisterVC
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox2);
            this.Name = "RegisterVC";
            this.Load += new System.EventHandler(this.OnVCFormLoad);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Button mBtnApply;
        private System.Windows.Forms.TextBox mTextVC;
        private System.Windows.Forms.Label mLabelVC;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label mLabelPassword;
        private System.Windows.Forms.TextBox mTextUser;
        private System.Windows.Forms.Label mLabelUser;
        private System.Windows.Forms.TextBox mTextPassword;
        private System.Windows.Forms.Label mLabelConfig;
    }
}
