using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nordetia.Core.Resources;
using MvvmCross.ViewModels;
using NLog;
using Nordetia.Core.Services;
using Nordetia.Core.Services.Api;
using Nordetia.Core.Services.Jobs;
using Nordetia.Core.Services.Platform;
using Nordetia.Core.Utility;

namespace Nordetia.Core.Commands
{
    /// <summary>
    /// Defines an object that manages a command history.
    /// </summary>
    public class CommandManager : MvxNotifyPropertyChanged, ICommandManagerService
    {
        private static readonly ILogger Log = LogManager.GetCurrentClassLogger();

        private readonly IFaceRecognitionService _faceRecognition;
        private readonly IApplicationManagerService _application;
        private readonly IBackgroundJobManagerService _background;
        private readonly IDialogService _dialog;

        private readonly Stack<IUndoableCommand> _undoStack;
        private readonly Stack<IUndoableCommand> _redoStack;

        private readonly SimpleReentrancyMonitor _busyMonitor;

        #region Constructor
        /// <summary>
        /// Creates a new, empty command history.
        /// </summary>
        public CommandManager(IFaceRecognitionService faceRecognitionService, IApplicationManagerService applicationManagerService,
            IBackgroundJobManagerService backgroundJobManagerService, IDialogService dialogService)
        {
            _faceRecognition = faceRecognitionService;
            _application = applicationManagerService;
            _background = backgroundJobManagerService;
            _dialog = dialogService;

            _busyMonitor = new SimpleReentrancyMonitor();

            _undoStack = new Stack<IUndoableCommand>();
            _redoStack = new Stack<IUndoableCommand>();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets a value indicating whether there is a command that can be undone.
        /// </summary>
        public bool CanUndo => _undoStack.Count > 0;

        /// <summary>
        /// Gets a value indicating whether there is a command that can be redone.
        /// </summary>
        public bool CanRedo => _redoStack.Count > 0;

        /// <summary>
        /// Gets a value indicating whether a command is currently being processed.
        /// </summary>
        public bool IsBusy { get; private set; }
        #endregion

        #region Methods
        /// <summary>
        /// Clears this command history.
        /// </summary>
        public async Task Clear()
        {
            // Each stack is cleared and its property raised in turn, so bindings never see CanUndo
            // or CanRedo out of step with the stack contents.
            _undoStack.Clear();
            await RaisePropertyChanged(nameof(CanUndo));

            _redoStack.Clear();
            await RaisePropertyChanged(nameof(CanRedo));
        }

        /// <summary>
        /// Executes the specified command.
        /// </summary>
        /// <param name="command">The command to execute.</param>
        /// <returns>A task object representing the asynchronous operation. The value of the <see cref="Task{TResult}.Result"/>
        /// property is <see langword="true"/> if the command was executed successfully; otherwise, <see langword="false"/>.</returns>
        public async Task<bool> Execute(IUndoableCommand command)
        {
            Log.Debug("Execute");

            // This is checked before entering the monitor so that overlapping calls are turned
            // away instead of running side by side.
            if (_busyMonitor.Busy)
            {
                Log.Warn("Command manager already busy; pre-emptive command execution check failed.");
                return false;
            }

            // Disposing the returned monitor marks the manager as no longer busy, including when
            // an early return or exception leaves the block.
            using (EnterBusyState())
            {
                // While a command is executing we cannot allow further manual calls to the command manager
                // (since the job manager is explicitly paused so that modifications aren't entered into
                // the log).
                IsBusy = true;

                _application.RaiseCommandProcessingStatusChanged(this, CommandProcessingStatus.Started);

                // While a command is executing we want to disable the job manager so that any jobs
                // we invoke aren't entered into the log of changes.
                _background.Pause(true);

                try
                {
                    // Execute the command.
                    await command.Execute();

                    // We now need to monitor changed faces for changes that may impact the scenario that
                    // the executed command relies on.
                    RegisterFaceIdsAndSubjectsForChangeMonitor(command);

                    // If we were successful then record the command in our undo stack
                    await PushUndo(command);

                    // We've gone down a new path in our undo stack, and thus there is no need to keep the redo stack...
                    _redoStack.Clear();

                    // Record the latest redo stack information
                    await RaisePropertyChanged(nameof(CanRedo));
                }
                catch (OperationCanceledException ex)
                {
                    // The command was cancelled; we can ignore this.
                    Log.Warn(ex, "Command was cancelled by the user during execution, will not be placed onto the undo stack.");
                }
                catch (System.Exception ex)
                {
                    // The command failed to execute; try and report this back to the user.
                    Log.Error(ex, "Command could not be executed.");
                    // The dialog is marshalled to the UI thread because this continuation may run
                    // after an await on a different thread.
                    InvokeOnMainThread(() => _dialog.AlertDialog(string.Format(Strings.CommandManager_ExecuteError, ex.Message), Strings.CommandManager_ExecuteError_Title));
                    // The finally block still runs before this return, so the background job
                    // manager is resumed and Complete is raised even on failure.
                    return false;
                }
                finally
                {
                    // We have now completed command execution (or we have failed and aborted).
                    _background.Pause(false);
                    _application.RaiseCommandProcessingStatusChanged(this, CommandProcessingStatus.Complete);

                    IsBusy = false;
                }
            }

            return true;
        }

        /// <summary>
        /// Perfoms a redo operation on the next command in the redo stack, if any.
        /// </summary>
        /// <returns>A task object representing the asynchronous operation. The value of the <see cref="Task{TResult}.Result"/>
        /// property is <see langword="true"/> if the redo operation was applied successfully; otherwise, <see langword="false"/>.</returns>
        public async Task<bool> Redo()
        {
            Log.Debug("Redo");

            if (_busyMonitor.Busy)
            {
                Log.Warn("Command manager already busy; pre-emptive command redo check failed.");
                return false;
            }

            using (EnterBusyState())
            {
                // Checked inside the busy scope, so a false return here still enters and then
                // leaves the monitor.
                if (!CanRedo)
                    return false;

                // While a command is executing we cannot allow further manual calls to the command manager
                // (since the job manager is explicitly paused so that modifications aren't entered into
                // the log).
                IsBusy = true;

                _application.RaiseCommandProcessingStatusChanged(this, CommandProcessingStatus.Started);

                // While a command is executing we want to disable the job manager so that any jobs
                // we invoke aren't entered into the log of changes.
                _background.Pause(true);

                try
                {
                    // Grab the command to perform an redo on.
                    var command = _redoStack.Pop();
                    Log.Debug("Popped command from redo stack, stack contains {Count} command(s).", _redoStack.Count);

                    // Update the 'CanRedo' property now that we've popped a command.
                    await RaisePropertyChanged(nameof(CanRedo));

                    // Redo the command.
                    await command.Redo();

                    // We now need to monitor changed faces for changes that may impact the scenario that
                    // the executed command relies on.
                    RegisterFaceIdsAndSubjectsForChangeMonitor(command);

                    // We've redone the command, so place it back on the undo stack (without clearing the redo
                    // stack since we've only performed one, valid, step -- allows user to go back and forth
                    // with redo/undo).
                    await PushUndo(command);
                }
                catch (OperationCanceledException ex)
                {
                    // The command was cancelled; we can ignore this.
                    Log.Warn(ex, "Command was cancelled by the user during execution, will not be placed onto the undo stack.");
                }
                catch (System.Exception ex)
                {
                    // The command failed to redo; try and report this back to the user.
                    Log.Error(ex, "Command could not be redone.");
                    InvokeOnMainThread(() => _dialog.ExceptionDialog(ex, Strings.CommandManager_ExecuteError_Title));
                    return false;
                }
                finally
                {
                    // We have now completed command execution (or we have failed and aborted).
                    _background.Pause(false);
                    _application.RaiseCommandProcessingStatusChanged(this, CommandProcessingStatus.Complete);

                    IsBusy = false;
                }
            }

            return true;
        }

        /// <summary>
        /// Perfoms an undo operation on the next command in the undo stack, if any.
        /// </summary>
        /// <returns>A task object representing the asynchronous operation. The value of the <see cref="Task{TResult}.Result"/>
        /// property is <see langword="false"/> if there was nothing to undo, the manager was busy or the undo operation
        /// failed with an error; otherwise, <see langword="true"/>.</returns>
        public async Task<bool> Undo()
        {
            Log.Debug("Undo");

            // The empty check comes before the busy check here, unlike Execute and Redo, so an
            // empty history returns false without logging a busy warning.
            if (!CanUndo)
                return false;

            if (_busyMonitor.Busy)
            {
                Log.Warn("Command manager already busy; pre-emptive command undo check failed.");
                return false;
            }

            using (EnterBusyState())
            {
                try
                {
                    // Grab the command to perform an undo on.
                    var command = _undoStack.Pop();
                    Log.Debug("Popped command from undo stack, stack contains {Count} command(s).", _undoStack.Count);

                    // Update the 'CanUndo' property now that we've popped a command.
                    await RaisePropertyChanged(nameof(CanUndo));

                    // The command is popped before being asked whether it can still be undone, so
                    // a command that refuses is discarded rather than being put back.
                    if (await command.CanUndo())
                    {
                        // While a command is executing we cannot allow further manual calls to the command manager
                        // (since the job manager is explicitly paused so that modifications aren't entered into
                        // the log).
                        IsBusy = true;

                        _application.RaiseCommandProcessingStatusChanged(this, CommandProcessingStatus.Started);

                        // While a command is executing we want to disable the job manager so that any jobs
                        // we invoke aren't entered into the log of changes.
                        _background.Pause(true);

                        try
                        {
                            // Undo the command...
                            await command.Undo();

                            // We now need to monitor changed faces for changes that may impact the scenario that
                            // the executed command relies on.
                            RegisterFaceIdsAndSubjectsForChangeMonitor(command);

                            // We've undone the command, so place it on the redo stack so that it may be redone again.
                            _redoStack.Push(command);
                            Log.Debug("Pushed command to redo stack, stack contains {Count} command(s).", _redoStack.Count);

                            await RaisePropertyChanged(nameof(CanRedo));
                        }
                        finally
                        {
                            // We have now completed command undo operation (or we have failed and aborted).
                            _background.Pause(false);
                            _application.RaiseCommandProcessingStatusChanged(this, CommandProcessingStatus.Complete);

                            IsBusy = false;
                        }
                    }
                    else
                    {
                        Log.Info("Undo operation failed, clearing the remaining undo and redo history");

                        // The command cannot be undone for some reason; whatever it is, it's likely
                        // any further history is also affected, thus clear the undo history in this
                        // circumstance.
                        _undoStack.Clear();
                        Log.Debug("Cleared undo stack, stack contains {Count} command(s).", _undoStack.Count);
                        await RaisePropertyChanged(nameof(CanUndo));

                        // And give the user a warning that things aren't all working as they expect...
                        InvokeOnMainThread(() => _dialog.AlertDialog(Strings.CommandManager_CantUndo));
                    }
                }
                catch (OperationCanceledException ex)
                {
                    // The command was cancelled; we can ignore this.
                    Log.Warn(ex, "Command was cancelled by the user during execution, will not be placed onto the undo stack.");
                }
                catch (System.Exception ex)
                {
                    // The command failed to undo. We can't do anything about it; clear the undo stack.
                    _undoStack.Clear();
                    Log.Debug("Cleared undo stack, stack contains {Count} command(s).", _undoStack.Count);
                    await RaisePropertyChanged(nameof(CanUndo));

                    Log.Error(ex, "Command could not be undone.");
                    InvokeOnMainThread(() => _dialog.ExceptionDialog(ex, Strings.CommandManager_ExecuteError_Title));
                    return false;
                }
            }

            return true;
        }

        private async Task PushUndo(IUndoableCommand command)
        {
            _undoStack.Push(command);
            Log.Debug("Pushed new command onto undo stack, stack contains {Count} command(s).", _undoStack.Count);
            // The history is capped at 20 commands; because every push goes through this check,
            // the stack never holds more than 21 even briefly.
            if (_undoStack.Count > 20)
            {
                Log.Debug("Command undo stack too deep, shrinking stack.");
                // ToList on a Stack enumerates from top to bottom, so items[0] is the newest
                // command and the last entry is the oldest.
                var items = _undoStack.ToList();
                // i always ends up as 20 here (Count - (Count - 20)), so only the 20 most recent
                // commands are kept; with 21 items the oldest one is dropped.
                int i = _undoStack.Count - (_undoStack.Count - 20);
                _undoStack.Clear();
                // Pushing from index 19 down to 0 restores the original order, leaving the newest
                // command back on top of the stack.
                while (--i >= 0)
                {
                    _undoStack.Push(items[i]);
                }
                Log.Debug("Undo stack now contains {Count} command(s).", _undoStack.Count);
            }

            await RaisePropertyChanged(nameof(CanUndo));
        }

        /// <summary>
        /// Enter must always be paired with disposal of the returned object, which is why every
        /// caller wraps it in a using block.
        /// </summary>
        private IDisposable EnterBusyState()
        {
            _busyMonitor.Enter();
            return _busyMonitor;
        }

        /// <summary>
        /// Called when a command has been executed / undone / redone so that it can monitor
        /// particular faces or subjects that may have a bearing on the scenario that the
        /// executed command relied on.
        /// </summary>
        /// <param name="command">The command to monitor faces and subject changes for.</param>
        private void RegisterFaceIdsAndSubjectsForChangeMonitor(IUndoableCommand command)
        {
            // There's a chance the underlying face or subject that the command was relying on
            // may be changed through an external source; monitor them so the command can be
            // kept in sync.
            var faceIds = command.GetExternalFaceIdsToMonitor();
            // Services are only asked to monitor when there is at least one id.
            if (faceIds.Any())
            {
                _faceRecognition.MonitorForFaceIdChanges(faceIds);
            }

            var subjectIds = command.GetSubjectsToMonitor();
            if (subjectIds.Any())
            {
                _faceRecognition.MonitorForSuspectChanges(subjectIds);
            }
        }
        #endregion
    }
}
