using Xunit;

// The tests share Mono's registry, %TEMP% and Oem.Instance, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
