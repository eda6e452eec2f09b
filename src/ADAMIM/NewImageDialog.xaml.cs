/*
 * Creates a new, empty disk image in the folder given by Path and returns its full path through
 * Result. OK maps the checked radio button to a size and extension, then builds either a
 * FloppyDisk with a volume header or, for radDS4 and radDS5, a CPM_Disk. Both branches replace any
 * existing file of that name, write the image and close with DialogResult true. The radio Checked
 * handlers hide or show the name and size inputs to match the branch that will run.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using com.quamemex.adam;
using com.quamemex.adam.cpm;

namespace ADAMIM
{
    /// <summary>
    /// Interaction logic for NewImageDialog.xaml
    /// </summary>
    public partial class NewImageDialog : Window
    {
        public NewImageDialog() { InitializeComponent(); }

        /// <summary>
        /// Target folder; the caller must set it before OK is clicked, as it is combined with the
        /// typed filename.
        /// </summary>
        public string Path { get; set; }
        /// <summary>
        /// Full path of the written image; set only on a successful OK.
        /// </summary>
        public string Result { get; private set; }
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Only the non-CP/M branch uses this value, in FloppyDisk, DIR_SIZE and SaveFile.
            int disksize = Convert.ToInt32(comboBox.Text);
            string volname;
            bool bCPM = false;
            bool bCPMP512 = false;

            // Validate Filename
            if (txtFilename.Text == "")
            {
                MessageBox.Show(this, "You must supply a filename before clicking OK.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // These defaults hold when no radio button is checked; each later check overwrites
            // both values, so the last checked one tested wins.
            UInt32 blocksize=160;      // 80 track, 1 head, 16 blocks (160 sectors)
            string filetype = ".dsk";

            if (radDDP.IsChecked==true)
            {
                blocksize = 256;
                filetype = ".ddp";
            }

            if (radDSK.IsChecked==true)
            {
                blocksize = 160;        // 80 track, 1 head, 16 blocks (160 sectors)
                filetype = ".dsk";
            }

            if (radDS1.IsChecked == true)
            {
                blocksize = 320;        // 80 track, 2 head, 16 blocks (320 sectors)
                filetype = ".dsk";
            }

            if (radDS2.IsChecked == true)
            { 
                blocksize = 720;        // 80 track, 2 head, 9 blocks (360 sectors)
                filetype = ".dsk";
            }

            if (radDS3.IsChecked == true)
            {
                blocksize = 1440;       // 80 track, 2 head, 18 blocks (720 sectors)
                filetype = ".dsk";
            }

            // The two CP/M choices share size and extension and differ only in bCPMP512, which is
            // passed to CPM_Disk.
            if (radDS4.IsChecked == true)
            {
                blocksize = 160;        // 80 track, 2 head, 16 blocks (160 sectors)
                filetype = ".dsk";
                bCPM = true;
                bCPMP512 = false;
            }

            if (radDS5.IsChecked == true)
            {
                blocksize = 160;        // 80 track, 2 head, 16 blocks (160 sectors)
                filetype = ".dsk";
                bCPM = true;
                bCPMP512 = true;
            }

            if (bCPM == false)
            {
                // Validate Volname
                if (txtName.Text == "")
                {
                    MessageBox.Show(this, "You must supply a Volume name before clicking OK.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The first argument is blocksize times 1024, e.g. 160 gives 163840 and 1440 gives
                // 1474560.
                FloppyDisk f = new FloppyDisk(blocksize * 1024, (uint)disksize);

                volname = txtName.Text;
                // The name is cut to at most 11 characters and char 3 is appended, so
                // "ABCDEFGHIJKLM" becomes "ABCDEFGHIJK" followed by that character.
                f.Directory.Header = new DirectoryHeader(volname.Substring(0, Math.Min(volname.Length, 11)) + (char)3, (int)blocksize);
                // Sets the high bit and keeps only the low eight bits of the size, e.g. a size of
                // 2 stores 0x82.
                f.Directory.Header.DIR_SIZE = (byte)((uint)disksize | 0x80);

                string fname = System.IO.Path.Combine(Path, txtFilename.Text + filetype);
                // Deleting first matters because File.OpenWrite does not truncate an existing
                // file, so a shorter new image would keep old trailing bytes.
                if (File.Exists(fname))
                {
                    FileInfo fi = new FileInfo(fname);
                    fi.Delete();
                }
                FileStream fs = File.OpenWrite(fname);
                f.SaveFile(fs, (uint)disksize,1,null,0);
                fs.Close();

                // Setting DialogResult makes ShowDialog return true; the caller then reads Result.
                Result = fname;
                DialogResult = true;
                this.Close();    
            }
            else
            {
                // No volume name or size is read here, which is why the DS4 and DS5 handlers hide
                // those controls.
                CPM_Disk c = new CPM_Disk(blocksize*1024,bCPMP512);

                string fname = System.IO.Path.Combine(Path, txtFilename.Text + filetype);
                if (File.Exists(fname))
                {
                    FileInfo fi = new FileInfo(fname);
                    fi.Delete();
                }
                FileStream fs = File.OpenWrite(fname);
                c.SaveFile(fs);
                fs.Close();

                Result = fname;
                DialogResult = true;
                this.Close();
            }
        }

        /// <summary>
        /// Result is left unset, so ShowDialog returns false and Result stays null.
        /// </summary>
        private void btnCLOSE_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Hides the inputs the CP/M branch ignores; the non-CP/M handlers show them again.
        /// </summary>
        private void radDS5_Checked(object sender, RoutedEventArgs e)
        {
            txtName.Visibility = Visibility.Hidden;
            label_Copy2.Visibility = Visibility.Hidden;
            label_Copy.Visibility = Visibility.Hidden;
            comboBox.Visibility = Visibility.Hidden;
        }

        private void radDS4_Checked(object sender, RoutedEventArgs e)
        {
            txtName.Visibility = Visibility.Hidden;
            label_Copy2.Visibility = Visibility.Hidden;
            label_Copy.Visibility = Visibility.Hidden;
            comboBox.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Restores the inputs that a CP/M choice may have hidden.
        /// </summary>
        private void radDSK_Checked(object sender, RoutedEventArgs e)
        {
            txtName.Visibility = Visibility.Visible;
            label_Copy2.Visibility = Visibility.Visible;
            label_Copy.Visibility = Visibility.Visible;
            comboBox.Visibility = Visibility.Visible;
        }

        private void radDS2_Checked(object sender, RoutedEventArgs e)
        {
            txtName.Visibility = Visibility.Visible;
            label_Copy2.Visibility = Visibility.Visible;
            label_Copy.Visibility = Visibility.Visible;
            comboBox.Visibility = Visibility.Visible;
        }

        private void radDDP_Checked(object sender, RoutedEventArgs e)
        {
            txtName.Visibility = Visibility.Visible;
            label_Copy2.Visibility = Visibility.Visible;
            label_Copy.Visibility = Visibility.Visible;
            comboBox.Visibility = Visibility.Visible;
        }

        private void radDS1_Checked(object sender, RoutedEventArgs e)
        {
            txtName.Visibility = Visibility.Visible;
            label_Copy2.Visibility = Visibility.Visible;
            label_Copy.Visibility = Visibility.Visible;
            comboBox.Visibility = Visibility.Visible;
        }

        private void radDS3_Checked(object sender, RoutedEventArgs e)
        {
            txtName.Visibility = Visibility.Visible;
            label_Copy2.Visibility = Visibility.Visible;
            label_Copy.Visibility = Visibility.Visible;
            comboBox.Visibility = Visibility.Visible;
        }
    }
}
