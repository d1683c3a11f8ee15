/*
 * Queues a Command with a parameter and creates named commands.
 */
using System.Threading.Tasks;

namespace SaveToJaldaLin.Commands;

public interface ICommandManagerController
{
    Task QueueCommand(Command command, object? commandParameter);
    Command CreateCommand(string name);
}
