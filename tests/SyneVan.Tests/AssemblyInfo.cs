// One app per process at a time: the platform's stand-ins are process-wide, as on a device.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
