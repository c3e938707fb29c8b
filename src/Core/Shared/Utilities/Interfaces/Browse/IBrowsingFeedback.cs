/*
 * Contract through which browsing code reports item and preview loading states and the current
 * selection.
 */
namespace Core.Shared.Utilities.Interfaces.Browse;
using System;
using Core.Shared.Utilities.Browse;

public interface IBrowsingFeedback
{
    /// <summary>
    /// Each loading state has two overloads: one returns an IDisposable, the other takes an
    /// explicit flag.
    /// </summary>
    IDisposable LoadingItems();
    
    void LoadingItems(bool loading);
    
    IDisposable LoadingPreviews();
    
    void LoadingPreviews(bool loading);
    
    void SetNrOfSelectedItems(int nrOfSelectedItems);

    void SetSelectedItem(BrowseItemViewModel item);
    
    BrowseItemViewModel GetSelectedItem();
}
