using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Maps.Common.Utils
{
    public class FileSystemManipulator
    {
        ///<summary>  
        /// 
        /// The FileSystemManipulator can be used to move or copy files.
        /// After adding commands to this class, the Run method begins the operation.
        /// 
        /// * Each operation has a retry count and retry time-out, which can be used to avoid failing because a driver is unavailable.
        /// 
        ///
        /// * Also, each step has a "Cleanup" method to perform additional steps after the copy is finished, for example to delete the 
        /// original files after a move is complete.
        /// 
        /// * If any operation fails (that is, an exception gets raised), there is a "Rollback" method associated with each operation that will revert the
        /// change that was made.  Rollback operations also have a retry count and timeout.  Hopefully the rollback will succeed, but if it does not,
        /// the operation will be left in a partially completed state.
        /// </summary>

        public event EventHandler<FileSystemManipulatorStartedEventArgs> Started;
        public event EventHandler<FileSystemManipulatorFinishedEventArgs> Finished;
        public event EventHandler<FileSystemManipulatorProgressChangedEventArgs> ProgressChanged;

        /// <summary>
        /// Once set, this flag is never cleared, so an instance accepts commands only until its
        /// first Run.
        /// </summary>
        private bool running;
        private readonly List<FileSystemCommand> commands;
        /// <summary>
        /// The index is also read by OnFinished. Every command below it is reported as not rolled
        /// back.
        /// </summary>
        private int currentCommandIndex;

        /// <inheritdoc/>
        public FileSystemManipulator()
        {
            running = false;
            currentCommandIndex = -1;
            commands = new List<FileSystemCommand>();
        }

        /// <inheritdoc/>
        public void AddCommand(FileSystemCommand command)
        {
            if (running) { throw new InvalidOperationException("Cannot add commands while running"); }

            commands.Add(command);
        }

        /// <inheritdoc/>
        public void Run()
        {
            running = true;

            var workerThread = new BackgroundWorker()
            {
                WorkerReportsProgress = false
            };
            // Run returns at once and all work happens on the BackgroundWorker. Results come only
            // through the events, which are raised on that worker thread.
            workerThread.DoWork += RunInternal; ;
            workerThread.RunWorkerCompleted += (a, b) => { workerThread?.Dispose(); };

            workerThread.RunWorkerAsync();
        }

        private void RunInternal(object sender, DoWorkEventArgs e)
        {
            currentCommandIndex = 0;

            OnStarted();

            // Forward the commands
            while (currentCommandIndex < commands.Count)
            {
                // Get the command to execute
                var cmd = commands[currentCommandIndex];

                // Execute the command.  If there is a problem, rollback to the 
                // beginning state, unless that fails too, then bail.
                try
                {
                    cmd.Execute();
                }
                catch (Exception exec1ex)
                {
                    // Rolls back in reverse order, starting from the last command that succeeded.
                    // The failed command itself is never rolled back.
                    while (currentCommandIndex >= 1)
                    {
                        // Rollback the last change.  If this fails, then we're probably
                        // left in an indeterminate state.
                        try
                        {
                            commands[currentCommandIndex - 1].Rollback();
                        }
                        catch (Exception exec2ex)
                        {
                            // A failed rollback raises Finished once and stops the rollback.
                            OnFinished(exec1ex, exec2ex);
                            return;
                        }

                        currentCommandIndex--;
                        // Progress counts back down toward zero during a rollback.
                        UpdateProgress();
                    }

                    // Send the exception that caused the rollback.
                    OnFinished(exec1ex);
                    return;
                }

                currentCommandIndex++;
                UpdateProgress();
            }

            // Cleanup
            Exception cleanupException = null;
            for (var copyIndex = 0; copyIndex < commands.Count; copyIndex++)
            {
                try
                {
                    commands[copyIndex].Cleanup();
                }
                catch (Exception cleanupEx)
                {
                    if (cleanupException == null) { cleanupException = cleanupEx; }
                }
            }

            OnFinished(cleanupException);
        }

        private void UpdateProgress()
        {
            // An empty command list gives 0/0, but the loop never runs then, so this is not
            // reached.
            OnProgressChanged(100.0 * currentCommandIndex / commands.Count);
        }

        private void OnStarted()
        {
            Started?.Invoke(this, new FileSystemManipulatorStartedEventArgs());
        }

        private void OnFinished(Exception exception = null, Exception rollbackException = null)
        {
            // Summarize the commands that were not rolled back
            var unrollbackedCommands = new List<FileSystemCommand>();
            // After a full rollback the index is 0 and the list is empty. After success it equals
            // the command count.
            for (var i = 0; i < currentCommandIndex; i++)
            {
                unrollbackedCommands.Add(commands[i]);
            }

            Finished?.Invoke(this, new FileSystemManipulatorFinishedEventArgs(exception, rollbackException, unrollbackedCommands));
        }

        private void OnProgressChanged(double percentage)
        {
            ProgressChanged?.Invoke(this, new FileSystemManipulatorProgressChangedEventArgs(percentage));
        }
    }

    /// <summary>
    /// To enable subscribing to the FileSystemManipulator's Progressed event.
    /// </summary>
    public class FileSystemManipulatorStartedEventArgs : EventArgs
    {
        public FileSystemManipulatorStartedEventArgs()
        {
        }
    }


    /// <summary>
    /// To enable subscribing to the FileSystemManipulator's Finished event.
    ///
    /// Hint: Check for null before trying to read the Exception, RollbackException, and UnrollbackedCommands properties.
    /// </summary>
    public class FileSystemManipulatorFinishedEventArgs : EventArgs
    {
        public Exception Exception { get; }
        public Exception RollbackException { get; }
        public List<FileSystemCommand> UnrollbackedCommands { get; }

        public FileSystemManipulatorFinishedEventArgs(Exception exception)
        {
            Exception = exception;
            RollbackException = null;
            UnrollbackedCommands = null;
        }

        public FileSystemManipulatorFinishedEventArgs(Exception exception, Exception rollbackException, List<FileSystemCommand> unrollbackedCommands)
        {
            Exception = exception;
            RollbackException = rollbackException;
            UnrollbackedCommands = unrollbackedCommands;
        }
    }


    /// <summary>
    /// To enable subscribing to the FileSystemManipulator's ProgressChanged event.
    /// </summary>
    public class FileSystemManipulatorProgressChangedEventArgs : EventArgs
    {
        public double ProgressPercentage { get; }

        public FileSystemManipulatorProgressChangedEventArgs(double percentage)
        {
            this.ProgressPercentage = percentage;
        }
    }
}
