/*
 * Bundles the services, configuration, sorting state and root node that browse item view models
 * share. SelectedItems is created once with this object and cannot be replaced, so every holder of
 * the bundle reads and changes the same list.
 */
using System.Collections.Generic;
using Core.Shared.Interfaces.MediaService;
using Core.Shared.Interfaces.Models;
using Core.Shared.Utilities.Interfaces.Browse;

namespace Core.Shared.Utilities.Browse {
	public sealed class BrowseItemViewModelDependencies {
		public IFileRepository FileRepository { get; set; }

		public IPreviewProvider PreviewProvider { get; set; }

		public IBrowsingFeedback BrowsingFeedback { get; set; }

		public BrowseConfiguration Configuration { get; set; }

		public BrowseSortingViewModel Sorting { get; set; }

		public IHierarchical Root { get; set; }

		public IList<BrowseItemViewModel> SelectedItems { get; } = new List<BrowseItemViewModel>();
	}
}
