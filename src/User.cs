/*
 * Holds a user's data for WPF binding. Each setter stores the value and raises PropertyChanged
 * with that property's name, but only when the value actually changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Zaldevik
{
    /// <summary>
    /// Пользователь (Id - его Telegram ID)
    /// </summary>
    public class User : INotifyPropertyChanged
    {
        private long _Id;
        /// <summary>
        /// Assigning the value a property already holds raises no event, so bound views are not
        /// refreshed needlessly.
        /// </summary>
        public long Id { get { return _Id; } set { if (value != _Id) { _Id = value; NotifyPropertyChanged("Id"); } } }
        private string _Name;
        /// <summary>
        /// For strings, != compares contents, so setting an equal string from another source raises
        /// nothing.
        /// </summary>
        public string Name { get { return _Name; } set { if (value != _Name) { _Name = value; NotifyPropertyChanged("Name"); } } }
        private System.Windows.Media.Color? _Color;
        /// <summary>
        /// Nullable Color compares null with null as equal, so clearing an already empty color
        /// raises no event.
        /// </summary>
        public System.Windows.Media.Color? Color { get { return _Color; } set { if (value != _Color) { _Color = value; NotifyPropertyChanged("Color"); } } }
        private GenderEnum _Gender;
        public GenderEnum Gender { get { return _Gender; } set { if (value != _Gender) { _Gender = value; NotifyPropertyChanged("Gender"); } } }
        private string _RelativePhotoPath;
        public string RelativePhotoPath { get { return _RelativePhotoPath; } set { if (value != _RelativePhotoPath) { _RelativePhotoPath = value; NotifyPropertyChanged("RelativePhotoPath"); } } }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The setters pass names explicitly; CallerMemberName only fills in the caller's name when
        /// the argument is left out.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // With no subscribers the event is null and nothing is invoked.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
