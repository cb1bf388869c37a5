/*
 * A user control filled by one centered italic label; its Text property hides UserControl.Text and
 * reads and writes the label.
 */
using System.Windows.Forms;

namespace Zennorio.Updater2.Gui
{
    public partial class CheckingUpdatesControl : UserControl
    {
        public CheckingUpdatesControl()
        {
            InitializeComponent();
        }

        public new string Text
        {
            get
            {
                return label.Text;
            }
            set
            {
                label.Text = value;
            }
        }
    }
}
