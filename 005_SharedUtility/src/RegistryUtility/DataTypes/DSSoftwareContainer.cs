/*
 * Collects versions of a single application and tracks the newest one. AddSoftware accepts an
 * entry only if it is valid. The first entry sets the newest index. Each later entry must match
 * the current newest on name, special identifier, major.minor and release status, and also on
 * iteration when it is not final.
 */
using System;
using System.Collections.Generic;

namespace SharedUtility.RegistryUtility.DataTypes
{
	/// <summary>
	/// Categorises a list of software by application names.
	/// Distinguishes which software is the newest in each application.
	/// </summary>
	public class DSSoftwareContainer
	{
		//the basis for everything, this is where all the software will be stored.
		private List<DSSoftware> Applications { get; }
		/// <summary>
		/// Index into Applications; null until the first software is added.
		/// </summary>
		private int? NewestSoftwareIndex { get; set; }
		public string ApplicationLocation { get; set; }

		public DSSoftware NewestSoftware
		{
			get
			{
				if(NewestSoftwareIndex == null)
				{
					return null;
				}
				else if(NewestSoftwareIndex.Value < 0)
				{
					return null;
				}
				else if(NewestSoftwareIndex.Value >= Applications.Count)
				{
					return null;
				}
				return Applications[NewestSoftwareIndex.Value];
			}
		}

		public bool IsEmpty => Applications.Count == 0;

		public IReadOnlyCollection<DSSoftware> Softwares => Applications.AsReadOnly();

		public DSSoftwareContainer()
		{
			Applications = new List<DSSoftware>();
		}

		public bool AddSoftware(DSSoftware software)
		{
			if(software == null)
			{
				return false;
			}

			if(!software.IsValid())
			{
				return false;
			}

			if(Applications.Count == 0)
			{
				Applications.Add(software);
				NewestSoftwareIndex = 0;
				return true;
			}

			// Rejects anything that does not match the newest entry, e.g. 4.5.1 is accepted beside
			// 4.5.0 but 4.6.0 is not.
			if(!NewestSoftware.IsSameApplication(software) ||
				!NewestSoftware.IsSameMajorMinor(software) ||
				NewestSoftware.ReleaseStatus != software.ReleaseStatus)
			{
				return false;
			}

			if(software.ReleaseStatus != SoftwareReleaseStatus.Final)
			{
				if(NewestSoftware.NonFinalIteration != software.NonFinalIteration)
				{
					return false;
				}
			}
			Applications.Add(software);

			// IsNewerThan returns true on an exact tie, so an equal later entry becomes the
			// newest.
			if(software.IsNewerThan(NewestSoftware))
			{
				NewestSoftwareIndex = Applications.Count - 1;
			}

			return true;
		}
	}
}
