/*
 * Holds one user's share of a purchase or item: the amount, the user who spends it (Key) and the
 * user who paid (WhoPaid). Value and Key raise PropertyChanged when they change. WhoPaid is a
 * plain property and never notifies.
 */
namespace Zaldevik.Classes
{
    public class PartOfPurchaseClass : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Стоимость части покупки
        /// </summary>
        private double _Value;
        /// <summary>
        /// The amount is passed through ToFormatOfCurrency both when it is stored and when it is
        /// read. The change test compares the raw incoming value with the stored one, so setting a
        /// value that formats to the current amount still raises a notification.
        /// </summary>
        public double Value
        {
            get { return _Value.ToFormatOfCurrency(); }
            set
            {
                if (value != _Value)
                {
                    _Value = value.ToFormatOfCurrency();
                    NotifyPropertyChanged(nameof(Value));
                }
            }
        }

        /// <summary>
        /// Кто тратит
        /// </summary>
        private User _Key;
        public User Key
        {
            get { return _Key; }
            set
            {
                // Uses User's != operator to decide whether the spender changed.
                if (value != _Key)
                {
                    _Key = value;
                    NotifyPropertyChanged(nameof(Key));
                }
            }
        }

        /// <summary>
        /// Кто заплатил
        /// </summary>
        public User WhoPaid { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
