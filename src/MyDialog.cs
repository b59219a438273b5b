/*
 * Shows MyDialogWindow modally on the UI thread (callers such as DB may run on the bot's threads)
 * and returns the answer. The main window becomes the owner while it is visible.
 */
using System.Windows;

namespace Zaldevik
{
	public static class MyDialog
	{
		public static MyDialogWindow.TypeAnswerMyDialog Show(string text, MyDialogWindow.TypeMyDialog type)
		{
			return Application.Current.Dispatcher.Invoke(() =>
			{
				MyDialogWindow dialog = new MyDialogWindow(text, type);
				Window main = Application.Current.MainWindow;
				if (main != null && main != dialog && main.IsVisible) dialog.Owner = main;
				dialog.ShowDialog();
				return dialog.Answer;
			});
		}
	}
}
