using System.Windows;

namespace VNExtConnector
{
	/// <summary>
	///	Lógica de interacción para App.xaml
	/// </summary>
	public partial class App : Application
	{
		void App_OnStartup(object sender, StartupEventArgs e)
		{
            // The whole export runs at startup, then the app exits with code 1.
            ESA esaExport = new ESA();
            esaExport.QueryAndTransfer();
			Shutdown(1);
		}

        void Application_Exit(object sender, ExitEventArgs e)
        {
        }
    }
}
