using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Ixtarex.Util
{
    /// <summary>
    /// This class can run other programs or commands and it allowed to kill them or get their output.
    /// </summary>
    public class RunProcess
    {
        private Process process;
        private ProcessStartInfo info;
        private bool outputConsole;
        private bool saveOutput;
        /// <summary>
        /// Splits at the first space: the text before it is the program path and the rest are its
        /// arguments. A command with no space is a program path with no arguments.
        /// </summary>
        public RunProcess(string command)
        {
            int index = command.IndexOf(' ');
            if (index < 0)
                index = command.Length;
            string processPath = command.Substring(0, index).Trim();
            string arguments = command.Substring(index, command.Length - index).Trim();
            Init(processPath, arguments);
        }

        /// <summary>
        /// Takes the program path and argument string as given, without splitting.
        /// </summary>
        public RunProcess(string processPath, string arguments)
        {
            Init(processPath, arguments);
        }

        /// <summary>
        /// Both streams are redirected, with no shell and no window, so output reaches this object
        /// only through the read events.
        /// </summary>
        private void Init(string processPath, string arguments)
        {
            info = new ProcessStartInfo();
            info.FileName = processPath;
            info.ErrorDialog = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            info.Arguments = arguments;
            process = null;
            outputConsole = true;
            saveOutput = false;
        }

        /// <summary>
        /// Starts the process and returns true at once unless blocking is set. When blocking, it
        /// waits until exit or cancellation and returns true only for exit code zero. Any exception
        /// while reading or waiting returns false.
        /// </summary>
        public bool Run(bool outputConsole = true, bool saveOutput = false, bool blocking = true, CancellationToken ct = default(CancellationToken))
        {
            // Releases any process kept from a previous run before starting again.
            DisposeProcess();

            // These are set before the process starts because the output handler reads them from
            // another thread.
            this.outputConsole = outputConsole;
            this.saveOutput = saveOutput;

            // The process is kept in the field, so a non-blocking run can be killed through this
            // object later; it is disposed by Kill, DisposeProcess or the next Run.
            Process newProcess = process = Process.Start(info);
            {
                if (newProcess != null)
                {
                    try
                    {
                        newProcess.OutputDataReceived += process_OutputDataReceived;
                        newProcess.ErrorDataReceived += process_OutputDataReceived;
                        newProcess.BeginOutputReadLine();
                        newProcess.BeginErrorReadLine();

                        if (blocking)
                        {
                            // Spins without sleeping until exit or cancellation, keeping one core
                            // busy the whole time.
                            while (!newProcess.HasExited && !ct.IsCancellationRequested)
                            {
                                ;
                            }

                            if (ct.IsCancellationRequested)
                            {
                                // Ends the process tree on cancellation, so the WaitForExit below
                                // can return.
                                KillAll(newProcess);
                            }

                            newProcess.WaitForExit();
                            // Refresh reloads the process state before ExitCode is read.
                            newProcess.Refresh();

                            // Exit Code is not 0 = Error
                            bool hasErrors = false;
                            if (newProcess.ExitCode != 0)
                            {
                                hasErrors = true;
                            }
                            DisposeProcess();
                            return !hasErrors;
                        }
                    }
                    catch
                    {
                        DisposeProcess();
                        return false;
                    }
                }
            }
            // Non-blocking runs, and starts that return no process, both count as success.
            return true;
        }

        /// <summary>
        /// Dispose of the process (can be safely called multiple times)
        /// </summary>
        public void DisposeProcess()
        {
            if (process != null)
            {
                process.Dispose();
                process = null;
            }
        }

        /// <summary>
        /// Stops the running process.
        /// </summary>
        public void Kill()
        {
            // Kill has an effect only while the process field is set.
            if (process != null)
            {
                try
                {
                    KillAll(process);
                    process.WaitForExit();
                }
                finally
                {
                    DisposeProcess();
                }
            }
        }

        private void KillAll(Process process)
        {
            if (process != null)
            {
                RecursiveKill(process.Id);
            }
        }

        private void RecursiveKill(int processId)
        {
            // Never kills the calling process itself.
            if (processId == Process.GetCurrentProcess().Id)
            {
                return;
            }

            // Only the given id is pushed; killing it kills its whole process tree.
            Stack<int> ToKill = new Stack<int>();

            // Push the parent first, it will be pop later
            ToKill.Push(processId);

            while (ToKill.Count > 0)
            {
                int id = ToKill.Pop();
                try
                {
                    Process currentProcess = Process.GetProcessById(id);
                    // ArgumentException is caught because GetProcessById throws it when the
                    // process has already exited.
                    currentProcess.Kill(true);
                }
                catch (ArgumentException)
                {
                    // Process already exited.
                }
            }
        }

        public event ItemEventHandler<string> OutputDataReceived;

        /// <summary>
        /// Handles both stdout and stderr, so the two streams mix in arrival order. It runs on a
        /// thread-pool thread.
        /// </summary>
        void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            string data = e.Data;
            // A null Data value marks the end of a stream and is dropped.
            if (data == null)
            {
                return;
            }

            if (saveOutput)
            {
                // Output starts as null and builds up across runs, because Run never clears it.
                // Each line gets a trailing "\n".
                Output += data + "\n";
            }

            if (outputConsole)
            {
                // Console.Write adds no newline, so console lines run together.
                Console.Write(data);
            }

            ItemEventHandler<string> handler = OutputDataReceived;

            if (handler != null)
            {
                {
                    handler(sender, new ItemEventArgs<string>(data));
                }
            }
        }

        /// <summary>
        /// Gets or sets the the output of the execute command.
        /// </summary>
        /// <value>The output.</value>
        public string Output
        {
            get;
            set;
        }
    }
}
