// Stand-in for Windows PowerShell's System.Management.Automation (the PowerShell hosting API), which
// does not exist here. Only the members src/ uses. A pipeline is not run by a PowerShell engine: the
// stand-in site (StandInSite.cs) answers the few pipelines the project sends from the site file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading;
using Obrotro.LTSRAssistant.Stubs;

namespace System.Management.Automation
{
    /// <summary>A pipeline of commands (or one script) run in a runspace.</summary>
    public sealed class PowerShell : IDisposable
    {
        private readonly List<StandInCommand> mCommands = new List<StandInCommand>();

        private PowerShell()
        {
            Streams = new PSDataStreams();
        }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public Runspace Runspace { get; set; }

        public PSDataStreams Streams { get; private set; }

        public PowerShell AddScript(string script)
        {
            mCommands.Add(new StandInCommand(script, true));
            return this;
        }

        public PowerShell AddCommand(string cmdlet)
        {
            mCommands.Add(new StandInCommand(cmdlet, false));
            return this;
        }

        /// <summary>A switch parameter, or a name with no value.</summary>
        public PowerShell AddParameter(string parameterName)
        {
            return AddParameter(parameterName, StandInCommand.SwitchPresent);
        }

        public PowerShell AddParameter(string parameterName, object value)
        {
            if (mCommands.Count == 0)
            {
                throw new InvalidOperationException("A command is required to add a parameter. A command must be added to the PowerShell instance before adding a parameter.");
            }
            mCommands[mCommands.Count - 1].AddParameter(parameterName, value);
            return this;
        }

        /// <summary>Runs the pipeline; non-terminating errors go to Streams.Error.</summary>
        public Collection<PSObject> Invoke()
        {
            var output = new PSDataCollection<PSObject>();
            Run(new OutputSink<PSObject>(output));
            return new Collection<PSObject>(output.ToList());
        }

        /// <summary>
        /// The input collection and the settings are ignored in this stub, unlike PowerShell, which
        /// feeds the input items to the pipeline; the output is only ever written to. The pipeline
        /// runs on a thread-pool thread, and any exception it throws is held until EndInvoke.
        /// </summary>
        public IAsyncResult BeginInvoke<TInput, TOutput>(PSDataCollection<TInput> input, PSDataCollection<TOutput> output,
            PSInvocationSettings settings, AsyncCallback callback, object state)
        {
            if (output == null)
            {
                throw new ArgumentNullException("output");
            }
            var result = new PipelineAsyncResult(state);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    Run(new OutputSink<TOutput>(output));
                }
                catch (Exception ex)
                {
                    result.Error = ExceptionDispatchInfo.Capture(ex);
                }
                result.Complete();
                if (callback != null)
                {
                    callback(result);
                }
            });
            return result;
        }

        /// <summary>Waits for the pipeline and rethrows its terminating error.</summary>
        public PSDataCollection<PSObject> EndInvoke(IAsyncResult asyncResult)
        {
            // Only results from this stub's BeginInvoke are accepted; EndInvoke waits on the
            // completion event and then rethrows the held exception with its original stack trace.
            var result = asyncResult as PipelineAsyncResult;
            if (result == null)
            {
                throw new ArgumentException("The IAsyncResult was not returned by BeginInvoke of this PowerShell.", "asyncResult");
            }
            result.AsyncWaitHandle.WaitOne();
            if (result.Error != null)
            {
                result.Error.Throw();
            }
            return new PSDataCollection<PSObject>();
        }

        public void Dispose()
        {
            mCommands.Clear();
        }

        private void Run(IOutputSink output)
        {
            Runspace runspace = Runspace ?? Runspace.OpenDefault();
            runspace.CheckOpen();
            StandInSite.Run(mCommands, runspace.Modules, output, Streams.Error);
        }

        private sealed class OutputSink<T> : IOutputSink
        {
            private readonly PSDataCollection<T> mTarget;

            public OutputSink(PSDataCollection<T> target)
            {
                mTarget = target;
            }

            public void Add(PSObject item)
            {
                mTarget.Add((T)(object)item);
            }
        }

        private sealed class PipelineAsyncResult : IAsyncResult
        {
            private readonly ManualResetEvent mDone = new ManualResetEvent(false);

            public PipelineAsyncResult(object state)
            {
                AsyncState = state;
            }

            public ExceptionDispatchInfo Error { get; set; }

            public object AsyncState { get; private set; }

            public WaitHandle AsyncWaitHandle { get { return mDone; } }

            public bool CompletedSynchronously { get { return false; } }

            public bool IsCompleted { get { return mDone.WaitOne(0); } }

            public void Complete()
            {
                mDone.Set();
            }
        }
    }

    /// <summary>Argument of PSDataCollection.DataAdded: where the new item went.</summary>
    public sealed class DataAddedEventArgs : EventArgs
    {
        internal DataAddedEventArgs(int index)
        {
            Index = index;
        }

        public int Index { get; private set; }
    }

    /// <summary>A thread-safe list that raises DataAdded (sender = this collection) for every Add.</summary>
    public class PSDataCollection<T> : IEnumerable<T>
    {
        private readonly List<T> mItems = new List<T>();
        private readonly object mLock = new object();

        public event EventHandler<DataAddedEventArgs> DataAdded;

        public int Count
        {
            get { lock (mLock) { return mItems.Count; } }
        }

        public T this[int index]
        {
            get { lock (mLock) { return mItems[index]; } }
        }

        public void Add(T item)
        {
            int index;
            lock (mLock)
            {
                mItems.Add(item);
                index = mItems.Count - 1;
            }
            EventHandler<DataAddedEventArgs> handler = DataAdded;
            if (handler != null)
            {
                handler(this, new DataAddedEventArgs(index));
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (mLock)
            {
                return mItems.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>The streams of a PowerShell; only Error is used.</summary>
    public sealed class PSDataStreams
    {
        internal PSDataStreams()
        {
            Error = new PSDataCollection<ErrorRecord>();
        }

        public PSDataCollection<ErrorRecord> Error { get; private set; }
    }

    /// <summary>Settings of an invocation (passed as null).</summary>
    public sealed class PSInvocationSettings
    {
    }

    /// <summary>An object of the pipeline: a wrapped .NET object, or a bag of note properties.</summary>
    public class PSObject
    {
        private readonly object mBaseObject;

        public PSObject()
        {
            Properties = new PSMemberInfoCollection<PSPropertyInfo>();
        }

        public PSObject(object obj) : this()
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            mBaseObject = obj is PSObject ? ((PSObject)obj).BaseObject : obj;
        }

        /// <summary>The wrapped object; for a property bag, the PSObject itself.</summary>
        public object BaseObject
        {
            get { return mBaseObject ?? this; }
        }

        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; private set; }

        /// <summary>The wrapped object's text, or @{Name=Value; ...} for a property bag.</summary>
        public override string ToString()
        {
            if (mBaseObject != null)
            {
                return mBaseObject.ToString();
            }
            return "@{" + string.Join("; ", Properties.Select(p => p.Name + "=" + p.Value)) + "}";
        }
    }

    /// <summary>Members of a PSObject by name (case-insensitive); null for a missing name.</summary>
    public class PSMemberInfoCollection<T> : IEnumerable<T> where T : PSPropertyInfo
    {
        private readonly List<T> mMembers = new List<T>();

        internal PSMemberInfoCollection()
        {
        }

        public T this[string name]
        {
            get { return mMembers.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public void Add(T member)
        {
            if (this[member.Name] != null)
            {
                throw new ExtendedTypeSystemException(string.Format("Cannot add a member with the name \"{0}\" because a member with that name already exists.", member.Name));
            }
            mMembers.Add(member);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return mMembers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public abstract class PSPropertyInfo
    {
        public string Name { get; protected set; }

        public abstract object Value { get; set; }
    }

    public class PSNoteProperty : PSPropertyInfo
    {
        private object mValue;

        public PSNoteProperty(string name, object value)
        {
            Name = name;
            mValue = value;
        }

        public override object Value
        {
            get { return mValue; }
            set { mValue = value; }
        }
    }

    /// <summary>A script's text.</summary>
    public class ScriptBlock
    {
        private readonly string mText;

        private ScriptBlock(string text)
        {
            mText = text;
        }

        public static ScriptBlock Create(string script)
        {
            return new ScriptBlock(script);
        }

        public override string ToString()
        {
            return mText;
        }
    }

    public sealed class PSCredential
    {
        public PSCredential(string userName, SecureString password)
        {
            if (userName == null)
            {
                throw new ArgumentNullException("userName");
            }
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }
            UserName = userName;
            Password = password;
        }

        public string UserName { get; private set; }

        public SecureString Password { get; private set; }
    }

    public enum ErrorCategory
    {
        NotSpecified = 0,
        OpenError = 1,
        InvalidArgument = 5,
        InvalidOperation = 7,
        NotImplemented = 11,
        ObjectNotFound = 13,
        ConnectionError = 27,
    }

    /// <summary>The category text of an error, e.g. "OpenError: (host:String) [], PSRemotingTransportException".</summary>
    public class ErrorCategoryInfo
    {
        private readonly ErrorRecord mRecord;

        internal ErrorCategoryInfo(ErrorRecord record)
        {
            mRecord = record;
        }

        public ErrorCategory Category { get { return mRecord.Category; } }

        public override string ToString()
        {
            object target = mRecord.TargetObject;
            string targetText = target == null ? string.Empty : target + ":" + target.GetType().Name;
            return string.Format("{0}: ({1}) [], {2}", Category, targetText, mRecord.Exception.GetType().Name);
        }
    }

    public class ErrorDetails
    {
        public ErrorDetails(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }

        public override string ToString()
        {
            return Message;
        }
    }

    /// <summary>Where an error happened (unused by the stand-in; always null).</summary>
    public class InvocationInfo
    {
        private InvocationInfo()
        {
        }
    }

    /// <summary>One error of a pipeline.</summary>
    public class ErrorRecord
    {
        public ErrorRecord(Exception exception, string errorId, ErrorCategory errorCategory, object targetObject)
        {
            if (exception == null)
            {
                throw new ArgumentNullException("exception");
            }
            Exception = exception;
            FullyQualifiedErrorId = errorId ?? string.Empty;
            Category = errorCategory;
            TargetObject = targetObject;
            CategoryInfo = new ErrorCategoryInfo(this);
            PipelineIterationInfo = new ReadOnlyCollection<int>(new int[0]);
        }

        internal ErrorCategory Category { get; private set; }

        public Exception Exception { get; private set; }

        public ErrorCategoryInfo CategoryInfo { get; private set; }

        public ErrorDetails ErrorDetails { get; set; }

        public string FullyQualifiedErrorId { get; private set; }

        /// <summary>
        /// This stub always gives null, unlike PowerShell, which fills in InvocationInfo for errors
        /// raised while a command runs.
        /// </summary>
        public InvocationInfo InvocationInfo { get { return null; } }

        public ReadOnlyCollection<int> PipelineIterationInfo { get; private set; }

        public object TargetObject { get; private set; }

        /// <summary>ErrorDetails.Message when set, otherwise the exception's message.</summary>
        public override string ToString()
        {
            if (ErrorDetails != null && !string.IsNullOrEmpty(ErrorDetails.Message))
            {
                return ErrorDetails.Message;
            }
            return Exception.Message;
        }
    }

    /// <summary>Thrown by ImportPSSnapIn.</summary>
    public class PSSnapInException : Exception
    {
        internal PSSnapInException(string message) : base(message)
        {
        }
    }

    /// <summary>What ImportPSSnapIn returns.</summary>
    public class PSSnapInfo
    {
        internal PSSnapInfo(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>A terminating error of a pipeline (internal: src/ catches Exception).</summary>
    internal class RuntimeException : Exception
    {
        public RuntimeException(string message, string errorId, ErrorCategory category, object target) : base(message)
        {
            ErrorRecord = new ErrorRecord(this, errorId, category, target);
        }

        public ErrorRecord ErrorRecord { get; private set; }
    }

    internal sealed class CommandNotFoundException : RuntimeException
    {
        public CommandNotFoundException(string name)
            : base(string.Format("The term '{0}' is not recognized as the name of a cmdlet, function, script file, or operable program. Check the spelling of the name, or if a path was included, verify that the path is correct and try again.", name),
                  "CommandNotFoundException", ErrorCategory.ObjectNotFound, name)
        {
        }
    }

    internal sealed class ExtendedTypeSystemException : Exception
    {
        public ExtendedTypeSystemException(string message) : base(message)
        {
        }
    }

    /// <summary>Where a pipeline writes its output.</summary>
    internal interface IOutputSink
    {
        void Add(PSObject item);
    }
}

namespace System.Management.Automation.Remoting
{
    /// <summary>The error of a failed remote connection.</summary>
    internal sealed class PSRemotingTransportException : Exception
    {
        public PSRemotingTransportException(string message) : base(message)
        {
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    /// <summary>What a runspace starts with: here, only the imported modules and snap-ins.</summary>
    public class InitialSessionState
    {
        private readonly List<string> mModules = new List<string>();
        private readonly object mLock = new object();

        private InitialSessionState()
        {
        }

        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }

        /// <summary>
        /// This stub only records the names. No module is looked up or loaded, so an unknown name
        /// is not reported when the runspace opens, unlike PowerShell.
        /// </summary>
        public void ImportPSModule(string[] name)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            lock (mLock)
            {
                mModules.AddRange(name);
            }
        }

        /// <summary>
        /// The warning is always null in this stub. A snap-in name that is not registered is still
        /// accepted, unlike PowerShell, which throws for a snap-in that is not installed.
        /// </summary>
        public PSSnapInfo ImportPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException("name");
            }
            lock (mLock)
            {
                mModules.Add(name);
            }
            return new PSSnapInfo(name);
        }

        /// <summary>The module and snap-in names imported so far.</summary>
        internal string[] Modules
        {
            get { lock (mLock) { return mModules.ToArray(); } }
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState initialSessionState)
        {
            if (initialSessionState == null)
            {
                throw new ArgumentNullException("initialSessionState");
            }
            return new Runspace(initialSessionState);
        }
    }

    /// <summary>Where pipelines run. It takes the session state's imports when opened.</summary>
    public class Runspace : IDisposable
    {
        private readonly InitialSessionState mSessionState;
        private string[] mModules;
        private bool mOpen;
        private bool mClosed;

        internal Runspace(InitialSessionState initialSessionState)
        {
            mSessionState = initialSessionState;
        }

        /// <summary>The thread's default runspace; there is none outside a pipeline, as in a plain host.</summary>
        public static Runspace DefaultRunspace
        {
            get { return null; }
        }

        public SessionStateProxy SessionStateProxy
        {
            get { return new SessionStateProxy(); }
        }

        /// <summary>Modules this runspace loaded when it was opened.</summary>
        internal string[] Modules
        {
            get { return mModules; }
        }

        public void Open()
        {
            lock (this)
            {
                if (mOpen || mClosed)
                {
                    throw new InvalidOperationException("Cannot perform operation because the runspace is not in the 'BeforeOpen' state.");
                }
                // This takes a snapshot of the session state's names when the runspace opens, so
                // modules imported afterwards are not seen by this runspace.
                mModules = mSessionState.Modules;
                mOpen = true;
            }
        }

        public void Close()
        {
            lock (this)
            {
                mOpen = false;
                mClosed = true;
            }
        }

        public void Dispose()
        {
            Close();
        }

        internal void CheckOpen()
        {
            lock (this)
            {
                if (!mOpen)
                {
                    throw new InvalidOperationException("Cannot perform operation because the runspace is not in the 'Opened' state.");
                }
            }
        }

        internal static Runspace OpenDefault()
        {
            Runspace runspace = new Runspace(InitialSessionState.CreateDefault());
            runspace.Open();
            return runspace;
        }
    }

    /// <summary>Variables of a runspace's session; the stand-in's runspaces hold none.</summary>
    public class SessionStateProxy
    {
        internal SessionStateProxy()
        {
        }

        /// <summary>
        /// This stub gives null for every name, unlike PowerShell, which returns the value of a
        /// variable set in the session.
        /// </summary>
        public object GetVariable(string name)
        {
            return null;
        }
    }
}
