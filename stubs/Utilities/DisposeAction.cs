// Stand-in for the Vantage service framework (not available here): runs an action when disposed.
using System;

namespace Evritra.VantageService.Utilities
{
    public sealed class DisposeAction : IDisposable
    {
        private Action action;

        public DisposeAction(Action action)
        {
            this.action = action;
        }

        public void Dispose()
        {
            action?.Invoke();
            action = null;
        }
    }
}
