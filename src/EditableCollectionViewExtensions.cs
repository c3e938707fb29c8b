/*
 * Wraps an edit in a DisposableAction that pairs EditItem for the item with CommitEdit, so a using
 * block can bracket the edit.
 */
using System;
using System.ComponentModel;
using Core.Shared.Utilities.Dispose;

public static class EditableCollectionViewExtensions
{
    /// <summary>
    /// On dispose, calls <see cref="IEditableCollectionView.CommitEdit"/>.
    /// </summary>
    public static IDisposable EditItemSafe(this IEditableCollectionView editableCollectionView, object item) =>
        new DisposableAction(
            () => editableCollectionView.EditItem(item),
            editableCollectionView.CommitEdit);
}
