using System.Threading.Tasks;

namespace Nordetia.Core.Commands
{
    /// <summary>
    /// Defines an undoable command.
    /// </summary>
    public interface IUndoableCommand
    {
        /// <summary>
        /// Gets the state of the command.
        /// </summary>
        object GetPostExecuteState();

        /// <summary>
        /// Sets the pre-execute state of the command.
        /// </summary>
        /// <param name="state">The state.</param>
        void SetPreExecuteState(object state);

        Task Execute();
        Task Undo();
        Task Redo();
        /// <summary>
        /// Returns a task, unlike ICommandManagerService.CanUndo, so callers must await it before
        /// acting.
        /// </summary>
        Task<bool> CanUndo();

        string[] GetExternalFaceIdsToMonitor();
        string[] GetSubjectsToMonitor();
    }
}
