/*
 * Runs an async body over every item with at most dop bodies in flight. The partitioner splits the
 * source into dop partitions, each running on its own Task.Run and awaiting its items one after
 * another. The returned task completes when all partitions finish and faults if any body throws.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Utilities.Common.Extensions
{
    public static class AsyncExtesions
    {
        public static Task ForEachAsync<T>(this IEnumerable<T> source, int dop, Func<T, Task> body)
        {
            var tasks = Partitioner.Create(source).GetPartitions(dop).Select(
                partition => Task.Run(async () =>
                {
                    using (partition)
                    {
                        while (partition.MoveNext())
                        {
                            await body.Invoke(partition.Current).ConfigureAwait(false);
                        }
                    }
                }));

            return Task.WhenAll(tasks);
        }
    }

}
