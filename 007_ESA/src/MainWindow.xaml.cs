using System.Windows;
using System.Windows.Controls;

namespace VNExtConnector
{
	/// <summary>
	///	Lógica de interacción para MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			// Only loads the XAML layout; the export runs from App startup.
			this.InitializeComponent();
		}
	}
}
