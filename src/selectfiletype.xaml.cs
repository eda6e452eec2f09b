/*
 * Runs a window in which the user picks the type for a PC file. Each radio button's Checked and
 * Unchecked handlers copy its state into a private flag, and the caller reads those flags through
 * the r* properties after OK closes the window with DialogResult true. Choosing the custom option
 * shows a text box that accepts only letter keys, and its text comes back through Type.
 */
using System;
using System.Windows;

namespace ADAMIM
{
    /// <summary>
    /// Interaction logic for SelectFiletype.xaml
    /// </summary>
    public partial class SelectFiletype : Window
    {

        /// <summary>
        /// Each flag starts false and changes only in its own radio's Checked and Unchecked
        /// handlers.
        /// </summary>
        private bool returnCUSTOM;
        private bool returnA;
        private bool returna;
        private bool returnH;
        private bool returnh;
        private bool returnC;
        private bool returnCNTLB;

        public SelectFiletype()
        {
            InitializeComponent();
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

        public string Type
        {
            // Returns the custom text even when rCUSTOM is false.
            get { return txtCUSTOM.Text; }
        }

        public string PCFilename
        {
            // Write-only: it fills the filename box for display, and nothing here reads it back.
            set { txtFILENAME.Text = value; }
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

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult makes ShowDialog return true to the caller.
            DialogResult = true;
            Close();
        }

        private void radioCNTLB_Checked(object sender, RoutedEventArgs e)
        {
            returnCNTLB = true;
        }

        private void radioCNTLB_UnChecked(object sender, RoutedEventArgs e)
        {
            returnCNTLB = false;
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
            labelCUSTOM.Visibility= Visibility.Visible;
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
