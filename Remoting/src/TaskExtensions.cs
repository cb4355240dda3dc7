/*
 * Reads the Result of a task whose result type is known only at run time, through reflection on
 * its Result property. The getter delegate is cached per concrete task type under a lock.
 */
using System;
using System.Collections.Generic;

namespace Remoting
{
    public static class TaskExtensions
    {

        static Dictionary<Type, GetResultFromTaskDelegate> GetTaskDelegates = new Dictionary<Type, GetResultFromTaskDelegate>();
        delegate object GetResultFromTaskDelegate(System.Threading.Tasks.Task task);

        public static object GetResult(this System.Threading.Tasks.Task task)
        {
            GetResultFromTaskDelegate del = null;
            lock (GetTaskDelegates)
            {
                if (GetTaskDelegates.TryGetValue(task.GetType(), out del))
                {
                    return del(task);
                }
            }
            // Built outside the lock; if two threads race, the later delegate simply overwrites
            // the earlier one in the cache.
            del = new GetResultFromTaskDelegate(task.GetType().GetProperty("Result").GetValue);
            lock (GetTaskDelegates)
            {
                GetTaskDelegates[task.GetType()] = del;
                return del(task);
            }
        }
    }
}
