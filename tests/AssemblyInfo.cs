// The plug-in's statics and Harmony patches are shared by every test.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
