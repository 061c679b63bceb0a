using Xunit;

// Several tests add listeners to the process-wide Trace listeners and the service locator.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
