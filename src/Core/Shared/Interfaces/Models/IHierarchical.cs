using System.Collections.Generic;

namespace Core.Shared.Interfaces.Models
{
    /// <summary>
    /// A node of a tree that a view can walk, expand and select without knowing its type.
    /// </summary>
    public interface IHierarchical
    {
        bool IsEmpty { get; }
        IList<IHierarchical> Items { get; }
        IHierarchical RootItem { get; }
        IHierarchical ParentItem { get; }
        bool IsItemExpanded { get; set; }
        bool IsItemSelected { get; set; }
    }
}
