/*
 * Base for commands whose work is asynchronous: Execute starts ExecuteAsync without blocking the
 * caller and writes any exception to the trace error log instead of letting it escape.
 */
namespace Octopus.Colori.UI.Commands
{
    public abstract class AsyncCommand
    {
        protected abstract Task ExecuteAsync(object? parameter);
        public async void Execute(object? parameter)
        {
            try
            {
                await this.ExecuteAsync(parameter);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.ToString());
            }
        }
    }
}
