/*
 * Exposes one nullable sort direction per sortable column, each read and written through the base
 * class under a fixed key. A command maps a localized column header to that key and then sorts on
 * it. The five keys passed to the base constructor are the same ones the properties and
 * HeaderToPropertyName use, so a new column has to be added in all three places.
 */
using System.ComponentModel;
using Core.Shared.Interfaces.Dispatchers;
using Core.Shared.Interfaces.Dispose;
using Core.Shared.Interfaces.MVVM;
using Core.Shared.Translations;
using Core.Shared.Utilities.MVVM;

namespace Core.Shared.Utilities.Browse {
	public sealed class BrowseSortingViewModel : SortingViewModel {
		public ListSortDirection? NameSortingDirection {
			get => GetListSortDirection("Name");
			set => ApplyListSortDirection("Name", value, nameof(NameSortingDirection));
		}

		public ListSortDirection? ExtensionSortingDirection {
			get => GetListSortDirection("Extension");
			set => ApplyListSortDirection("Extension", value, nameof(ExtensionSortingDirection));
		}

		public ListSortDirection? DateModifiedSortingDirection {
			get => GetListSortDirection("DateModified");
			set => ApplyListSortDirection("DateModified", value, nameof(DateModifiedSortingDirection));
		}

		public ListSortDirection? SizeSortingDirection {
			// The size column is keyed as "FileSize", not "Size", and the alert column as
			// "HasAlert".
			get => GetListSortDirection("FileSize");
			set => ApplyListSortDirection("FileSize", value, nameof(SizeSortingDirection));
		}

		public ListSortDirection? AlertSortingDirection {
			get => GetListSortDirection("HasAlert");
			set => ApplyListSortDirection("HasAlert", value, nameof(AlertSortingDirection));
		}

		public ICommandEx SortCommand { get; }

		public BrowseSortingViewModel(IDisposeStack disposeStack, IDispatcher uiDispatcher)
			: base(disposeStack, uiDispatcher, new[] { "Name", "Extension", "DateModified", "FileSize", "HasAlert" }) {
			// The command parameter is the header text shown to the user, not the key, so it goes
			// through HeaderToPropertyName first and an unrecognized header reaches SortOn as an
			// empty string.
			SortCommand = CreateCommand<string>(name => SortOn(HeaderToPropertyName(name)), null);
		}

		/// <summary>
		/// Compares the header against the localized resource strings in turn. For example, the
		/// text of Strings.string_Size yields "FileSize", and text matching none of them yields
		/// string.Empty.
		/// </summary>
		public static string HeaderToPropertyName(string header) {
			if (header == Strings.string_Name)
				return "Name";
			if (header == Strings.string_Extension)
				return "Extension";
			if (header == Strings.string_DateModified)
				return "DateModified";
			if (header == Strings.string_Size)
				return "FileSize";
			if (header == Strings.string_Alert)
				return "HasAlert";
			return string.Empty;
		}
	}
}
