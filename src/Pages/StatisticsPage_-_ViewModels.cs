/*
 * Defines the item behind the category selection lists: a category Key paired with a checked
 * Value, with change notification so that bound controls follow edits made in code.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Zaldevik.Pages
{
    public partial class StatisticsPage
    {
        public class CategoriesChartClass : INotifyPropertyChanged
        {
            public bool Value
            {
                get
                {
                    return _Value;
                }
                set
                {
                    // Assigning the current value raises nothing, so a bulk select or unselect
                    // notifies only the items whose state actually changes.
                    if (value != _Value)
                    {
                        _Value = value;
                        NotifyPropertyChanged("Value");
                    }
                }
            }
            /// <summary>
            /// Private backing storage; writing it directly bypasses notification.
            /// </summary>
            bool _Value { get; set; }

            public MyCategoryClass Key
            {
                get
                {
                    return _Key;
                }
                set
                {
                    if (value != _Key)
                    {
                        _Key = value;
                        NotifyPropertyChanged(nameof(Key));
                    }
                }
            }
            MyCategoryClass _Key { get; set; }

            /// <summary>
            /// Событие
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;
            /// <summary>
            /// Метод для обновления данных
            /// </summary>
            /// <param name="propertyName"></param>
            private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
            {
                // The null-conditional call skips raising the event when no handler is subscribed.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
