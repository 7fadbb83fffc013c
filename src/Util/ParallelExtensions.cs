/*
 * Runs an async body for each item of a sequence through a Dataflow ActionBlock, with an optional
 * concurrency limit and an optional scheduler.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace Obtalia.Map2Plan.FileUploader.Util;

public static class ParallelExtensions
{
    public static Task AsyncParallelForEach<T>(
        this IEnumerable<T> source,
        Func<T, Task> body,
        int maxDegreeOfParallelism = DataflowBlockOptions.Unbounded,
        TaskScheduler scheduler = null)
    {
        ExecutionDataflowBlockOptions options = new ExecutionDataflowBlockOptions
        {
            MaxDegreeOfParallelism = maxDegreeOfParallelism
        };

        if (scheduler != null)
            options.TaskScheduler = scheduler;

        var block = new ActionBlock<T>(body, options);

        // The whole source is enumerated and queued before the task is returned, and Completion
        // faults if any body throws.
        foreach (var item in source)
            block.Post(item);

        block.Complete();

        return block.Completion;
    }
}
