/*
 * An abstract view model that holds a list preview's scroll state: offset, viewport, extent, and
 * the first and last visible items. Each value lives in the base property store, so assigning a
 * changed value raises PropertyChanged. The untyped interface members forward to the typed public
 * ones, so writes through the interface also notify.
 */
using Core.Shared.Interfaces.MVVM;

namespace Core.Shared.Utilities.MVVM
{
    public abstract class ScrollingPreviewData<TItem> : ViewModelBase, IScrollingPreviewData
    {
        double IScrollingPreviewData.Offset
        {
            get => Offset;
            set => Offset = value;
        }

        public double Offset
        {
            // Before any value is set, a read returns 0.
            get => GetProperty<double>();
            set => SetProperty(value);
        }

        double IScrollingPreviewData.Viewport
        {
            get => Viewport;
            set => Viewport = value;
        }

        public double Viewport
        {
            get => GetProperty<double>();
            set => SetProperty(value);
        }

        double IScrollingPreviewData.Extent
        {
            get => Extent;
            set => Extent = value;
        }

        public double Extent
        {
            get => GetProperty<double>();
            set => SetProperty(value);
        }

        object IScrollingPreviewData.FirstItem
        {
            get => FirstItem;
            // The cast throws InvalidCastException for an object that is not a TItem, and unboxing
            // null throws when TItem is a value type.
            set => FirstItem = (TItem) value;
        }

        public TItem FirstItem
        {
            get => GetProperty<TItem>();
            set => SetProperty(value);
        }

        object IScrollingPreviewData.LastItem
        {
            get => LastItem;
            set => LastItem = (TItem) value;
        }

        public TItem LastItem
        {
            get => GetProperty<TItem>(); 
            set => SetProperty(value);
        }
    }
}
