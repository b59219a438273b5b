/*
 * Starts the app by constructing MainWindow. On exit it stops the Telegram bot through TBC.
 */
using Zaldevik.Pages;
using System.Windows;

namespace Zaldevik
{
	/// <summary>
	/// Логика взаимодействия для App.xaml
	/// </summary>
	public partial class App : Application
	{
		protected override void OnStartup(StartupEventArgs e)
		{
			MainWindow main = new MainWindow();
		}
		protected override void OnExit(ExitEventArgs e)
		{
			Classes.TBC.SetStateOfTelegramBot(false);
		}
	}
}
