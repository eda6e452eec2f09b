/*
 * Runs a two-pane WPF window for viewing and editing ADAM disk images. The left list (adamFiles)
 * always shows an image, and the right list (localFiles) shows either a PC folder or a second
 * image, depending on adampc. GetAdamFiles and GetLocalAdamFiles pick a branch from the file
 * extension, parse the header into a FloppyDisk (or into a CPM object when a DSK fails the header
 * check) and bind the directory entries to a list. GetIMGFile and GetLocalIMGFile reload one
 * volume of a partitioned IMG image. Button handlers read the pane flags and the Selected pane to
 * choose a copy, delete, rename, attribute, volume or block-copy path. Each edit changes the
 * object in memory, writes it back to the image path and reloads the pane, so the list matches the
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using com.quamemex.adam;
using com.quamemex.adam.cpm;
using System.Media;

namespace ADAMIM
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Byte offsets of the volumes in the left pane's IMG image. Slot 0 is set to 1024 at load,
        /// and each later slot comes from a pattern match. Only the first numpartitions slots are
        /// filled, and currentpartition picks the volume that loads, saves and block copies use.
        /// The table has a fixed size of 25 slots.
        /// </summary>
        int[] partitiontable = new int[25];
        int numpartitions = 0;
        int currentpartition = 0;
        /// <summary>
        /// Right-pane copy of the partition table, filled by GetLocalAdamFiles and indexed by
        /// currentlocalpartition in the same way as the left-pane fields.
        /// </summary>
        int[] localpartitiontable = new int[25];
        int numlocalpartitions = 0;
        int currentlocalpartition = 0;

        /// <summary>
        /// Parsed image behind the left pane. Each load replaces it, and Crunch does too. Copy,
        /// delete, rename and save calls work on this object and then write it to _adamFile.
        /// </summary>
        FloppyDisk adamfloppy;
        /// <summary>
        /// Parsed image behind the right pane when adampc is 0. It is cleared when the pane
        /// switches back to folder mode.
        /// </summary>
        FloppyDisk localadamfloppy;
        /// <summary>
        /// Set only when a DSK image fails the header check but its first two bytes match one of
        /// the accepted pairs. adamcpmloaded tells the handlers to take the CP/M paths.
        /// </summary>
        CPM adamCPM;
        /// <summary>
        /// Header readers used only while loading. Each loader reads DIR_SIZE and Name from the
        /// header object and then usually drops it.
        /// </summary>
        FloppyHeader adamheader;
        FloppyHeader localadamheader;
        DirectoryHeader adamDirectoryHeader;
        DirectoryHeader localadamDirectoryHeader;
        /// <summary>
        /// Entry list that both panes' loaders assign. Each load builds a new list and binds it as
        /// ItemsSource, so a later load for the other pane does not change the list already bound
        /// here.
        /// </summary>
        List<DirectoryEntry> _entries;
        /// <summary>
        /// Listing of the CP/M image's directory, without null entries and without entries whose
        /// first user byte is 0xe5.
        /// </summary>
        List<CPMDirectoryEntry> _cpmentries;
        /// <summary>
        /// DIR_SIZE with its top bit masked off. It serves as the index into each loader's DIRSIZE
        /// bound table and as the dirsize passed to the FloppyDisk constructor.
        /// </summary>
        int adamdirsize = 0;
        int localadamdirsize = 0;
        /// <summary>
        /// Format codes stored in adamddpordsk and localadamddpordsk. The code also uses the
        /// literal 3 for IMG images and 0 for an empty or CP/M pane, so tests such as "&lt; 3"
        /// depend on this order.
        /// </summary>
        int DDP = 1;
        int DSK = 2;
        // 0=PC to ADAM, 1=ADAM to PC
        int adampc = 1;
        /// <summary>
        /// Format code of the left pane: 0, DDP (1), DSK (2) or 3 (IMG). Every save and reload
        /// after an edit branches on it.
        /// </summary>
        int adamddpordsk = 0;
        /// <summary>
        /// Format code of the right pane, with the same values as adamddpordsk.
        /// </summary>
        int localadamddpordsk = 0;
        /// <summary>
        /// Left pane flag: 1 when an ADAM image is listed. Copy, delete, rename, attribute, crunch
        /// and volume-edit handlers require it.
        /// </summary>
        int adamloaded = 0;
        /// <summary>
        /// Left pane flag: 1 when a CP/M image is listed. GetAdamFiles sets adamloaded to 0 on that
        /// path, so the two flags never both end up at 1 after a load.
        /// </summary>
        int adamcpmloaded = 0;
        /// <summary>
        /// Right pane flags. localadamloaded is 1 when an image is listed there, and pcloaded is 1
        /// when a PC folder is listed. Handlers combine them with adampc to choose a direction.
        /// </summary>
        int localadamloaded = 0;
        int pcloaded = 0;
        /// <summary>
        /// Passed to GetFile and GetDskFile when copying to the PC. The two radio-button handlers
        /// set it.
        /// </summary>
        bool copyk = true;
        /// <summary>
        /// Rows of the PC folder listing, with folders first and then files.
        /// </summary>
        List<Info> _files;
        ToolTip toolTip1 = new ToolTip();
        /// <summary>
        /// Path of the left pane's image. btnADAM sets it only after GetAdamFiles returns 1. Every
        /// left-pane save opens this path for writing.
        /// </summary>
        string _adamFile;
        /// <summary>
        /// Path of the right pane's image, set at the end of each successful branch of
        /// GetLocalAdamFiles. GetAdamFiles compares against it to refuse loading the same file into
        /// both panes.
        /// </summary>
        string _localadamFile;
        /// <summary>
        /// The pane last touched. Copy, delete, rename, attribute, crunch and volume-edit handlers
        /// compare it with adamFiles or localFiles to decide which image to act on.
        /// </summary>
        ListView _selected;

        public MainWindow()
        {
            InitializeComponent();

        }

        /// <summary>
        /// Active-pane property. The setter clears the three message boxes and marks the chosen
        /// pane with a red border. Any value other than adamFiles, including null, highlights
        /// localFiles.
        /// </summary>
        ListView Selected
        {
            get { return _selected; }
            set { _selected = value;  
            txtError.Text = "";
                txtWARNING.Text = "";
                    txtWARNING2.Text = "";
                    if (_selected == adamFiles)
                    {
                        adamFiles.BorderBrush = System.Windows.Media.Brushes.Red;
                        localFiles.BorderBrush = System.Windows.Media.Brushes.DarkGray;
                    }
                    else
                    {
                        adamFiles.BorderBrush = System.Windows.Media.Brushes.DarkGray;
                        localFiles.BorderBrush = System.Windows.Media.Brushes.Red;
                    }
            }
        }

        /// <summary>
        /// Any selection change in the right list makes it the active pane. Arrow handlers treat it
        /// as the copy source.
        /// </summary>
        private void localFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Selected = localFiles;

        }

        /// <summary>
        /// Any selection change in the left list makes it the active pane.
        /// </summary>
        private void adamFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Selected = adamFiles;

        }

        /// <summary>
        /// Loads the right pane. In folder mode (adampc 1) a folder browser picks a directory to
        /// list. In image mode a file dialog picks a second image for GetLocalAdamFiles.
        /// </summary>
        private void btnLOCAL_Click(object sender, RoutedEventArgs e)
        {
            txtError.Text = "";
            txtWARNING.Text = "";
            txtWARNING2.Text = "";

            if (adampc == 1)
            {
                //Open PC folder
                System.Windows.Forms.FolderBrowserDialog fp = new System.Windows.Forms.FolderBrowserDialog();

                if (fp.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The chosen path is kept in txtLOCALFILES. LoadFiles, btnUP, the copy-to-PC
                    // paths and PC delete all read the target folder from there.
                    txtLOCALFILES.Text = fp.SelectedPath;

                    var dir = new DirectoryInfo(fp.SelectedPath);

                    // Directories are listed first. Their Info rows have an empty Length, which
                    // double-click and delete use to tell folders from files.
                    var files = dir.GetDirectories().Select(x => new Info(x)).ToList();

                    files.AddRange(dir.GetFiles().Select(x => new Info(x)));

                    _files = files;

                    localFiles.ItemsSource = _files;

                    // Switches the pane flags to folder mode. With localadamloaded at 0, the
                    // image-to-image arrows and right-image delete no longer act on this pane.
                    localadamloaded = 0;
                    pcloaded = 1;
                }
            }
            else
            {
                //Open ADAM file
                Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
                // Dialog filter: the first entry covers all three image extensions, and the later
                // entries narrow to one each.
                ofd.Filter = "ADAM Files| *.ddp; *.dsk; *.img|ADAM DDP| *.ddp|ADAM DSK| *.dsk|ADAM IDE| *.img|All Files|*.*";

                if (ofd.ShowDialog(this) == true)
                {
                    GetLocalAdamFiles(ofd.FileName);
                    // pcloaded is cleared once the dialog returns OK, whether or not
                    // GetLocalAdamFiles accepted the image.
                    pcloaded = 0;
                }
            }
        }


        /// <summary>
        /// Re-reads the folder named in txtLOCALFILES and rebinds the right list, with folders
        /// first. Nothing happens when the box is empty. Every path that writes or deletes PC files
        /// calls it so the list reflects the folder.
        /// </summary>
        private void LoadFiles()
        {
            if (txtLOCALFILES.Text != string.Empty)
            {
                var dir = new DirectoryInfo(txtLOCALFILES.Text);
                var files = dir.GetDirectories().Select(x => new Info(x)).ToList();
                files.AddRange(dir.GetFiles().Select(x => new Info(x)));
                _files = files;
                localFiles.ItemsSource = _files;
            }
        }

        /// <summary>
        /// Loads an image into the left pane. _adamFile changes only when GetAdamFiles returns 1,
        /// so later saves go to the last image that loaded.
        /// </summary>
        private void btnADAM_Click(object sender, RoutedEventArgs e)
        {
            txtError.Text = "";
            txtWARNING.Text = "";
            txtWARNING2.Text = "";

            //Open ADAM file
            Microsoft.Win32.OpenFileDialog ofd = new Microsoft.Win32.OpenFileDialog();
            ofd.Filter = "ADAM Files| *.ddp; *.dsk; *.img|ADAM DDP| *.ddp|ADAM DSK| *.dsk|ADAM IDE| *.img|All Files|*.*";


            if (ofd.ShowDialog(this) == true)
            {
                // GetAdamFiles returns 1 on success and 0 on any refusal or caught exception.
                if (GetAdamFiles(ofd.FileName) == 1)
                    _adamFile = ofd.FileName;
            }
        }

        /// <summary>
        /// Loads an image into the left pane and returns 1 on success, 0 otherwise. The branch
        /// comes from the last three characters of the path, upper-cased. IMG builds a partition
        /// table and lists volume 0. DSK checks the header and may switch to CP/M mode. DDP checks
        /// the header and lists the entries. Any other extension returns 0 with no message.
        /// Exceptions inside a branch are shown in a message box, and the method then returns 0.
        /// </summary>
        private int GetAdamFiles(string filename)
        {
            // Exclusive upper bound on the directory entries scanned, indexed by dirsize. For
            // example, dirsize 1 scans entries 3 to 37. Dirsize 0 scans nothing. The table covers
            // dirsize 0 through 12.
            UInt32[] DIRSIZE = new UInt32[13] { 0, 38, 78, 117, 117, 117, 117, 117, 117, 117, 117, 117, 117 };
            // Compared byte by byte against the header's DIR_CHECK in the DSK and DDP branches.
            byte[] eos_dircheck = new byte[4] { 0x55, 0xaa, 0x00, 0xff };
            Boolean adamcheck = false;
            int retval = 0;
            byte[] inputarray = null;
            // Pattern searched for across the whole IMG file. Each match position marks a further
            // volume.
            byte[] srccheck = new byte[5] { 0x88, 0x55, 0xaa, 0x00, 0xff };
            int[] partitions;


            if (string.IsNullOrEmpty(filename))
            {
                System.Console.Beep();
                txtError.Text = "Error no filename";
                return retval;
            }

            


            // Refuses a path already open in the right pane, so the two panes never save to the
            // same file.
            if (filename == _localadamFile)
            {
                System.Console.Beep();
                txtError.Text = "Cannot load same image in both panes.";
                return retval;
            }

            FileInfo info = new FileInfo(filename);
            int len = filename.Length;

            // Buffer for the whole file. Only the IMG branch fills it, to search for volumes.
            inputarray = new byte[info.Length];
            // Takes the last three characters of the path and upper-cases them, so for example
            // "disk.Ddp" becomes "DDP".
            string Ext = filename.Substring((len - 3), 3).ToUpper();

            if (Ext == "IMG")
            {
                // IMG mode always starts at volume 0 and uses format code 3. It shows the volume
                // number and the previous/next buttons and hides the used-blocks display.
                currentpartition = 0;
                adamddpordsk = 3;
                try
                {
                    labelUSED.Visibility = System.Windows.Visibility.Hidden;
                    txtBLOCKSUSED.Visibility = System.Windows.Visibility.Hidden;
                    lblVOLUMENUM.Visibility = System.Windows.Visibility.Visible;
                    txtVOLUMENUM.Visibility = System.Windows.Visibility.Visible;
                    txtVOLUMENUM.Text = "0";
                    btnNEXTVOL.Visibility = System.Windows.Visibility.Visible;
                    btnPREVVOL.Visibility = System.Windows.Visibility.Visible;

                    // Reads the entire image into memory so ByteArrayRocks.Locate can scan it for
                    // srccheck.
                    using (FileStream fs = System.IO.File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        fs.Read(inputarray, 0, (int)info.Length);
                    }
                    // Builds the table. Slot 0 is 1024, and each match position p adds p − 12. For
                    // example, a single match at 20492 gives {1024, 20480} and numpartitions 2.
                    numpartitions = 1;
                    partitiontable[0] = 1024;
                    partitions = ByteArrayRocks.Locate(inputarray, srccheck);
                    for (int i=0;i<partitions.Length;i++)
                    {
                            int val = partitions[i];
                            partitiontable[numpartitions] = val - 12;
                            numpartitions++;
                    }
                    // Drops the file buffer before parsing, since only the offsets are kept.
                    inputarray = null;
                    if (numpartitions == 0)
                    {
                        adamddpordsk = 0;
                        adamloaded = 0;
                        txtError.Text = "No partitions detected";
                        return retval;
                    }
                    txtError.Text = "Created partition table. " + numpartitions.ToString() + " partitions detected";

                    if (adamheader != null)
                        adamheader = null;

                    // The header is read from the start of the file, so the values shown (dirsize,
                    // volume name) are those of volume 0.
                    adamheader = new FloppyHeader((uint)info.Length);
                    using (FileStream fs = System.IO.File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        adamDirectoryHeader = adamheader.LoadFile(fs);
                    }

                    // Masks off the top bit of DIR_SIZE. btnVOLUMEEDIT treats that bit as the
                    // delete-protect flag. For example, 0x82 gives dirsize 2.
                    adamdirsize = (adamDirectoryHeader.DIR_SIZE & 0x7f);

                    // For IMG images a dirsize above 8 only raises a warning, and loading
                    // continues with the value unchanged.
                    if (adamdirsize > 8)
                    {
                        System.Media.SystemSounds.Beep.Play();
                        txtWARNING2.Text = "Large DIRSIZE detected (" + adamdirsize.ToString() + ").";
                    }
                    txtADAMDIRSIZE.Text = adamdirsize.ToString();
                    txtADAMVOLNAME.Text = adamDirectoryHeader.Name;
                    
                    adamDirectoryHeader = null;

                    if (adamfloppy != null)
                        adamfloppy = null;

                    // The FloppyDisk is sized from the whole file length and filled with
                    // LoadDDPFile, the same loader the DDP branch uses.
                    adamfloppy = new FloppyDisk(((uint)info.Length), (uint)adamdirsize);
                    using (FileStream fs = System.IO.File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        adamfloppy.LoadDDPFile(fs);
                    }

                    _entries = new List<DirectoryEntry>();
                    // Lists entries from index 3 onward. At the first entry with the NotAFile
                    // attribute, it shows TotalBlocks minus that entry's start block and stops.
                    // For example, 160 total blocks and start block 60 show "100". If no such
                    // entry appears before the bound, txtBLOCKSLEFT keeps its old text.
                    for (int i = 3; i < DIRSIZE[adamdirsize]; i++)
                    {
                        DirectoryEntry direntry = adamfloppy.Directory.Entries[i];
                        if ((direntry.DIR_ATTRIBUTES & DirectoryAttributes.NotAFile) == DirectoryAttributes.NotAFile)
                        {
                            txtBLOCKSLEFT.Text = (adamfloppy.TotalBlocks - BitConverter.ToUInt32(direntry.DIR_START_BLOCK, 0)).ToString("N0");

                            break;
                        }
                        _entries.Add(direntry);

                    }

                    adamFiles.ItemsSource = _entries;

                    // Marks the left pane as an ADAM listing so the handlers take ADAM paths, and
                    // clears CP/M mode.
                    adamloaded = 1;
                    adamcpmloaded = 0;
                    retval = 1;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.ToString(),"ERROR");
                }
            }
            // DSK branch: hides the volume controls, because a DSK image has one directory.
            if (Ext == "DSK")
            {
                adamddpordsk = DSK;
                labelUSED.Visibility = System.Windows.Visibility.Hidden;
                txtBLOCKSUSED.Visibility = System.Windows.Visibility.Hidden;
                lblVOLUMENUM.Visibility = System.Windows.Visibility.Hidden;
                txtVOLUMENUM.Visibility = System.Windows.Visibility.Hidden;
                btnNEXTVOL.Visibility = System.Windows.Visibility.Hidden;
                btnPREVVOL.Visibility = System.Windows.Visibility.Hidden;

                try
                {
                    // Clears the previous header objects before reading the new image.
                    if (adamheader != null)
                        adamheader = null;

                    if (adamDirectoryHeader != null)
                        adamDirectoryHeader = null;

                    adamheader = new FloppyHeader((uint)info.Length);
                    using (FileStream fs = System.IO.File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        adamDirectoryHeader = adamheader.LoadFile(fs);
                    }

                    // adamcheck becomes true if any of the four DIR_CHECK bytes differs from
                    // eos_dircheck.
                    for (int j = 0; j < 4; j++)
                    {
                        if (eos_dircheck[j] != adamDirectoryHeader.DIR_CHECK[j])
                            adamcheck = true;
                    }

                    if (adamcheck)
                    {
                        // A header mismatch is accepted as CP/M only when the first two image
                        // bytes are either 0x18 0x01 or 0xe5 0xe5. Any other mismatch is rejected
                        // as an unknown image.
                        if ((adamheader.data[0] == 0x18 && adamheader.data[1] == 0x01) || (adamheader.data[0] == 0xe5 && adamheader.data[1] == 0xe5))
                        {
                            //CP/M disk

                            adamddpordsk = 0;
                            // With adamloaded at 0 and adamcpmloaded at 1, the handlers route to
                            // the CP/M copy, delete and block-copy paths instead of the ADAM ones.
                            adamloaded = 0;
                            adamcpmloaded = 1;
                            txtADAMDIRSIZE.Text = "2";
                            txtADAMVOLNAME.Text = "CP/M Disk";

                            if (adamCPM != null)
                                adamCPM = null;

                            // Builds the CP/M reader with the file length and the value 2, then
                            // loads it with the arguments 13 and 64.
                            adamCPM = new CPM((uint)info.Length, 2);
                            using (FileStream fs = File.Open(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                            {
                                adamCPM.LoadFile(fs, 13, 64);
                            }
                            _cpmentries = new List<CPMDirectoryEntry>();
                            // Skips null slots and entries whose first user byte is 0xe5.
                            // Continuation extents stay in the list, and the copy and delete paths
                            // check DIR_EXTENTLO to refuse them.
                            foreach (CPMDirectoryEntry direntry in adamCPM.Entries)
                            {
                                if ((direntry != null) && (direntry.DIR_USER[0] != 0xe5))
                                {
                                    _cpmentries.Add(direntry);
                                }

                            }

                            adamFiles.ItemsSource = _cpmentries;

                            // CP/M mode is the only case that shows the used-block count. Blocks
                            // left is blockstotal minus blocksused.
                            txtBLOCKSUSED.Visibility = System.Windows.Visibility.Visible;
                            labelUSED.Visibility = System.Windows.Visibility.Visible;
                            txtBLOCKSUSED.Text = adamCPM.blocksused.ToString();
                            txtBLOCKSLEFT.Text = (adamCPM.blockstotal - adamCPM.blocksused).ToString();

                        }
                        else
                        {
                            //not EOS
                            adamddpordsk = 0;
                            // Resets the pane to empty on an unrecognised DSK. adamfloppy is not
                            // touched here, so it still holds any earlier image.
                            adamloaded = 0;
                            adamheader = null;
                            adamDirectoryHeader = null;
                            txtError.Text = "ERROR: Unknown image.";
                            return retval;
                        }

                    }
                    else
                    {
                        // For DSK images a dirsize above 3 is forced to 1 so the image still
                        // loads. For example, DIR_SIZE 0x85 gives 5, which becomes 1. IMG images
                        // only warn above 8, and DDP images are never changed.
                        adamdirsize = (adamDirectoryHeader.DIR_SIZE & 0x7f);

                        if (adamdirsize > 3)
                        {
                            System.Media.SystemSounds.Beep.Play();
                            txtWARNING.Text = "Large DIRSIZE detected (" + adamdirsize.ToString() + "). Modified to 1 to load image.";
                            adamdirsize = 1;
                        }
                        txtADAMDIRSIZE.Text = adamdirsize.ToString();
                        txtADAMVOLNAME.Text = adamDirectoryHeader.Name;

                        // Releases the old disk's data before building a new FloppyDisk for this
                        // image.
                        if (adamfloppy != null)
                        {
                            adamfloppy.data = null;
                            adamfloppy = null;
                        }

                        adamfloppy = new FloppyDisk(((uint)info.Length), (uint)adamdirsize);
                        using (FileStream fs = System.IO.File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // DSK images go through LoadFile, while DDP and IMG use LoadDDPFile.
                            adamfloppy.LoadFile(fs);
                        }

                        _entries = new List<DirectoryEntry>();

                        // A DSK whose entry 1 is not named "BOOT" is rejected, and the pane is
                        // reset to empty.
                        if (adamfloppy.Directory.Entries[1].Name != "BOOT")
                        {
                            adamddpordsk = 0;
                            adamloaded = 0;
                            adamheader = null;
                            adamDirectoryHeader = null;
                            txtADAMDIRSIZE.Text = "";
                            txtADAMVOLNAME.Text = "";
                            System.Console.Beep();
                            txtError.Text = "Invalid EOS image.";
                            return retval;
                        }

                        // Same scan as the IMG branch: it stops at the first NotAFile entry and
                        // derives blocks left from its start block.
                        for (int i = 3; i < DIRSIZE[adamdirsize]; i++)
                        {
                            DirectoryEntry direntry = adamfloppy.Directory.Entries[i];
                            if ((direntry.DIR_ATTRIBUTES & DirectoryAttributes.NotAFile) == DirectoryAttributes.NotAFile)
                            {

                                txtBLOCKSLEFT.Text = (adamfloppy.TotalBlocks - BitConverter.ToUInt32(direntry.DIR_START_BLOCK, 0)).ToString("N0");
                                break;
                            }
                            _entries.Add(direntry);
                        }
                        adamFiles.ItemsSource = _entries;
                        adamloaded = 1;
                        adamcpmloaded = 0;
                    }
                    // Reached by both the CP/M and the ADAM success paths, so btnADAM records the
                    // path in either case.
                    retval = 1;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.ToString(), "ERROR");
                }
            }

            // DDP branch: a header mismatch is always fatal, with no CP/M fallback, and dirsize is
            // neither clamped nor warned about.
            if (Ext == "DDP")
            {
                adamddpordsk = DDP;
                labelUSED.Visibility = System.Windows.Visibility.Hidden;
                txtBLOCKSUSED.Visibility = System.Windows.Visibility.Hidden;
                lblVOLUMENUM.Visibility = System.Windows.Visibility.Hidden;
                txtVOLUMENUM.Visibility = System.Windows.Visibility.Hidden;
                btnNEXTVOL.Visibility = System.Windows.Visibility.Hidden;
                btnPREVVOL.Visibility = System.Windows.Visibility.Hidden;

                try
                {
                    if (adamheader != null)
                        adamheader = null;

                    adamheader = new FloppyHeader((uint)info.Length);
                    using (FileStream fs = System.IO.File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        adamDirectoryHeader = adamheader.LoadFile(fs);
                    }

                    for (int j = 0; j < 4; j++)
                    {
                        if (eos_dircheck[j] != adamDirectoryHeader.DIR_CHECK[j])
                            adamcheck = true;
                    }

                    if (adamcheck)
                    {
                        adamddpordsk = 0;
                        adamloaded = 0;
                        adamheader = null;
                        adamDirectoryHeader = null;
                        txtError.Text = "Not an EOS media.";
                        return retval;
                    }

                    // The top bit is masked off as in the other branches, and the value is used
                    // unchanged as the DIRSIZE index.
                    adamdirsize = (adamDirectoryHeader.DIR_SIZE & 0x7f);
                    txtADAMDIRSIZE.Text = adamdirsize.ToString();
                    txtADAMVOLNAME.Text = adamDirectoryHeader.Name;

                    if (adamfloppy != null)
                    {
                        adamfloppy = null;
                    }

                    adamfloppy = new FloppyDisk(((uint)info.Length), (uint)adamdirsize);
                    using (FileStream fs = System.IO.File.Open(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        // Fills the disk from the stream with LoadDDPFile after the header check
                        // has passed.
                        adamfloppy.LoadDDPFile(fs);
                    }

                    _entries = new List<DirectoryEntry>();

                    for (int i = 3; i < DIRSIZE[adamdirsize]; i++)
                    {
                        DirectoryEntry direntry = adamfloppy.Directory.Entries[i];
                        // DDP listings stop at the entry named "BLOCKS LEFT", while the other
                        // formats stop at the NotAFile attribute.
                        if (direntry.Name == "BLOCKS LEFT")
                        {
                            txtBLOCKSLEFT.Text = (adamfloppy.TotalBlocks - BitConverter.ToUInt32(direntry.DIR_START_BLOCK, 0)).ToString("N0");
                            break;
                        }
                        _entries.Add(direntry);

                    }

                    adamFiles.ItemsSource = _entries;
                    adamloaded = 1;
                    adamcpmloaded = 0;
                    retval = 1;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.ToString(), "ERROR");
                }
            }
            return retval;
        }

        /// <summary>
        /// Reloads the left pane from one volume of an IMG image, using the offset at
        /// partitiontable[currentpartition]. It expects GetAdamFiles to have built the table, and
        /// unlike GetAdamFiles it keeps the table and the current volume. Volume navigation and
        /// every left-pane save of an IMG image call it. It returns 1 on success, 0 on a null or
        /// empty name or a caught exception.
        /// </summary>
        private int GetIMGFile(string filename)
        {
            UInt32[] DIRSIZE = new UInt32[13] { 0, 38, 78, 117, 117, 117, 117, 117, 117, 117, 117, 117, 117 };
            int retval = 0;

            if (string.IsNullOrEmpty(filename))
            {
                System.Console.Beep();
                txtError.Text = "Error no filename";
                return retval;
            }

            FileInfo info = new FileInfo(filename);

            // Sets the pane's format code to 3 before reading. adamloaded and _adamFile are left
            // as they are.
            adamddpordsk = 3;

            try
            {
                if (adamheader != null)
                    adamheader = null;

                adamheader = new FloppyHeader((uint)info.Length);
                using (FileStream fs = System.IO.File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // LoadAgain reads the header at the volume's offset rather than at the start
                    // of the file, so dirsize and name come from the selected volume.
                    adamDirectoryHeader = adamheader.LoadAgain(fs, partitiontable[currentpartition]);
                }

                adamdirsize = (adamDirectoryHeader.DIR_SIZE & 0x7f);

                if (adamdirsize > 8)
                {
                    System.Media.SystemSounds.Beep.Play();
                    txtWARNING2.Text = "Large DIRSIZE detected (" + adamdirsize.ToString() + ").";
                }
                txtADAMDIRSIZE.Text = adamdirsize.ToString();
                txtADAMVOLNAME.Text = adamDirectoryHeader.Name;

                // Both header objects are dropped once their values are copied into the text
                // boxes.
                adamDirectoryHeader = null;
                adamheader = null;
                if (adamfloppy != null)
                {
                    adamfloppy = null;
                }

                adamfloppy = new FloppyDisk(((uint)info.Length), (uint)adamdirsize);
                using (FileStream fs = System.IO.File.Open(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    // LoadIMGFile reads the disk contents starting at the same volume offset as
                    // the header.
                    adamfloppy.LoadIMGFile(fs, partitiontable[currentpartition]);
                }

                _entries = new List<DirectoryEntry>();

                for (int i = 3; i < DIRSIZE[adamdirsize]; i++)
                {
                    DirectoryEntry direntry = adamfloppy.Directory.Entries[i];
                    if ((direntry.DIR_ATTRIBUTES & DirectoryAttributes.NotAFile) == DirectoryAttributes.NotAFile)
                    {
                        txtBLOCKSLEFT.Text = (adamfloppy.TotalBlocks - BitConverter.ToUInt32(direntry.DIR_START_BLOCK, 0)).ToString("N0");
                        break;
                    }
                    _entries.Add(direntry);

                }

                adamFiles.ItemsSource = _entries;

                retval = 1;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.ToString(), "ERROR");
                return retval;
            }

            return retval;
        }

        /// <summary>
        /// Right-pane counterpart of GetIMGFile. It reads the volume at
        /// localpartitiontable[currentlocalpartition] into localadamfloppy and binds the entries to
        /// localFiles. It keeps the right pane's partition table and current volume, and it does
        /// not change localadamloaded or _localadamFile.
        /// </summary>
        private int GetLocalIMGFile(string filename)
        {
            UInt32[] DIRSIZE = new UInt32[13] { 0, 38, 78, 117, 117, 117, 117, 117, 117, 117, 117, 117, 117 };
            int retval = 0;

            if (string.IsNullOrEmpty(filename))
            {
                System.Console.Beep();
                txtError.Text = "Error no filename";
                return retval;
            }

            FileInfo info = new FileInfo(filename);

            // Sets the right pane's format code to 3 before reading.
            localadamddpordsk = 3;

            try
            {
                if (localadamheader != null)
                    localadamheader = null;

                localadamheader = new FloppyHeader((uint)info.Length);
                using (FileStream fs = System.IO.File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Reads the header at the selected volume's offset, as the left-pane loader
                    // does.
                    localadamDirectoryHeader = localadamheader.LoadAgain(fs, localpartitiontable[currentlocalpartition]);
                }

                localadamdirsize = (localadamDirectoryHeader.DIR_SIZE & 0x7f);

                if (localadamdirsize > 8)
                {
                    System.Media.SystemSounds.Beep.Play();
                    txtWARNING2.Text = "Large DIRSIZE detected (" + localadamdirsize.ToString() + ").";
                }
                txtLocalDIRSIZE.Text = localadamdirsize.ToString();
                txtLocalVOLNAME.Text = localadamDirectoryHeader.Name;

                localadamheader = null;
                localadamDirectoryHeader = null;

                if (localadamfloppy != null)
                {
                    localadamfloppy = null;
                }

                localadamfloppy = new FloppyDisk(((uint)info.Length), (uint)localadamdirsize);
                using (FileStream fs = System.IO.File.Open(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    localadamfloppy.LoadIMGFile(fs, localpartitiontable[currentlocalpartition]);
                }

                _entries = new List<DirectoryEntry>();

                for (int i = 3; i < DIRSIZE[localadamdirsize]; i++)
                {
                    DirectoryEntry direntry = localadamfloppy.Directory.Entries[i];
                    if ((direntry.DIR_ATTRIBUTES & DirectoryAttributes.NotAFile) == DirectoryAttributes.NotAFile)
                    {
                        txtLocalBLOCKSLEFT.Text = (localadamfloppy.TotalBlocks - BitConverter.ToUInt32(direntry.DIR_START_BLOCK, 0)).ToString("N0");
                        break;
                    }
                    _entries.Add(direntry);

                }

                // Binds the new list to the right pane. The left pane keeps its own bound list.
                localFiles.ItemsSource = _entries;

                retval = 1;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.ToString(), "ERROR");
                return retval;
            }

            return retval;
        }


        /// <summary>
        /// Right-pane counterpart of GetAdamFiles, with no return value. It differs in that DSK
        /// images have no CP/M fallback, no dirsize clamp and no "BOOT" check, and DSK and DDP
        /// listings both stop at the NotAFile attribute. _localadamFile and localadamloaded are set
        /// only at the end of a successful branch.
        /// </summary>
        private void GetLocalAdamFiles(string filename)
        {
            UInt32[] DIRSIZE = new UInt32[13] { 0, 38, 78, 117, 117, 117, 117, 117, 117, 117, 117, 117, 117 };
            byte[] eos_dircheck = new byte[4] { 0x55, 0xaa, 0x00, 0xff };
            Boolean localadamcheck = false;
            byte[] inputarray = null;
            byte[] srccheck = new byte[5] { 0x88, 0x55, 0xaa, 0x00, 0xff };



            if (string.IsNullOrEmpty(filename))
            {
                System.Console.Beep();
                txtError.Text = "Error no filename";
                return;
            }

            // Refuses the path already loaded in the left pane, mirroring the check in
            // GetAdamFiles.
            if (filename == _adamFile)
            {
                System.Console.Beep();
                txtError.Text = "Cannot load same image in both panes.";
                return;
            }

            FileInfo info = new FileInfo(filename);
            int len = filename.Length;

            inputarray = new byte[info.Length];

            // Same extension rule as the left pane, taken from the last three characters of the
            // path.
            string Ext = filename.Substring((len - 3), 3).ToUpper();

            // IMG branch: shows the right pane's volume controls starting at volume 0 and builds
            // localpartitiontable.
            if (Ext == "IMG")
            {
                localadamddpordsk = 3;

                try
                {
                    lblLocalVOLUMENUM.Visibility = System.Windows.Visibility.Visible;
                    txtLocalVOLUMENUM.Visibility = System.Windows.Visibility.Visible;
                    txtLocalVOLUMENUM.Text = "0";
                    btnLocalNEXTVOL.Visibility = System.Windows.Visibility.Visible;
                    btnLocalPREVVOL.Visibility = System.Windows.Visibility.Visible;

                    using (FileStream fs = System.IO.File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        fs.Read(inputarray, 0, (int)info.Length);
                    }
                    // The current volume is reset after the file is read (the left pane resets it
                    // before), and then the table is rebuilt.
                    currentlocalpartition = 0;
                    numlocalpartitions = 1;
                    // Slot 0 is 1024, and each match position p adds p − 12, as in the left-pane
                    // table.
                    localpartitiontable[0] = 1024;
                    int[] partitions = ByteArrayRocks.Locate(inputarray, srccheck);
                    for (int i=0;i<partitions.Length;i++)
                    {
                        int val = partitions[i];
                        localpartitiontable[numlocalpartitions] = val - 12;
                        numlocalpartitions++;
                    }
                    inputarray = null;
                    if (numlocalpartitions == 0)
                    {
                        localadamddpordsk = 0;
                        localadamloaded = 0;
                        txtError.Text = "No partitions detected";
                        return;
                    }
                    txtError.Text = "Created partition table. " + numlocalpartitions.ToString() + " partitions detected";

                    if (localadamheader != null)
                        localadamheader = null;

                    // Reads the header from the start of the file, so the dirsize and volume name
                    // shown belong to volume 0.
                    localadamheader = new FloppyHeader((uint)info.Length);
                    using (FileStream fs = System.IO.File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        localadamDirectoryHeader = localadamheader.LoadFile(fs);
                    }

                    localadamdirsize = (localadamDirectoryHeader.DIR_SIZE & 0x7f);

                    if (localadamdirsize > 8)
                    {
                        System.Media.SystemSounds.Beep.Play();
                        txtWARNING2.Text = "Large DIRSIZE detected (" + localadamdirsize.ToString() + ").";
                    }
                    txtLocalDIRSIZE.Text = localadamdirsize.ToString();
                    txtLocalVOLNAME.Text = localadamDirectoryHeader.Name;

                    localadamDirectoryHeader = null;

                    if (localadamfloppy != null)
                        localadamfloppy = null;

                    // The disk object is sized from the whole file and filled by LoadDDPFile, as
                    // in the left pane's IMG branch.
                    localadamfloppy = new FloppyDisk(((uint)info.Length), (uint)localadamdirsize);
                    using (FileStream fs = System.IO.File.Open(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        localadamfloppy.LoadDDPFile(fs);
                    }

                    _entries = new List<DirectoryEntry>();

                    for (int i = 3; i < DIRSIZE[localadamdirsize]; i++)
                    {
                        DirectoryEntry direntry = localadamfloppy.Directory.Entries[i];
                        if ((direntry.DIR_ATTRIBUTES & DirectoryAttributes.NotAFile) == DirectoryAttributes.NotAFile)
                        {
                            txtLocalBLOCKSLEFT.Text = (localadamfloppy.TotalBlocks - BitConverter.ToUInt32(direntry.DIR_START_BLOCK, 0)).ToString("N0");
                            break;
                        }
                        _entries.Add(direntry);

                    }

                    // Binds the listing and records the path. localadamloaded is set only after
                    // all parsing has succeeded.
                    localFiles.ItemsSource = _entries;
                    _localadamFile = filename;
                    localadamloaded = 1;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.ToString(), "ERROR");
                }
            }

            // DSK branch: hides the volume controls and treats any header mismatch as an unknown
            // image.
            if (Ext == "DSK")
            {
                localadamddpordsk = DSK;
                lblLocalVOLUMENUM.Visibility = System.Windows.Visibility.Hidden;
                txtLocalVOLUMENUM.Visibility = System.Windows.Visibility.Hidden;
                btnLocalNEXTVOL.Visibility = System.Windows.Visibility.Hidden;
                btnLocalPREVVOL.Visibility = System.Windows.Visibility.Hidden;

                try
                {
                    // The previous header object is simply replaced here, unlike in the left-pane
                    // loader.
                    localadamheader = new FloppyHeader((uint)info.Length);
                    using (FileStream fs = System.IO.File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        localadamDirectoryHeader = localadamheader.LoadFile(fs);
                    }

                    for (int j = 0; j < 4; j++)
                    {
                        if (eos_dircheck[j] != localadamDirectoryHeader.DIR_CHECK[j])
                            localadamcheck = true;
                    }

                    // With no CP/M fallback, any mismatch in the four check bytes empties the
                    // pane.
                    if (localadamcheck)
                    {
                        localadamddpordsk = 0;
                        localadamloaded = 0;
                        localadamheader = null;
                        localadamDirectoryHeader = null;
                        txtError.Text = "ERROR: Unknown image.";
                        return;
                    }

                    localadamdirsize = (localadamDirectoryHeader.DIR_SIZE & 0x7f);
                    txtLocalDIRSIZE.Text = localadamdirsize.ToString();
                    txtLocalVOLNAME.Text = localadamDirectoryHeader.Name;

                    // No dirsize clamp is applied here, so the masked DIR_SIZE goes directly to
                    // the constructor and the DIRSIZE lookup.
                    localadamfloppy = new FloppyDisk(((uint)info.Length), (uint)localadamdirsize);
                    using (FileStream fs = System.IO.File.Open(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        // DSK images go through LoadFile, matching the left pane's DSK branch.
                        localadamfloppy.LoadFile(fs);
                    }

                    _entries = new List<DirectoryEntry>();

                    for (int i = 3; i < DIRSIZE[localadamdirsize]; i++)
                    {
                        DirectoryEntry direntry = localadamfloppy.Directory.Entries[i];
                        if ((direntry.DIR_ATTRIBUTES & DirectoryAttributes.NotAFile) == DirectoryAttributes.NotAFile)
                        {
                            txtLocalBLOCKSLEFT.Text = (localadamfloppy.TotalBlocks - BitConverter.ToUInt32(direntry.DIR_START_BLOCK, 0)).ToString("N0");
                            break;
                        }
                        _entries.Add(direntry);

                    }

                    localFiles.ItemsSource = _entries;
                    _localadamFile = filename;
                    localadamloaded = 1;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.ToString(), "ERROR");
                }
            }
            // DDP branch: the header check is the same as for DSK, but the disk is filled with
            // LoadDDPFile.
            if (Ext == "DDP")
            {
                localadamddpordsk = DDP;
                lblLocalVOLUMENUM.Visibility = System.Windows.Visibility.Hidden;
                txtLocalVOLUMENUM.Visibility = System.Windows.Visibility.Hidden;
                btnLocalNEXTVOL.Visibility = System.Windows.Visibility.Hidden;
                btnLocalPREVVOL.Visibility = System.Windows.Visibility.Hidden;

                try
                {
                    localadamheader = new FloppyHeader((uint)info.Length);
                    using (FileStream fs = System.IO.File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        localadamDirectoryHeader = localadamheader.LoadFile(fs);
                    }

                    for (int j = 0; j < 4; j++)
                    {
                        if (eos_dircheck[j] != localadamDirectoryHeader.DIR_CHECK[j])
                            localadamcheck = true;
                    }

                    // Any mismatch in the check bytes empties the pane with a "Not an EOS media."
                    // message.
                    if (localadamcheck)
                    {
                        localadamddpordsk = 0;
                        localadamloaded = 0;
                        localadamheader = null;
                        localadamDirectoryHeader = null;
                        txtError.Text = "Not an EOS media.";
                        return;
                    }

                    localadamdirsize = (localadamDirectoryHeader.DIR_SIZE & 0x7f);
                    txtLocalDIRSIZE.Text = localadamdirsize.ToString();
                    txtLocalVOLNAME.Text = localadamDirectoryHeader.Name;

                    localadamfloppy = new FloppyDisk(((uint)info.Length), (uint)localadamdirsize);
                    using (FileStream fs = System.IO.File.Open(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                    {
                        // Fills the right pane's disk from the stream with LoadDDPFile.
                        localadamfloppy.LoadDDPFile(fs);
                    }

                    _entries = new List<DirectoryEntry>();

                    for (int i = 3; i < DIRSIZE[localadamdirsize]; i++)
                    {
                        DirectoryEntry direntry = localadamfloppy.Directory.Entries[i];
                        if ((direntry.DIR_ATTRIBUTES & DirectoryAttributes.NotAFile) == DirectoryAttributes.NotAFile)
                        {
                            txtLocalBLOCKSLEFT.Text = (localadamfloppy.TotalBlocks - BitConverter.ToUInt32(direntry.DIR_START_BLOCK, 0)).ToString("N0");
                            break;
                        }
                        _entries.Add(direntry);

                    }

                    localFiles.ItemsSource = _entries;
                    // Records the path and marks the pane loaded only after all parsing has
                    // succeeded.
                    _localadamFile = filename;
                    localadamloaded = 1;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.ToString(), "ERROR");
                }
            }
        }

        /// <summary>
        /// Switches the right pane between folder mode (adampc 1, button shows "PC") and image mode
        /// (adampc 0, button shows "ADAM"). Each switch clears the list and swaps which labels and
        /// buttons are visible.
        /// </summary>
        private void btnPCORADAM_Click(object sender, RoutedEventArgs e)
        {
            txtError.Text = "";
            txtWARNING.Text = "";
            txtWARNING2.Text = "";

            // Entering image mode leaves pcloaded and _localadamFile unchanged. The handlers pair
            // pcloaded with adampc, so a stale pcloaded has no effect while adampc is 0.
            if (adampc == 1)
            {
                adampc = 0;
                btnPCORADAM.Content = "ADAM";

                txtLOCALFILES.Text = "";
                labelLOCAL.Visibility = System.Windows.Visibility.Hidden;
                txtLOCALFILES.Visibility = System.Windows.Visibility.Hidden;

                labelLocalVOLNAME.Visibility = System.Windows.Visibility.Visible;
                txtLocalVOLNAME.Visibility = System.Windows.Visibility.Visible;

                labelLocalDIRSIZE.Visibility = System.Windows.Visibility.Visible;
                txtLocalDIRSIZE.Visibility = System.Windows.Visibility.Visible;

                // ItemsSource is cleared before Items.Clear, because WPF does not allow changing
                // Items while an ItemsSource is bound.
                localFiles.ItemsSource = null;
                localFiles.Items.Clear();

                txtLocalBLOCKSLEFT.Visibility = System.Windows.Visibility.Visible;
                labelLocalBLOCKSLEFT.Visibility = System.Windows.Visibility.Visible;

                btnUP.Visibility = System.Windows.Visibility.Hidden; 
            }
            else
            {
                // Returning to folder mode drops the right image objects and clears
                // localadamloaded, so no handler can act on the old image.
                adampc = 1;
                btnPCORADAM.Content = "PC";

                txtLOCALFILES.Text = "";
                labelLOCAL.Visibility = System.Windows.Visibility.Visible;
                txtLOCALFILES.Visibility = System.Windows.Visibility.Visible;

                labelLocalVOLNAME.Visibility = System.Windows.Visibility.Hidden;
                txtLocalVOLNAME.Visibility = System.Windows.Visibility.Hidden;
                txtLocalVOLNAME.Text = "";

                labelLocalDIRSIZE.Visibility = System.Windows.Visibility.Hidden;
                txtLocalDIRSIZE.Visibility = System.Windows.Visibility.Hidden;
                txtLocalDIRSIZE.Text = "";

                lblLocalVOLUMENUM.Visibility = System.Windows.Visibility.Hidden;
                txtLocalVOLUMENUM.Visibility = System.Windows.Visibility.Hidden;
                txtLocalVOLUMENUM.Text = "";
                btnLocalNEXTVOL.Visibility = System.Windows.Visibility.Hidden;
                btnLocalPREVVOL.Visibility = System.Windows.Visibility.Hidden;

                localFiles.ItemsSource = null;
                localFiles.Items.Clear();

                localadamfloppy = null;
                localadamloaded = 0;
                localadamDirectoryHeader = null;
                localadamheader = null;
                txtLocalBLOCKSLEFT.Visibility = System.Windows.Visibility.Hidden;
                txtLocalBLOCKSLEFT.Text = "";
                labelLocalBLOCKSLEFT.Visibility = System.Windows.Visibility.Hidden;

                // The parent-folder button exists only in folder mode.
                btnUP.Visibility = System.Windows.Visibility.Visible;
            }
        }

        /// <summary>
        /// Moves the right pane up one folder. At a drive root, Parent is null, so the path and the
        /// list stay as they are.
        /// </summary>
        private void btnUP_Click(object sender, RoutedEventArgs e)
        {
            txtError.Text = "";
            txtWARNING.Text = "";
            txtWARNING2.Text = "";

            if (txtLOCALFILES.Text != string.Empty)
            {
                var dir = new DirectoryInfo(txtLOCALFILES.Text);
                // The null-conditional operator yields null at a root instead of throwing.
                string path = dir.Parent?.FullName;
                if (path != null)
                {
                    txtLOCALFILES.Text = path;
                    LoadFiles();
                }
            }
        }

        /// <summary>
        /// Opens the new-image dialog with the right pane's folder as the target and refreshes the
        /// folder list when it returns true. Without a folder path, it only shows an error.
        /// </summary>
        private void btnNEWIMAGE_Click(object sender, RoutedEventArgs e)
        {
            txtError.Text = "";
            txtWARNING.Text = "";
            txtWARNING2.Text = "";

            if (txtLOCALFILES.Text != string.Empty)
            {
                NewImageDialog nid = new NewImageDialog();
                nid.Path = txtLOCALFILES.Text;

                // ShowDialog returns a nullable bool, and the cast turns a true result into the
                // create-and-refresh branch.
                if ((bool)nid.ShowDialog())
                {
                    LoadFiles();
                    txtError.Text = "New Image Created";
                }
            }
            else
            {
                System.Console.Beep();
                txtError.Text = "Select target folder on PC for media creation first.";
            }

        }

        /// <summary>
        /// Opens a folder on double-click in folder mode. Rows with an empty Length are folders.
        /// Files are ignored, and in image mode the "as" cast gives null because the rows are
        /// DirectoryEntry objects.
        /// </summary>
        private void localFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var selected = localFiles.SelectedItem as Info;

            txtError.Text = "";
            txtWARNING.Text = "";
            txtWARNING2.Text = "";

            if (adampc == 1)
            {
                if (selected != null && selected.Length == string.Empty)
                {
                    // Appends the folder name to the current path and relists, so repeated
                    // double-clicks walk down the tree.
                    txtLOCALFILES.Text = System.IO.Path.Combine(txtLOCALFILES.Text, selected.Name);
                    LoadFiles();
                }
            }
        }

        /// <summary>
        /// Copies from the right pane into the left. The checks run in order and the first match
        /// wins: image to image, then PC to ADAM, then PC to CP/M. If none match, it beeps and
        /// shows a hint.
        /// </summary>
        private void btnLEFTARROW_Click(object sender, RoutedEventArgs e)
        {
            txtError.Text = "";
            txtWARNING.Text = "";
            txtWARNING2.Text = "";
            // Image-to-image only needs the left pane to hold an ADAM image. CopyFromAdamtoAdam
            // reads the direction from Selected.
            if ((Selected == localFiles) && (adampc == 0) && (adamloaded == 1))
            {
                CopyFromAdamtoAdam();
                return;
            }

            // PC-to-ADAM requires folder mode and a loaded left ADAM image. pcloaded is not
            // checked on this path.
            if ((Selected == localFiles) && (adampc == 1) && (adamloaded == 1))
            {
                CopyFromPCtoAdam();
                return;
            }

            // PC-to-CP/M applies when the left pane holds a CP/M image instead of an ADAM one.
            if ((Selected == localFiles) && (adampc == 1) && (adamcpmloaded == 1))
            {
                CopyFromPCtoCPM();
                return;
            }
            System.Console.Beep();
            txtError.Text = "Select Source in right pane and Target in left pane.";
        }

        /// <summary>
        /// Copies from the left pane into the right, using the same first-match order: image to
        /// image, ADAM to PC, CP/M to PC.
        /// </summary>
        private void btnRIGHTARROW_Click(object sender, RoutedEventArgs e)
        {
            txtError.Text = "";
            txtWARNING.Text = "";
            txtWARNING2.Text = "";

            if ((Selected == adamFiles) && (adampc == 0) && (localadamloaded == 1))
            {
                //ADAM to ADAM
                CopyFromAdamtoAdam();
                return;
            }

            // ADAM-to-PC also requires pcloaded, so a folder must have been chosen as the target.
            if ((Selected == adamFiles) && (adampc == 1) && (adamloaded == 1) && (pcloaded == 1))
            {
                //ADAM to PC
                CopyFromAdamtoPC();
                return;
            }

            // CP/M-to-PC applies when the left pane is in CP/M mode. pcloaded is not checked on
            // this path.
            if ((Selected == adamFiles) && (adampc == 1) && (adamcpmloaded == 1))
            {
                //CPM to PC
                CopyFromCPMtoPC();
                return;
            }

            System.Console.Beep();
            txtError.Text = "Select Source in left pane and Target in right pane.";

        }

        /// <summary>
        /// Copies the selected directory entries between the two images. When the left pane is
        /// active, files go to the right image, and otherwise to the left. Each file is read from
        /// the source by its format, checked for space on the target, and added with AddNewFile in
        /// memory. After the loop, the target is saved once and its pane reloaded. The status text
        /// names only the last file handled.
        /// </summary>
        private void CopyFromAdamtoAdam()
        {
            byte[] bytes = null;
            int blocksneeded;
            string filename = "";

            // Direction comes only from Selected. The arrow handler that called this method does
            // not affect it.
            if (Selected == adamFiles)
            {
                //ADAM to ADAM
                if ((adamddpordsk == DDP) || (adamddpordsk == 3))
                {
                    // DDP and IMG sources share this loop. IMG reads from the current volume's
                    // offset, and DSK sources use the separate loop below.
                    foreach (var item in adamFiles.SelectedItems.Cast<DirectoryEntry>())
                    {
                        filename = item.Name;
                        // DDP and IMG Copy

                        if (adamddpordsk == DDP)
                            bytes = adamfloppy.GetAdamFile(item.Name);
                        else
                            bytes = adamfloppy.GetAdamIMGFile(item.Name, partitiontable[currentpartition]);
                        

                        // Rounds the byte count up to whole 1024-byte blocks. For example, 2500
                        // bytes give 2 + 1 = 3 blocks, and 2048 bytes give exactly 2.
                        blocksneeded = ((bytes.Length / 1024) + ((bytes.Length % 1024) == 0 ? 0 : 1));

                        // Free space is taken from the target's entry named "BLOCKS LEFT". Null
                        // entries and entries with no name are skipped.
                        var close = localadamfloppy.Directory.Entries.FirstOrDefault(x => x != null && x.Name != null && x.Name == "BLOCKS LEFT");

                        if ((close != null) && ((blocksneeded) <= BitConverter.ToUInt16(close.DIR_MAX_LENGTH, 0)))
                        {
                            localadamfloppy.AddNewFile(bytes, item.Name + '\u0003', item.DIR_ATTRIBUTES, localadamddpordsk, localpartitiontable[currentlocalpartition]);
                        }
                        else
                        {
                            // An entry that exists but is too small brings up the abort prompt.
                            if (close != null)
                            {
                                // Answering No skips only this file, and the loop goes on to the
                                // next one. Answering Yes ends the loop, and the save below still
                                // keeps every file added so far.
                                if (MessageBox.Show(this, "File too large.  Abort?", "ERROR", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                // With no "BLOCKS LEFT" entry, the file is added only if it needs
                                // fewer blocks than TotalBlocks minus the header's DIR_SIZE.
                                // Otherwise it is skipped without a message.
                                if (blocksneeded < (localadamfloppy.TotalBlocks - localadamfloppy.Directory.Header.DIR_SIZE))
                                {
                                    localadamfloppy.AddNewFile(bytes, item.Name + '\u0003', item.DIR_ATTRIBUTES, localadamddpordsk, localpartitiontable[currentlocalpartition]);
                                }
                            }
                        }
                    }
                    // File.OpenWrite writes from the start of the existing file without truncating
                    // it, so any bytes past what SaveFile writes remain.
                    FileStream fs = System.IO.File.OpenWrite(_localadamFile);
                    localadamfloppy.SaveFile(fs, localadamfloppy.dirsize, localadamddpordsk, localpartitiontable, currentlocalpartition);
                    fs.Close();
                    // DDP and DSK targets reload through GetLocalAdamFiles. IMG targets use
                    // GetLocalIMGFile, which keeps the current volume and the partition table.
                    if (localadamddpordsk < 3)
                        GetLocalAdamFiles(_localadamFile);
                    else
                    {
                        GetLocalIMGFile(_localadamFile);
                    }
                    System.Media.SystemSounds.Beep.Play();
                    // The status text names only the last file handled, and it is shown even when
                    // that file was skipped for lack of space.
                    txtError.Text = "Copied file: " + filename;

                }
                else
                {
                    //DSK Copy
                    foreach (var item in adamFiles.SelectedItems.Cast<DirectoryEntry>())
                    {
                        // DSK sources are read with GetAdamDskFile. The space check and the add
                        // that follow are the same as in the DDP and IMG loop.
                        filename = item.Name;
                        bytes = adamfloppy.GetAdamDskFile(item.Name);

                        blocksneeded = ((bytes.Length / 1024) + ((bytes.Length % 1024) == 0 ? 0 : 1));

                        var close = localadamfloppy.Directory.Entries.FirstOrDefault(x => x != null && x.Name != null && x.Name == "BLOCKS LEFT");

                        if ((close != null) && ((blocksneeded) <= BitConverter.ToUInt16(close.DIR_MAX_LENGTH, 0)))
                        {
                            localadamfloppy.AddNewFile(bytes, item.Name + '\u0003', item.DIR_ATTRIBUTES, localadamddpordsk, localpartitiontable[currentlocalpartition]);
                        }
                        else
                        {
                            if (close != null)
                            {
                                if (MessageBox.Show(this, "File too large.  Abort?", "ERROR", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                if (blocksneeded < (localadamfloppy.TotalBlocks - localadamfloppy.Directory.Header.DIR_SIZE))
                                {
                                    localadamfloppy.AddNewFile(bytes, item.Name + '\u0003', item.DIR_ATTRIBUTES, localadamddpordsk, localpartitiontable[currentlocalpartition]);
                                }
                            }
                        }
                    }

                    FileStream fs = System.IO.File.OpenWrite(_localadamFile);
                    localadamfloppy.SaveFile(fs, localadamfloppy.dirsize, localadamddpordsk, localpartitiontable, currentlocalpartition);
                    fs.Close();
                    // Reloads the right pane by its format: IMG stays on the current volume, and
                    // the other formats reload from scratch.
                    if (localadamddpordsk == 3)
                        GetLocalIMGFile(_localadamFile);
                    else
                        GetLocalAdamFiles(_localadamFile);
                    System.Media.SystemSounds.Beep.Play();
                    txtError.Text = "Copied file: " + filename;
                }
                return;
            }
            else
            {
                // Reverse direction: the selection in the right image is read with that image's
                // format and volume offset, then written into the left image.
                if ((localadamddpordsk == DDP) || (localadamddpordsk == 3))
                {
                    // Items are cast to DirectoryEntry, so this path relies on the right pane
                    // being in image mode.
                    foreach (var item in localFiles.SelectedItems.Cast<DirectoryEntry>())
                    {
                        filename = item.Name;
                        if (localadamddpordsk == DDP)
                            bytes = localadamfloppy.GetAdamFile(item.Name);
                        else
                            bytes = localadamfloppy.GetAdamIMGFile(item.Name, localpartitiontable[currentlocalpartition]);
                        


                        blocksneeded = ((bytes.Length / 1024) + ((bytes.Length % 1024) == 0 ? 0 : 1));

                        var close = adamfloppy.Directory.Entries.FirstOrDefault(x => x != null && x.Name != null && x.Name == "BLOCKS LEFT");

                        if ((close != null) && ((blocksneeded) <= BitConverter.ToUInt16(close.DIR_MAX_LENGTH, 0)))
                        {
                            adamfloppy.AddNewFile(bytes, item.Name + '\u0003', item.DIR_ATTRIBUTES, adamddpordsk, partitiontable[currentpartition]);
                        }
                        else
                        {
                            if (close != null)
                            {
                                if (MessageBox.Show(this, "File too large.  Abort?", "ERROR", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                if (blocksneeded < (adamfloppy.TotalBlocks - adamfloppy.Directory.Header.DIR_SIZE))
                                {
                                    adamfloppy.AddNewFile(bytes, item.Name + '\u0003', item.DIR_ATTRIBUTES, adamddpordsk, partitiontable[currentpartition]);
                                }
                            }
                        }
                    }
                    // Saves the left image once after all selected files are processed, using the
                    // left pane's format and partition table.
                    FileStream fs = System.IO.File.OpenWrite(_adamFile);
                    adamfloppy.SaveFile(fs, adamfloppy.dirsize, adamddpordsk, partitiontable, currentpartition);
                    fs.Close();
                    // An IMG target reloads only the current volume. Other formats go through the
                    // full loader.
                    if (adamddpordsk == 3)
                        GetIMGFile(_adamFile);
                    else
                        GetAdamFiles(_adamFile);
                    System.Media.SystemSounds.Beep.Play();
                    txtError.Text = "Copied file: " + filename;
                }
                else
                {
                    //DSK Copy
                    foreach (var item in localFiles.SelectedItems.Cast<DirectoryEntry>())
                    {
                        filename = item.Name;
                        bytes = localadamfloppy.GetAdamDskFile(item.Name);

                        blocksneeded = ((bytes.Length / 1024) + ((bytes.Length % 1024) == 0 ? 0 : 1));

                        var close = adamfloppy.Directory.Entries.FirstOrDefault(x => x != null && x.Name != null && x.Name == "BLOCKS LEFT");

                        if ((close != null) && ((blocksneeded) <= BitConverter.ToUInt16(close.DIR_MAX_LENGTH, 0)))
                        {
                            adamfloppy.AddNewFile(bytes, item.Name + '\u0003', item.DIR_ATTRIBUTES, adamddpordsk, partitiontable[currentpartition]);
                        }
                        else
                        {
                            if (close != null)
                            {
                                if (MessageBox.Show(this, "File too large.  Abort?", "ERROR", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                                {
                                    break;
                                }
                            }
                            else
                            {
                                if (blocksneeded < (adamfloppy.TotalBlocks - adamfloppy.Directory.Header.DIR_SIZE))
                                {
                                    adamfloppy.AddNewFile(bytes, item.Name + '\u0003', item.DIR_ATTRIBUTES, adamddpordsk, partitiontable[currentpartition]);
                                }
                            }
                        }
                    }

                    FileStream fs = System.IO.File.OpenWrite(_adamFile);
                    adamfloppy.SaveFile(fs, adamfloppy.dirsize, adamddpordsk, partitiontable, currentpartition);
                    fs.Close();
                    if (adamddpordsk == 3)
                        GetIMGFile(_adamFile);
                    else
                        GetAdamFiles(_adamFile);
                    System.Media.SystemSounds.Beep.Play();
                    txtError.Text = "Copied file: " + filename;
                }
            }

        }

        /// <summary>
        /// Writes each selected entry of the left ADAM image to the right pane's folder, under a
        /// name cleaned by CheckFilename. File.Create replaces any file of that name. DDP and IMG
        /// share one loop, and DSK uses a separate loop.
        /// </summary>
        private void CopyFromAdamtoPC()
        {
            string filename = "";
            // IMG reads from the current volume's offset with GetIMGPCFile. DDP uses GetFile with
            // the copyk option.
            if ((adamddpordsk == DDP) || (adamddpordsk == 3))
            {
                foreach (var item in adamFiles.SelectedItems.Cast<DirectoryEntry>())
                {
                    filename = CheckFilename(item.Name);
                    // The target path combines the folder in txtLOCALFILES with the cleaned name.
                    var stream = System.IO.File.Create(System.IO.Path.Combine(txtLOCALFILES.Text, filename));

                    if (adamddpordsk == 3)
                        adamfloppy.GetIMGPCFile(item.Name, stream, partitiontable[currentpartition]);
                    else
                        adamfloppy.GetFile(item.Name, stream, copyk);

                    // Flush(true) pushes the data through to disk before the stream is closed.
                    stream.Flush(true);
                    stream.Close();
                }
                LoadFiles();
                System.Media.SystemSounds.Beep.Play();

                // The message names only the last file copied.
                if (adamddpordsk == 3)
                    txtError.Text = "Copied file " + filename + " from ADAM IDE to PC";
                else
                    txtError.Text = "Copied file " + filename + " from ADAM DDP to PC";
                return;
            }

            // DSK path: GetDskFile writes the file and returns its entry, whose start block, used
            // length and last count are shown in the status text.
            foreach (var item in adamFiles.SelectedItems.Cast<DirectoryEntry>())
            {
                filename = CheckFilename(item.Name);
                var stream = System.IO.File.Create(System.IO.Path.Combine(txtLOCALFILES.Text, filename));

                DirectoryEntry entry = adamfloppy.GetDskFile(item.Name, stream, copyk);
                ushort startblock = BitConverter.ToUInt16(entry.DIR_START_BLOCK, 0);
                ushort usedlength = BitConverter.ToUInt16(entry.DIR_USED_LENGTH, 0);
                ushort lastcount = BitConverter.ToUInt16(entry.DIR_LAST_COUNT, 0);

                System.Media.SystemSounds.Beep.Play();
                // This message is overwritten on each pass, so after the loop it shows only the
                // last file's values.
                txtError.Text = "Copied file " + filename + " from ADAM DSK to PC " + startblock.ToString() + "|" + usedlength.ToString() + "|" + lastcount.ToString();

                stream.Flush(true);
                stream.Close();
            }
            // Refreshes the folder list once after all DSK files are written.
            LoadFiles();
        }

        /// <summary>
        /// Copies the single selected CP/M entry to the PC folder as Name.Type, cleaned by
        /// CheckFilename. Only a primary entry is accepted: an entry with a nonzero DIR_EXTENTLO[0]
        /// is a continuation and is refused with a prompt to pick the primary one.
        /// </summary>
        private void CopyFromCPMtoPC()
        {
            string filename = "";
            CPMDirectoryEntry cpmentry = (CPMDirectoryEntry)adamFiles.SelectedItem;
            filename = CheckFilename(cpmentry.Name + "." + cpmentry.Type);

            if (cpmentry.DIR_EXTENTLO[0] > 0)
            {
                txtError.Text = "Please select primary " + filename + " to copy";
                return;
            }

            var stream = System.IO.File.Create(System.IO.Path.Combine(txtLOCALFILES.Text, filename));
            // When the first allocation byte is zero, the PC file is still created but left empty.
            if (cpmentry.DIR_ALLOCATION[0] > 0)
                adamCPM.GetFile(cpmentry.Name, cpmentry.Type, stream);

            stream.Flush(true);
            stream.Close();

            LoadFiles();
            System.Media.SystemSounds.Beep.Play();

            txtError.Text = "Copied file " + filename + " from CP/M DSK to PC";
        }

        string CheckFilename(string filename)
        {
            int pos = 0;
            int x = 0;
            // Holds exactly 13 characters, which matches the loop bound below.
            string findcharsa = "/\\{}<>#%&:?~|";

            if (filename.Substring(filename.Length - 1, 1) == "\u0002")
            {
                filename = filename.Substring(0, filename.Length - 1);
                System.Console.Beep();
                txtWARNING.Text =  "Warning: removed fileytype CONTROL-B to copy file.";
            }
            for (x = 0; x < 13; x++)
            {
                pos = filename.IndexOf(findcharsa[x]);
                // Repeats IndexOf after each removal, so repeated characters such as "a//b" are
                // all removed.
                while (pos >= 0)
                {
                    filename = filename.Remove(pos, 1);
                    pos = filename.IndexOf(findcharsa[x]);
                    System.Console.Beep();
                    txtWARNING2.Text = "Warning: Removed invalid character " + findcharsa[x].ToString() + " in filename.";
                }
            }
            return filename;
        }
        private void CopyFromPCtoAdam()
        {

            string filetype = "";
            string filename = "";


            // Uses SelectedItem, so only the first selected row is copied.
            Info info = (Info)(localFiles.SelectedItem);
            // check for filetype
            if (info.Name != "")
            {
                // got a PC file.
                filename = info.Name;
                if (filename.Length > 10)
                    filename = filename.Substring(0, 10);

                SelectFiletype dlg = new SelectFiletype();
                dlg.PCFilename = filename;
                if ((bool)dlg.ShowDialog())
                {
                    // The folder list is refreshed as soon as the dialog returns true, before the
                    // file is added.
                    LoadFiles();
                    if (dlg.rAtype)
                        filetype = "A";
                    else if (dlg.ratype)
                        filetype = "a";
                    else if (dlg.rHtype)
                        filetype = "H";
                    else if (dlg.rhtype)
                        filetype = "h";
                    else if (dlg.rCtype)
                        filetype = "C";
                    else if (dlg.rCNTLBtype)
                        filetype = "\u0002";
                    else if (dlg.rCUSTOM)
                        filetype = dlg.Type;
                }
                // An empty choice, from cancelling or from selecting no option, defaults to
                // filetype "A".
                if (filetype == "")
                    filetype = "A";

                filename = filename + filetype;

                FileInfo pcinfo = new FileInfo(System.IO.Path.Combine(txtLOCALFILES.Text, info.Name));
                // Rounds the PC file size up to 1024-byte blocks. For example, 1025 bytes give 2
                // blocks.
                long blockstocheck = pcinfo.Length / 1024 + ((pcinfo.Length % 1024) == 0 ? 0 : 1);
                var close = adamfloppy.Directory.Entries.FirstOrDefault(x => x != null && x.Name != null && x.Name == "BLOCKS LEFT");

                // Same space rule as image-to-image copies: DIR_MAX_LENGTH of the "BLOCKS LEFT"
                // entry must cover the needed blocks.
                if ((close != null) && (blockstocheck <= BitConverter.ToUInt16(close.DIR_MAX_LENGTH, 0)))
                {
                    // AddFile reads the data from a stream opened on the PC file and stores it as
                    // a UserFile in the left image's format.
                    adamfloppy.AddFile(pcinfo.OpenRead(), filename + '\u0003', DirectoryAttributes.UserFile, adamddpordsk);
                }
                else
                {
                    if (close != null)
                    {
                        // Answering Yes returns before the save. Answering No falls through to the
                        // save without adding the file.
                        if (MessageBox.Show(this, "File too large.  Abort?", "ERROR", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            return;
                        }
                    }
                    else
                    {
                        // Without a "BLOCKS LEFT" entry, the file is added only if it needs fewer
                        // blocks than TotalBlocks minus DIR_SIZE. Otherwise nothing is added and
                        // no message is shown.
                        if (blockstocheck < (adamfloppy.TotalBlocks - adamfloppy.Directory.Header.DIR_SIZE))
                        {
                            adamfloppy.AddFile(pcinfo.OpenRead(), filename + '\u0003', DirectoryAttributes.UserFile, adamddpordsk);
                        }
                    }
                }

            }

            // The image is always rewritten and reloaded here, including when nothing was added.
            FileStream fs = System.IO.File.OpenWrite(_adamFile);
            adamfloppy.SaveFile(fs, adamfloppy.dirsize, adamddpordsk, partitiontable, currentpartition);
            fs.Close();
            // IMG reloads the current volume, and other formats reload through GetAdamFiles.
            if (adamddpordsk == 3)
                GetIMGFile(_adamFile);
            else
                GetAdamFiles(_adamFile);
        }

        /// <summary>
        /// Copies the selected PC file into the left CP/M image. The file needs its size in
        /// 1024-byte blocks, rounded up, and 0 for an empty file. Blocks in use plus that count
        /// must not exceed 145. A scan of cpmbam from index 2 then finds the start block, and
        /// AddFile receives the start, block count, length and current file count.
        /// </summary>
        private void CopyFromPCtoCPM()
        {
            Info info = (Info)(localFiles.SelectedItem);

            FileInfo pcinfo = new FileInfo(System.IO.Path.Combine(txtLOCALFILES.Text, info.Name));

            long blockstocheck;

            // A zero-length file needs 0 blocks, and the search below still reserves one free
            // block as its start.
            if (pcinfo.Length == 0)
                blockstocheck = 0;
            else
                blockstocheck = pcinfo.Length / 1024 + ((pcinfo.Length % 1024) == 0 ? 0 : 1);

            // Fixed limit of 145 on blocks in use after the copy. For example, 140 used plus a
            // 6-block file gives 146, which brings up the prompt.
            if ((adamCPM.blocksused + blockstocheck) > (145)) {
                if (MessageBox.Show(this, "File too large.  Abort?", "ERROR", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        return;
                    }
            }
            else
            {
                // Free-block search: count walks cpmbam from 2. startblock records the first free
                // block, and blocksfound counts free blocks across any gaps until it reaches the
                // need. For example, a 2-block file with cpmbam[2]=1, [3]=0, [4]=0 gets startblock
                // 3.
                Boolean foundstart = true;
                int blocksfound = 0;
                int count = 2;
                int startblock = 0;
                while (foundstart == true)
                {
                    // Passing 145 before enough free blocks are found overwrites startblock with a
                    // value above 145, which the check below reports.
                    if (count > 145)
                    {
                        startblock = count;
                        break;
                    }
                    if (adamCPM.cpmbam[count] == 0)
                    {
                        if (startblock == 0)
                            startblock = count;
                        blocksfound++;
                        // An empty file ends the search at its first free block.
                        if ((blockstocheck == 0) && (blocksfound == 1))
                            foundstart = false;
                        if (blocksfound == blockstocheck)
                            foundstart = false;
                    }
                    count++;

                }

                // The dialog has only an OK button, so this branch always returns without saving.
                if (startblock > 145)
                {
                    if (MessageBox.Show(this, "Unable to allocate file.", "ERROR", MessageBoxButton.OK) == MessageBoxResult.OK)
                        return;
                }

                // numfiles is passed to AddFile together with the start block, block count and
                // byte length.
                adamCPM.AddFile(pcinfo.OpenRead(), info.Name, (int)blockstocheck, startblock, (int)pcinfo.Length, adamCPM.numfiles);
            }

            // Also reached when the answer to the size prompt is No. In that case nothing is
            // added, but the image is still rewritten and reloaded.
            FileStream fs = System.IO.File.OpenWrite(_adamFile);
            adamCPM.SaveFile(fs);
            fs.Close();
            // GetAdamFiles re-detects the DSK as CP/M and rebuilds the listing and block counts.
            GetAdamFiles(_adamFile);
            System.Media.SystemSounds.Beep.Play();
            txtError.Text = "Copied file " + info.Name + " from PC to CP/M DSK";
        }

        /// <summary>
        /// Returns true when candidate matches array byte for byte starting at position. It returns
        /// false if the candidate would run past the end. For example, an array of length 10,
        /// position 8 and a candidate of length 3 return false, because 3 &gt; 2.
        /// </summary>
        bool Findit(byte[] array, int position, byte[] candidate)
        {
            if (candidate.Length > (array.Length - position))
                return false;

            for (int i = 0; i < candidate.Length; i++)
                if (array[position + i] != candidate[i])
                    return false;

            return true;
        }

        /// <summary>
        /// Deletes the selection in whichever pane is active. There are four cases: the left ADAM
        /// image, PC files in the right folder, the right ADAM image, and the left CP/M image. Each
        /// asks for confirmation first. If no case applies, nothing happens and no message appears.
        /// </summary>
        private void btnGARBAGE_Click(object sender, RoutedEventArgs e)
        {
            txtError.Text = "";
            txtWARNING.Text = "";
            txtWARNING2.Text = "";

            // Left ADAM image: each selected entry gets its own DeleteFile call with a fresh write
            // stream. The pane reloads once at the end.
            if ((_selected == adamFiles) && (adamloaded == 1))
            {
                if (MessageBox.Show(this, "Are you sure you want to delete these files?", "Confirm Delete", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    foreach (var item in adamFiles.SelectedItems.Cast<DirectoryEntry>())
                    {
                        if (item != null)
                        {
                            FileStream fs = System.IO.File.OpenWrite(_adamFile);
                            adamfloppy.DeleteFile(fs, item, adamfloppy.dirsize, adamddpordsk, partitiontable, currentpartition);
                            fs.Close();
                        }
                    }
                    if (adamddpordsk == 3)
                        GetIMGFile(_adamFile);
                    else
                        GetAdamFiles(_adamFile);
                }
                return;
            }

            // PC folder: the prompt names only the first selected row, but every selected row with
            // a nonempty Length is deleted.
            if ((_selected == localFiles) && (pcloaded == 1) && (adampc == 1))
            {
                var selected = localFiles.SelectedItem as Info;



                if (MessageBox.Show(this, "Are you sure you want to delete this file? " + selected.Name, "Confirm Delete", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    foreach (var item in localFiles.SelectedItems.Cast<Info>())
                    {
                        // Rows with an empty Length are folders and are skipped, so only files are
                        // removed.
                        if (item.Length != string.Empty)
                        {
                            var fi = new FileInfo(System.IO.Path.Combine(txtLOCALFILES.Text, item.Name));
                            fi.Delete();

                        }
                    }
                    LoadFiles();

                }

                return;
            }

            // Right ADAM image: uses the same per-entry DeleteFile pattern as the left image, with
            // the right pane's format, partition table and volume.
            if ((_selected == localFiles) && (adampc == 0) && (localadamloaded == 1))
            {
                if (MessageBox.Show(this, "Are you sure you want to delete this file?", "Confirm Delete", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    foreach (var item in localFiles.SelectedItems.Cast<DirectoryEntry>())
                    {
                        if (item != null)
                        {
                            FileStream fs = System.IO.File.OpenWrite(_localadamFile);
                            localadamfloppy.DeleteFile(fs, item, localadamfloppy.dirsize, localadamddpordsk, localpartitiontable, currentlocalpartition);
                            fs.Close();
                        }
                    }
                    if (localadamddpordsk == 3)
                        GetLocalIMGFile(_localadamFile);
                    else
                        GetLocalAdamFiles(_localadamFile);
                }
                return;
            }

            // Left CP/M image: only the single SelectedItem is deleted. adamloaded is 0 in CP/M
            // mode, so the first case never catches this pane.
            if ((_selected == adamFiles) && (adamcpmloaded == 1))
            {
                CPMDirectoryEntry cpmentry = (CPMDirectoryEntry)adamFiles.SelectedItem;

                // Entries whose DIR_EXTENTLO[0] is exactly 1 are refused as continuations. The
                // copy-to-PC path refuses any nonzero value.
                if (cpmentry.DIR_EXTENTLO[0] == 1)
                {
                    txtError.Text = "Select primary file to delete (without '>').";
                    return;
                }

                if (MessageBox.Show(this, "Are you sure you want to delete this file?", "Confirm Delete", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    if (cpmentry != null)
                    {
                        FileStream fs = System.IO.File.OpenWrite(_adamFile);
                        adamCPM.DeleteFile(fs, cpmentry);
                        fs.Close();
                    }

                    GetAdamFiles(_adamFile);
                }
                return;
            }

           
        }

        /// <summary>
        /// Renames the selected entry in either image. It finds the entry in the FloppyDisk
        /// directory by name (the first match), splits off the last character as the filetype, and
        /// pre-fills TextInputDialog. On OK it renames the entry, saves the image and reloads the
        /// pane.
        /// </summary>
        private void btnRENAME_Click(object sender, RoutedEventArgs e)
        {
            DirectoryEntry entry = null;
            bool typeA=false, typea=false, typeH=false, typeh=false, typeC=false, typeCNTLB = false, typeCUSTOM = false;
            string RenamevalueCUSTOM="";
            string file_name="", file_name_ext="", file_name_type="";
            int location=0;
            txtError.Text = "";
            txtWARNING.Text = "";
            txtWARNING2.Text = "";

            // location 1 means the left image and location 2 means the right image. Both need an
            // ADAM image and a selected row, and 0 leads to the error message.
            if ((_selected == adamFiles) && (adamFiles.SelectedItem!=null) && (adamloaded == 1))
            {
                location = 1;
                // The entry is looked up in the live directory so that Rename changes the object
                // that SaveFile writes.
                entry = adamfloppy.Directory.Entries.FirstOrDefault(x => x != null && x.Name == ((DirectoryEntry)(adamFiles.SelectedItem)).Name);
            } else if ((_selected == localFiles) && (localFiles.SelectedItem != null) && (localadamloaded == 1))
            {
                location = 2;
                entry = localadamfloppy.Directory.Entries.FirstOrDefault(x => x != null && x.Name == ((DirectoryEntry)(localFiles.SelectedItem)).Name);
            }
            if (location > 0)
            {
                if (entry != null)
                {
                    // Splits the name, so for example "HELLOA" gives base "HELLO" and type "A".
                    file_name = entry.Name.Substring(0, entry.Name.Length - 1);
                    file_name_ext = file_name;
                    file_name_type = entry.Name.Substring(entry.Name.Length - 1);

                    

                    //Verify filetype
                    if (file_name_type == "A")
                        typeA = true;
                    else if (file_name_type == "a")
                        typea = true;
                    else if (file_name_type == "H")
                        typeH = true;
                    else if (file_name_type == "h")
                        typeh = true;
                    else if (file_name_type == "C")
                        typeC = true;
                    else if (file_name_type == "\u0002")
                        typeCNTLB = true;
                    else
                    {
                        // Any final character other than the six known types is passed to the
                        // dialog as a custom type.
                        typeCUSTOM = true;
                        RenamevalueCUSTOM = file_name_type;
                    }
                    TextInputDialog dlg = new TextInputDialog();
                    dlg.Caption = "Rename: " + file_name;
                    dlg.Message = "Choose a new name:";


                    dlg.typeA = typeA;
                    dlg.typea = typea;
                    dlg.typeH = typeH;
                    dlg.typeh = typeh;
                    dlg.typeC = typeC;
                    dlg.typeCNTLB = typeCNTLB;
                    dlg.typeCUSTOM = typeCUSTOM;
                    dlg.textCUSTOM = RenamevalueCUSTOM;
                    dlg.file_name = file_name;

                    if ((bool)dlg.ShowDialog())
                    {

                        file_name_type = "";

                        // The type chosen in the dialog replaces the old one. If none is chosen,
                        // it defaults to "A".
                        if (dlg.rAtype)
                            file_name_type = "A";
                        else if (dlg.ratype)
                            file_name_type = "a";
                        else if (dlg.rHtype)
                            file_name_type = "H";
                        else if (dlg.rhtype)
                            file_name_type = "h";
                        else if (dlg.rCtype)
                            file_name_type = "C";
                        else if (dlg.rCNTLBtype)
                            file_name_type = "\u0002";

                        else if (dlg.rCUSTOM)
                            file_name_type = dlg.Type;
                        if (file_name_type == "")
                            file_name_type = "A";

                        // A blank new name keeps the old base name, so only the filetype changes.
                        if (dlg.Value == "")
                        {
                            file_name = file_name_ext + file_name_type;
                        }
                        else
                        {
                            file_name = dlg.Value + file_name_type;
                        }
                        // Renames the live directory entry before saving, so the new name is
                        // written with the directory.
                        entry.Rename(file_name);

                        FileStream fs;
                        // Saves to the pane the entry came from and reloads that pane by its
                        // format.
                        if (location == 1)
                        {
                            fs = System.IO.File.OpenWrite(_adamFile);
                            adamfloppy.SaveFile(fs, adamfloppy.dirsize, adamddpordsk, partitiontable, currentpartition);
                            fs.Close();
                            if (adamddpordsk == 3)
                                GetIMGFile(_adamFile);
                            else
                                GetAdamFiles(_adamFile);
                        } else {
                            fs = System.IO.File.OpenWrite(_localadamFile);
                            localadamfloppy.SaveFile(fs, localadamfloppy.dirsize, localadamddpordsk, localpartitiontable, currentlocalpartition);
                            fs.Close();
                            if (localadamddpordsk == 3)
                                GetLocalIMGFile(_localadamFile);
                            else
                                GetLocalAdamFiles(_localadamFile);
                        }
                    }
                }
            }
            else {
                System.Console.Beep();
                txtError.Text = "You must have an ADAM image loaded in either pane and a file selected to Rename.";
            }
        }

        /// <summary>
        /// Closes the window only after a Yes confirmation.
        /// </summary>
        private void btnQUIT_Click(object sender, RoutedEventArgs e)
        {
            txtError.Text = "";
            txtWARNING.Text = "";
            txtWARNING2.Text = "";

            if (MessageBox.Show(this, "Are you sure you want to leave ADAM Image Manager?", "Question", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Close();
            }
        }

        /// <summary>
        /// Runs Crunch on the active ADAM image after confirmation. Crunch returns a new FloppyDisk
        /// built from the image path, format and current volume offset. It replaces the pane's
        /// disk, is saved and reloaded.
        /// </summary>
        private void btnCRUNCH_Click(object sender, RoutedEventArgs e)
        {
            txtError.Text = "";
            txtWARNING.Text = "";
            txtWARNING2.Text = "";

            // Shows the image path in the status box before the confirmation prompt.
            if ((_selected == adamFiles) && (adamloaded == 1))
            {
                txtError.Text = _adamFile;
                if (MessageBox.Show(this, "This process will remove all deleted files from the selected image. Do you want to continue?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // The returned disk replaces the field before SaveFile, because the save reads
                    // dirsize from the new object.
                    adamfloppy = adamfloppy.Crunch(_adamFile, adamddpordsk, partitiontable[currentpartition]);

                    FileStream fs = System.IO.File.OpenWrite(_adamFile);
                    adamfloppy.SaveFile(fs, adamfloppy.dirsize, adamddpordsk, partitiontable, currentpartition);
                    fs.Close();
                    if (adamddpordsk == 3)
                        GetIMGFile(_adamFile);
                    else
                        GetAdamFiles(_adamFile);
                }
            } else if ((_selected == localFiles) && (localadamloaded == 1))
            {
                if (MessageBox.Show(this, "This process will remove all deleted files from the selected image. Do you want to continue?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    localadamfloppy = localadamfloppy.Crunch(_localadamFile, localadamddpordsk, localpartitiontable[currentlocalpartition]);

                    FileStream fs = System.IO.File.OpenWrite(_localadamFile);
                    localadamfloppy.SaveFile(fs, localadamfloppy.dirsize, localadamddpordsk, localpartitiontable, currentlocalpartition);
                    fs.Close();
                    if (localadamddpordsk == 3)
                        GetLocalIMGFile(_localadamFile);
                    else
                        GetLocalAdamFiles(_localadamFile);
                }
            }
            else
            {
                System.Console.Beep();
                txtError.Text = "You must have an ADAM image loaded in either pane and selected to Crunch.";
            }
        }

        /// <summary>
        /// Edits attribute bits, the four 16-bit size fields and the creation date of the selected
        /// entry in either image. Two-byte fields are read low byte first, dates are decoded from
        /// BCD, and the dialog shows both. On OK, the values are encoded the same way into the live
        /// entry, applied with ChangeAttributes and saved.
        /// </summary>
        private void btnATTRIBUTES_Click(object sender, RoutedEventArgs e)
        {
            DirectoryEntry entry = null;
            bool typeA = false, typeN = false, typeD = false, typeS = false, typeU = false, typeP = false, typeW = false, typeK = false;
            
            int value=0;
            int year=0, month=0, day=0;
            byte currentyear, currentmonth, currentday;
            int addr=0, len=0, locsused=0, inlastout=0;
            int location=0;


            txtError.Text = "";


            if ((_selected == adamFiles) && (adamFiles.SelectedItem!=null) && (adamloaded == 1))
            {
                location = 1;
                entry = adamfloppy.Directory.Entries.FirstOrDefault(x => x != null && x.Name == ((DirectoryEntry)(adamFiles.SelectedItem)).Name);
            } else if ((_selected == localFiles) && (localFiles.SelectedItem != null) && (localadamloaded == 1))
            {
                location = 2;
                entry = localadamfloppy.Directory.Entries.FirstOrDefault(x => x != null && x.Name == ((DirectoryEntry)(localFiles.SelectedItem)).Name);
            }

            if (location > 0)
            {
                if (entry != null)
                {
                    DirectoryAttributes attr = entry.DIR_ATTRIBUTES;
                    // Combines the low and high bytes, so for example {0x2C, 0x01} gives 0x2C +
                    // 1×256 = 300.
                    addr = entry.DIR_START_BLOCK[0] + entry.DIR_START_BLOCK[1] * 256;
                    len = entry.DIR_MAX_LENGTH[0] + entry.DIR_MAX_LENGTH[1] * 256;
                    locsused = entry.DIR_USED_LENGTH[0] + entry.DIR_USED_LENGTH[1] * 256;
                    inlastout = entry.DIR_LAST_COUNT[0] + entry.DIR_LAST_COUNT[1] * 256;
                    
                    // Decodes each BCD date byte as high nibble × 10 + low nibble, so 0x87 becomes
                    // 87.
                    int currentyear_ten = ( (entry.CREATION_DATE[0]) >> 4);
                    int currentyear_one = (entry.CREATION_DATE[0] & 0x0f);
                    currentyear = (byte)((currentyear_ten * 10) + currentyear_one);


                    int currentmonth_ten = ((entry.CREATION_DATE[1]) >> 4);
                    int currentmonth_one = (entry.CREATION_DATE[1] & 0x0f);
                    currentmonth = (byte)((currentmonth_ten * 10) + currentmonth_one);

                    int currentday_ten = ((entry.CREATION_DATE[2]) >> 4);
                    int currentday_one = (entry.CREATION_DATE[2] & 0x0f);
                    currentday = (byte)((currentday_ten * 10) + currentday_one);


                    // Each attribute flag is tested on its own, so several checkboxes can start
                    // out checked.
                    if ((attr & DirectoryAttributes.NotAFile) == DirectoryAttributes.NotAFile)
                        typeA = true;
                    if ((attr & DirectoryAttributes.ExecuteProtect) == DirectoryAttributes.ExecuteProtect)
                        typeN = true;
                    if ((attr & DirectoryAttributes.FileDeleted) == DirectoryAttributes.FileDeleted)
                        typeD = true;
                    if ((attr & DirectoryAttributes.SystemFile) == DirectoryAttributes.SystemFile)
                        typeS = true;
                    if ((attr & DirectoryAttributes.UserFile) == DirectoryAttributes.UserFile)
                        typeU = true;
                    if ((attr & DirectoryAttributes.ReadProtected) == DirectoryAttributes.ReadProtected)
                        typeP = true;
                    if ((attr & DirectoryAttributes.WriteProtected) == DirectoryAttributes.WriteProtected)
                        typeW = true;
                    if ((attr & DirectoryAttributes.PermanentlyProtected) == DirectoryAttributes.PermanentlyProtected)
                        typeK = true;

                    
                    AttributeChange dlg = new AttributeChange();
                    dlg.Caption = "Attribute for: " + entry.Name;
                    dlg.NotAFile = typeA;
                    dlg.ExecuteProtect = typeN;
                    dlg.FileDeleted = typeD;
                    dlg.SystemFile = typeS;
                    dlg.UserFile = typeU;
                    dlg.ReadProtected = typeP;
                    dlg.WriteProtected = typeW;
                    dlg.PermanentlyProtected = typeK;

                    dlg.SStartblock = addr.ToString();
                    dlg.SLength = len.ToString();
                    dlg.SUsed = locsused.ToString();
                    dlg.SInLast = inlastout.ToString();

                    dlg.SYear = currentyear.ToString();
                    dlg.SMonth = currentmonth.ToString();
                    dlg.SDay = currentday.ToString();

                    // A failed TryParse leaves its target at 0, so a field that cannot be parsed
                    // is written as 0.
                    if ((bool)dlg.ShowDialog())
                    {
                        // The new attribute byte is parsed from this window's txtWindowData box,
                        // not from the dialog.
                        int.TryParse(txtWindowData.Text, out value);
                        int.TryParse(dlg.Start, out addr);
                        int.TryParse(dlg.Length, out len);
                        int.TryParse(dlg.Used, out locsused);
                        int.TryParse(dlg.InLast, out inlastout);

                        int.TryParse(dlg.Year, out year);
                        int.TryParse(dlg.Month, out month);
                        int.TryParse(dlg.Day, out day);

                        entry.DIR_ATTRIBUTES = (DirectoryAttributes)((byte)value);


                        // Splits each value back into low and high bytes. For example, 300 gives
                        // 0x2C and 0x01. Bits above 16 are dropped.
                        byte lowbyte = (byte)(addr & 0x00ff);
                        byte highbyte = (byte)((addr & 0xff00) >> 8);

                        entry.DIR_START_BLOCK[0] = lowbyte;
                        entry.DIR_START_BLOCK[1] = highbyte;

                        lowbyte = (byte)(len & 0x00ff);
                        highbyte = (byte)((len & 0xff00) >> 8);

                        entry.DIR_MAX_LENGTH[0] = lowbyte;
                        entry.DIR_MAX_LENGTH[1] = highbyte;


                        lowbyte = (byte)(locsused & 0x00ff);
                        highbyte = (byte)((locsused & 0xff00) >> 8);

                        entry.DIR_USED_LENGTH[0] = lowbyte;
                        entry.DIR_USED_LENGTH[1] = highbyte;


                        lowbyte = (byte)(inlastout & 0x00ff);
                        highbyte = (byte)((inlastout & 0xff00) >> 8);

                        entry.DIR_LAST_COUNT[0] = lowbyte;
                        entry.DIR_LAST_COUNT[1] = highbyte;



                        // Division binds tighter than the shift, so 87 becomes (8 << 4) | 7 =
                        // 0x87.
                        int year_ten = year / 10 << 4;
                        int year_one = year % 10;
                        byte yr = (byte)(year_ten | year_one);

                        int month_ten = month / 10 << 4;
                        int month_one = month % 10;
                        byte mo = (byte)(month_ten | month_one);

                        int day_ten = day / 10 << 4;
                        int day_one = day % 10;
                        byte da = (byte)(day_ten | day_one);

                        entry.CREATION_DATE[0] = yr;
                        entry.CREATION_DATE[1] = mo;
                        entry.CREATION_DATE[2] = da;



                        FileStream fs;
                        if (location == 1)
                        {
                            // ChangeAttributes is applied before the save. The image is then
                            // written and reloaded by its format.
                            adamfloppy.ChangeAttributes(entry);
                            fs = System.IO.File.OpenWrite(_adamFile);
                            adamfloppy.SaveFile(fs, adamfloppy.dirsize, adamddpordsk, partitiontable, currentpartition);
                            fs.Close();
                            if (adamddpordsk == 3)
                                GetIMGFile(_adamFile);
                            else
                                GetAdamFiles(_adamFile);
                        }
                        else
                        {
                            localadamfloppy.ChangeAttributes(entry);
                            fs = System.IO.File.OpenWrite(_localadamFile);
                            localadamfloppy.SaveFile(fs, localadamfloppy.dirsize, localadamddpordsk, localpartitiontable, currentlocalpartition);
                            fs.Close();
                            if (localadamddpordsk == 3)
                                GetLocalIMGFile(_localadamFile);
                            else
                                GetLocalAdamFiles(_localadamFile);
                        }
                    }
                }
            } else  {
                System.Console.Beep();
                txtError.Text = "Select ADAM image in left or right pane and select file in image.";
            }
        }

        /// <summary>
        /// Shows the About dialog with text from textfile.txt in the current working directory.
        /// </summary>
        private void btnABOUT_Click(object sender, RoutedEventArgs e)
        {
            txtError.Text = "";
            txtWARNING.Text = "";
            txtWARNING2.Text = "";

            string message = System.IO.File.ReadAllText("./textfile.txt");
            About dlg = new About();
            dlg.Message = message;

            dlg.ShowDialog();
        }

        /// <summary>
        /// Advances the left pane to the next IMG volume and wraps to 0 after the last one. For
        /// example, with 3 volumes, 2 goes to 0. It then reloads that volume.
        /// </summary>
        private void btnNEXTVOL_Click(object sender, RoutedEventArgs e)
        {
            txtWARNING.Text = "";
            txtWARNING2.Text = "";
            txtError.Text = "";

            currentpartition++;

            // Only the first numpartitions slots of the table are visited.
            if (currentpartition > (numpartitions - 1))
                currentpartition = 0;
            txtVOLUMENUM.Text = currentpartition.ToString();
            GetIMGFile(_adamFile);
        }

        private void btnPREVVOL_Click(object sender, RoutedEventArgs e)
        {
            txtWARNING.Text = "";
            txtWARNING2.Text = "";
            txtError.Text = "";

            // Steps back one volume and wraps from 0 to the last. For example, with 3 volumes, 0
            // goes to 2.
            currentpartition--;
            if (currentpartition < 0)
                currentpartition = (numpartitions - 1);
            txtVOLUMENUM.Text = currentpartition.ToString();
            GetIMGFile(_adamFile);
        }

        /// <summary>
        /// Right-pane version of next-volume. It wraps past the last local volume and reloads
        /// through GetLocalIMGFile.
        /// </summary>
        private void btnLocalNEXTVOL_Click(object sender, RoutedEventArgs e)
        {
            txtWARNING.Text = "";
            txtWARNING2.Text = "";
            txtError.Text = "";

            currentlocalpartition++;

            if (currentlocalpartition > (numlocalpartitions - 1))
                currentlocalpartition = 0;
            txtLocalVOLUMENUM.Text = currentlocalpartition.ToString();
            GetLocalIMGFile(_localadamFile);
        }

        /// <summary>
        /// Right-pane version of previous-volume, wrapping from 0 to numlocalpartitions − 1.
        /// </summary>
        private void btnLocalPREVVOL_Click(object sender, RoutedEventArgs e)
        {
            txtWARNING.Text = "";
            txtWARNING2.Text = "";
            txtError.Text = "";

            currentlocalpartition--;
            if (currentlocalpartition < 0)
                currentlocalpartition = (numlocalpartitions - 1);
            txtLocalVOLUMENUM.Text = currentlocalpartition.ToString();
            GetLocalIMGFile(_localadamFile);
        }

        /// <summary>
        /// Edits the directory header of the active image: volume name, size, delete protection,
        /// directory size and creation date. The header object belongs to the live FloppyDisk, so
        /// changes go straight to it before the save.
        /// </summary>
        private void btnVOLUMEEDIT_Click(object sender, RoutedEventArgs e)
        {
            DirectoryHeader dh = null;
            int location = 0;
            txtError.Text = "";


            // Needs a selected row as well as a loaded ADAM image in that pane.
            if ((_selected == adamFiles) && (adamFiles.SelectedItem!=null) && (adamloaded == 1))
            {
                location = 1;
                dh = adamfloppy.Directory.Header;
            } else if ((_selected == localFiles) && (localFiles.SelectedItem != null) && (localadamloaded == 1))
            {
                location = 2;
                dh = localadamfloppy.Directory.Header;
            }

            if (location > 0)
            {
                //VOLUMEDATE
                int currentyear_ten = ((dh.CREATION_DATE[0]) >> 4);
                // Decodes the header date from BCD in the same way as the entry dates.
                int currentyear_one = (dh.CREATION_DATE[0] & 0x0f);
                byte currentyear = (byte)((currentyear_ten * 10) + currentyear_one);

                int currentmonth_ten = ((dh.CREATION_DATE[1]) >> 4);
                int currentmonth_one = (dh.CREATION_DATE[1] & 0x0f);
                byte currentmonth = (byte)((currentmonth_ten * 10) + currentmonth_one);

                int currentday_ten = ((dh.CREATION_DATE[2]) >> 4);
                int currentday_one = (dh.CREATION_DATE[2] & 0x0f);
                byte currentday = (byte)((currentday_ten * 10) + currentday_one);

                // Size


                Int32 volumesize = BitConverter.ToInt32(dh.VOL_SIZE, 0);

                //VOLUMEPROT flags

                byte currentdirsize = dh.DIR_SIZE;
                // The top bit of DIR_SIZE is the delete-protect flag shown in the dialog.
                byte currentgarprot = (byte)(currentdirsize & 0x80);
                Boolean currentdelprot;

                if (currentgarprot == 0x80)
                    currentdelprot = true;
                else
                    currentdelprot = false;

                // The low four bits minus 1 give the combo index. For example, DIR_SIZE 0x82 gives
                // protection on and index 1.
                currentdirsize = (byte)((currentdirsize & 0x0f) - 1);


                VolumeEdit dlg = new VolumeEdit();

                dlg.VolumeName = dh.Name;
                dlg.VolumeSize = volumesize.ToString();
                dlg.Warning = "";

                dlg.SYear = currentyear.ToString();
                dlg.SMonth = currentmonth.ToString();
                dlg.SDay = currentday.ToString();

                dlg.DeleteProtect = currentdelprot;

                dlg.DirectorySize = currentdirsize;

                if ((bool)dlg.ShowDialog())
                {
                    string newvolumename = dlg.txtVOLUMENAME.Text;

                    int newvolumesize;
                    int year = 0;
                    int month = 0;
                    int day = 0;
                    int.TryParse(dlg.RVolumeSize, out newvolumesize);
                    int.TryParse(dlg.RYear, out year);
                    int.TryParse(dlg.RMonth, out month);
                    int.TryParse(dlg.RDay, out day);
                    // The combo index plus 1 becomes the new dirsize, then is OR-ed with 0x80 when
                    // protection is checked.
                    currentdirsize = (byte)(dlg.comboBox.SelectedIndex + 1);
                    if (dlg.chkDELETEPROTECT.IsChecked == true)
                        currentgarprot = 0x80;
                    else
                        currentgarprot = 0x00;

                    // reset Volume Name
                    byte[] namebytes = Encoding.ASCII.GetBytes(newvolumename + (char)3);
                    // Writes the new name and a char 3 terminator byte by byte over VOL_NAME.
                    // Bytes after the terminator are left unchanged.
                    for (int i = 0; i < namebytes.Length; i++)
                    {
                        dh.VOL_NAME[i] = namebytes[i];
                    }

                    //Set Volume Size
                    dh.VOL_SIZE[0] = BitConverter.GetBytes(newvolumesize)[0];
                    // Writes the four bytes of the new size in BitConverter order, the same order
                    // used to read VOL_SIZE.
                    dh.VOL_SIZE[1] = BitConverter.GetBytes(newvolumesize)[1];
                    dh.VOL_SIZE[2] = BitConverter.GetBytes(newvolumesize)[2];
                    dh.VOL_SIZE[3] = BitConverter.GetBytes(newvolumesize)[3];

                    //Prot and dirsize
                    dh.DIR_SIZE = (byte)(currentdirsize | currentgarprot);


                    // Encodes year, month and day back to BCD. For example, 12 becomes 0x12.
                    int year_ten = year / 10 << 4;
                    int year_one = year % 10;
                    byte yr = (byte)(year_ten | year_one);

                    int month_ten = month / 10 << 4;
                    int month_one = month % 10;
                    byte mo = (byte)(month_ten | month_one);

                    int day_ten = day / 10 << 4;
                    int day_one = day % 10;
                    byte da = (byte)(day_ten | day_one);

                    dh.CREATION_DATE[0] = yr;
                    dh.CREATION_DATE[1] = mo;
                    dh.CREATION_DATE[2] = da;


                    FileStream fs;
                    // Saves to the pane the header belongs to and reloads that pane by its format.
                    if (location == 1)
                    {
                        fs = System.IO.File.OpenWrite(_adamFile);
                        adamfloppy.SaveFile(fs, adamfloppy.dirsize, adamddpordsk, partitiontable, currentpartition);
                        fs.Close();
                        if (adamddpordsk == 3)
                            GetIMGFile(_adamFile);
                        else
                            GetAdamFiles(_adamFile);
                    }
                    else
                    {
                        fs = System.IO.File.OpenWrite(_localadamFile);
                        localadamfloppy.SaveFile(fs, localadamfloppy.dirsize, localadamddpordsk, localpartitiontable, currentlocalpartition);
                        fs.Close();
                        if (localadamddpordsk == 3)
                            GetLocalIMGFile(_localadamFile);
                        else
                            GetLocalAdamFiles(_localadamFile);
                    }
                }
            } else
            {
                System.Console.Beep();
                txtError.Text = "Load an ADAM image in left or right pane and click to select the pane.";
            }
        }

        /// <summary>
        /// This radio button sets copyk to true for later copies to the PC.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            copyk = true;
        }

        /// <summary>
        /// This radio button sets copyk to false.
        /// </summary>
        private void RadioButton_Checked_1(object sender, RoutedEventArgs e)
        {
            copyk = false;
        }

        /// <summary>
        /// Copies a range of 1024-byte blocks. There are three cases, checked in order: from the
        /// left ADAM image to a new file in the PC folder, from the left ADAM image into the right
        /// image at a target block, and from the left CP/M image to the PC. Each case checks that
        /// start and start + number fit the source's block count.
        /// </summary>
        private void btnBLOCKCOPY_Click(object sender, RoutedEventArgs e)
        {
            string sourcename = "";
            string targetname = "";
            int start = 0;
            int number = 0;
            int targetstart = 0;
            int maxrange = 0;
            string filename = "";

            // Checked first, so when pcloaded is set the copy goes to the PC even if the right
            // pane also holds an image.
            if ((_selected == adamFiles) && (adamloaded == 1) && (pcloaded == 1))
            {
                if (adamddpordsk == DDP)
                    sourcename = "ADAM DDP";
                else if (adamddpordsk == DSK)
                    sourcename = "ADAM DSK";
                else
                    sourcename = "ADAM IDE";

                // maxrange is the last valid block index. The messages show it as the image's
                // block count.
                maxrange = ((adamfloppy.data.Length / 1024)) - 1;
                BlockCopy dlg = new BlockCopy();
                dlg.SSourceName = sourcename;
                dlg.STargetName = "PC";
                dlg.STargetStart = System.Windows.Visibility.Hidden;

                if ((bool)dlg.ShowDialog())
                {
                    if (!int.TryParse(dlg.Start, out start))
                        return;
                    if (!int.TryParse(dlg.Number, out number))
                        return;

                    if (start < 0)
                    {
                        System.Console.Beep();
                        txtError.Text = "ERROR: Out of range. Start must be greater than 0.";
                        return;
                    }
                    // Block count is data length divided by 1024. For example, 163840 bytes give
                    // 160 blocks, start 150 with number 10 fits, and number 11 does not.
                    if (start >= (adamfloppy.data.Length / 1024))
                    {
                        System.Console.Beep();
                        txtError.Text = "ERROR: Out of range. Image has " + maxrange.ToString() + " blocks.";
                        return;
                    }
                    if ((start + number) > (adamfloppy.data.Length / 1024))
                    {
                        System.Console.Beep();
                        txtError.Text = "ERROR: Out of range. Image has " + maxrange.ToString() + " blocks.";
                        return;
                    }


                    // The name combines month, day, year and the current tick count, so repeated
                    // copies get different names.
                    filename = "blockcopy" + DateTime.Now.Month.ToString() + DateTime.Now.Day.ToString() + DateTime.Now.Year.ToString() + DateTime.Now.Ticks.ToString() + ".img";
                    var stream = System.IO.File.OpenWrite(System.IO.Path.Combine(txtLOCALFILES.Text, filename));
                    // BlockCopy writes the range from the current volume's offset into the stream.
                    // The target-format and target-start arguments are 0 here.
                    adamfloppy.BlockCopy(stream, adamddpordsk, 0, start, number, 0, partitiontable[currentpartition]);
                    stream.Flush(true);
                    stream.Close();
                    LoadFiles();
                    txtError.Text = "Copied " + number.ToString() + " blocks to PC: " + filename;
                }
            } else if ((_selected == adamFiles) && (adamloaded == 1) && (localadamloaded == 1))
            {
                // Image-to-image: the source range is read into a buffer and then placed in the
                // target's data by the target's format.
                int x = 0;
                maxrange = ((adamfloppy.data.Length / 1024)) - 1;
                int localmaxrange = ((localadamfloppy.data.Length / 1024)) - 1;
                if (adamddpordsk == DDP)
                    sourcename = "ADAM DDP";
                else if (adamddpordsk == DSK)
                    sourcename = "ADAM DSK";
                else
                    sourcename = "ADAM IDE";
                if (localadamddpordsk == DDP)
                    targetname = "ADAM DDP";
                else if (localadamddpordsk == DSK)
                    targetname = "ADAM DSK";
                else
                    targetname = "ADAM IDE";
                BlockCopy dlg = new BlockCopy();
                dlg.SSourceName = sourcename;
                dlg.STargetName = targetname;
                dlg.STargetStart = System.Windows.Visibility.Visible;

                if ((bool)dlg.ShowDialog())
                {
                    if (!int.TryParse(dlg.Start, out start))
                        return;
                    if (!int.TryParse(dlg.Number, out number))
                        return;
                    if (!int.TryParse(dlg.TargetStart, out targetstart))
                        return;

                    if (start < 0)
                    {
                        System.Console.Beep();
                        txtError.Text = "ERROR: Out of range. Start must be 0 or greater.";
                        return;
                    }
                    if (start >= (adamfloppy.data.Length / 1024))
                    {
                        System.Console.Beep();
                        txtError.Text = "ERROR: Out of range. Image has " + maxrange.ToString() + " blocks.";
                        return;
                    }
                    if ((start + number) > (adamfloppy.data.Length / 1024))
                    {
                        System.Console.Beep();
                        txtError.Text = "ERROR: Out of range. Image has " + maxrange.ToString() + " blocks.";
                        return;
                    }
                    if (targetstart < 0)
                    {
                        System.Console.Beep();
                        txtError.Text = "ERROR: Out of range. Target start must be 0 or greater.";
                        return;
                    }
                    if ((targetstart + number) > (localadamfloppy.data.Length / 1024))
                    {
                        System.Console.Beep();
                        txtError.Text = "ERROR: Out of range. Target image has " + localmaxrange.ToString() + " blocks.";
                        return;
                    }
                    // With a null stream, BlockCopy returns the bytes instead of writing them out.
                    byte[] bytes = adamfloppy.BlockCopy(null, adamddpordsk, localadamddpordsk, start, number, targetstart, partitiontable[currentpartition]);

                    if (localadamddpordsk == DDP)
                    {
                        // DDP target: the blocks are placed in sequence at targetstart × 1024. For
                        // example, targetstart 5 gives byte offset 5120.
                        Array.ConstrainedCopy(bytes, 0, localadamfloppy.data, (targetstart * 1024), (number * 1024));
                    }
                    else if (localadamddpordsk == 3)
                        Array.ConstrainedCopy(bytes, 0, localadamfloppy.data, localpartitiontable[currentlocalpartition] - 1024 + ((targetstart) * 1024), (number * 1024));
                    
                    else if (localadamddpordsk == DSK)
                    {
                        // DSK target: each 1024-byte source block is split into two 512-byte
                        // halves.
                        x = 0;
    
                        int target;
                        for (int i = targetstart; i < targetstart + number; i++)
                        {
                            // The first half goes to i × 1024.
                            Array.ConstrainedCopy(bytes, x, localadamfloppy.data, i * 1024, 512);
                            x = x + 512;

                            // The second half goes to the address that GetBlockAddr returns for
                            // block i with argument 2.
                            target = localadamfloppy.GetBlockAddr(i, 2);

                            Array.ConstrainedCopy(bytes, x, localadamfloppy.data, target, 512);
                            x = x + 512;
                        }
                    }
                    // Writes the whole target data array straight to the file, without SaveFile,
                    // and then reloads the right pane.
                    FileStream fs = System.IO.File.OpenWrite(_localadamFile);
                    fs.Write(localadamfloppy.data, 0, localadamfloppy.data.Length);
                    fs.Flush();
                    fs.Close();

                    // DDP and DSK reload through the full loader. IMG reloads only the current
                    // volume.
                    if (localadamddpordsk < 3)
                        GetLocalAdamFiles(_localadamFile);
                    else
                        GetLocalIMGFile(_localadamFile);
                    txtError.Text = "Copied " + number.ToString() + " blocks";
                }
            }
            else if ((_selected == adamFiles) && (adamcpmloaded == 1) && (pcloaded == 1)) {
                
                // CP/M-to-PC case: the range is checked against the CP/M image's data length, and
                // CPM.BlockCopy writes it to a new file.
                maxrange = ((adamCPM.data.Length / 1024)) - 1;
                BlockCopy dlg = new BlockCopy();
                dlg.SSourceName = "CP/M DSK";
                dlg.STargetName = "PC";
                dlg.STargetStart = System.Windows.Visibility.Hidden;

                if ((bool)dlg.ShowDialog())
                {
                    if (!int.TryParse(dlg.Start, out start))
                        return;
                    if (!int.TryParse(dlg.Number, out number))
                        return;

                    if (start < 0)
                    {
                        System.Console.Beep();
                        txtError.Text = "ERROR: Out of range. Start must be greater than 0.";
                        return;
                    }
                    if (start >= (adamCPM.data.Length / 1024))
                    {
                        System.Console.Beep();
                        txtError.Text = "ERROR: Out of range. CP/M image has " + maxrange.ToString() + " blocks.";
                        return;
                    }
                    if ((start + number) > (adamCPM.data.Length / 1024))
                    {
                        System.Console.Beep();
                        txtError.Text = "ERROR: Out of range. CP/M image has " + maxrange.ToString() + " blocks.";
                        return;
                    }

                    filename = "cpmblockcopy" + DateTime.Now.Month.ToString() + DateTime.Now.Day.ToString() + DateTime.Now.Year.ToString() + DateTime.Now.Ticks.ToString() + ".img";
                    var stream = System.IO.File.OpenWrite(System.IO.Path.Combine(txtLOCALFILES.Text, filename));
                    // Writes the blocks from start for the given count into the stream.
                    adamCPM.BlockCopy(stream, start, number);
                    stream.Flush(true);
                    stream.Close();
                    LoadFiles();
                    System.Media.SystemSounds.Beep.Play();
                    txtError.Text = "Copied " + number.ToString() + " blocks to PC: " + filename;
                }
            }
            else
            {
                System.Console.Beep();
                txtError.Text = "Load a source ADAM image in the left pane and a target in the right pane.";
            }
        }

        /// <summary>
        /// Row model for the folder listing. Length is empty for folders, and that empty value is
        /// how double-click and delete tell folders from files.
        /// </summary>
        internal class Info
        {
            public string Name { get; set; }
            public string Length { get; set; }
            public string Date { get; set; }

            public Info(FileInfo fi)
            {
                Name = fi.Name;
                // Right-aligns the size in 11 characters with group separators from the current
                // culture. For example, 1234567 gives "  1,234,567".
                Length = string.Format("{0,11:N0}", fi.Length);
                // The last-write time is shown in a fixed year-first format.
                Date = fi.LastWriteTime.ToString("yyyy/MM/dd HH:mm:ss");
            }

            public Info(DirectoryInfo di)
            {
                Name = di.Name;
                // Folders get empty Length and Date strings. These mark the row as a folder.
                Length = "";
                Date = "";
            }

            /// <summary>
            /// File rows show size, date and name in fixed-width columns. Folder rows show only the
            /// name.
            /// </summary>
            public override string ToString()
            {
                if (Length != string.Empty)
                    return string.Format("{0,11} {1,18} {2}", Length, Date, Name);
                return Name;
            }
        }
    }
}
