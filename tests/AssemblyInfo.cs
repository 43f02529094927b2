// The engine stand-in is one scene per process and the Core bridge has one fixed port: no test runs beside another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
