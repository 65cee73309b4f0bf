/*
 * Builds the login dialog in code and exposes its fields to LoginPresenter through ILogin. The
 * button, which is also the Enter key's default, raises OnLoginClick. When the presenter accepts,
 * OpenMainForm passes the typed credentials to a new MainForm and a MainPresenter that share the
 * same script handle. It then hides this form and shows the main one. MainForm receives this
 * form's Show method as a callback.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Siemens.SiPass.Client.Monitoring.Presenter;
using Siemens.SiPass.Utility.CredentialChangeTool.Common;
using Siemens.SiPass.Utility.CredentialChangeTool.Interfaces;

namespace Siemens.SiPass.Utility.CredentialChangeTool.View
{
    public class LoginForm : Form, ILogin
    {
        private readonly IScriptFilesHandle _scriptHandle;
        private readonly TextBox _userNameTextBox = new TextBox { Location = new Point(140, 20), Width = 220 };
        private readonly TextBox _passwordTextBox = new TextBox { Location = new Point(140, 55), Width = 220, UseSystemPasswordChar = true };
        private readonly Label _errorLabel = new Label { Location = new Point(20, 90), Size = new Size(340, 40), ForeColor = Color.Red };
        private readonly Button _loginButton = new Button { Text = "Login", Location = new Point(285, 135) };

        public event EventHandler OnLoginClick;

        public LoginForm(IScriptFilesHandle scriptHandle)
        {
            _scriptHandle = scriptHandle;
            Text = "Credential Change Tool - Login";
            ClientSize = new Size(380, 175);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Controls.Add(new Label { Text = "Service user name", Location = new Point(20, 23), AutoSize = true });
            Controls.Add(new Label { Text = "Password", Location = new Point(20, 58), AutoSize = true });
            Controls.AddRange(new Control[] { _userNameTextBox, _passwordTextBox, _errorLabel, _loginButton });
            AcceptButton = _loginButton;
            // Raised with the form as sender; the null-conditional makes a click harmless when no
            // presenter has subscribed.
            _loginButton.Click += (sender, e) => OnLoginClick?.Invoke(this, e);
        }

        public string UserName { get { return _userNameTextBox.Text; } set { _userNameTextBox.Text = value; } }

        public string Password { get { return _passwordTextBox.Text; } set { _passwordTextBox.Text = value; } }

        public string ErrorMessage { get { return _errorLabel.Text; } set { _errorLabel.Text = value; } }

        public void OpenMainForm()
        {
            // The credentials are copied into a new UserDetails now, so later edits to the text
            // boxes do not reach the main form.
            var mainForm = new MainForm(new UserDetails { Username = UserName, Password = Password }, Show);
            new MainPresenter(mainForm, _scriptHandle);
            // Hidden rather than closed, because this form runs the application message loop and
            // closing it would end the program.
            Hide();
            mainForm.Show();
        }

        public void ShowMessage(string message)
        {
            // The box is owned by this form and titled with its caption, so it stays above the
            // dialog.
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
