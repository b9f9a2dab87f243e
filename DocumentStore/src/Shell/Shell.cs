/*
 * Delegate for a shell command handler that receives its argument strings.
 */
namespace CaltaBex.Shell {
	public delegate void CommandHandler(string[] args);
}
