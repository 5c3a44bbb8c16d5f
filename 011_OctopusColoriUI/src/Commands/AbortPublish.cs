/*
 * Makes aborting a running publish a command. It can run only while the publisher is running and
 * not already aborting, and it re-raises CanExecuteChanged on the UI thread whenever the publisher
 * starts, stops or aborts.
 */
using System;
using System.Windows.Input;

using Avalonia.Threading;

using Octopus.Colori.Core.Publish;

namespace Octopus.Colori.UI.Commands;

public class AbortPublish : ICommand
{
	// Events

	public event EventHandler? CanExecuteChanged;


	// Properties

	private IPublisher Publisher { get; }


	// Lifetime

	public AbortPublish(IPublisher publisher)
	{
		this.Publisher = publisher;
		this.Publisher.Started += (s, e) => Dispatcher.UIThread.Post(() => { this.CanExecuteChanged?.Invoke(this, EventArgs.Empty); });
		this.Publisher.Stopped += (s, e) => Dispatcher.UIThread.Post(() => { this.CanExecuteChanged?.Invoke(this, EventArgs.Empty); });
		this.Publisher.Aborted += (s, e) => Dispatcher.UIThread.Post(() => { this.CanExecuteChanged?.Invoke(this, EventArgs.Empty); });
	}


	// Methods

	public bool CanExecute(object? parameter) => this.Publisher.State == State.Running && !this.Publisher.IsAborting;

	public void Execute(object? parameter)
	{
		this.Publisher.Abort();
		// Raised at once so bound controls check CanExecute again straight after the abort
		// request, without waiting for a publisher event.
		this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
	}
}
