/*
 * A bindable pair: a key and its value (IncomesPage shows each user with the sum of the month's
 * incomes). Both properties raise PropertyChanged when they change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Zaldevik.Classes
{
    public class ObservableKeyValuePair<TKey, TValue> : INotifyPropertyChanged
    {
        /// <summary>
        /// Writes the backing fields directly, so building a pair raises no PropertyChanged.
        /// </summary>
        public ObservableKeyValuePair(TKey key, TValue value)
        {
            _Key = key;
            _Value = value;
        }

        private TKey _Key;
        public TKey Key
        {
            set
            {
                // The default comparer handles null and value types, and uses IEquatable<T> when
                // the type has it. Setting an equal key raises nothing.
                if (!EqualityComparer<TKey>.Default.Equals(value, _Key))
                {
                    _Key = value;
                    // CallerMemberName fills in "Key" here and "Value" in the other setter.
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return _Key;
            }
        }

        private TValue _Value;
        public TValue Value
        {
            set
            {
                // Same rule as for Key: for a double, assigning 150.0 over 150.0 raises no event.
                if (!EqualityComparer<TValue>.Default.Equals(value, _Value))
                {
                    _Value = value;
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return _Value;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
