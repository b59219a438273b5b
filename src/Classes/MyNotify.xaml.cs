/*
 * A small topmost notice in the bottom-right corner of the screen, above any notices already shown.
 * It closes itself after the timeout, or with IsLock stays until it is clicked; a click always
 * closes it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Zaldevik.Classes
{
	public partial class MyNotify : Window
	{
		public enum TypeViewBox { robot, purchase, income }

		public static void Show(string title, string text, TypeViewBox typeViewBox, TimeSpan timeout, bool IsLock)
		{
			MyNotify notify = new MyNotify();
			notify.TitleTextBlock.Text = title;
			notify.TextTextBlock.Text = text;
			notify.IconContentControl.Content = notify.FindResource(typeViewBox.ToString());
			notify.Show();

			if (!IsLock)
			{
				DispatcherTimer timer = new DispatcherTimer { Interval = timeout };
				timer.Tick += (sender, e) => { timer.Stop(); if (notify.IsVisible) notify.Close(); };
				timer.Start();
			}
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			Rect area = SystemParameters.WorkArea;
			double bottom = Application.Current.Windows.OfType<MyNotify>().Where(x => x != this && x.IsLoaded).Select(x => x.Top).DefaultIfEmpty(area.Bottom).Min();
			Left = area.Right - ActualWidth - 10;
			Top = bottom - ActualHeight - 10;
		}

		private void Window_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => Close();
	}
}
