// Stand-in for Unity.Jobs' IJob and IJobParallelFor (Schedule executes the job at once on the calling thread).
namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public interface IJobParallelFor
    {
        void Execute(int index);
    }

    public static class IJobExtensions
    {
        /// <summary>
        /// Runs Execute at once and ignores dependsOn; Unity queues the job for worker threads.
        /// </summary>
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default(JobHandle)) where T : struct, IJob
        {
            jobData.Execute();
            return default(JobHandle);
        }
    }

    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default(JobHandle)) where T : struct, IJobParallelFor
        {
            for (int i = 0; i < arrayLength; i++) jobData.Execute(i);
            return default(JobHandle);
        }
    }
}
