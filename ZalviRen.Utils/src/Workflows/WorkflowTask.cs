using System;
using System.Collections.Generic;
using ZalviRen.Utils.Collections;

namespace ZalviRen.Utils.Workflows
{
    /// <summary>Encapsulates a task that can be placed in a workflow.</summary>
    /// <remarks>The execution of a <see cref="WorkflowTask"/> is controlled by <see cref="Init()"/> and <see cref="Run()"/>;
    /// it can also have nested <see cref="Subtasks"/>.</remarks>
    public abstract class WorkflowTask
    {
        /// <summary>The description of this <see cref="WorkflowTask"/>.</summary>
        public string Description { get; set; }

        protected WorkflowTask()
        {
            Description = string.Empty;
            Subtasks = new List<WorkflowTask>();

            InitDependencies = new List<WorkflowTask>();
            // By default a task may be initialized early through Init() before Run is called.
            AllowEarlyInit = true;
        }


        #region Init

        /// <summary>When <c>false</c>, this <see cref="WorkflowTask"/> is only initialized when it is run, not by an early <see cref="Init()"/>.</summary>
        protected bool AllowEarlyInit { get; set; }


        /// <summary>The tasks that must be completed before this <see cref="WorkflowTask"/> can be initialized.</summary>
        protected List<WorkflowTask> InitDependencies { get; set; }


        /// <summary>Gets a value indicating whether this instance has been initialized.</summary>
        public bool Initialized { get; protected set; }


        /// <summary>Invoked just BEFORE <see cref="Init()"/> does its work, only if the init is not going to be skipped as per <see cref="AllowEarlyInit"/>.</summary>
        /// <seealso cref="PostInit"/><seealso cref="OnPostInit"/>
        public event WorkflowEventHandler PreInit;

        
        /// <summary>Invoked just AFTER this <see cref="WorkflowTask"/> and its <see cref="Subtasks"/> have been initialized.</summary>
        /// <seealso cref="PreInit"/><seealso cref="OnPreInit"/>
        public event WorkflowEventHandler PostInit;


        /// <summary>Gets a value indicating whether all <see cref="InitDependencies"/> have completed.</summary>
        /// <value><c>true</c> if all <see cref="InitDependencies"/> are met; otherwise, <c>false</c>.</value>
        protected bool InitDependenciesMet
        {
            // True when the list is empty; it depends only on each dependency's Completed flag,
            // not on Initialized.
            get { return !InitDependencies.Exists(d => !d.Completed); }
        }


        /// <summary>Method for initialization; separated from <see cref="Run()"/> to allow work to start before executing.</summary>
        /// <returns><c>true</c> if the <see cref="WorkflowTask"/> was successfully initialized, <c>false</c> otherwise.</returns>
        public bool Init()
        {
            return Init(true, CatchErrors);
        }


        /// <summary>Initialize the specified task, allowing control over whether it is an early init and if errors are caught.</summary>
        /// <param name="isEarlyInit">If set to <c>true</c>, the init is skipped when <see cref="AllowEarlyInit"/> is <c>false</c>.</param>
        /// <param name="catchErrors">If set to <c>true</c> catch errors.</param>
        /// <returns><c>true</c> if the <see cref="WorkflowTask"/> was successfully initialized, <c>false</c> otherwise.</returns>
        protected bool Init(bool isEarlyInit, bool catchErrors)
        {
            // The outer call wraps the real work; an exception is stored in LocalError, the Error
            // event is raised, and the method returns false.
            if (catchErrors)
            {
                try
                {
                    Init(isEarlyInit, false);
                }
                catch (Exception e)
                {
                    LocalError = e;
                    OnError(this);
                }
            }
            else
            {
                // Init runs only once; later calls return the cached result.
                if (Initialized)
                {
                    return Initialized;
                }

                // A stored error, a deferred early init or an unfinished dependency leaves the
                // task uninitialized so a later Init or Run can retry.
                if (HasLocalError || (isEarlyInit && !AllowEarlyInit) || !InitDependenciesMet)
                {
                    return false;
                }

                OnPreInit();

                OnInit();
                
                // Subtask errors bubble up through this task's Error event, and subtasks are
                // initialized with their own CatchErrors. The handler is added again on every init
                // attempt that gets this far.
                foreach (var subtask in Subtasks)
                {
                    subtask.Error += OnError;
                    subtask.Init();
                }
                
                // Initialized is set only in OnPostInit, so an override that does not call base
                // keeps the task uninitialized forever.
                OnPostInit();
            }
            
            return Initialized;
        }
            
        
        /// <summary>Called just before <see cref="OnInit"/> is called, only if the init is not going to be skipped as per <see cref="AllowEarlyInit"/>.</summary>
        /// <remarks>Signals the <see cref="PreInit"/> event by default.</remarks><seealso cref="OnPostInit"/><seealso cref="PreInit"/>
        protected virtual void OnPreInit()
        {
            SignalEvent(PreInit);
        }

        /// <summary>Called when initialization is requested via <see cref="Init()"/>.</summary>
        protected virtual void OnInit() {}

        
        /// <summary>Called just after this <see cref="WorkflowTask"/> and its <see cref="Subtasks"/> have been initialized.</summary>
        /// <remarks>Marks the task as initialized and signals the <see cref="PostInit"/> event by default.</remarks><seealso cref="OnPreInit"/><seealso cref="PostInit"/>
        protected virtual void OnPostInit()
        {
            Initialized = true;
            SignalEvent(PostInit);
        }


        /// <summary>
        /// Adds a subtask and returns it typed for chaining; the dependencies given must complete
        /// before it can initialize.
        /// </summary>
        protected T Queue<T>(T subtask, bool allowEarlyInit = true, WorkflowTask[] initDependencies = null)
            where T: WorkflowTask
        {
            subtask.AllowEarlyInit  = allowEarlyInit;

            if (initDependencies != null)
            {
                subtask.InitDependencies.AddRange(initDependencies);
            }

            Subtasks.Add(subtask);

            return subtask;
        }


        protected DynamicWorkflowTask Queue(Action<DynamicWorkflowTask> onInit = null, Action<DynamicWorkflowTask> onRun = null, int localWorkTotal = 1, string description = null, bool allowEarlyInit = true, WorkflowTask[] initDependencies = null)
        {
            // At least one delegate is needed, or the subtask would do nothing.
            if (onInit == null && onRun == null)
            {
                throw new ArgumentNullException("onRun");
            }
            
            var subtask             = new DynamicWorkflowTask(onInit, onRun, localWorkTotal)
                                      {
                                          Description = description
                                      };

            return Queue(subtask, allowEarlyInit, initDependencies);
        }

        #endregion


        #region Run

        /// <summary>The collection of subtasks to be run when this workflow is run.</summary>
        public List<WorkflowTask> Subtasks { get; set; }

        /// <summary>The subtask that is currently being run, or was run last.</summary>
        public WorkflowTask CurrentSubtask { get; set; }


        /// <summary>If set to <c>true</c>, exceptions encountered during <see cref="Init()"/> and <see cref="WorkflowTask.Run()"/> will be caught,
        /// stored in <see cref="LocalError"/> and the <see cref="Error"/> event will be signaled; otherwise, they will be rethrown.</summary>
        /// <seealso cref="LocalError"/><seealso cref="Error"/>
        public bool CatchErrors { get; set; }


        /// <summary>The local exception that was caught, encompassing errors from
        /// <see cref="PreRun"/>, <see cref="WorkflowTask.Run()"/>, and <see cref="PostRun"/>.</summary>
        /// <seealso cref="CatchErrors"/><seealso cref="Error"/>
        public Exception LocalError { get; set; }


        /// <summary>Gets a value indicating whether this <see cref="WorkflowTask"/> and its <see cref="Subtasks"/> have finished running.</summary>
        public bool Completed { get; protected set; }


        /// <summary>Invoked just BEFORE the local <see cref="OnRun"/> method is called.</summary>
        /// <seealso cref="PreSubtaskRun"/><seealso cref="PostRun"/><seealso cref="OnPreRun"/>
        public event WorkflowEventHandler PreRun;

        /// <summary>Invoked when one of the <see cref="Subtasks"/> signals its <see cref="PreRun"/> event.</summary>
        /// <seealso cref="PreRun"/><seealso cref="PostSubtaskRun"/>
        public event WorkflowEventHandler PreSubtaskRun;


        /// <summary>Invoked just AFTER the local <see cref="OnRun"/> method is called.</summary>
        /// <seealso cref="PostSubtaskRun"/><seealso cref="PreRun"/><seealso cref="OnPostRun"/>
        public event WorkflowEventHandler PostRun;
        
        /// <summary>Invoked when one of the <see cref="Subtasks"/> signals its <see cref="PostRun"/> event.</summary>
        /// <seealso cref="PostRun"/><seealso cref="PreSubtaskRun"/>
        public event WorkflowEventHandler PostSubtaskRun;


        /// <summary>Run the specified task.</summary>
        /// <remarks>This is a synonym for <code>Run(CatchErrors)</code>; if
        /// <see cref="CatchErrors"/> is set to <c>true</c>, then exceptions encountered during this method will be caught
        /// (optionally, see <see cref="OnError"/>).</remarks>
        public void Run()
        {
            Run(CatchErrors);
        }

        /// <summary>Run the specified task, allowing control over explicitly catching exceptions.</summary>
        /// <remarks>If <paramref name="catchErrors"/> is set to <c>true</c> then exceptions will be caught during
        /// <see cref="PreRun"/>, <see cref="WorkflowTask.Run()"/>, and <see cref="PostRun"/>
        /// </remarks>
        /// <param name="catchErrors">If set to <c>true</c> catch errors, otherwise exceptions encountered during this method will be rethrown 
        /// (optionally, see <see cref="OnError"/>).</param>
        protected void Run(bool catchErrors)
        {
            if (catchErrors)
            {
                try
                {
                    Run(false);
                }
                catch (Exception e)
                {
                    LocalError = e;
                    OnError(this);
                }
            }
            else
            {
                // A normal (not early) init, so tasks with AllowEarlyInit false start only here;
                // errors follow the task's own CatchErrors, not the argument.
                Init(false, CatchErrors);

                // A caught init error was already reported through Error, so Run quits quietly.
                if (HasLocalError)
                {
                    return;
                }

                if (!Initialized)
                {
                    // Reached when dependencies are still incomplete, or when an OnPostInit
                    // override does not set Initialized.
                    throw new WorkflowException("Failed to initialize, probably due to an unmet dependency.");
                }

                OnPreRun();

                OnRun();

                OnPostRun();
            }
        }


        /// <summary>Called just before the <see cref="OnRun"/> method is called.</summary>
        /// <remarks>Signals the <see cref="PreRun"/> event by default.</remarks>
        protected virtual void OnPreRun()
        {
            SignalEvent(PreRun);
        }
        
        /// <summary>Called when running the <see cref="WorkflowTask"/> is requested via <see cref="WorkflowTask.Run()"/>.</summary>
        protected virtual void OnRun()
        {
            // Runs subtasks one after another in list order; an index loop is used because the
            // list can grow during the run.
            for (var i = 0; i < Subtasks.Count; i++)
            {
                var subtask = Subtasks[i];

                // Handlers are added on every run, so running a task twice raises duplicate
                // events.
                subtask.Progress        += (_) => OnProgress();
                subtask.PreRun          += PreSubtaskRun;
                subtask.PostRun         += PostSubtaskRun;

                CurrentSubtask          = subtask;

                subtask.Run();
            }
        }

        /// <summary>Called just after the <see cref="OnRun"/> method is called.</summary>
        /// <remarks>Signals the <see cref="PostRun"/> event by default. <see cref="WorkflowTask.OnLocalProgress"/>(<see cref="LocalWorkTotal"/>) is called to signal full progress.</remarks>
        protected virtual void OnPostRun()
        {
            // Brings local progress up to the total so a task always reports as finished when it
            // ends.
            if (LocalWorkCompleted < LocalWorkTotal)
            {
                OnLocalProgress(LocalWorkTotal);
            }

            Completed = true;

            SignalEvent(PostRun);
        }

        #endregion


        #region Progress

        /// <summary>The total units of work to be completed in this <see cref="WorkflowTask"/>, excluding those of <see cref="Subtasks"/>.</summary>
        protected int LocalWorkTotal { get; set; }

        /// <summary>The total units of work that have been completed in this <see cref="WorkflowTask"/>, excluding those of <see cref="Subtasks"/>.</summary>
        protected int LocalWorkCompleted { get; set; }


        /// <summary>Invoked when progress has been made within this <see cref="WorkflowTask"/> or any of its <see cref="Subtasks"/>.</summary>
        /// <seealso cref="OnProgress"/>
        public event WorkflowEventHandler Progress;


        /// <summary>Gets the total units of work to be completed in this <see cref="WorkflowTask"/>, including <see cref="Subtasks"/>.</summary>
        public int WorkTotal
        {
            // Calls Init(), which can run initialization as a side effect of reading the total;
            // when init fails, the estimate is used instead.
            get { return LocalWorkTotal + (Init() ? SubtaskWorkTotal : EstimateSubtaskWorkTotal()); }
        }

        private int SubtaskWorkTotal
        {
            // Recursive sum of WorkTotal over the subtask tree.
            get { return CollectionHelper.FoldLeft(0, Subtasks, (t, s) => t + s.WorkTotal); }
        }

        /// <summary>If not already initialized when referencing <see cref="WorkTotal"/>, crawls the subtask tree by calling <see cref="Init()"/> on every <see cref="Subtasks"/> just to be sure.</summary>
        /// <remarks>This may be optimized by providing an override when it is known that all subtasks will complete.</remarks>
        protected virtual int EstimateSubtaskWorkTotal()
        {
            return SubtaskWorkTotal;
        }


        /// <summary>Gets the total units of work that have been completed in this <see cref="WorkflowTask"/>, including <see cref="Subtasks"/>.</summary>
        public int WorkCompleted
        {
            get { return LocalWorkCompleted + CollectionHelper.FoldLeft(0, Subtasks, (t, s) => t + s.WorkCompleted); }
        }


        private float subWorkCompletedPercent;

        /// <summary>Gets the percent of work that has been completed, including <see cref="SubWorkCompletedPercent"/>.</summary>
        public float WorkCompletedPercent
        {
            get
            {
                var workTotal = WorkTotal;
                // A zero total gives 0 instead of dividing by zero. The sub percent is added on
                // top, so the result can pass 100.
                return (workTotal > 0 ? WorkCompleted * 100f / workTotal : 0) + subWorkCompletedPercent;
            }
        }

        /// <summary>Gets or sets the sub percent of work that has been completed, a progress value added to <see cref="WorkCompletedPercent"/> but not reflected in
        /// the <see cref="WorkCompleted"/>/<see cref="WorkTotal"/> counts.</summary>
        public float SubWorkCompletedPercent
        {
            get { return subWorkCompletedPercent; }
            set
            {
                subWorkCompletedPercent = value;
                OnProgress();
            }
        }
        

        /// <summary>Called when progress on a local unit of work completes.</summary>
        /// <param name="localWorkCompleted">The new total number of completed local work units</param>
        /// <remarks><see cref="LocalWorkTotal"/> is increased when progress exceeds the initial estimation of work.</remarks>
        public virtual void OnLocalProgress(int localWorkCompleted)
        {
            if (localWorkCompleted > LocalWorkTotal)
            {
                // Work beyond the estimate grows the total by 10%, and by at least one unit: 50
                // gives 55, 5 gives 6, so completed stays below total until OnPostRun.
                LocalWorkTotal = (int)Math.Max(localWorkCompleted * 1.1, localWorkCompleted + 1);
            }
            LocalWorkCompleted = localWorkCompleted;

            OnProgress();
        }

        /// <summary>Convenience method for marking progress based on a progress percentage.</summary>
        /// <remarks>This method calls <see cref="WorkflowTask.OnLocalProgress"/> and hence will result in the
        /// <see cref="WorkflowTask.Progress"/> event being triggered.</remarks>
        /// <param name="percentCompleted">The percent that has been completed locally, a value in the range <c>[0, 100]</c>.</param>
        public void OnLocalProgressPercent(float percentCompleted)
        {
            // Truncates: with a total of 10, 55% gives 5 units. Progress is raised only when the
            // unit count changes.
            var localWorkCompleted = (int)((LocalWorkTotal * percentCompleted) / 100);
            if (localWorkCompleted != LocalWorkCompleted)
            {
                OnLocalProgress(localWorkCompleted);
            }
        }


        /// <summary>Performs all actions necessary required to indicate that progress has been made.</summary>
        private void OnProgress()
        {
            SignalEvent(Progress);
        }


        /// <summary>Retrieves the individual <see cref="WorkflowTask"/> <see cref="Description"/>s of <see cref="CurrentSubtask"/> recursively, combining them with the specified <paramref name="prefix"/>.</summary>
        /// <param name="prefix">A prefix to be the base of the returned description; this is usually the description of the previous <see cref="CurrentSubtask"/>.</param>
        /// <param name="depth">The current depth being explored; a negative value gives a full progress description.</param>
        /// <param name="separator">The separator to be used to delineate <see cref="WorkflowTask"/> <see cref="Description"/>s.</param>
        /// <remarks>This method is provided as an aid when displaying execution progress.</remarks>
        /// <returns>The progress description.</returns>
        public virtual string GetProgressDescription(string prefix = null, int depth = 1, string separator = " - ")
        {
            // Tasks without a description do not use up a depth level, so depth counts only the
            // named tasks.
            if (string.IsNullOrEmpty(Description))
                ++depth;
            
            // Completed or unnamed tasks add nothing to the prefix; named ones are joined with the
            // separator, as in "Sync - Upload".
            prefix = !Completed && !String.IsNullOrEmpty(Description)
                         ? (String.IsNullOrEmpty(prefix) ? Description : string.Format("{0}{1}{2}", prefix, separator, Description))
                         : (prefix ?? string.Empty);
            
            var subtask = CurrentSubtask;

            // A negative depth never reaches zero, so the walk goes down the whole current-subtask
            // chain.
            if (depth == 0 || subtask == null || subtask.Completed)
            {
                return prefix;
            }

            return subtask.GetProgressDescription(prefix, depth - 1, separator);
        }

        #endregion


        #region Error

        /// <summary>Gets a value indicating whether this <see cref="WorkflowTask"/> has <see cref="LocalError"/> set.</summary>
        public bool HasLocalError
        {
            get { return LocalError != null; }
        }


        /// <summary>Invoked when an error occurs, either local to this <see cref="WorkflowTask"/> (<see cref="WorkflowTask.LocalError"/>) or the error has been lifted up
        /// from a <see cref="Subtasks"/>.</summary>
        /// <seealso cref="OnError(WorkflowTask)"/>
        public event WorkflowEventHandler Error;


        /// <summary>Called when an error is caught in a local or subtask.</summary>
        /// <remarks>Signals the <see cref="WorkflowTask.Error"/> event by default.</remarks>
        /// <param name="task">The <see cref="WorkflowTask"/> in which the exception was encountered; this may be more specific if called by a subtask.</param>
        public virtual void OnError(WorkflowTask task)
        {
            SignalEvent(Error, task);
        }

        #endregion

        
        private void SignalEvent(WorkflowEventHandler handler, WorkflowTask task = null)
        {
            if (handler != null)
            {
                // Handlers get the originating task when one is given, so errors bubbled from
                // subtasks name the failing task.
                handler(task ?? this);
            }
        }
    }
}
