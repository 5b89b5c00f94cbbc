using System;
using System.Linq;

namespace SharedUtility.RegistryUtility.DataTypes
{
	/// <summary>
	/// Immutable description of one installed build, built only through FromFullApplicationName or
	/// CopyWithThreeDigitVersion.
	/// </summary>
	public class DSSoftware
	{
		public string Name { get; }
		public string Version { get; }
		public string SpecialVersionIdentifier { get; }
		public string FullApplicationName { get; }
		public SoftwareReleaseStatus ReleaseStatus { get; }
		public int? NonFinalIteration { get; }

		/// <summary>
		/// Typically this is not needed. Can be used, when a software
		/// is assigned to an upgrade package to make it very clear.
		/// </summary>
		public bool NonFinalIterationExplicitlyStated { get; }

		private DSSoftware(
			string name,
			string version,
			string specialVersionIdentifier,
			string fullApplicationName,
			SoftwareReleaseStatus releaseStatus,
			int? nonFinalIteration,
			bool nonFinalIterationExplicitlyStated)
		{
			Name = name;
			Version = version;
			SpecialVersionIdentifier = specialVersionIdentifier;
			FullApplicationName = fullApplicationName;
			ReleaseStatus = releaseStatus;
			NonFinalIteration = nonFinalIteration;
			NonFinalIterationExplicitlyStated = nonFinalIterationExplicitlyStated;
		}

		/// <summary>
		/// Returns null instead of throwing when the status, name or version cannot be read; the
		/// reason is logged.
		/// </summary>
		public static DSSoftware FromFullApplicationName(string fullApplicationName)
		{
			SoftwareReleaseStatus releaseStatus;
			try
			{
				// Throws for a name that fails IsValidVersionName, which is caught here so callers
				// only see null.
				releaseStatus = SoftwareReleaseStatusExtensions.ParseSoftwareReleaseStatus(fullApplicationName);
			}
			catch(Exception e)
			{
				Logging.LogError(e.Message);
				return null;
			}

			var (name, version) = InstalledDSSoftwareService.SplitNameAndVersion(fullApplicationName);
			if(String.IsNullOrEmpty(name) || String.IsNullOrEmpty(version))
			{
				Logging.LogError("Invalid name or version.");
				return null;
			}

			//version can have special identifiers appended separated by a space.
			var versionParts = version.Split(' ');
			// Only the first space-separated token is kept as Version; later tokens feed the
			// special identifier and iteration.
			string versionNumbers = versionParts[0];
			// A dotted token such as "4.5.0" fails Int32.TryParse, so containing a dot is accepted
			// as well; "4" passes through TryParse alone.
			bool isNumber = versionNumbers != null && versionNumbers.Contains('.');
			if(!Int32.TryParse(versionNumbers , out var firstPartOfVersion) && !isNumber)
			{
				Logging.LogError("Invalid version.");
				return null;
			}

			//can have a special version identifier that is not a number nor a
			//release status.
			string specialIdentifier = null;
			if(versionParts.Length > 1)
			{
				// Only the second token can become the special identifier, and only when it is
				// neither a number nor beta, rc or pre.
				string secondPartOfVersion = versionParts[1];
				bool secondPartOfVersionIsNumber = Int32.TryParse(secondPartOfVersion, out var _);
				bool secondPartOfVersionIsReleaseStatus = SoftwareReleaseStatusExtensions.IsReleaseStatusIdentifier(secondPartOfVersion);
				if(!secondPartOfVersionIsNumber && !secondPartOfVersionIsReleaseStatus)
				{
					specialIdentifier = secondPartOfVersion;
				}
			}

			int? nonFinalIteration = null;
			bool explicitlyStatedIteration = false;
			if(releaseStatus != SoftwareReleaseStatus.Final)
			{
				if(versionParts.Length > 2)
				{
					// The iteration is read from the last token and only with three or more
					// tokens, e.g. "4.5.0 rc 2" gives 2.
					if(Int32.TryParse(versionParts[versionParts.Length - 1], out int iteration))
					{
						nonFinalIteration = iteration;
						explicitlyStatedIteration = true;
					}
					else
					{
						// Non-final builds always get an iteration, defaulting to 1 when none is
						// given, so IsValid and IsNewerThan can rely on it.
						nonFinalIteration = 1;
					}
				}
				else
				{
					nonFinalIteration = 1;
				}
			}

			return new DSSoftware(
				name ,
				versionNumbers ,
				specialIdentifier ,
				fullApplicationName ,
				releaseStatus ,
				nonFinalIteration ,
				explicitlyStatedIteration
			);
		}

		public DSSoftware CopyWithThreeDigitVersion()
		{
			var (major, minor, patch) = ParseMajorMinorPatch(Version);
			if(major == -1)
			{
				Logging.LogError("Cannot create three digit version.");
				return null;
			}

			var versionNumber = $"{major}.{minor}.{patch}";

			return new DSSoftware(
				Name ,
				versionNumber , //truncated to x.y.z
				SpecialVersionIdentifier ,
				FullApplicationName ,
				ReleaseStatus ,
				NonFinalIteration ,
				NonFinalIterationExplicitlyStated
			);
		}

		public DataStreamingWrapper.Software ToEmSoftware()
		{
			// Splits FullApplicationName again, so the version passed on keeps any suffixes rather
			// than the trimmed Version.
			var (appName, version) = InstalledDSSoftwareService.SplitNameAndVersion(FullApplicationName);

			return new DataStreamingWrapper.Software(appName, version);
		}

		public bool IsValid()
		{
			// Casting allows undefined enum values, so the status is checked explicitly.
			if(!Enum.IsDefined(typeof(SoftwareReleaseStatus), ReleaseStatus))
			{
				Logging.LogInfo("Release status of this software is invalid.");
				return false;
			}

			var (major, minor, patch) = ParseMajorMinorPatch(Version);
			if(major == -1 || minor == -1 || patch == -1)
			{
				Logging.LogInfo("Version of this software is invalid.");
				return false;
			}

			if(ReleaseStatus != SoftwareReleaseStatus.Final)
			{
				if(!NonFinalIteration.HasValue)
				{
					Logging.LogInfo("Software should have non-final iteration, but it does not.");
					return false;
				}
			}

			if(String.IsNullOrEmpty(Name) || String.IsNullOrEmpty(FullApplicationName))
			{
				Logging.LogInfo("Name or full name of this software is missing.");
				return false;
			}

			return true;
		}

		/// <summary>
		/// If <paramref name="other"/> is the same software as this object,
		/// then this method checks if this object is newer than the other.
		/// If the softwares are different, then <see cref="InvalidOperationException"/> is thrown.
		/// True will return, if this is the same software, and is newer.
		/// This will also return true, if <paramref name="other"/> is null.
		/// If <paramref name="other"/> is the same, and this one is older, then false is returned.
		/// </summary>
		public bool IsNewerThan(DSSoftware other)
		{
			if(other == null)
			{
				return true;
			}
			if(Name != other.Name)
			{
				throw new InvalidOperationException();
			}

			// Unparseable versions come back as -1; a parseable version wins over an unparseable
			// one.
			var (major, minor, patch) = ParseMajorMinorPatch(Version);
			var (otherMajor, otherMinor, otherPatch) = ParseMajorMinorPatch(other.Version);

			if(major == -1 || otherMajor == -1)
			{
				if(major != -1)
				{
					return true;
				}
				else if(otherMajor != -1)
				{
					return false;
				}
				Logging.LogError("Version parts of both applications could not be parsed.");
				throw new InvalidOperationException();
			}

			if(major != otherMajor) return major > otherMajor;
			if(minor != otherMinor) return minor > otherMinor;
			if(patch != otherPatch) return patch > otherPatch;

			/*
			 * Differing versions are considered follows:
			 * - release > everything
			 * - rc > beta
			 * - if the release status is the same, then an iteration > no iteration
			 * - if both have an iteration, then the larger iteration decides
			 */
			var otherReleaseStatus = other.ReleaseStatus;
			switch(ReleaseStatus)
			{
				case SoftwareReleaseStatus.Final:
					if(otherReleaseStatus == SoftwareReleaseStatus.Final)
					{
						// With equal x.y.z and both final, equal identifiers count as newer, so
						// ties favour this object; a plain build beats one with an identifier.
						if(SpecialVersionIdentifier == other.SpecialVersionIdentifier)
						{
							return true;
						}
						return other.SpecialVersionIdentifier != null;
					}
					return true;
				case SoftwareReleaseStatus.ReleaseCandidate:
					if(otherReleaseStatus == SoftwareReleaseStatus.Beta) return true;
					if(otherReleaseStatus == SoftwareReleaseStatus.Final) return false;
					// Same status falls through to the iteration comparison below.
					if(otherReleaseStatus == SoftwareReleaseStatus.ReleaseCandidate) break;
					return true;
				case SoftwareReleaseStatus.Beta:
					if(otherReleaseStatus == SoftwareReleaseStatus.Final) return false;
					if(otherReleaseStatus == SoftwareReleaseStatus.ReleaseCandidate) return false;
					if(otherReleaseStatus == SoftwareReleaseStatus.Beta) break;
					return true;
				default:
					Logging.LogError("Software has an invalid release status.");
					throw new InvalidOperationException();
			}

			if(NonFinalIteration == null || other.NonFinalIteration == null)
			{
				if(NonFinalIteration != null) return true;
				if(other.NonFinalIteration != null) return false;
				Logging.LogError("NonFinalIteration is null for both applications.");
				throw new InvalidOperationException();
			}

			// Uses >=, so equal iterations also return true.
			return NonFinalIteration.Value >= other.NonFinalIteration;
		}

		/// <summary>
		/// Makes sure the software is at least the same,
		/// as name and special version identifier are the same.
		/// </summary>
		public bool IsSameApplication(DSSoftware other)
		{
			return Name ==
				other?.Name
				&& SpecialVersionIdentifier ==
				other.SpecialVersionIdentifier;
		}

		public bool IsSameMajorMinor(DSSoftware other)
		{
			var (major, minor, _) = ParseMajorMinorPatch(Version);
			// other must not be null.
			var (otherMajor, otherMinor, _) = ParseMajorMinorPatch(other.Version);

			if(major == -1 || otherMajor == -1)
			{
				return false;
			}

			return major == otherMajor && minor == otherMinor;
		}

		/// <summary>
		/// Parses the version into major, minor, patch components.
		/// If any of them is missing, a default is inputted.
		/// If one of the numbers fails to parse, all are returned as -1.
		/// </summary>
		public static (int, int, int) ParseMajorMinorPatch(string version)
		{
			if(String.IsNullOrEmpty(version))
			{
				return (-1, -1, -1);
			}

			var majorStr = version;
			var minorStr = "0";
			var patchStr = "0";

			if(version.Contains('.'))
			{
				var parts = version.Split('.');
				majorStr = parts[0];
				minorStr = parts[1];
				if(parts.Length > 2)
				{
					patchStr = parts[2];
				}
			}

			bool majorParsed = Int32.TryParse(majorStr, out var major);
			bool minorParsed = Int32.TryParse(minorStr, out var minor);
			bool patchParsed = Int32.TryParse(patchStr, out var patch);
			if(majorParsed && minorParsed && patchParsed)
			{
				return (major, minor, patch);
			}
			Logging.LogError("Could not parse version parts.");

			return (-1, -1, -1);
		}

		public override string ToString()
		{
			string output = $"{Name} {Version}";
			if(!String.IsNullOrEmpty(SpecialVersionIdentifier))
			{
				output += $" {SpecialVersionIdentifier}";
			}

			// May throw ArgumentException if FullApplicationName fails IsValidVersionName.
			var rawStatus = SoftwareReleaseStatusExtensions.GetRawSoftwareReleaseStatus(FullApplicationName);
			if(!String.IsNullOrEmpty(rawStatus))
			{
				output += $" {rawStatus}";
			}
			
			if(NonFinalIterationExplicitlyStated)
			{
				// The iteration is printed only when it was written in the name, not for the
				// default of 1.
				output += $" {NonFinalIteration}";
			}

			return output;
		}
	}
}
