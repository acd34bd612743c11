/*
 * A named group of launcher actions; the constructor starts Items empty rather than null.
 */
using System.Collections.Generic;

namespace LantaNex.Models
{
    internal class LauncherActionGroup
    {
        public string Group { get; set; }
        public List<LauncherAction> Items { get; set; }

        public LauncherActionGroup()
        {
            Items = new List<LauncherAction>();
        }
    }
}
