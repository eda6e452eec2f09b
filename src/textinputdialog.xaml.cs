/*
 * Shows a caption, a message and an editable file name, and lets the user confirm or change the
 * file's type with radio buttons or a custom letters-only type. The caller sets everything through
 * write-only properties before showing the dialog, then reads Value, Type and the r* flags after
 * it closes. OK and Cancel set DialogResult to true or false. The flags are written only by the
 * radio buttons' Checked and Unchecked handlers, so each flag follows its radio's last event.
 */
using System;
using System.Windows;

namespace ADAMIM
{
    /// <summary>
    /// Interaction logic for TextInputDialog.xaml
    /// </summary>
    public partial class TextInputDialog : Window
    {

        public TextInputDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// All start false; the setters below change IsChecked on the controls, not these flags, so
        /// a flag changes only when one of the handlers runs.
        /// </summary>
        private bool returnCUSTOM;
        private bool returnA;
        private bool returna;
        private bool returnH;
        private bool returnh;
        private bool returnC;
        private bool returnCNTLB;

        public string Caption
        {
            set { lblCaption.Text = value; }
        }

        public string Message
        {
            set { lblMessage.Text = value; }
        }

        public string file_name
        {
            set { txtInput.Text = value; }
        }

        public bool typeA
        {
            // Setting IsChecked raises the radio's Checked or Unchecked event when the value
            // changes, which is how a preset can reach the flags.
            set { radioA.IsChecked = value; }
        }

        public bool typea
        {
            set { radioa.IsChecked = value; }
        }

        public bool typeH
        {
            set { radioH.IsChecked = value; }
        }

        public bool typeh
        {
            set { radioh.IsChecked = value; }
        }

        public bool typeC
        {
            set { radioC.IsChecked = value; }
        }

        public bool typeCNTLB
        {
            set { radioCNTLB.IsChecked = value; }
        }

        public bool typeCUSTOM
        {
            set { radioCUSTOM.IsChecked = value; }
        }

        /// <summary>
        /// Fills the custom box even while it is hidden, so the text is already there if the custom
        /// radio is checked.
        /// </summary>
        public string textCUSTOM
        {
            set { txtCUSTOM.Text = value; }
        }

        public string Value
        {
            // Returns the file name as edited, which may be empty; no trimming or checking is done
            // here.
            get { return txtInput.Text; }
        }

        public string Type
        {
            // Returns the custom text even when rCUSTOM is false.
            get { return txtCUSTOM.Text; }
        }

        public bool rCUSTOM
        {
            get { return returnCUSTOM; }
        }

        public bool rAtype
        {
            get { return returnA; }
        }

        public bool ratype
        {
            get { return returna; }
        }

        public bool rHtype
        {
            get { return returnH; }
        }

        public bool rhtype
        {
            get { return returnh; }
        }

        public bool rCtype
        {
            get { return returnC; }
        }

        public bool rCNTLBtype
        {
            get { return returnCNTLB; }
        }

        private void radioA_UnChecked(object sender, RoutedEventArgs e)
        {
            returnA = false;
        }

        private void radiola_Checked(object sender, RoutedEventArgs e)
        {
            returna = true;
        }

        private void radiola_UnChecked(object sender, RoutedEventArgs e)
        {
            returna = false;
        }

        private void radioH_Checked(object sender, RoutedEventArgs e)
        {
            returnH = true;
        }

        private void radioH_UnChecked(object sender, RoutedEventArgs e)
        {
            returnH = false;
        }

        private void radiolh_Checked(object sender, RoutedEventArgs e)
        {
            returnh = true;
        }

        private void radiolh_UnChecked(object sender, RoutedEventArgs e)
        {
            returnh = false;
        }

        private void radioC_Checked(object sender, RoutedEventArgs e)
        {
            returnC = true;
        }

        private void radioC_UnChecked(object sender, RoutedEventArgs e)
        {
            returnC = false;
        }

        private void radioCNTLB_Checked(object sender, RoutedEventArgs e)
        {
            returnCNTLB = true;
        }

        private void radioCNTLB_UnChecked(object sender, RoutedEventArgs e)
        {
            returnCNTLB = false;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // False makes ShowDialog return false, so the caller can tell Cancel from OK.
            DialogResult = false;
            Close();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // True makes ShowDialog return true, after which the caller reads the values above.
            DialogResult = true;
            Close();
        }

        private void radioA_Checked(object sender, RoutedEventArgs e)
        {
            returnA = true;
        }

        private void radioCUSTOM_Checked(object sender, RoutedEventArgs e)
        {
            returnCUSTOM = true;
            // The custom text box and its label show only while the custom radio is checked;
            // Hidden keeps their layout space.
            txtCUSTOM.Visibility = Visibility.Visible;
            labelCUSTOM.Visibility = Visibility.Visible;
        }

        private void radioCUSTOM_UnChecked(object sender, RoutedEventArgs e)
        {
            returnCUSTOM = false;
            txtCUSTOM.Visibility = Visibility.Hidden;
            labelCUSTOM.Visibility = Visibility.Hidden;
        }

        private void txtCUSTOM__KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Key values carry no case, so letters pass whether typed upper or lower; any key
            // outside Key.A to Key.Z, such as a digit or punctuation, is marked handled and does
            // not reach the box.
            if (e.Key < System.Windows.Input.Key.A || e.Key > System.Windows.Input.Key.Z)
            {
                e.Handled = true;
            }

        }
    }
}
