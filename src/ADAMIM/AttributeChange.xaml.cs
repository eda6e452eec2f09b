/*
 * Dialog for viewing and editing one directory entry's fields and attribute flags. The caller
 * fills it in through the write-only S-prefixed, Caption and flag properties. It reads the edited
 * values back as raw, unparsed text through the getters. On OK, the checked boxes are combined
 * into a DirectoryAttributes value, whose byte value is written as decimal text into the main
 * window's txtWindowData box. DialogResult is set for the caller to test. Cancel leaves that box
 * untouched.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ADAMIM;

/// <summary>
/// Interaction logic for AttributeChange.xaml
/// </summary>
public partial class AttributeChange : Window
{
	public AttributeChange()
    {
        InitializeComponent();
    }

    // properties
    public string Start => txtSTARTBLOCK.Text;
    public string Length => txtLENGTH.Text;
    public string Used => txtUSED.Text;
    public string InLast => txtINLAST.Text;
    public string Year => txtDATEYEAR.Text;
    public string Month => txtDATEMONTH.Text;
    public string Day => txtDATEDAY.Text;
    

    /// <summary>
    /// Setters are write-only and only prefill the boxes, so edits reach the caller through the
    /// getters, not through these properties.
    /// </summary>
    public string SStartblock
    {
        set { txtSTARTBLOCK.Text = value;}
    }

    public string SLength
    {
        set { txtLENGTH.Text = value; }
    }

    public string SUsed
    {
        set { txtUSED.Text = value; }
    }

    public string SInLast
    {
        set { txtINLAST.Text = value; }
    }

    public string SYear
    {
        set { txtDATEYEAR.Text = value; }
    }

    public string SMonth
    {
        set { txtDATEMONTH.Text = value; }
    }

    public string SDay
    {
        set { txtDATEDAY.Text = value; }
    }

    public string Caption
    {
        set { lblCaption.Text = value; }
    }

    public bool NotAFile
    {
        set { chkNOTAFILE.IsChecked = value; }
    }

    public bool ExecuteProtect
    {
        set { chkEXECPROTECT.IsChecked = value; }
    }

    public bool FileDeleted
    {
        set { chkFILEDELETED.IsChecked = value; }
    }

    public bool SystemFile
    {
        set { chkSYSTEMFILE.IsChecked = value; }
    }

    public bool UserFile
    {
        set { chkUSERFILE.IsChecked = value; }
    }

    public bool ReadProtected
    {
        set { chkREADPROTECTED.IsChecked = value; }
    }

    public bool WriteProtected
    {
        set { chkWRITEPROTECTED.IsChecked = value; }
    }

    public bool PermanentlyProtected
    {
        set { chkPERMPROTECTED.IsChecked = value; }
    }

    // Cancel button click event
    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
        this.DialogResult = false;
        this.Close();
    }

    // OK button click event
    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
        // Starts with no flags set, so a checkbox left unchecked contributes nothing rather than
        // keeping a previous value.
        DirectoryAttributes attributes = 0;

        // IsChecked is a nullable bool, so comparing with true treats an indeterminate box the
        // same as an unchecked one.
        if (chkNOTAFILE.IsChecked == true)
        {
            attributes |= DirectoryAttributes.NotAFile;
        }

        if (chkEXECPROTECT.IsChecked == true)
        {
            attributes |= DirectoryAttributes.ExecuteProtect;
        }

        if (chkFILEDELETED.IsChecked == true)
        {
            attributes |= DirectoryAttributes.FileDeleted;
        }

        if (chkSYSTEMFILE.IsChecked == true)
        {
            attributes |= DirectoryAttributes.SystemFile;
        }

        if (chkUSERFILE.IsChecked == true)
        {
            attributes |= DirectoryAttributes.UserFile;
        }

        if (chkREADPROTECTED.IsChecked == true)
        {
            attributes |= DirectoryAttributes.ReadProtected;
        }

        if (chkWRITEPROTECTED.IsChecked == true)
        {
            attributes |= DirectoryAttributes.WriteProtected;
        }

        if (chkPERMPROTECTED.IsChecked == true)
        {
            attributes |= DirectoryAttributes.PermanentlyProtected;
        }

        ((MainWindow)Application.Current.MainWindow).txtWindowData.Text = ((byte)attributes).ToString();

        // Closing only after the main window's text box holds the new flags lets the caller read
        // that box as soon as ShowDialog returns true.
        this.DialogResult = true;
        this.Close();
    }

    /// <summary>
    /// Event to set the date fields to the current date.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void btnSETTODAY_Click(object sender, RoutedEventArgs e)
    {
        // The year is stored as years since 2000, while month and day are written without padding,
        // so May is "5" rather than "05".
        txtDATEYEAR.Text = (DateTime.Today.Year - 2000).ToString();
        txtDATEMONTH.Text = DateTime.Today.Month.ToString();
        txtDATEDAY.Text = DateTime.Today.Day.ToString();
    }
    
}
