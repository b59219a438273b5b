/*
 * Models inventory items with their purchase, opening and expiry data, kept in a static list saved
 * as Settings\Inventories.json under the base directory. Each setter notifies only on a real
 * change. Setters that feed the expiry calculation also raise ExpirationDateResult, so bound views
 * recompute it. That property works out the effective expiry date and the days left, and it
 * updates IsExpired as a side effect. Categories are looked up in MyCategories.Categories, so load
 * them first.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Zaldevik
{
    /// <summary>
    /// Инвентаризация DataGrid
    /// </summary>
    public class MyInventoriesClass : INotifyPropertyChanged
    {
        public int Id { get; set; }
        private string _Name;
        public string Name { get { return _Name; } set { if (value != _Name) { _Name = value; NotifyPropertyChanged("Name"); } } }
        private int _IdCategory;
        /// <summary>
        /// Looked up in the shared category list on every read. It is null until MyCategories is
        /// loaded, or when no category has the stored id.
        /// </summary>
        public MyCategoryClass getCategory
        {
            get
            {
                var items = MyCategories.Categories.Where(x => x.Id == _IdCategory);
                return items.Count() > 0 ? items.First() : null;
            }
        }
        public int IdCategory { get { return _IdCategory; } set { if (value != _IdCategory) { _IdCategory = value; NotifyPropertyChanged("IdCategory"); NotifyPropertyChanged("getCategory"); } } }
        private DateTime? _ExpirationDate;
        public DateTime? ExpirationDate { get { return _ExpirationDate; } set { if (value != _ExpirationDate) { _ExpirationDate = value; NotifyPropertyChanged("ExpirationDateResult"); NotifyPropertyChanged("ExpirationDate"); } } }
        private DateTime? _DateOfOpened;
        /// <summary>
        /// A future date is dropped without notice: the old value stays and no notification is
        /// raised.
        /// </summary>
        public DateTime? DateOfOpened { get { return _DateOfOpened; } set { if (value != _DateOfOpened) { if (value.HasValue && value > DateTime.Now) return; _DateOfOpened = value; NotifyPropertyChanged("ExpirationDateResult"); NotifyPropertyChanged("DateOfOpened"); } } }
        private DateTime? _PurchaseDate;
        public DateTime? PurchaseDate { get { return _PurchaseDate; } set { if (value != _PurchaseDate) { _PurchaseDate = value; NotifyPropertyChanged("PurchaseDate"); } } }
        private double _Sum;
        public double Sum { get { return _Sum; } set { if (value != _Sum) { _Sum = value; NotifyPropertyChanged("Sum"); } } }
        [JsonIgnore]
        public KeyValuePair<DateTime?, int?> ExpirationDateResult
        {
            get
            {
                // The result is (effective expiry date, whole days left). If the item is unopened,
                // the date is ExpirationDate. If it is opened with n months of shelf life, the
                // date is the opening date plus n months, capped by ExpirationDate. For example,
                // opened on 10 Jan with 3 months gives 10 Apr, but an ExpirationDate of 1 Mar
                // wins. If it is opened with 0 months, the date is ExpirationDate. Missing dates
                // leave (null, null).
                KeyValuePair<DateTime?, int?> result = new KeyValuePair<DateTime?, int?>(null, null);
                int count = 0;
                try
                {
                    if (!_IsOpened)
                    {
                        if (_ExpirationDate != null)
                        {
                            DateTime _datetime = (DateTime)_ExpirationDate;
                            // Math.Round without a mode rounds midpoints to even. So 2.5 days left
                            // reports 2, and -0.5 reports 0, which does not count as expired.
                            count = System.Convert.ToInt32(System.Math.Round(((_datetime - DateTime.Now).TotalDays), 0));
                            result = new KeyValuePair<DateTime?, int?>((DateTime?)_datetime, count); ;
                        }
                    }
                    else
                    {
                        if (_ExpirationDateAfterOpening_Month > 0) //after opening
                        {
                            if (_DateOfOpened != null && _ExpirationDate != null)
                            {
                                DateTime _datetime = _DateOfOpened.Value.AddMonths(_ExpirationDateAfterOpening_Month);
                                if (_datetime <= _ExpirationDate.Value) //go good
                                {
                                    count = System.Convert.ToInt32(System.Math.Round(((_datetime - DateTime.Now).TotalDays), 0));
                                    result = new KeyValuePair<DateTime?, int?>((DateTime?)_datetime, count);
                                }
                                else //go ahead
                                {
                                    count = System.Convert.ToInt32(System.Math.Round(((_ExpirationDate.Value - DateTime.Now).TotalDays), 0));
                                    result = new KeyValuePair<DateTime?, int?>((DateTime?)_ExpirationDate.Value, count);
                                }
                            }
                        }
                        else if (_ExpirationDateAfterOpening_Month == 0 && _ExpirationDate != null)
                        {
                            DateTime _datetime = _ExpirationDate.Value;
                            count = System.Convert.ToInt32(System.Math.Round(((_datetime - DateTime.Now).TotalDays), 0));
                            result = new KeyValuePair<DateTime?, int?>((DateTime?)_datetime, count);
                        }
                    }
                    // IsExpired is updated only here, when this property is read. A negative count
                    // marks the item expired. The (null, null) case leaves count at 0 and clears
                    // the flag.
                    if (count < 0) IsExpired = true; else IsExpired = false;
                }
                catch { }
                return result;
            }
        }
        private int _ExpirationDateAfterOpening_Month;
        /// <summary>
        /// A change is accepted only when ExpirationDate is already set and the value is not
        /// negative; otherwise it is dropped without notice. Anything that assigns properties,
        /// including the JSON deserializer, must therefore set ExpirationDate first.
        /// </summary>
        public int ExpirationDateAfterOpening_Month { get { return _ExpirationDateAfterOpening_Month; } set { if (value != _ExpirationDateAfterOpening_Month && _ExpirationDate != null && value >= 0) { _ExpirationDateAfterOpening_Month = value; NotifyPropertyChanged("ExpirationDateResult"); NotifyPropertyChanged("ExpirationDateAfterOpening_Month"); } } }
        private bool _IsOpened;
        public bool IsOpened
        {
            get { return _IsOpened; }
            set
            {
                // Opening stamps the current time only if no opening date exists yet, and closing
                // clears the date. The field is written directly, so the DateOfOpened future-date
                // check is skipped. The notifications that follow refresh the date, the state and
                // the expiry result.
                if (value != _IsOpened)
                {
                    _IsOpened = value;
                    if (value == true)
                    {
                        if (_DateOfOpened == null)
                            _DateOfOpened = DateTime.Now;
                    }
                    else
                        _DateOfOpened = null;
                    NotifyPropertyChanged("DateOfOpened");
                    NotifyPropertyChanged("IsOpened");
                    NotifyPropertyChanged("ExpirationDateResult");
                }
            }
        }
        private bool _IsExpired;
        public bool IsExpired { get { return _IsExpired; } set { if (value != _IsExpired) { _IsExpired = value; NotifyPropertyChanged("IsExpired"); } } }

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class MyInventories
    {
        private static string dir = "Settings";

        private static string path = System.AppDomain.CurrentDomain.BaseDirectory + dir + "\\Inventories.json";

        public static System.Collections.ObjectModel.ObservableCollection<MyInventoriesClass> Inventories = new System.Collections.ObjectModel.ObservableCollection<MyInventoriesClass>();

        /// <summary>
        /// Same load-once rule as for categories: the file is read only while the list is empty,
        /// and the result replaces the static collection instance.
        /// </summary>
        public static void Load()
        {
            if (Inventories.Count() == 0)
            {
                if (!System.IO.Directory.Exists(System.AppDomain.CurrentDomain.BaseDirectory + dir))
                    System.IO.Directory.CreateDirectory(System.AppDomain.CurrentDomain.BaseDirectory + dir);
                if (System.IO.File.Exists(path))
                    Inventories = JsonConvert.DeserializeObject<System.Collections.ObjectModel.ObservableCollection<MyInventoriesClass>>(System.IO.File.ReadAllText(path));
            }
        }

        /// <summary>
        /// Creates the folder if it is missing and writes the whole list synchronously. The
        /// returned task is already complete.
        /// </summary>
        public static System.Threading.Tasks.Task Save()
        {
            if (!System.IO.Directory.Exists(System.AppDomain.CurrentDomain.BaseDirectory + dir))
                System.IO.Directory.CreateDirectory(System.AppDomain.CurrentDomain.BaseDirectory + dir);
            var si = JsonConvert.SerializeObject(Inventories);
            System.IO.File.WriteAllText(path, si);
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
