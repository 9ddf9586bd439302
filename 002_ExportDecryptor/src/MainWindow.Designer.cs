namespace ExportDecryptor
{
    partial class MainWindow
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.LabelEncryptionPassword = new System.Windows.Forms.Label();
            this.TextBoxEncryptionPassword = new System.Windows.Forms.TextBox();
            this.ButtonDecrypt = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // LabelEncryptionPassword
            // 
            this.LabelEncryptionPassword.AutoSize = true;
            this.LabelEncryptionPassword.Location = new System.Drawing.Point(13, 13);
            this.LabelEncryptionPassword.Name = "LabelEncryptionPassword";
            this.LabelEncryptionPassword.Size = new System.Drawing.Size(169, 13);
            this.LabelEncryptionPassword.TabIndex = 0;
            this.LabelEncryptionPassword.Text = "Please enter encryption password:";
            // 
            // TextBoxEncryptionPassword
            // 
            this.TextBoxEncryptionPassword.Location = new System.Drawing.Point(16, 29);
            this.TextBoxEncryptionPassword.Name = "TextBoxEncryptionPassword";
            this.TextBoxEncryptionPassword.Size = new System.Drawing.Size(166, 20);
            this.TextBoxEncryptionPassword.TabIndex = 1;
            this.TextBoxEncryptionPassword.MouseClick += new System.Windows.Forms.MouseEventHandler(this.TextBoxEncryptionPassword_MouseClick);
            this.TextBoxEncryptionPassword.TextChanged += new System.EventHandler(this.TextBoxEncryptionPassword_TextChanged);
            this.TextBoxEncryptionPassword.KeyUp += new System.Windows.Forms.KeyEventHandler(this.TextBoxEncryptionPassword_KeyUp);
            // 
            // ButtonDecrypt
            // 
            this.ButtonDecrypt.Location = new System.Drawing.Point(16, 55);
            this.ButtonDecrypt.Name = "ButtonDecrypt";
            this.ButtonDecrypt.Size = new System.Drawing.Size(166, 23);
            this.ButtonDecrypt.TabIndex = 2;
            this.ButtonDecrypt.Text = "Decrypt";
            this.ButtonDecrypt.UseVisualStyleBackColor = true;
            this.ButtonDecrypt.Click += new System.EventHandler(this.ButtonDecrypt_Click);
            // 
            // MainWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(201, 95);
            this.Controls.Add(this.ButtonDecrypt);
            this.Controls.Add(this.TextBoxEncryptionPassword);
            this.Controls.Add(this.LabelEncryptionPassword);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainWindow";
            this.ShowIcon = false;
            this.Text = "Export Decryptor";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label LabelEncryptionPassword;
        private System.Windows.Forms.TextBox TextBoxEncryptionPassword;
        private System.Windows.Forms.Button ButtonDecrypt;
    }
}
