/*
 * Orders projects by name with Windows' logical string comparison, so digits compare numerically
 * ("Plan 2" before "Plan 10"); null projects sort last.
 */
#region

using System.Collections.Generic;
using TELTATRO.CloudApiKit.Models.Project;
using TELTATRO.CoreKit;

#endregion

namespace TELTATRO.CloudWpfKit
{
	public class ProjectSorter : IComparer<ProjectSimplifiedWithTeamAndUserModel>
	{
		public int Compare( ProjectSimplifiedWithTeamAndUserModel x, ProjectSimplifiedWithTeamAndUserModel y )
		{
			if (x == y) return 0;
			if (y == null) return -1;
			if (x == null) return 1;

			return Win32.StrCmpLogicalW(x.Name, y.Name);
		}
	}
}
