/*
 * Eager extension helpers over sequences that build List results instead of deferred LINQ queries.
 * ForEach runs an action per element. Map and MapNotNull transform elements, the latter dropping
 * null results. The two Partition overloads split a sequence into two lists by a predicate or into
 * groups by pairwise comparison. A null source is tolerated by every helper: ForEach does nothing,
 * Map, MapNotNull and the grouping Partition return null, and the two-way Partition returns two
 * empty sequences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace SharedUtility;

public static class FunctionalHelpers
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void ForEach<T>(this IEnumerable<T> enumerable, Action<T> action)
    {
        if (enumerable == null) return;

        foreach (var e in enumerable)
        {
            action.Invoke(e);
        }
    }

    /// <summary>
    /// The whole source is enumerated immediately and the results are kept in a new list in source
    /// order, so transform runs exactly once per element.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IEnumerable<R> Map<T, R>(this IEnumerable<T> enumerable, Func<T, R> transform)
    {
        if (enumerable == null) return null;

        var res = new List<R>();

        foreach (var e in enumerable)
        {
            res.Add(transform.Invoke(e));
        }

        return res;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IList<R> Map<T, R>(this IList<T> list, Func<T, R> transform)
    {
        // The cast argument makes the call resolve to the IEnumerable overload, whose List result
        // already implements IList, so the as-cast succeeds. A null list yields null.
        return Map(list as IEnumerable<T>, transform) as IList<R>;
    }


    /// <summary>
    /// Elements whose transform result is null are dropped, so the output can be shorter than the
    /// input. The class constraint is what allows the null test.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IEnumerable<R> MapNotNull<T, R>(this IEnumerable<T> enumerable, Func<T, R> transform)
        where R : class
    {
        if (enumerable == null) return null;

        var res = new List<R>();

        foreach (var e in enumerable)
        {
            var t = transform.Invoke(e);

            if (t != null)
            {
                res.Add(t);
            }
        }

        return res;
    }

    /// <summary>
    /// Each element goes to exactly one list, group1 when the predicate is true and group2
    /// otherwise, and both lists keep source order.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static (IEnumerable<T> group1, IEnumerable<T> group2) Partition<T>(this IEnumerable<T> enumerable,
        Func<T, bool> predicate)
    {
        if (enumerable == null) return (Enumerable.Empty<T>(), Enumerable.Empty<T>());

        var group1 = new List<T>();
        var group2 = new List<T>();

        foreach (var e in enumerable)
        {
            if (predicate.Invoke(e))
            {
                group1.Add(e);
            }
            else
            {
                group2.Add(e);
            }
        }

        return (group1, group2);
    }

    /// <summary>
    /// Greedy grouping: each element is tested against the first element of every existing group in
    /// creation order and joins the first group where the predicate is true. Otherwise it starts a
    /// new group. Example with "same tens digit" on 1, 2, 11, 12: 1 opens a group; 2 matches 1; 11
    /// fails against 1 and opens a group; 12 fails against 1, then matches 11. The result is [1,2]
    /// and [11,12]. Empty input gives no groups.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IEnumerable<IEnumerable<T>> Partition<T>(this IEnumerable<T> enumerable,
        Func<Tuple<T, T>, bool> predicate)
    {
        if (enumerable == null) return null;

        var groups = new List<List<T>>();

        foreach (var e in enumerable)
        {
            if (groups.Count == 0)
            {
                groups.Add(new List<T> { e });
            }
            else
            {
                var foundOne = false;

                foreach (var group in groups)
                {
                    if (group.Count == 0) continue;
                    var firstInGroup = group[0];

                    // The tuple is (new element, group's first element). Only the first element of
                    // a group is compared, so the predicate need not be transitive for grouping to
                    // proceed.
                    if (predicate.Invoke(Tuple.Create(e, firstInGroup)))
                    {
                        group.Add(e);
                        foundOne = true;
                        break;
                    }
                }

                if (!foundOne)
                {
                    groups.Add(new List<T> { e });
                }
            }
        }

        return groups;
    }
}
