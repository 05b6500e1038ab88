/*
 * Marks a command that exposes a string identifier.
 */
namespace Solvelin.Ace.UI
{
    interface INamedCommand
    {
        string Id { get; }
    }
}
