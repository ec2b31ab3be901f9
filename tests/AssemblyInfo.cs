using Xunit;

// The log writer the operations use is one for the whole process: test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
