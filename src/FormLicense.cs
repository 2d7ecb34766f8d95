using System.Windows.Forms;

namespace quickBooker
{
    /// <summary>
    /// Asks for a licence key. licenseKey is the entered key after OK, and "" after Cancel or
    /// when the box was left empty.
    /// </summary>
    public class FormLicense : Form
    {
        private TextBox textBoxLicenseKey;
        private Button buttonOk;
        private Button buttonCancel;

        public string licenseKey
        {
            get { return DialogResult == DialogResult.OK ? textBoxLicenseKey.Text.Trim() : ""; }
        }

        public FormLicense()
        {
            this.textBoxLicenseKey = new TextBox();
            this.buttonOk = new Button();
            this.buttonCancel = new Button();
            this.SuspendLayout();
            // 
            // textBoxLicenseKey
            // 
            this.textBoxLicenseKey.Location = new System.Drawing.Point(12, 12);
            this.textBoxLicenseKey.Name = "textBoxLicenseKey";
            this.textBoxLicenseKey.Size = new System.Drawing.Size(360, 19);
            this.textBoxLicenseKey.TabIndex = 0;
            // 
            // buttonOk
            // 
            this.buttonOk.DialogResult = DialogResult.OK;
            this.buttonOk.Location = new System.Drawing.Point(216, 44);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(75, 23);
            this.buttonOk.TabIndex = 1;
            this.buttonOk.Text = "OK";
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(297, 44);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "キャンセル";
            // 
            // FormLicense
            // 
            this.AcceptButton = this.buttonOk;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(384, 79);
            this.Controls.Add(this.textBoxLicenseKey);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormLicense";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "ライセンスキーの入力";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
