/*
 * Data-binding models for purchases, their line items, incomes and a transaction history row. The
 * first three raise PropertyChanged only when a setter receives a value different from the stored
 * one. Money values pass through the ToFormatOfCurrency extension both when stored and when read.
 * The payer is kept as a numeric id and resolved to a User on every read through
 * DispatcherControls.return_whopaid. A purchase holds its items in an ObservableCollection, and
 * each item can point back to its purchase through purchase and purchaseid.
 */
using Zaldevik.Classes;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Zaldevik.Classes
{
    /// <summary>
    /// One line of a purchase. Each property that has a backing field notifies listeners on change,
    /// so bound views refresh without extra code.
    /// </summary>
    public class ItemClass : INotifyPropertyChanged
    {
        /// <summary>
        /// The auto-properties id, purchaseid, dt and purchase raise no change notification, so
        /// later changes to them do not reach bound views.
        /// </summary>
        public int id { get; set; }
        public int purchaseid { get; set; }
        public DateTime dt { get; set; }
        public PurchaseClass purchase { get; set; }
        private string _purchasename;
        public string purchasename
        {
            set
            {
                if (value != _purchasename)
                {
                    _purchasename = value;
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return _purchasename;
            }
        }
        private string _name;
        public string name
        {
            set
            {
                if (value != _name)
                {
                    _name = value;
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return _name;
            }
        }
        private double _quantity;
        public double quantity
        {
            set
            {
                if (value != _quantity)
                {
                    _quantity = value;
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return _quantity;
            }
        }

        private double _price;
        /// <summary>
        /// The equality check runs on the incoming raw value, before formatting. The stored value
        /// is then formatted again on every read.
        /// </summary>
        public double price
        {
            set
            {
                if (value != _price)
                {
                    // The value is stored already formatted, so later reads return the formatted
                    // figure and format it a second time.
                    _price = value.ToFormatOfCurrency();
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return _price.ToFormatOfCurrency();
            }
        }

        private double _sum;
        public double sum
        {
            set
            {
                if (value != _sum)
                {
                    _sum = value.ToFormatOfCurrency();
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return _sum.ToFormatOfCurrency();
            }
        }

        private double _totalsum;
        public double totalsum
        {
            set
            {
                if (value != _totalsum)
                {
                    _totalsum = value.ToFormatOfCurrency();
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return _totalsum.ToFormatOfCurrency();
            }
        }

        private MyCategoryClass _category;
        public MyCategoryClass category
        {
            set
            {
                if (value != _category)
                {
                    _category = value;
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return _category;
            }
        }
        private ObservableCollection<PartOfPurchaseClass> _PartPurchaseOfUsers;
        /// <summary>
        /// Only swapping in a different collection instance raises PropertyChanged here. Adding or
        /// removing entries in the same collection is reported by the collection's own
        /// CollectionChanged event instead.
        /// </summary>
        public ObservableCollection<PartOfPurchaseClass> PartPurchaseOfUsers
        {
            set
            {
                if (value != _PartPurchaseOfUsers)
                {
                    _PartPurchaseOfUsers = value;
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return _PartPurchaseOfUsers;
            }
        }
        private bool _isdepended;
        public bool isdepended
        {
            set
            {
                if (value != _isdepended)
                {
                    _isdepended = value;
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return _isdepended;
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name of the calling setter, so a bare call from price
        /// reports "price". When no handler is attached, nothing happens.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Holds only the payer's id. The User object is never stored in this class.
        /// </summary>
        private long whopaid;
        /// <summary>
        /// Calls DispatcherControls.return_whopaid on every read, so the result reflects that
        /// method's current data for the stored id.
        /// </summary>
        public User getwhopaid
        {
            get
            {
                return DispatcherControls.return_whopaid(whopaid);
            }
        }
        /// <summary>
        /// A write-only counterpart to getwhopaid. The two are split so that binding reads a User
        /// while loading code writes a long id.
        /// </summary>
        public long setwhopaid
        {
            set
            {
                whopaid = value;
                // Passes nameof(getwhopaid) explicitly, because the caller name here would be
                // setwhopaid and views bind to getwhopaid. No equality check is made, so setting
                // the same id still notifies.
                NotifyPropertyChanged(nameof(getwhopaid));
            }
        }
    }

    /// <summary>
    /// A whole purchase: date, payer, total, shares per user and its item lines. It uses the same
    /// notify-on-change pattern as ItemClass.
    /// </summary>
    public class PurchaseClass : INotifyPropertyChanged
    {
        public int id { get; set; }
        private long whopaid;
        public User getwhopaid
        {
            get
            {
                return DispatcherControls.return_whopaid(whopaid);
            }
        }
        public long setwhopaid
        {
            set
            {
                whopaid = value;
                NotifyPropertyChanged(nameof(getwhopaid));
            }
        }
        private ObservableCollection<PartOfPurchaseClass> _PartPurchaseOfUsers;
        public ObservableCollection<PartOfPurchaseClass> PartPurchaseOfUsers
        {
            set
            {
                if (value != _PartPurchaseOfUsers)
                {
                    _PartPurchaseOfUsers = value;
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return _PartPurchaseOfUsers;
            }
        }
        private DateTime _dt;
        public DateTime dt
        {
            set
            {
                if (value != _dt)
                {
                    _dt = value;
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return _dt;
            }
        }
        private double _sum;
        public double sum
        {
            set
            {
                if (value != _sum)
                {
                    _sum = value.ToFormatOfCurrency();
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return _sum.ToFormatOfCurrency();
            }
        }
        private string _name;
        public string name
        {
            set
            {
                if (value != _name)
                {
                    _name = value;
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return _name;
            }
        }
        private bool _isdepended;
        public bool isdepended
        {
            set
            {
                if (value != _isdepended)
                {
                    _isdepended = value;
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return _isdepended;
            }
        }
        /// <summary>
        /// A flag kept for the view. Nothing in this class computes it from items, so the code that
        /// fills the purchase must set it.
        /// </summary>
        private bool _IsExistEmptyCategories;
        public bool IsExistEmptyCategories
        {
            set
            {
                if (value != _IsExistEmptyCategories)
                {
                    _IsExistEmptyCategories = value;
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return _IsExistEmptyCategories;
            }
        }
        /// <summary>
        /// A plain auto-property. Replacing the collection raises no PropertyChanged, although
        /// changes inside the collection still raise CollectionChanged.
        /// </summary>
        public ObservableCollection<ItemClass> items { get; set; }
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged([CallerMemberName] String propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// An income record whose kind is derived from its comment rather than stored.
    /// </summary>
    public class InComesClass : INotifyPropertyChanged
    {
        public int Id { get; set; }
        /// <summary>
        /// A computed property with no setter. Changing comment does not raise a notification for
        /// type, so a view bound to type does not refresh by itself.
        /// </summary>
        public TypeHistory type
        {
            get
            {
                // The comparison uses ToLower, so any casing of the word matches, but extra spaces
                // or other text do not. For example, a comment of "Корректировка" gives
                // TypeHistory.Корректировка, while a null, empty or any other comment gives
                // TypeHistory.Приход.
                if (!string.IsNullOrEmpty(_comment) && _comment.ToLower() == "корректировка")
                {
                    return TypeHistory.Корректировка;
                }
                else
                {
                    return TypeHistory.Приход;
                }
            }
        }
        private DateTime _dt;
        public DateTime dt
        {
            set
            {
                if (value != _dt)
                {
                    _dt = value;
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return _dt;
            }
        }

        private long whopaid;

        public User getwhopaid
        {
            get
            {
                return DispatcherControls.return_whopaid(whopaid);
            }
        }
        /// <summary>
        /// Unlike ItemClass and PurchaseClass, this setter raises no notification for getwhopaid. A
        /// payer changed after binding is not shown until the view reads the value again.
        /// </summary>
        public long setwhopaid
        {
            set
            {
                whopaid = value;
            }
        }
        private double _sum;
        public double sum
        {
            set
            {
                if (value != _sum)
                {
                    _sum = value.ToFormatOfCurrency();
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return _sum.ToFormatOfCurrency();
            }
        }
        private string _comment;
        public string comment
        {
            set
            {
                if (value != _comment)
                {
                    _comment = value;
                    NotifyPropertyChanged();
                }
            }
            get
            {
                return _comment;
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
    /// <summary>
    /// A read-only style row for a history list. It does not implement INotifyPropertyChanged, so
    /// values set after binding are not pushed to the view.
    /// </summary>
    public class HistoryOfTransactionsClass
    {
        public DateTime dt { get; set; }
        private long whopaid;

        public User getwhopaid
        {
            get
            {
                return DispatcherControls.return_whopaid(whopaid);
            }
        }
        public long setwhopaid
        {
            set
            {
                whopaid = value;
            }
        }
        public TypeHistory type { get; set; }
        private double _sum;
        public double sum
        {
            set
            {
                // There is no equality check and no notification. The value is simply formatted
                // and stored.
                _sum = value.ToFormatOfCurrency();
            }
            get
            {
                return _sum.ToFormatOfCurrency();
            }
        }
        /// <summary>
        /// Treats zero as not below zero. For example, a sum of -5 gives false, while 0 or 12.5
        /// gives true.
        /// </summary>
        public bool IsBiggerZero
        {
            get
            {
                // Reads the sum property, so the comparison is made on the formatted value rather
                // than on the raw field.
                if (sum < 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }
    }
}
