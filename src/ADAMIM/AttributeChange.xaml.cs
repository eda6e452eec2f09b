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
        int cpmattr = 0;

        if (chkNOTAFILE.IsChecked == true)
        {
            cpmattr += 1;
        }

        if (chkEXECPROTECT.IsChecked == true)
        {
            cpmattr += 2;
        }

        if (chkFILEDELETED.IsChecked == true)
        {
            cpmattr += 4;
        }

        if (chkSYSTEMFILE.IsChecked == true)
        {
            cpmattr += 8;
        }

        if (chkUSERFILE.IsChecked == true)
        {
            cpmattr += 16;
        }

        if (chkREADPROTECTED.IsChecked == true)
        {
            cpmattr += 32;
        }

        if (chkWRITEPROTECTED.IsChecked == true)
        {
            cpmattr += 64;
        }

        if (chkPERMPROTECTED.IsChecked == true)
        {
            cpmattr += 128;
        }

        ((MainWindow)Application.Current.MainWindow).txtWindowData.Text = cpmattr.ToString();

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
        txtDATEYEAR.Text = (DateTime.Today.Year - 2000).ToString();
        txtDATEMONTH.Text = DateTime.Today.Month.ToString();
        txtDATEDAY.Text = DateTime.Today.Day.ToString();
    }
    
}
