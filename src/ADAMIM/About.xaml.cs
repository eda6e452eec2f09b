using System.Windows;
using System.Windows.Controls;

namespace ADAMIM;

/// <summary>
/// Interaction logic for About.xaml
/// </summary>
public partial class About :Window
{
    string abouttext;

    public About()
	{
		InitializeComponent();
    }

    /// <summary>
    /// used to set the about text
    /// </summary>
    public string Message
    {
        // Write-only; the message is held only by txtABOUT, so nothing can read it back through
        // this property.
        set { txtABOUT.Text = value; }
    }

    // OK Button click event
    private void btnOK_Click(object sender, RoutedEventArgs e)
	{
		this.DialogResult = true;
		this.Close();
	}
}
