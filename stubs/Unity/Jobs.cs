// A stand-in for the Unity engine, written from this project's calls: jobs, run on this thread
// or scheduled in batches on the thread pool.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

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

	/// <summary>A scheduled job; Complete waits until all of it has run.</summary>
	public struct JobHandle
	{
		readonly Task _task;

		internal JobHandle(Task task)
		{
			_task = task;
		}

		public void Complete()
		{
			_task?.Wait();
		}
	}

	public static class IJobExtensions
	{
		/// <summary>Executes the job on the calling thread and returns when it is done.</summary>
		public static void Run<T>(this T jobData) where T : struct, IJob
		{
			jobData.Execute();
		}
	}

	public static class IJobParallelForExtensions
	{
		/// <summary>
		/// Executes the job for every index below arrayLength, innerloopBatchCount indices to a
		/// batch, the batches on the thread pool.
		/// </summary>
		public static JobHandle Schedule<T>(this T jobData, int arrayLength, int innerloopBatchCount) where T : struct, IJobParallelFor
		{
			int batchCount = Math.Max(1, innerloopBatchCount);
			List<Task> batches = new List<Task>();
			for (int start = 0; start < arrayLength; start += batchCount)
			{
				int begin = start;
				int end = Math.Min(arrayLength, start + batchCount);
				batches.Add(Task.Run(() =>
				{
					for (int index = begin; index < end; index++)
					{
						jobData.Execute(index);
					}
				}));
			}
			return new JobHandle(Task.WhenAll(batches));
		}
	}
}
