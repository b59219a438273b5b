/*
 * Tells a group display whether to start expanded: true when its purchases include the last
 * modified one or any not marked dependent, otherwise false.
 */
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
                // Read once; cleared below on a match so later conversions stop matching that
                // edit.
                int? modifiedPurchaseId = PurchasesPage.cc.LastModifiedPurchaseId;
                foreach (PurchaseClass purchaseClass in source.Cast<PurchaseClass>())
                {
                    if (modifiedPurchaseId == purchaseClass.id)
                    {
                        PurchasesPage.cc.LastModifiedPurchaseId = null;
                        return true;
                    }
                    // Items are checked in order, so a non-dependent item earlier in the group
                    // returns true without clearing the id.
                    if (!purchaseClass.isdepended)
                        return true;
                }
            }
            // Also reached for null input.
            return false;
        }

        public object ConvertBack(
          object value,
          Type targetType,
          object parameter,
          CultureInfo culture)
        {
            return null;
        }
    }
}
