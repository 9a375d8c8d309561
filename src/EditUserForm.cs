/*
 * Edits a UserInfo in place: the constructor stores it, builds the controls and fills them from
 * it, and Save copies the control values back into that same object, exposed through User.
 */
using System;
using System.Windows.Forms;
using ZkSyncAgent.Models;

namespace ZkSyncAgent
{
    public class EditUserForm : Form
    {
        public UserInfo User { get; private set; }
        
        private TextBox _txtName = null!;
        private TextBox _txtPass = null!;
        private ComboBox _cmbPrivilege = null!;
        private CheckBox _chkEnabled = null!;

        public EditUserForm(UserInfo user)
        {
            // Must be set before InitializeComponent, which reads User.EnrollNumber for the title
            // and the read-only box.
            User = user;
            InitializeComponent();
            LoadUserData();
        }

        private void InitializeComponent()
        {
            this.Text = "Edit User: " + User.EnrollNumber;
            this.Size = new System.Drawing.Size(400, 300);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            Label lblId = new Label { Text = "Enroll Number:", Location = new System.Drawing.Point(20, 20), AutoSize = true };
            TextBox txtId = new TextBox { Text = User.EnrollNumber, Location = new System.Drawing.Point(120, 17), Width = 200, ReadOnly = true };

            Label lblName = new Label { Text = "Name:", Location = new System.Drawing.Point(20, 60), AutoSize = true };
            _txtName = new TextBox { Location = new System.Drawing.Point(120, 57), Width = 200 };

            Label lblPass = new Label { Text = "Password:", Location = new System.Drawing.Point(20, 100), AutoSize = true };
            _txtPass = new TextBox { Location = new System.Drawing.Point(120, 97), Width = 200 };

            Label lblPriv = new Label { Text = "Privilege:", Location = new System.Drawing.Point(20, 140), AutoSize = true };
            _cmbPrivilege = new ComboBox { Location = new System.Drawing.Point(120, 137), Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbPrivilege.Items.Add("Normal User");
            _cmbPrivilege.Items.Add("Manager");
            _cmbPrivilege.Items.Add("Admin");

            _chkEnabled = new CheckBox { Text = "Enabled", Location = new System.Drawing.Point(120, 180), AutoSize = true };

            Button btnSave = new Button { Text = "Save", Location = new System.Drawing.Point(120, 220), Width = 90, DialogResult = DialogResult.OK };
            btnSave.Click += BtnSave_Click;
            
            Button btnCancel = new Button { Text = "Cancel", Location = new System.Drawing.Point(230, 220), Width = 90, DialogResult = DialogResult.Cancel };

            this.Controls.AddRange(new Control[] { lblId, txtId, lblName, _txtName, lblPass, _txtPass, lblPriv, _cmbPrivilege, _chkEnabled, btnSave, btnCancel });
            
            this.AcceptButton = btnSave;
            this.CancelButton = btnCancel;
        }

        private void LoadUserData()
        {
            _txtName.Text = User.Name;
            _txtPass.Text = User.Password;
            _chkEnabled.Checked = User.Enabled;

            // A privilege of 3 or more shows as Admin, exactly 1 as Manager, and anything else,
            // such as 2, as Normal User.
            if (User.Privilege >= 3) _cmbPrivilege.SelectedIndex = 2; // Admin
            else if (User.Privilege == 1) _cmbPrivilege.SelectedIndex = 1; // Manager
            else _cmbPrivilege.SelectedIndex = 0; // User
        }

        private void BtnSave_Click(object? sender, EventArgs e)
        {
            User.Name = _txtName.Text;
            User.Password = _txtPass.Text;
            User.Enabled = _chkEnabled.Checked;
            
            switch(_cmbPrivilege.SelectedIndex)
            {
                case 0: User.Privilege = 0; break;
                case 1: User.Privilege = 1; break;
                // Admin is stored as 14, so a loaded privilege of 5 saves back as 14.
                case 2: User.Privilege = 14; break;
            }
        }
    }
}
