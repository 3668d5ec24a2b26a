// The game's engine stand-in keeps process-wide state (the data folder, PlayerPrefs), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
