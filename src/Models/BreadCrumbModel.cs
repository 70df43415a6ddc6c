/*
 * Holds the data for one breadcrumb: its label, a flag about disabling the other breadcrumbs, a
 * start and end phase index, and an optional navigation index.
 */
namespace Dormerio.Models
{
	public class BreadCrumbModel
	{
		public BreadCrumbModel(string label, bool disableOtherBreadCrumbs, int phaseStartIndex, int phaseEndIndex, int? navigationIndex = null)
		{
			Label = label;
			DisableOtherBreadCrumbs = disableOtherBreadCrumbs;
			PhaseStartIndex = phaseStartIndex;
			PhaseEndIndex = phaseEndIndex;
			NavigationIndex = navigationIndex;
		}

		public string Label { get; private set; }

		public bool DisableOtherBreadCrumbs { get; private set; }

		public int PhaseStartIndex { get; private set; }

		public int PhaseEndIndex { get; private set; }

		/// <summary>
		/// The only property that can be changed after construction; it is null unless set.
		/// </summary>
		public int? NavigationIndex { get; set; }

	}
}
