/*
 * Starts the app by constructing MainWindow. On exit it stops the purchase page's bot from
 * receiving when that page and its bot exist and the bot is receiving.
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
			if (Zaldevik.MainWindow.purchasePage != null && Zaldevik.MainWindow.purchasePage.bot != null && Zaldevik.MainWindow.purchasePage.bot.BotClient.IsReceiving) Zaldevik.MainWindow.purchasePage.bot.BotClient.StopReceiving();
		}
	}
}
