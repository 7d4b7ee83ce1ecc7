using Xunit;

// The library keeps its state in static classes (current connection, mail settings, caches): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
