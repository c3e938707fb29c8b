/*
 * A do-nothing IEditableCollectionView that reports no ability to add, edit or remove and ignores
 * every editing call. It is shared as one instance.
 */
using System.ComponentModel;

namespace Core.Shared.Utilities.MVVM
{
    public sealed class DummyEditableCollectionView : IEditableCollectionView
    {
        /// <summary>
        /// The private constructor leaves Instance as the only way to obtain one.
        /// </summary>
        private DummyEditableCollectionView()
        {
        }

        public static DummyEditableCollectionView Instance { get; } = new DummyEditableCollectionView();

        #region IEditableCollectionView
        
        /// <summary>
        /// This is the only member that keeps state: a value set here is stored and read back, and
        /// nothing else uses it.
        /// </summary>
        public NewItemPlaceholderPosition NewItemPlaceholderPosition { get; set; }
        public bool CanAddNew => false;
        public bool IsAddingNew => false;
        public object CurrentAddItem => null;
        public bool CanRemove => false;
        public bool CanCancelEdit => false;
        public bool IsEditingItem => false;
        public object CurrentEditItem => null;

        /// <summary>
        /// Returns null instead of throwing, which matches CanAddNew being false.
        /// </summary>
        public object AddNew()
        {
            return null;
        }

        public void CommitNew()
        {
        }

        public void CancelNew()
        {
        }

        public void RemoveAt(int index)
        {
        }

        public void Remove(object item)
        {
        }

        public void EditItem(object item)
        {
        }

        public void CommitEdit()
        {
        }

        public void CancelEdit()
        {
        }
        
        #endregion IEditableCollectionView
    }
}
