/*
 * Plain record for one purchase. Date and time are kept as separate integer fields, and count,
 * volume and weight are optional. Its only computed members look up the payer through
 * return_whopaid.
 */
using Servises.Classes;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace Zaldevik.Classes
{
	public class PurchaseClass : INotifyPropertyChanged
	{
		#region Свойства
		public long id { get; set; }
		public long whopaid { get; set; }
		public string category { get; set; }
		public string device { get; set; }
		public string name { get; set; }
		public double? count { get; set; }
		public double? volume { get; set; }
		public double? weight { get; set; }
		public double cost { get; set; }
		public string note { get; set; }
		public int day { get; set; }
		public int month { get; set; }
		public int year { get; set; }
		public int hour { get; set; }
		public int minute { get; set; }
		public string enteringpoint { get; set; }
		public string alhoIdentifier { get; set; }

		public Color? Color 
		{ 
			get
			{
				// With no configured users the colour is null even for whopaid -1, because the
				// lookup is never reached.
				if(MySettings.Settings.Users != null && MySettings.Settings.Users.Count > 0)
                {
					User person = DispatcherControls.return_whopaid(whopaid);
					if (person != null) return person.Color;
				}

				return null;
            }
		}

		public string nameUserColor
		{
			get
			{
				// Gives the payer's name, or null when no users are configured or none matches.
				return MySettings.Settings.Users != null && MySettings.Settings.Users.Count > 0 ? DispatcherControls.return_whopaid(whopaid)?.Name : null;
            }
		}

		public double? pagings { get; set; }
		#endregion

		public event PropertyChangedEventHandler PropertyChanged;
	}
}
