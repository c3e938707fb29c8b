/*
 * Holds the options for one browse view as settable properties. The twelve flags without an
 * initializer start false and MaxItemsPerLevel starts at zero. Sorting by the "Name" key, device
 * tooltips, device and folder selection and expansion to level one are on by default.
 */
namespace Core.Shared.Utilities.Browse {
	public sealed class BrowseConfiguration {
		public bool Descending { get; set; }

		public bool ShowToolbar { get; set; }

		public bool ShowFiles { get; set; }

		public bool ShowFavorites { get; set; }

		public bool ShowRecentFiles { get; set; }

		public bool ShowNameToolTip { get; set; }

		public bool OnlyShowSelectedDevice { get; set; }

		public bool ShowDesktop { get; set; }

		public bool ExpandSelectedDirectory { get; set; }

		public int MaxItemsPerLevel { get; set; }

		public bool AutoSelectFavorites { get; set; }

		public bool AllowMultiFolderSelection { get; set; }

		public bool AllowMultiFileSelection { get; set; }

		/// <summary>
		/// The value is one of the keys that BrowseSortingViewModel registers, such as "Name" or
		/// "FileSize".
		/// </summary>
		public string SortingKey { get; set; } = "Name";

		public DeviceHeaderDetails DeviceHeaderDetails { get; set; } = DeviceHeaderDetails.LabelAndRootPath;

		public bool ShowDeviceToolTip { get; set; } = true;

		public int ExpandUntilLevel { get; set; } = 1;

		public bool AllowDeviceSelection { get; set; } = true;

		public bool AllowFolderSelection { get; set; } = true;
	}
}
