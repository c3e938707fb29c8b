/*
 * Two collections are the same when their counts are equal and the SortDescriptions at each index
 * are equal, so order matters.
 */
using System.ComponentModel;
using System.Linq;

namespace Core.Shared.Utilities.Extensions {
	public static class SortDescriptionCollectionExtensions {
		public static bool AreSame(this SortDescriptionCollection first, SortDescriptionCollection second) {
			if (first.Count != second.Count)
				return false;
			return !first.Where((t, index) => t != second[index]).Any();
		}
	}
}
