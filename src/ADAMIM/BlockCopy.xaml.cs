/*
 * Dialog that collects a start block, a block count and an optional target start block as raw text
 * for a block copy. It also shows read-only source and target names. STargetStart hides or shows
 * the target box and its label together. OK and Cancel report the choice through DialogResult.
 */
using System.Windows;
using System.Windows.Controls;

namespace ADAMIM
{
	/// <summary>
	/// Interaction logic for BlockCopy.xaml
	/// </summary>
	public partial class BlockCopy : Window
	{
		public BlockCopy()
		{
			this.InitializeComponent();
		}

		public string Start => txtSTART.Text;
        public string Number => txtNUMBER.Text;
        public string TargetStart => txtTARGETSTART.Text;

        /// <summary>
        /// The text box and its label always share one visibility, so a hidden target field leaves
        /// no orphan label.
        /// </summary>
        public Visibility STargetStart
        {
            set { txtTARGETSTART.Visibility = value; lblTargetStart.Visibility = value; }
        }

        public string SSourceName
        {
            set { txtSOURCENAME.Text = value; }
        }

        public string STargetName
        {
            set { txtTARGETNAME.Text = value; }
        }

        // Cancel Button click event
        private void btnCANCEL_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}

		// OK Button click event
		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
			this.Close();
		}
        
		
	}
}
