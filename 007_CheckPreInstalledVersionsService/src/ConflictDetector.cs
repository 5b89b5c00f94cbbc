using System;
using System.Collections.Generic;
using System.Linq;
using FunctionalHelpers = SharedUtility.FunctionalHelpers;
using DSSoftware = SharedUtility.RegistryUtility.DataTypes.DSSoftware;
using SharedUtility;
using SharedUtility.RegistryUtility.DataTypes;

namespace CheckPreInstalledVersionsService
{
    /// <summary>
    /// This class provides the means to check software applications for conflicts.
    /// </summary>
    public class ConflictDetector
    {
        #region Public Methods

        /// <summary>
        /// Compares a list of DSSoftware objects against each other and tries to find
        /// conflicts. I.e. if one is a beta and the other one is a RC version.
        /// </summary>
        /// <param name="applications">The list of applications to scan for
        ///                            conflicts.</param>
        /// <returns>A list of conflicts.</returns>
        public static IEnumerable<Conflict> FindConflicts(IEnumerable<DSSoftware> applications)
        {
            // A null input gives null, while input with no same-branch groups gives an empty
            // array, so callers must handle both.
            if (applications == null)
            {
                return null;
            }

            // Check for applications where we have more than 1 application with the exact same Name and the same Major and Minor
            var potentialConflicts = applications.Partition(softwarePair => HasSameNameMajorAndMinor(softwarePair))
                                                 .Where(subset => subset.Count() > 1);
            // Only groups with two or more entries of one name and major.minor branch can hold a
            // conflict; single installs are never compared.
            if (!potentialConflicts.Any())
            {
                Logging.LogInfo("The given applications do not have a conflict.");
                return new Conflict[] { };
            }

            var conflicts = new List<Conflict>(); // list to visible conflicts

            foreach (var possibleConflict in potentialConflicts)
            {
                // Groups without a final release, or with no pre-release at or below the newest
                // final, yield null here and are logged as errors, though nothing failed.
                var conflict = FindConflict(possibleConflict.ToList());

                if (conflict == null)
                {
                    Logging.LogError("Failed to find conflict, skipping this application.");
                    continue;
                }

                conflicts.Add(conflict);
            }

            return conflicts;
        }

        /// <summary>
        /// Determines whether a software application is a legitimate version.
        /// </summary>
        /// <param name="software">The software application to check.</param>
        /// <param name="conflicts">The conflicts to search in.</param>
        /// <returns>If the software is a legitimate version.</returns>
        public static bool? IsLegitimateVersion(DSSoftware software, IEnumerable<Conflict> conflicts)
        {
            if (conflicts == null || software == null)
            {
                return null;
            }

            // The first conflict that names the software decides the answer; a name found in no
            // conflict gives null, not false.
            foreach (var conflict in conflicts)
            {
                // Matching is by FullApplicationName only, so two entries with equal full names
                // are treated as the same install.
                if (conflict.LegitimateVersion.FullApplicationName == software.FullApplicationName)
                {
                    return true;
                }

                foreach (var conflictingVersion in conflict.ConflictingVersions)
                {
                    if (conflictingVersion.FullApplicationName == software.FullApplicationName)
                    {
                        return false;
                    }
                }
            }

            return null;
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Determines whether both given software objects have the same Name,
        /// the same major and the same minor version number.
        /// </summary>
        /// <param name="softwarePair">The software pair to compare.</param>
        /// <returns>True if they are in the same branch, false otherwise.</returns>
        protected internal static bool HasSameNameMajorAndMinor(Tuple<DSSoftware, DSSoftware> softwarePair)
        {
            // Both items are dereferenced without a null check, so a null entry in the pair throws
            // here.
            var item1 = softwarePair.Item1;
            var item2 = softwarePair.Item2;
            var sameName = item1.Name == item2.Name;
            var sameMajorMinor = item1.IsSameMajorMinor(item2);

            return (sameName && sameMajorMinor);
        }

        /// <summary>
        /// Finds conflicts in a given list of application. It is assumed that the given
        /// application have the same Name. On success a conflict is returned which holds
        /// the application that should be installed instead of the given applications
        /// and the conflicting versions which should be uninstalled.
        /// </summary>
        /// <param name="applications">The applications list to search for conflicts.</param>
        /// <returns>A conflict if one was found, null otherwise.</returns>
        protected internal static Conflict FindConflict(IList<DSSoftware> applications)
        {
            // A conflict needs at least one final and one other entry, so fewer than two items can
            // never produce one.
            if (applications == null || applications.Count < 2)
            {
                Logging.LogError("Invalid input.");
                return null;
            }

            // Get the release versions from the given list of applications
            var (release, dev) = FunctionalHelpers.Partition(applications, application => application.ReleaseStatus == SoftwareReleaseStatus.Final);

            var releasesList = release.ToList();

            if (releasesList.Count == 0) // No final version to compare with
            {
                return null;
            }

            // Linear scan for the newest final; on a tie the earlier entry stays, because only a
            // strictly newer one replaces it.
            int indexOfLatest = 0;

            for (int i = 1; i < releasesList.Count; i++)
            {
                var currentRelease = releasesList[i];
                var currentLatest = releasesList[indexOfLatest];

                // Select the newest version within all the final versions
                if (currentRelease.IsNewerThan(currentLatest))
                {
                    indexOfLatest = i;
                }
            }

            // Latest release
            var latest = releasesList[indexOfLatest]; // Every version lower than this is considered conflicting

            var conflicts = new List<DSSoftware>();

            // Check the other applications for conflict

            foreach (var application in dev)
            {
                // A pre-release equal to or older than the newest final conflicts; for example
                // with final 2.1.5, RC 2.1.5 and beta 2.1.3 conflict, while beta 2.1.7 does not.
                if (!application.IsNewerThan(latest))
                {
                    conflicts.Add(application);
                }
            }

            // Returning null rather than an empty conflict keeps Conflict objects meaningful: each
            // has at least one version to remove.
            if (conflicts.Count == 0) // Found no conflicts
            {
                return null;
            }

            return new Conflict(latest, conflicts);
        }

        #endregion Protected Methods
    }
}
