using Zaldevik.Classes;
using Zaldevik.Pages;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Zaldevik
{
    public class GroupKeyExpandedConverter : IValueConverter
    {
        public object Convert(
          object value,
          Type targetType,
          object parameter,
          CultureInfo culture)
        {
            if (value != null)
            {
                ReadOnlyObservableCollection<object> source = (ReadOnlyObservableCollection<object>)value;
                int? modifiedPurchaseId = PurchasesPage.cc.LastModifiedPurchaseId;
                foreach (PurchaseClass purchaseClass in source.Cast<PurchaseClass>())
                {
                    if (modifiedPurchaseId.HasValue)
                    {
                        int? nullable = modifiedPurchaseId;
                        int id = purchaseClass.id;
                        if ((nullable.GetValueOrDefault() == id ? (nullable.HasValue ? 1 : 0) : 0) != 0)
                        {
                            PurchasesPage.cc.LastModifiedPurchaseId = new int?();
                            return (object)true;
                        }
                    }
                    if (!purchaseClass.isdepended)
                        return (object)true;
                }
            }
            return (object)false;
        }

        public object ConvertBack(
          object value,
          Type targetType,
          object parameter,
          CultureInfo culture)
        {
            return (object)null;
        }
    }
}
