using System.Windows.Forms;

namespace RenneMex
{
    /// <summary>
    /// Asks for the password of an encrypted archive. Repeat is true when the password given
    /// before was wrong, and the text then says so.
    /// </summary>
    public partial class frmEnterPassword : Form
    {
        public frmEnterPassword(bool Repeat)
        {
            InitializeComponent();
            if (Repeat)
                lblPassword.Text = "The password was wrong. Please enter the password again:";
        }

        public string Password
        {
            get { return txtPassword.Text; }
        }
    }
}
