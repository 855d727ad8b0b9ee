using Xunit;

// The parts share the registry, the policy file and loopback ports: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
