using Xunit;

// The plug-in keeps process-wide state (NetManager.Instance, Harmony patches, the game stand-in's objects),
// and example copies share named mutexes: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
