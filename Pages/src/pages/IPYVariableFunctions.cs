using System;

namespace Pages
{
    /// <summary>
    /// Dispose only nulls the dynamic script references; it releases nothing else.
    /// </summary>
    internal class IPYVariableFunctions : IDisposable
    {
        #region Public Functions

        /// <summary>
        /// Python script to parse the inner argument of a command.
        /// </summary>
        internal dynamic? ParseFunction { get; set; }

        /// <summary>
        /// Python script to run the parsed command and return the value to screen.
        /// </summary>
        internal dynamic? DisplayFunction { get; set; }

        /// <summary>
        /// Python script to update a register map item via a command.
        /// </summary>
        internal dynamic? UpdateFunction { get; set; }

        /// <summary>
        /// Python script to update TICSPro UI when the value changes.
        /// </summary>
        internal dynamic? UpdateUIFunction { get; set; }

        /// <summary>
        /// True if the updateFunction specified is an asynchronous function, false if synchronous.
        /// </summary>
        internal bool IsUpdateFunctionAsync { get; set; }

        /// <summary>
        /// True if the updateUIFunction specified is an asynchronous function, false if synchronous.
        /// </summary>
        internal bool IsUpdateUIFunctionAsync { get; set; }

        #endregion

        #region Cleaner uper

        private bool _disposed;

        public void Dispose()
        {
            Dispose(true);
            // Cleanup has already run, so any finalizer a derived class adds need not run again.
            System.GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls return here, so the references are cleared at most once per instance.
            if (_disposed) return;

            // The script references are dropped only on the Dispose() path; a call with disposing
            // false just marks the instance disposed.
            if (disposing)
            {
                ParseFunction = null;
                DisplayFunction = null;
                UpdateFunction = null;
                UpdateUIFunction = null;
            }

            _disposed = true;
        }

        #endregion
    }
}
