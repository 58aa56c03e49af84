using Xunit;

// The tests share LocalApplicationData (ipc.json, sidebar width) and the Windows Forms thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
