// Plain stand-in for the Windows Task Scheduler COM library (namespace TaskScheduler), written for Final Days from
// the calls in SteamApiHelper.LaunchDetachedProcess. Nothing is registered with an operating-system scheduler: the
// folder keeps its tasks in memory, and running a task starts each of its exec actions as a separate process with
// System.Diagnostics.Process.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;

namespace TaskScheduler
{
    public enum _TASK_ACTION_TYPE
    {
        TASK_ACTION_EXEC = 0,
        TASK_ACTION_COM_HANDLER = 5,
        TASK_ACTION_SEND_EMAIL = 6,
        TASK_ACTION_SHOW_MESSAGE = 7
    }

    public enum _TASK_CREATION
    {
        TASK_VALIDATE_ONLY = 1,
        TASK_CREATE = 2,
        TASK_UPDATE = 4,
        TASK_CREATE_OR_UPDATE = 6,
        TASK_DISABLE = 8
    }

    public enum _TASK_LOGON_TYPE
    {
        TASK_LOGON_NONE = 0,
        TASK_LOGON_PASSWORD = 1,
        TASK_LOGON_S4U = 2,
        TASK_LOGON_INTERACTIVE_TOKEN = 3
    }

    public enum _TASK_RUN_FLAGS
    {
        TASK_RUN_NO_FLAGS = 0,
        TASK_RUN_AS_SELF = 1,
        TASK_RUN_IGNORE_CONSTRAINTS = 2
    }

    public enum _TASK_STATE
    {
        TASK_STATE_UNKNOWN = 0,
        TASK_STATE_DISABLED = 1,
        TASK_STATE_QUEUED = 2,
        TASK_STATE_READY = 3,
        TASK_STATE_RUNNING = 4
    }

    public interface ITaskService
    {
        void Connect(object serverName = null, object user = null, object domain = null, object password = null);
        ITaskDefinition NewTask(int flags);
        ITaskFolder GetFolder(string path);
    }

    public interface IRegistrationInfo
    {
        string Description { get; set; }
        string Author { get; set; }
    }

    public interface ITaskSettings
    {
        int Priority { get; set; }
        string ExecutionTimeLimit { get; set; }
    }

    public interface IAction
    {
        _TASK_ACTION_TYPE Type { get; }
    }

    public interface IExecAction : IAction
    {
        string Path { get; set; }
        string Arguments { get; set; }
        string WorkingDirectory { get; set; }
    }

    public interface IActionCollection : IEnumerable<IAction>
    {
        IAction Create(_TASK_ACTION_TYPE type);
    }

    public interface ITaskDefinition
    {
        IRegistrationInfo RegistrationInfo { get; }
        ITaskSettings Settings { get; }
        IActionCollection Actions { get; }
    }

    public interface IRunningTask
    {
        _TASK_STATE State { get; }
    }

    public interface IRegisteredTask
    {
        string Path { get; }
        _TASK_STATE State { get; }
        int LastTaskResult { get; }
        IRunningTask RunEx(object parameters, int flags, int sessionId, string user);
    }

    public interface ITaskFolder
    {
        IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId, object password, _TASK_LOGON_TYPE logonType, object sddl = null);
        void DeleteTask(string name, int flags);
    }

    /// <summary>
    /// The scheduler service object (the COM class <c>TaskScheduler.TaskScheduler</c>).
    /// </summary>
    public class TaskScheduler : ITaskService
    {
        private static readonly Dictionary<string, TaskFolder> Folders = new Dictionary<string, TaskFolder>(StringComparer.OrdinalIgnoreCase);

        public bool Connected { get; private set; }

        public void Connect(object serverName = null, object user = null, object domain = null, object password = null)
        {
            Connected = true;
        }

        public ITaskDefinition NewTask(int flags)
        {
            return new TaskDefinition();
        }

        public ITaskFolder GetFolder(string path)
        {
            lock (Folders)
            {
                if (!Folders.TryGetValue(path, out var folder))
                {
                    folder = new TaskFolder();
                    Folders.Add(path, folder);
                }
                return folder;
            }
        }
    }

    internal class RegistrationInfo : IRegistrationInfo
    {
        public string Description { get; set; }
        public string Author { get; set; }
    }

    internal class TaskSettings : ITaskSettings
    {
        public int Priority { get; set; } = 7;
        public string ExecutionTimeLimit { get; set; } = "PT72H";
    }

    internal class ExecAction : IExecAction
    {
        public _TASK_ACTION_TYPE Type => _TASK_ACTION_TYPE.TASK_ACTION_EXEC;
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }

    internal class ActionCollection : List<IAction>, IActionCollection
    {
        public IAction Create(_TASK_ACTION_TYPE type)
        {
            if (type != _TASK_ACTION_TYPE.TASK_ACTION_EXEC)
            {
                throw new NotSupportedException("Only exec actions are supported: " + type);
            }

            var action = new ExecAction();
            Add(action);
            return action;
        }
    }

    internal class TaskDefinition : ITaskDefinition
    {
        public IRegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public ITaskSettings Settings { get; } = new TaskSettings();
        public IActionCollection Actions { get; } = new ActionCollection();
    }

    internal class RegisteredTask : IRegisteredTask, IRunningTask
    {
        private const int ErrorFileNotFound = unchecked((int)0x80070002);
        private const int TaskHasNotRun = 0x00041303;

        private readonly TaskDefinition _definition;
        private readonly List<Process> _processes = new List<Process>();

        public RegisteredTask(string path, TaskDefinition definition)
        {
            Path = path;
            _definition = definition;
            LastTaskResult = TaskHasNotRun;
        }

        public string Path { get; }

        public int LastTaskResult { get; private set; }

        public _TASK_STATE State
        {
            get
            {
                lock (_processes)
                {
                    foreach (var process in _processes)
                    {
                        if (!process.HasExited)
                        {
                            return _TASK_STATE.TASK_STATE_RUNNING;
                        }
                    }
                }
                return _TASK_STATE.TASK_STATE_READY;
            }
        }

        public IRunningTask RunEx(object parameters, int flags, int sessionId, string user)
        {
            foreach (var action in _definition.Actions)
            {
                var execAction = (ExecAction)action;
                var startInfo = new ProcessStartInfo(execAction.Path, execAction.Arguments ?? "")
                {
                    UseShellExecute = false,
                    WorkingDirectory = execAction.WorkingDirectory ?? Environment.CurrentDirectory
                };

                try
                {
                    var process = Process.Start(startInfo);
                    lock (_processes)
                    {
                        _processes.Add(process);
                    }
                    LastTaskResult = 0;
                }
                catch (Win32Exception ex)
                {
                    LastTaskResult = ex.NativeErrorCode == 2 ? ErrorFileNotFound : unchecked((int)0x80070000 | (ex.NativeErrorCode & 0xFFFF));
                    return this;
                }
            }
            return this;
        }
    }

    internal class TaskFolder : ITaskFolder
    {
        private readonly Dictionary<string, RegisteredTask> _tasks = new Dictionary<string, RegisteredTask>(StringComparer.OrdinalIgnoreCase);

        public IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId, object password, _TASK_LOGON_TYPE logonType, object sddl = null)
        {
            var task = new RegisteredTask(path, (TaskDefinition)definition);
            lock (_tasks)
            {
                _tasks[path] = task;
            }
            return task;
        }

        public void DeleteTask(string name, int flags)
        {
            lock (_tasks)
            {
                _tasks.Remove(name);
            }
        }
    }
}
