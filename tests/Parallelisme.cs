using Xunit;

// A session configures process-wide state (the log and NF525 audit folder, the signing key of its data folder):
// two sessions at once would write into each other's folder, so the tests run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
