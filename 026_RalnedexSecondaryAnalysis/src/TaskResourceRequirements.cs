using System;
using System.Linq;

namespace Ralnedex.SecondaryAnalysis
{
    /// <summary>
    /// Describes a task's core and memory needs and turns them into a local parallel plan or a
    /// cluster slot count. Static state is shared by every instance and must be set by
    /// InitializeAvailableResources first.
    /// </summary>
    public class TaskResourceRequirements
    {
        /// <summary>
        /// Static variable specifying the number of cores to use for multithreaded tasks
        /// </summary>
        public static int NumCores;
        /// <summary>
        /// Static variable specifying the amount of available physical memory.
        /// Retrieved at runtime.
        /// </summary>
        public static double AvailableMemory;
        /// <summary>
        /// Maxmimum number of cores this task can use.
        /// </summary>
        public readonly int MaxCores;
        /// <summary>
        /// If you can use extra cores, how much memory will each extra core consume.
        /// </summary>
        public readonly double MemoryGBPerExtraCore;
        /// <summary>
        /// Minimum number of cores this task can use.
        /// </summary>
        public readonly int MinCores;
        /// <summary>
        /// Minimum memory required to run this task.
        /// </summary>
        public readonly double MinMemoryGB;

        /// <summary>
        /// Set only by InitializeAvailableResources. Every slot method and the multithreaded
        /// default read it, so calling them before initialization dereferences null.
        /// </summary>
        protected static IsisConfiguration _config;

        /// <summary>
        /// Initializes the system resource with the specified number of available cores
        /// </summary>
        /// <param name="MaximumThreadCount">The number of computational cores to make available</param>
        public static void InitializeAvailableResources(int MaximumThreadCount, IsisConfiguration config)
        {
            _config = config;
            
            // Zero or a negative count means no limit, so all processors are used. A positive
            // count can only lower the processor count, never raise it.
            if (MaximumThreadCount > 0)
            {
                // Use up to the specified number of threads
                NumCores = Math.Min(Environment.ProcessorCount, MaximumThreadCount);
            }
            else
            {
                NumCores = Environment.ProcessorCount;
            }
            // On a machine with 2 GB or less this becomes zero or negative, and then the memory
            // limit in GetParallelParameters allows no parallel tasks.
            AvailableMemory = MachineInfo.TotalPhysicalMemoryGB() - 2.0; // leave 2 gig for the OS
        }

        /// <summary>
        /// Provides the default resource requirements for a task that cannot be parallized
        /// </summary>
        public static TaskResourceRequirements GetDefaultSingleThreadedTaskResourceRequirements()
        {
            return new TaskResourceRequirements(1, 4.0);
        }

        /// <summary>
        /// Provides the default resource requirements for a task that can use multiple cores
        /// </summary>
        public static TaskResourceRequirements GetDefaultMultiThreadedTaskResourceRequirements()
        {
            // The minimum core count comes from the cluster configuration, so
            // InitializeAvailableResources must have run. With at most 20 cores, 4 GB plus 0.5 GB
            // per extra core tops out at 4 + 0.5 * (20 - min) GB.
            return new TaskResourceRequirements(_config.ClusterMinNumCoresOnNode, 20, 4.0, 0.5);
        }

        /// <summary>
        /// Constructor for tasks that can run in a multi-threaded environment
        /// </summary>
        /// <param name="minCores"></param>
        /// <param name="maxCores"></param>
        /// <param name="minMemoryGB"></param>
        /// <param name="memoryGBPerExtraCore"></param>
        public TaskResourceRequirements(int minCores, int maxCores, double minMemoryGB, double memoryGBPerExtraCore)
        {
            MinCores = minCores;
            MaxCores = maxCores;
            MinMemoryGB = minMemoryGB;
            MemoryGBPerExtraCore = memoryGBPerExtraCore;
        }

        /// <summary>
        /// Specific resource constructor
        /// </summary>
        /// <param name="Cores">Number of cores required</param>
        /// <param name="memoryGB">Amount of memory in gigabytes required</param>
        public TaskResourceRequirements(int Cores, double memoryGB)
        {
            // A fixed-size task: min and max cores are equal and extra-core memory is zero, so the
            // memory per task is always memoryGB.
            MinCores = Cores;
            MaxCores = Cores;
            MinMemoryGB = memoryGB;
            MemoryGBPerExtraCore = 0;
        }

        /// <summary>
        /// Tries every core count from MinCores to MaxCores and keeps the one that allows the most
        /// tasks at once. The &gt;= test means a tie goes to the larger core count. For example,
        /// with 16 cores, 40 GB, min 1, max 4, 4 GB base and 0.5 GB per extra core: 1 core gives
        /// min(16, 10) = 10 tasks, 2 cores give min(8, 8) = 8, so 1 core wins. The comparison uses
        /// the value already capped by numberTasks, so once the cap is reached, larger core counts
        /// that can still run that many tasks replace smaller ones.
        /// </summary>
        private void GetParallelParameters(int numberTasks, out int numberCoresPerTask, out int maximumParallelTasks)
        {
            numberCoresPerTask = MinCores;
            maximumParallelTasks = 1;
            // If MinCores is greater than MaxCores the loop never runs, and the starting values
            // (MinCores cores, one task) are returned.
            for (int cores = MinCores; cores <= MaxCores; ++cores)
            {
                // Parallelism can be limited by number of cores
                int potentialParallelTasksCoreLimited = NumCores / cores;
                // Parallelism can be limited by amount of memory
                int potentialParallelTasksMemoryLimited = (int)(AvailableMemory / (MinMemoryGB + ((cores - MinCores) * MemoryGBPerExtraCore)));
                // Parallelism is limited by the scarce resource of cores or memory
                int potentialParallelTasks = Math.Min(potentialParallelTasksCoreLimited, potentialParallelTasksMemoryLimited);
                // Choose the most parallelized strategy
                if (potentialParallelTasks >= maximumParallelTasks)
                {
                    numberCoresPerTask = cores;
                    // Limit to the actual number of tasks that need to be run - otherwise allocate resources evenly amongst all cores
                    maximumParallelTasks = Math.Min(potentialParallelTasks, numberTasks);
                }
            }
        }

        /// <summary>
        /// Slots needed for a task at its largest size: the larger of the core-based and
        /// memory-based counts, at least one, capped at 100. For example, 20 cores at 8 per slot
        /// gives 3, 13.5 GB at 6 GB per slot also gives 3, so the result is 3.
        /// </summary>
        public int GetMaxSlots()
        {
            int minSlotsRequired = 1;
            //minimum slots required to fullfill core requirements as defined by the cluster
            // it is possible that the cluster is only concerned with cores, not memory, in which
            // case the memory requirements  will be fulfilled by requesting a node with a lot of memory
            minSlotsRequired = Math.Max((int)Math.Ceiling((float)MaxCores / (float)_config.ClusterCoresPerSlot), minSlotsRequired);

            //number of slots required to fullfill memory requirements as defined by the cluster.
            // - we must assume that we can use all of the memory on the configured cores
            // - it is more likely that we are constrained by cores but we could have massive jobs# e.g calling
            double gigabytesRequired = MinMemoryGB + (MemoryGBPerExtraCore * (MaxCores - MinCores));
            minSlotsRequired = Math.Max((int)Math.Ceiling(gigabytesRequired / _config.ClusterGigabytesPerSlot), minSlotsRequired);
            
            // Upper limit on the slot request, applied after both core and memory needs are
            // counted.
            return Math.Min(minSlotsRequired, 100);
        }
        /// <summary>
        /// Slots for the task at its smallest size, with no floor of one and no upper limit. A
        /// MinCores of zero with zero memory gives zero.
        /// </summary>
        public int GetMinSlots()
        {
            // minimum slots to fullfill core and memory requirements  as defined by the cluter
            int minSlotsRequired = (int)Math.Ceiling((float)MinCores / (float)_config.ClusterCoresPerSlot);
            minSlotsRequired = Math.Max((int)Math.Ceiling(MinMemoryGB / _config.ClusterGigabytesPerSlot), minSlotsRequired);
            return minSlotsRequired;
        }

        //number of cores per slot as defined by the cluster.
        public int GetNumberCoresPerSlot()
        {
            return _config.ClusterCoresPerSlot;
        }

        //number of gigabytes per slot as defined by the cluster.
        public float GetGigabytesPerSlot()
        {
            return _config.ClusterGigabytesPerSlot;
        }

        /// <summary>
        /// A task whose loop found no usable size could give zero or fewer cores, so the result is
        /// raised to at least one.
        /// </summary>
        public int GetNumberCoresPerTask(int numberTasks)
        {
            int numberCoresPerTask;
            int maximumParallelTasks;
            GetParallelParameters(numberTasks, out numberCoresPerTask, out maximumParallelTasks);
            return Math.Max(1, numberCoresPerTask);
        }

        /// <summary>
        /// Zero tasks, or no memory headroom, would otherwise give zero parallel tasks. The floor
        /// keeps at least one running.
        /// </summary>
        public int GetMaximumParallelTasks(int numberTasks)
        {
            int numberCoresPerTask;
            int maximumParallelTasks;
            GetParallelParameters(numberTasks, out numberCoresPerTask, out maximumParallelTasks);
            return Math.Max(1, maximumParallelTasks);
        }
    }
}
