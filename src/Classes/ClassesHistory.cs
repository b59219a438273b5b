/*
 * Describes one history entry and notifies bindings of changes. Each notifying setter raises
 * PropertyChanged only when the value actually differs, passing its own name through
 * CallerMemberName. A change of Type also refreshes the derived ColorType.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;

namespace Zaldevik.Classes
{
	public enum TypeHistory
	{
		Приход, //Пополнение
		Расход, //Использование
		Корректировка, //Коррекция    
		Перечисление //Betwin item
	}
	public class HistoryClass : System.ComponentModel.INotifyPropertyChanged
	{
		#region Поля
		private long _clientid;
		private string _note;
		private DateTime _datetime;
		private TypeHistory _type;
		private string _mark;
		#endregion

		#region Свойства

		/// <summary>
		/// long - Идентификатор записи
		/// </summary>
		public long id { get; set; }

		/// <summary>
		/// long - Идентификатор владельца записи
		/// </summary>
		public long OwnerId { get; set; }

		/// <summary>
		/// long - ClientId кем была отредактирована запись
		/// </summary>
		public long ClientId
		{
			get =>
			  _clientid;
			set
			{
				// The equality check keeps a repeated assignment of the same value from raising
				// PropertyChanged and refreshing bindings again.
				if (_clientid != value)
				{
					_clientid = value;
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// String - Примечание
		/// </summary>
		public string Note
		{
			get =>
				_note;
			set
			{
				if (_note != value)
				{
					_note = value;
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// DateTime - Дата, когда была введена запись
		/// </summary>
		public DateTime DateTime
		{
			get =>
					_datetime;
			set
			{
				if (_datetime != value)
				{
					_datetime = value;
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// TypeHistory - Тип записи
		/// </summary>
		public TypeHistory Type
		{
			get =>
					_type;
			set
			{
				if (_type != value)
				{
					_type = value;
					OnPropertyChanged();
					// ColorType has no setter and depends only on Type, so its bindings are
					// refreshed only through this extra notification.
					OnPropertyChanged(nameof(ColorType));
				}
			}
		}


		public string ColorType
		{
			// Maps Приход to Lime, Расход to OrangeRed, Корректировка to Teal, and anything else,
			// currently Перечисление, to White.
			get =>
					Type == TypeHistory.Приход ? "Lime" : Type == TypeHistory.Расход ? "OrangeRed" : Type == TypeHistory.Корректировка ? "Teal" : "White";
		}

		/// <summary>
		/// String - Отметка каких именно значений коснулась корректировка
		/// </summary>
		public string Mark
		{
			get =>
					_mark;
			set
			{
				if (_mark != value)
				{
					_mark = value;
					OnPropertyChanged();
				}
			}
		}

		#endregion

		public override string ToString()
		{
			// Gives the type, the note, and the short date and time in brackets, formatted by the
			// current culture; a null note leaves an empty gap.
			return $"{Type} {Note} [{DateTime.ToShortDateString()} {DateTime.ToShortTimeString()}]";
		}

		#region OnPropertyChanged
		public event PropertyChangedEventHandler PropertyChanged;
		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion
	}
}
