using Xunit;

// GL is bound to one thread and the runtime's state is static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
