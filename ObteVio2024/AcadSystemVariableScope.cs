/*
 * Sets an AutoCAD system variable for the life of a using block and writes the earlier value back
 * on Dispose, while TrySet makes a one-off change that reports failure instead of throwing.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace ObteVio
{
    /// <summary>
    /// Temporarily changes an AutoCAD system variable and restores the previous value
    /// when the object is disposed.
    /// </summary>
    internal sealed class AcadSystemVariableScope : IDisposable
    {
        private readonly string _name;
        private readonly object _oldValue;
        /// <summary>
        /// True only when both the read and the temporary set succeeded; otherwise Dispose restores
        /// nothing.
        /// </summary>
        private readonly bool _hasOldValue;

        public AcadSystemVariableScope(string name, object temporaryValue)
        {
            _name = name;
            try
            {
                _oldValue = Application.GetSystemVariable(name);
                _hasOldValue = true;
                Application.SetSystemVariable(name, temporaryValue);
            }
            catch
            {
                _hasOldValue = false;
            }
        }

        /// <summary>
        /// Changes the value permanently, since nothing is remembered, and returns false on any
        /// exception.
        /// </summary>
        public static bool TrySet(string name, object value)
        {
            try
            {
                Application.SetSystemVariable(name, value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Dispose()
        {
            if (!_hasOldValue)
                return;
            try
            {
                // Errors while restoring are swallowed, so Dispose does not throw.
                Application.SetSystemVariable(_name, _oldValue);
            }
            catch
            {
            }
        }
    }
}
