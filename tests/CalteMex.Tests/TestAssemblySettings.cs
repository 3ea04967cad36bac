// Windows Forms under Mono starts its X11 driver and libgdiplus once per process; test classes that
// reach it from parallel threads crash the test host now and then, so the classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
