/*
 * A WPF dialog for volume settings. Callers fill in its name, size, warning, date, delete-protect
 * and directory-size controls through write-only setters, show the dialog, and then read the size
 * and date back as text through the R-prefixed getters. The OK and Cancel handlers set
 * DialogResult to true or false before closing, which tells the caller which button ended the
 * dialog.
 */
using System.Windows;

namespace ADAMIM;

/// <summary>
/// Interaction logic for VolumeEdit.xaml
/// </summary>
public partial class VolumeEdit : Window
{
    public VolumeEdit()
    {
        InitializeComponent();
    }

    // properties
    public string RVolumeSize => txtVOLUMESIZE.Text;
    /// <summary>
    /// Year, month and day come back exactly as typed, with no parsing here.
    /// </summary>
    public string RYear => txtDATEYEAR.Text;
    public string RMonth => txtDATEMONTH.Text;
    public string RDay => txtDATEDAY.Text;

    public string VolumeName
    {
        set { txtVOLUMENAME.Text = value; }
    }

    public string VolumeSize
    {
        set { txtVOLUMESIZE.Text = value; }
    }

    public string Warning
    {
        set { txtWARNING.Text = value; }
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

    public bool DeleteProtect
    {
        set { chkDELETEPROTECT.IsChecked = value; }
    }

    public byte DirectorySize
    {
        set { comboBox.SelectedIndex = value; }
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
        this.DialogResult = true;
        this.Close();
    }
}
