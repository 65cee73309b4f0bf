/*
 * A fixed-size Windows Forms dialog that shows the user name of three accounts (RabbitMQ, MongoDB
 * and UUM), each with a Change button, plus a red error line. The form does no work of its own.
 * Button clicks and the form's Load are turned into the IMainForm events. Whoever handles those
 * events sets the three info properties and ErrorMessage, and their setters copy the values into
 * the labels. Closing the form, however it is closed, calls the showLogin delegate given to the
 * constructor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Siemens.SiPass.Utility.CredentialChangeTool.Interfaces;

namespace Siemens.SiPass.Utility.CredentialChangeTool.View
{
    public class MainForm : Form, IMainForm
    {
        private readonly Label _rabbitMQUserLabel;
        private readonly Label _mongoDBUserLabel;
        private readonly Label _uumUserLabel;
        /// <summary>
        /// A field initializer, so the label exists before the constructor body runs. At y 140 it
        /// sits below the three account rows at 20, 60 and 100.
        /// </summary>
        private readonly Label _errorLabel = new Label { Location = new Point(20, 140), Size = new Size(560, 40), ForeColor = Color.Red };
        private UserDetails _rabbitMQUserInfo;
        private MongoUserDetails _mongoDBUserInfo;
        private UUMUserDetails _uumUserInfo;

        public event EventHandler OnLoadRabbitMQDetails;
        public event EventHandler OnLoadMongoDBDetails;
        public event EventHandler OnLoadUUMDetails;
        public event EventHandler OnChangeRabbitMQPassword;
        public event EventHandler OnChangeMongoDBPassword;
        public event EventHandler OnChangeUUMPassword;

        public MainForm(UserDetails logOnUserDetails, ShowLogin showLogin)
        {
            LogOnUserDetails = logOnUserDetails;
            Text = "Credential Change Tool";
            ClientSize = new Size(600, 190);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            // The lambdas raise the event with the form as sender, not the button, so handlers
            // always see the form.
            _rabbitMQUserLabel = AddAccountRow("RabbitMQ user", 20, (sender, e) => OnChangeRabbitMQPassword?.Invoke(this, e));
            _mongoDBUserLabel = AddAccountRow("MongoDB user", 60, (sender, e) => OnChangeMongoDBPassword?.Invoke(this, e));
            _uumUserLabel = AddAccountRow("UUM operator", 100, (sender, e) => OnChangeUUMPassword?.Invoke(this, e));
            Controls.Add(_errorLabel);
            // Raising the load events from Load rather than from the constructor means handlers
            // attached after construction still receive them. They always fire in the order
            // RabbitMQ, MongoDB, UUM.
            Load += (sender, e) =>
            {
                OnLoadRabbitMQDetails?.Invoke(this, e);
                OnLoadMongoDBDetails?.Invoke(this, e);
                OnLoadUUMDetails?.Invoke(this, e);
            };
            FormClosed += (sender, e) => showLogin();
        }

        public UserDetails LogOnUserDetails { get; set; }

        public UserDetails RabbitMQUserInfo
        {
            get { return _rabbitMQUserInfo; }
            // A null value stores null and clears the label through the null-conditional access.
            set { _rabbitMQUserInfo = value; _rabbitMQUserLabel.Text = value?.Username; }
        }

        public MongoUserDetails MongoDBUserInfo
        {
            get { return _mongoDBUserInfo; }
            set { _mongoDBUserInfo = value; _mongoDBUserLabel.Text = value?.Username; }
        }

        public UUMUserDetails UUMUserInfo
        {
            get { return _uumUserInfo; }
            set
            {
                _uumUserInfo = value;
                // For example, user "ops" with status "OK" and an empty error shows "ops (last
                // connect status OK: )". A null value clears the label.
                _uumUserLabel.Text = value == null ? null : string.Format("{0} (last connect status {1}: {2})", value.Username, value.LastConnectStatus, value.LastConnectError);
            }
        }

        public string ErrorMessage { get { return _errorLabel.Text; } set { _errorLabel.Text = value; } }

        public void ShowMessage(string message)
        {
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public void ShowInfoMessage(string message)
        {
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Builds one row at the given top and returns only the user-name label, which the property
        /// setters later write into. The two labels sit 3 pixels lower than the button so their
        /// text lines up with the button caption. With top 60, the caption and name labels are at y
        /// 63 and the button is at y 60.
        /// </summary>
        private Label AddAccountRow(string account, int top, EventHandler onChange)
        {
            var userLabel = new Label { Location = new Point(140, top + 3), Size = new Size(340, 20) };
            var changeButton = new Button { Text = "Change", Location = new Point(500, top) };
            changeButton.Click += onChange;
            Controls.Add(new Label { Text = account, Location = new Point(20, top + 3), AutoSize = true });
            Controls.Add(userLabel);
            Controls.Add(changeButton);
            return userLabel;
        }
    }
}
