// The configuration folder is fixed, so tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
