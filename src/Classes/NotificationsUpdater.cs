/*
 * Holds three counters (new purchases, new incomes and changed inventories) in one shared static
 * instance, which the main window binds its menu to. Each setter raises PropertyChanged only when
 * the number actually changes, so assigning the same count again updates nothing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Zaldevik.Classes
{
    /// <summary>
    /// Счётчики новых покупок, доходов и изменений инвентаризации (для уведомлений в MainWindow)
    /// </summary>
    public class NotificationsUpdater : INotifyPropertyChanged
    {
        /// <summary>
        /// Created once when the type loads; the menu binding and all code that updates the counts
        /// share this instance.
        /// </summary>
        public static NotificationsUpdater Notifications = new NotificationsUpdater();

        private int _CountNewPurchases;
        public int CountNewPurchases { get { return _CountNewPurchases; } set { if (value != _CountNewPurchases) { _CountNewPurchases = value; NotifyPropertyChanged("CountNewPurchases"); } } }
        private int _CountNewIncomes;
        public int CountNewIncomes { get { return _CountNewIncomes; } set { if (value != _CountNewIncomes) { _CountNewIncomes = value; NotifyPropertyChanged("CountNewIncomes"); } } }
        private int _CountChangedInventories;
        public int CountChangedInventories { get { return _CountChangedInventories; } set { if (value != _CountChangedInventories) { _CountChangedInventories = value; NotifyPropertyChanged("CountChangedInventories"); } } }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
