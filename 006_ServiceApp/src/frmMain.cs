using System.Windows.Forms;

namespace ServiceApp
{
    public partial class frmMain : Form
    {
    }
}
