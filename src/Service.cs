/*
 * Runs the update cycle as a Windows service. OnStart starts ProcessUpdateSystem on the thread
 * pool with a fresh cancellation token, and OnStop cancels that token and waits for the loop to
 * end. Each pass runs one UpdateSystemRepository cycle under a lock, logs any exception that
 * escapes it, records the next due time and then waits 30 minutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Threading;
using SystemUpdateService.Helper;
using SystemUpdateService.BLL;

namespace SystemUpdateService
{
    partial class SystemUpdate : ServiceBase
    {
        private List<Task> _tasks;
        private CancellationTokenSource _cancellationTokenSource;
        readonly object _lockObject = new object();

        public SystemUpdate()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Being async void, OnStart returns control to the service host at its first await, so the
        /// loop does not hold up startup.
        /// </summary>
        protected override async void OnStart(string[] args)
        {
            _cancellationTokenSource = new CancellationTokenSource();

            _tasks = new List<Task>
                   {
                       Task.Run(() => ProcessUpdateSystem(_cancellationTokenSource.Token))
                   };
            try
            {
                await Task.WhenAll(_tasks);
            }
            catch (OperationCanceledException)
            {
            }
        }

        protected override void OnStop()
        {
            _cancellationTokenSource.Cancel();
            try
            {
                // Cancelling makes the delay throw, so the task ends as canceled and WaitAll
                // raises the AggregateException expected here.
                Task.WaitAll(_tasks.ToArray());
            }
            catch (AggregateException)
            {
            }
            finally
            {
                _cancellationTokenSource.Dispose();
            }
        }

        public async Task ProcessUpdateSystem(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    lock (_lockObject)
                    {
                        UpdateSystemRepository updateSystem = new UpdateSystemRepository();
                        updateSystem.UpdateSystem();
                        
                    }
                }
                catch (Exception ex)
                {
                    AppConfiguration.CreateErrorFileAndWriteError(ex);
                }
                // The logged time is now plus 30 minutes, the same span as the delay below.
                AppConfiguration.CreateInfoFileAndWritePlay((int)IntervalType.Minutes, $"Next play for ProcessUpdateSystem on Time:  ", 30);
                await Task.Delay(new TimeSpan(0, 30, 0), token); 
            }
        }
    }
}
