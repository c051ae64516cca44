/*
 * Tracks progress of a multi-step job: a step counter, job and step start times, a status message
 * and an elapsed-time message. It also keeps a static table of step names that can be printed
 * through an error-handler delegate. Every locked member uses one static lock, so all JobStep
 * instances serialize against each other.
 */
using System;
using System.Collections.Generic;

namespace Ralnedex.SecondaryAnalysis
{
    public class JobStep
    {
        public int NumberOfSteps;

        public int StepNumber { get; set; }

        public DateTime StepStartTime { get; set; }

        public DateTime StartTime { get; set; }

        public string StepName { get; set; }

        /// <summary>
        /// Static, so one lock guards these members across every JobStep instance.
        /// </summary>
        private static readonly object JobStepLock = new object();

        private string _currentStepMessage = string.Empty;

        public string CurrentStepMessage
        {
            get
            {
                var taken = false;
                string value;
                try
                {
                    System.Threading.Monitor.Enter(JobStepLock, ref taken);
                    value = _currentStepMessage;
                }
                finally
                {
                    if (taken) System.Threading.Monitor.Exit(JobStepLock);
                }
                return value;
            }

            set
            {
                var taken = false;
                try
                {
                    System.Threading.Monitor.Enter(JobStepLock, ref taken);
                    _currentStepMessage = value;
                }
                finally
                {
                    if (taken) System.Threading.Monitor.Exit(JobStepLock);
                }
            }
        }

        private string _currentTimeMessage = string.Empty;

        public string CurrentTimeMessage
        {
            get
            {
                var taken = false;
                string value;
                try
                {
                    System.Threading.Monitor.Enter(JobStepLock, ref taken);

                    // Recalculated only once a step has started; with StepNumber 0, the last
                    // stored or assigned message is returned unchanged.
                    if (StepNumber > 0)
                    {
                        _elapsedSeconds = System.DateTime.Now.Subtract(StartTime).TotalSeconds;
                        // For example, 3725 elapsed seconds give hours 1, minutes 62.08 minus 60 =
                        // 2, and seconds 3725 minus 3600 minus 120 = 5, shown as 01:02:05.
                        int hours = (int)(_elapsedSeconds / 3600.0);
                        int minutes = (int)((_elapsedSeconds / 60.0) - (hours * 60.0));
                        int seconds = (int)(_elapsedSeconds - (hours * 3600.0) - (minutes * 60.0));

                        _currentTimeMessage = "Elapsed Time (hh:mm:ss): "
                            + string.Format("{0:D2}:{1:D2}:{2:D2}", hours, minutes, seconds);
                    }


                    value = _currentTimeMessage;
                }
                finally
                {
                    if (taken) System.Threading.Monitor.Exit(JobStepLock);
                }
                return value;

            }
            set
            {
                var taken = false;
                try
                {
                    System.Threading.Monitor.Enter(JobStepLock, ref taken); // guards the variable
                    _currentTimeMessage = value;
                }
                finally
                {
                    if (taken) System.Threading.Monitor.Exit(JobStepLock);
                }
            }
        }

        private double _elapsedSeconds = 0;

        public double GetStepElapsedSeconds()
        {
            var taken = false;
            try
            {
                System.Threading.Monitor.Enter(JobStepLock, ref taken); // guards the variable
                // Measures from StepStartTime, which only callers set through its property;
                // Initialize leaves it alone.
                _elapsedSeconds = DateTime.Now.Subtract(StepStartTime).TotalSeconds;
            }
            finally
            {
                if (taken) System.Threading.Monitor.Exit(JobStepLock);
            }
            return _elapsedSeconds;
        }

        /// <summary>
        /// Static, so it is shared by all instances; keyed by step number, so ListSteps prints in
        /// ascending step order.
        /// </summary>
        public static SortedDictionary<int, string> AllJobSteps = new SortedDictionary<int, string>();

        public void Initialize(int numberOfSteps)
        {
            NumberOfSteps = numberOfSteps;
            StepNumber = 0;
            // StartTime drives CurrentTimeMessage; StepStartTime is left as it was.
            StartTime = DateTime.Now;
        }

        public void Reset()
        {
            // Only the counter goes back to 0, which stops CurrentTimeMessage from recalculating
            // until a step number is set again.
            StepNumber = 0;
        }

        public void ListSteps(ErrorHandler OnError)
        {
            foreach (var sp in AllJobSteps)
            {
                // Each entry goes out through the supplied delegate as a tab, then Step 2 of 5
                // followed by the step name, for example.
                OnError(string.Format("\tStep {0} of {1}: {2}", sp.Key, NumberOfSteps, sp.Value));
            }
        }

    }
}
