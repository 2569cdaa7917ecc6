using Xunit;

// The parts' tests share process-wide state as the agent does (the runtime's static settings, the
// cloud base addresses read once, one cloud stand-in), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
