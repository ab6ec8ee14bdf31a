// Stand-in for Unity.Jobs.JobHandle, not the package: the stand-in transport does its work when a
// job is scheduled, so completing one has nothing left to wait for.
namespace Unity.Jobs {
    public struct JobHandle {
        public void Complete() { }
    }
}
