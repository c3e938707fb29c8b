/*
 * Tracks which key from a fixed set a list is sorted on, and in which direction. SortOn turns the
 * direction around when the same key is chosen again and starts ascending for a new key. The
 * protected helpers convert this state to and from a per-column nullable ListSortDirection, where
 * null means the column is not the sort key.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Utilities.Process;

namespace Core.Shared.Utilities.MVVM
{
    public class SortingViewModel : ViewModelBase
    {
        /// <summary>
        /// A public parameterless constructor that has no dispose stack, no dispatcher and no
        /// available keys.
        /// </summary>
        public SortingViewModel()
        {
            HostingEnvironment.RunningInDesigner();
        }
        
        protected SortingViewModel(IDisposeStack disposeStack, IDispatcher uiDispatcher, IEnumerable<string> availableSortingKeys) : base(disposeStack, uiDispatcher)
        {
            AvailableSortingKeys.AddRange(availableSortingKeys);
        }

        public string SortingKey
        {
            get => GetProperty<string>();
            set => SetProperty(value);
        }

        public bool Descending
        {
            get => GetProperty<bool>();
            set => SetProperty(value);
        }

        public List<string> AvailableSortingKeys { get; } = new List<string>();

        public bool CanSort(string sortingKey)
        {
            return AvailableSortingKeys.Contains(sortingKey);
        }

        public bool SortOn(string sortingKey)
        {
            // An unknown key returns false and leaves the current state unchanged.
            if (!CanSort(sortingKey)) return false;

            if (SortingKey == sortingKey)
            {
                // Calling SortOn("Name") three times gives Name ascending, then descending, then
                // ascending again.
                Descending = !Descending;
            }
            else
            {
                SortingKey = sortingKey;
                Descending = false;
            }

            // Every property is announced, so computed column properties that read this state
            // refresh along with SortingKey and Descending.
            RaiseAllPropertiesChangedEvent();
            return true;
        }

        protected ListSortDirection? GetListSortDirection(string sortingKey)
        {
            if (SortingKey != sortingKey)
            {
                // Only the active key reports a direction, so all other columns read null.
                return null;
            }

            return Descending ? ListSortDirection.Descending : ListSortDirection.Ascending;
        }

        /// <summary>
        /// The caller name is what gets announced, so a column property setter that calls this also
        /// refreshes its own binding.
        /// </summary>
        protected void ApplyListSortDirection(string sortingKey, ListSortDirection? listSortDirection, [CallerMemberName] string caller = null)
        {
            if (listSortDirection.HasValue)
            {
                SortingKey = sortingKey;
                Descending = listSortDirection == ListSortDirection.Descending;
            }
            else
            {
                if (SortingKey == sortingKey)
                {
                    // A column clears the key only if it is the active one, so a null from any
                    // other column leaves the current sort in place.
                    SortingKey = string.Empty;
                }
            }
            RaisePropertyChangedEvent(caller);
        }
    }
}
