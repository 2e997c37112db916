using Xunit;

// The engine stand-in is one per process, so tests that boot it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
