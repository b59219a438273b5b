/*
 * A small modal message window with either an OK button or Yes and No buttons; Answer holds the
 * button pressed. Closing it otherwise answers OK for an OK dialog and NO for a Yes/No one.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Zaldevik
{
	public partial class MyDialogWindow : Window
	{
		public enum TypeMyDialog { OK, YESNO }
		public enum TypeAnswerMyDialog { OK, YES, NO }

		public TypeAnswerMyDialog Answer;

		public MyDialogWindow(string text, TypeMyDialog type)
		{
			InitializeComponent();
			TextTextBlock.Text = text;
			bool isOk = type == TypeMyDialog.OK;
			Answer = isOk ? TypeAnswerMyDialog.OK : TypeAnswerMyDialog.NO;
			OkButton.Visibility = isOk ? Visibility.Visible : Visibility.Collapsed;
			YesButton.Visibility = NoButton.Visibility = isOk ? Visibility.Collapsed : Visibility.Visible;
		}

		private void AnswerButton_Click(object sender, RoutedEventArgs e)
		{
			Answer = (TypeAnswerMyDialog)Enum.Parse(typeof(TypeAnswerMyDialog), (sender as Button).CommandParameter as string);
			Close();
		}
	}
}
