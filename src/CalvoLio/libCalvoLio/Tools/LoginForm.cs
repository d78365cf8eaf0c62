/*
 * A modal login dialog fills an email combo box from saved accounts and signs the user in, either
 * with a typed password or with a stored password hash. After a successful typed-password login it
 * saves the account. Callers build it with a session object that is not yet connected and call
 * Login. Login loads the saved accounts, shows the dialog and returns the flag set by the OK
 * handler. The field _savedAccount holds the account whose stored hash will be used: picking an
 * entry sets it, while editing the email or unchecking Remember Me clears it.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Net;

namespace CalvoLio.libCalvoLio.Tools
{
    public class LoginForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Shown in the password box in place of a stored hash. OK compares the box against this
        /// text to choose the hash path, so any other text means a typed-password login.
        /// </summary>
        private const string PASSWORD_PLACEHOLDER = "JUNK PASSWORD";

        private System.Windows.Forms.ComboBox comboBoxEmail;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox textBoxPassword;
        private System.Windows.Forms.CheckBox checkBoxRemember;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.LinkLabel linkLabelSignUp;
        private System.ComponentModel.IContainer components = null;

        private CalvoLio _sm;
        /// <summary>
        /// Set only by the OK handler, so it stays false if the dialog is cancelled.
        /// </summary>
        private bool _success = false;

        /// <summary>
        /// Non-null only while a saved account with a stored hash is loaded into the controls.
        /// </summary>
        private SavedAccount _savedAccount = null;

        public LoginForm(CalvoLio sm)
        {
            InitializeComponent();
            // These checks run after InitializeComponent, so the controls are already built when
            // the constructor throws.
            if (sm == null)
                throw new System.ArgumentException("Need a valid CalvoLio object to create a LoginForm");
            if (sm.connected)
                throw new CalvoLioException("Already connected, can not login again... I don't think");
            _sm = sm;
        }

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
            this.comboBoxEmail = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.textBoxPassword = new System.Windows.Forms.TextBox();
            this.checkBoxRemember = new System.Windows.Forms.CheckBox();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonOK = new System.Windows.Forms.Button();
            this.linkLabelSignUp = new System.Windows.Forms.LinkLabel();
            this.SuspendLayout();
            // 
            // comboBoxEmail
            // 
            this.comboBoxEmail.FormattingEnabled = true;
            this.comboBoxEmail.Location = new System.Drawing.Point(84, 10);
            this.comboBoxEmail.Name = "comboBoxEmail";
            this.comboBoxEmail.Size = new System.Drawing.Size(196, 21);
            this.comboBoxEmail.TabIndex = 0;
            this.comboBoxEmail.SelectedIndexChanged += new System.EventHandler(this.comboBoxEmail_SelectedIndexChanged);
            this.comboBoxEmail.TextUpdate += new System.EventHandler(this.comboBoxEmail_TextUpdate);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(26, 13);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(35, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "E-mail";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(26, 40);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(56, 13);
            this.label3.TabIndex = 3;
            this.label3.Text = "Password:";
            // 
            // textBoxPassword
            // 
            this.textBoxPassword.Location = new System.Drawing.Point(84, 37);
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.PasswordChar = '*';
            this.textBoxPassword.Size = new System.Drawing.Size(196, 20);
            this.textBoxPassword.TabIndex = 1;
            // 
            // checkBoxRemember
            // 
            this.checkBoxRemember.AutoSize = true;
            this.checkBoxRemember.Location = new System.Drawing.Point(84, 65);
            this.checkBoxRemember.Name = "checkBoxRemember";
            this.checkBoxRemember.Size = new System.Drawing.Size(95, 17);
            this.checkBoxRemember.TabIndex = 3;
            this.checkBoxRemember.Text = "Remember Me";
            this.checkBoxRemember.UseVisualStyleBackColor = true;
            this.checkBoxRemember.CheckedChanged += new System.EventHandler(this.checkBoxRemember_CheckedChanged);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(203, 89);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(77, 26);
            this.buttonCancel.TabIndex = 5;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new System.Drawing.Point(120, 89);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(77, 26);
            this.buttonOK.TabIndex = 4;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // linkLabelSignUp
            // 
            this.linkLabelSignUp.AutoSize = true;
            this.linkLabelSignUp.Location = new System.Drawing.Point(6, 102);
            this.linkLabelSignUp.Name = "linkLabelSignUp";
            this.linkLabelSignUp.Size = new System.Drawing.Size(52, 13);
            this.linkLabelSignUp.TabIndex = 6;
            this.linkLabelSignUp.TabStop = true;
            this.linkLabelSignUp.Text = "Sign up...";
            this.linkLabelSignUp.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabelSignUp_LinkClicked);
            // 
            // LoginForm
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(292, 126);
            this.ControlBox = false;
            this.Controls.Add(this.linkLabelSignUp);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.checkBoxRemember);
            this.Controls.Add(this.textBoxPassword);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.comboBoxEmail);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LoginForm";
            this.Text = "Login";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void loadSavedAccountSettings()
        {
            _savedAccount = null;
            SavedAccount[] accounts = SavedAccountSettings.getAllSavedAccounts();
            for(int i=0;i<accounts.Length;i++)
            {
                comboBoxEmail.Items.Add(accounts[i].email);
            }
            // Setting SelectedIndex raises SelectedIndexChanged, which loads the first account's
            // hash state. With no accounts, nothing is selected and the password box stays empty.
            if (accounts.Length > 0)
            {
                comboBoxEmail.SelectedIndex = 0;
            }
        }
        private void loadSavedAccount(SavedAccount account)
        {
            _savedAccount = account;
            // With a hash, the sentinel fills the password box and focus moves to OK so Enter
            // submits. Without one, the field is reset so the hash path cannot be taken.
            if (_savedAccount.hasSavedHash())
            {
                checkBoxRemember.Checked = true;
                textBoxPassword.Text = PASSWORD_PLACEHOLDER;
                buttonOK.Focus();
            }
            else
            {
                _savedAccount = null;
                checkBoxRemember.Checked = false;
                textBoxPassword.Clear();
                textBoxPassword.Focus();
            }
        }
        public bool Login()
        {
            this.loadSavedAccountSettings();
            // ShowDialog blocks until Close is called. The dialog result is not used; the outcome
            // comes from _success.
            System.Windows.Forms.DialogResult r = this.ShowDialog();
            return _success;
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void linkLabelSignUp_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.calvolio.com/?referrer=REFERRER_CODE");
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            bool success = validateInput();
            if (!success) return;
            // The login call runs on the UI thread. Disabling the form keeps input out until every
            // branch below re-enables it.
            this.Enabled = false;
            // Example: an account is selected, Remember Me is checked and the box still holds the
            // sentinel, so the stored userID and hash are sent. If the user retypes the password,
            // the email and typed text are sent instead.
            bool hashLogin = checkBoxRemember.Checked && _savedAccount!=null && textBoxPassword.Text.Equals(PASSWORD_PLACEHOLDER);
            try
            {
                if (hashLogin)
                {
                    _success = _sm.login(_savedAccount.userID, _savedAccount.passwordHash);
                }
                else
                {
                    _success = _sm.login(comboBoxEmail.Text, textBoxPassword.Text);
                }
            }
            catch (WebException ex)
            {
                // Only network errors are caught here; a CalvoLioException or other API failure
                // escapes the click handler. The form is re-enabled so the user can retry.
                MessageBox.Show("Network problem encountered.\n" + ex.Message, "Login", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                comboBoxEmail.Focus();
                this.Enabled = true;
                return;
            }

            if(!_success) 
            {
                MessageBox.Show("Invalid username or password. Please try again.", "Login", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                comboBoxEmail.Focus();
                this.Enabled = true;
            }
            else
            {
                this.Enabled = true;
                // Only typed-password logins write a record, saved as the default account with
                // autoLogin off. The session's hash is kept only when Remember Me is checked;
                // otherwise an empty string is stored.
                if (!hashLogin)
                {
                    //If they logged in using a hash, they already have a saved account record
                    //which they might even want to mark here. Otherwise, save this here.
                    SavedAccount account = new SavedAccount();
                    account.email = comboBoxEmail.Text;
                    account.autoLogin = false;
                    account.userID = _sm.userID;
                    if (checkBoxRemember.Checked)
                    {
                        account.saveHash = true;
                        account.passwordHash = _sm.passwordHash;
                    }
                    else
                    {
                        account.saveHash = false;
                        account.passwordHash = "";
                    }
                    SavedAccountSettings.saveAsDefaultAccount(account);
                }
                Close();
            }
        }
        //returns true of the input checks out clean
        private bool validateInput()
        {
            // The trimmed email is written back, so both the login call and the saved record use
            // it. The password is not trimmed.
            comboBoxEmail.Text = comboBoxEmail.Text.Trim();

            try
            {
                // Exceptions serve only as flow here: each failed check jumps to the catch, which
                // shows one message and returns false.
                if (comboBoxEmail.Text == String.Empty)
                    throw new CalvoLioException("Must enter a valid email address");

                if (textBoxPassword.Text == String.Empty)
                    throw new CalvoLioException("Must enter a valid password");
            }
            catch (CalvoLioException e)
            {
                string err = "Error: " + e.Message;
                MessageBox.Show(err, "Login", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            return true;
        }

        private void checkBoxRemember_CheckedChanged(object sender, EventArgs e)
        {
            // Checking the box changes nothing by itself. Unchecking it drops a loaded hash and
            // clears the password, so a typed password is required.
            if (checkBoxRemember.Checked)
            {
            }
            else
            {
                //If they hadn't hit 'remember me', just clear any saved hashes,
                //and require them to enter in the password
                if (_savedAccount != null)
                {
                    _savedAccount = null;
                    textBoxPassword.Clear();
                    textBoxPassword.Focus();
                }
            }
        }

        private void comboBoxEmail_SelectedIndexChanged(object sender, EventArgs e)
        {
            int selectedIndex = comboBoxEmail.SelectedIndex;
            if (selectedIndex == -1)
            {
                MessageBox.Show("What the HEY!");
            }
            // The lookup uses the combo text rather than the index. If no record comes back, the
            // current field and controls are left as they are.
            SavedAccount account = SavedAccountSettings.getSavedAccount(comboBoxEmail.Text);
            if (account != null)
                loadSavedAccount(account);
        }

        private void comboBoxEmail_TextUpdate(object sender, EventArgs e)
        {
            // This handler clears the loaded hash once the email is edited. The CheckedChanged
            // event then raised finds _savedAccount already null and does nothing more.
            if (_savedAccount != null)
            {
                _savedAccount = null;
                textBoxPassword.Clear();
                checkBoxRemember.Checked = false;
            }
        }
    }
}
