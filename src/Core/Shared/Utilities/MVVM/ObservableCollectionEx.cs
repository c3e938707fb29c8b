using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace Core.Shared.Utilities.MVVM
{
    /// <summary>
    /// An ObservableCollection that can replace its whole content with a single Reset
    /// notification.
    /// </summary>
    public class ObservableCollectionEx<T> : ObservableCollection<T>
    {
        /// <summary>
        /// The new items are read before anything is cleared, so an exception while enumerating
        /// leaves the collection unchanged.
        /// </summary>
        public void ClearAndAddRange(IEnumerable<T> items)
        {
            CheckReentrancy();

            var newItems = items.ToList();

            Items.Clear();
            foreach (var item in newItems)
            {
                Items.Add(item);
            }

            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
