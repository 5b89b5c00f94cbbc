using System;

namespace SharedUtility.RegistryUtility.DataTypes
{
	/// <summary>
	/// The declared order runs Beta, ReleaseCandidate, Final, but IsNewerThan compares statuses by
	/// explicit cases.
	/// </summary>
	public enum SoftwareReleaseStatus
	{
		Beta,
		ReleaseCandidate,
		Final,
	}

	public static class SoftwareReleaseStatusExtensions
	{
		private const string _betaIdentifier = "beta";
		private const string _rcIdentifier = "rc";
		private const string _preIdentifier = "pre";

		/// <summary>
		/// The input must be the full installed software name,
		/// eg.: DataSaver 4.5.0 RC.2 (ignores case).
		/// </summary>
		public static SoftwareReleaseStatus ParseSoftwareReleaseStatus(string fullApplicationName)
		{
			if(!InstalledDSSoftwareService.IsValidVersionName(fullApplicationName))
			{
				throw new ArgumentException(
					"fullApplicationName was invalid: " + fullApplicationName
					, nameof(fullApplicationName)
				);
			}

			// Matching needs a leading space, so "rc" inside a word without one is ignored; " pre"
			// counts as a release candidate.
			var input = fullApplicationName?.ToLower();
			if(input?.Contains(" beta") == true)
			{
				return SoftwareReleaseStatus.Beta;
			}
			if(input?.Contains(" rc") == true || input?.Contains(" pre") == true)
			{
				return SoftwareReleaseStatus.ReleaseCandidate;
			}

			return SoftwareReleaseStatus.Final;
		}

		/// <summary>
		/// Returns the raw release status identifier from the version string, is one exists.
		/// If none exist, then returns null.
		/// Not to be confused with SpecialVersion identifier, which is different.
		/// </summary>
		public static string GetRawSoftwareReleaseStatus(string fullApplicationName)
		{
			if(!InstalledDSSoftwareService.IsValidVersionName(fullApplicationName))
			{
				throw new ArgumentException(
					"fullApplicationName was invalid: " + fullApplicationName
					, nameof(fullApplicationName)
				);
			}

			// Search runs on the lower-cased copy, but the substring comes from the original, so
			// the returned text keeps its case, e.g. "RC".
			var input = fullApplicationName.ToLower();
			var beta = input.IndexOf(" " + _betaIdentifier);
			if(beta != -1)
			{
				return fullApplicationName.Substring(
					beta + 1, _betaIdentifier.Length);
			}
			var rc = input.IndexOf(" " + _rcIdentifier);
			if(rc != -1)
			{
				return fullApplicationName.Substring(
					rc + 1, _rcIdentifier.Length);
			}
			var pre = input.IndexOf(" " + _preIdentifier);
			if(pre != -1)
			{
				return fullApplicationName.Substring(
					pre + 1, _preIdentifier.Length);
			}

			return null;
		}

		/// <summary>
		/// Exact, case-insensitive match of a single token against beta, rc or pre; null or empty
		/// gives false.
		/// </summary>
		public static bool IsReleaseStatusIdentifier(string input)
		{
			if(String.IsNullOrEmpty(input))
			{
				return false;
			}
			input = input.ToLower();
			return input == _betaIdentifier ||
				input == _rcIdentifier ||
				input == _preIdentifier;
		}
	}
}
