// The engine's statics are global: the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
