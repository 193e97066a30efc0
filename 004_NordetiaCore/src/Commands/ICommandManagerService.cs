using System.Threading.Tasks;

namespace Nordetia.Core.Commands
{
    /// <summary>
    /// Defines the command manager service.
    /// </summary>
    public interface ICommandManagerService
    {
        /// <summary>
        /// Executes the specified command.
        /// </summary>
        /// <param name="command">The command.</param>
        Task<bool> Execute(IUndoableCommand command);

        /// <summary>
        /// Undoes the last command.
        /// </summary>
        Task<bool> Undo();

        /// <summary>
        /// Redoes the next command.
        /// </summary>
        Task<bool> Redo();

        /// <summary>
        /// Determines whether this instance can undo.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance can undo; otherwise, <c>false</c>.
        /// </returns>
        bool CanUndo { get; }

        /// <summary>
        /// Determines whether this instance can redo.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance can redo; otherwise, <c>false</c>.
        /// </returns>
        bool CanRedo { get; }

        /// <summary>
        /// Clears the commands.
        /// </summary>
        Task Clear();

        /// <summary>
        /// Gets a value indicating if the manager is currently processing
        /// a command.
        /// </summary>
        bool IsBusy { get; }
    }
}
