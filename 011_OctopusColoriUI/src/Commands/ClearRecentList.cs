/*
 * Clears the recent-files list; the command is enabled only while the list has entries.
 */
using Octopus.Colori.UI.Session;
using System;
using System.Windows.Input;

namespace Octopus.Colori.UI.Commands
{
    public class ClearRecentList :
        ICommand
    {
        public event EventHandler? CanExecuteChanged;

        private RecentFiles RecentFiles { get; }

        public ClearRecentList(RecentFiles recentFiles)
        {
            this.RecentFiles = recentFiles;
            // Any change to the list raises CanExecuteChanged, so bound controls query CanExecute
            // again, including after this command's own Clear.
            this.RecentFiles.Changed += (s, e) =>
            {
                this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        /// <summary>
        /// Raises the same notification on demand, so that bound controls query CanExecute again.
        /// </summary>
        public void Refresh()
        {
            this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool CanExecute(object? parameter)
        {
            return this.RecentFiles.Entries.Count > 0;
        }

        public void Execute(object? parameter)
        {
            this.RecentFiles.Clear();
        }
    }
}
