/*
 * One launcher action: a label paired with a command string.
 */
namespace LantaNex.Models
{
    internal class LauncherAction
    {
        public string Label { get; set; }
        public string Command { get; set; }
    }
}
