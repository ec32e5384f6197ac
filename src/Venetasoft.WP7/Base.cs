/*
 * Gives components a debug-info event, an error event and a family of Raise methods that build the
 * event arguments from a message, an exception or a method name and fire them. Every Raise method
 * swallows any exception thrown while raising, so reporting never interrupts the caller. Dispose
 * runs DisposeBaseManagedResource at most once per instance; subclasses put their cleanup there.
 */
using System;

namespace Venetasoft.WP7
{
    /// <summary>
    /// Base of the toolkit's components: debug and error events, raised without letting a faulty
    /// listener break the caller, and a Dispose that releases managed resources once.
    /// </summary>
    public class Base : IDisposable
    {
        public event EventHandler<DebugInfoEventArgs> OnDebugInfo;
        public event EventHandler<ErrorEventArgs> OnErrorMessage;
        /// <summary>
        /// Set on the first Dispose; later calls return at once.
        /// </summary>
        private bool _isDisposed = false;

        /// <summary>
        /// The messages of the exception and of each inner exception, one a line.
        /// </summary>
        public static string InnersEx(Exception exception)
        {
            // An exception with one inner gives the outer message, a newline, the inner message
            // and a newline; null gives an empty string.
            string s = string.Empty;
            for (Exception e = exception; e != null; e = e.InnerException)
                s += e.Message + Environment.NewLine;
            return s;
        }

        public virtual void RaiseDebugInfo(object sender, DebugInfoEventArgs info)
        {
            try
            {
                // A throwing listener is ignored, but later listeners on the same event are then
                // skipped, since the invocation stops at the exception.
                if (OnDebugInfo != null)
                {
                    OnDebugInfo(sender, info);
                }
            }
            catch (Exception)
            {
            }
        }

        public virtual void RaiseDebugInfo(object sender, string message, DebugInfoType infoType = DebugInfoType.Info, LayerType layer = LayerType.All)
        {
            try
            {
                if (OnDebugInfo != null)
                {
                    OnDebugInfo(sender, new DebugInfoEventArgs(message, infoType, layer));
                }
            }
            catch (Exception)
            {
            }
        }

        public virtual void RaiseError(object sender, ErrorEventArgs err)
        {
            try
            {
                if (OnErrorMessage != null)
                {
                    OnErrorMessage(sender, err);
                }
            }
            catch (Exception)
            {
            }
        }

        public virtual void RaiseError(object sender, Exception exception, SeverityType severity = SeverityType.Error, LayerType layer = LayerType.All)
        {
            try
            {
                if (OnErrorMessage != null)
                {
                    // The outer message appears twice here: before the newline and again as the
                    // first line of InnersEx.
                    OnErrorMessage(sender, new ErrorEventArgs(exception.Message + Environment.NewLine + Base.InnersEx(exception), severity, layer, exception));
                }
            }
            catch (Exception)
            {
            }
        }

        public virtual void RaiseError(object sender, string errorMessage, SeverityType severity = SeverityType.Error, LayerType layer = LayerType.All)
        {
            try
            {
                if (OnErrorMessage != null)
                {
                    OnErrorMessage(sender, new ErrorEventArgs(errorMessage, severity, layer));
                }
            }
            catch (Exception)
            {
            }
        }

        public virtual void RaiseError(object sender, string method, string errorMessage, SeverityType severity = SeverityType.Error, LayerType layer = LayerType.All)
        {
            try
            {
                if (OnErrorMessage != null)
                {
                    // sender.ToString() throws on a null sender; that exception is swallowed too,
                    // so nothing is raised.
                    OnErrorMessage(sender, new ErrorEventArgs("ERROR in : " + sender.ToString() + "::" + method + Environment.NewLine + errorMessage, severity, layer));
                }
            }
            catch (Exception)
            {
            }
        }

        public virtual void RaiseError(object sender, string method, Exception exception, SeverityType severity = SeverityType.Error, LayerType layer = LayerType.All)
        {
            try
            {
                if (OnErrorMessage != null)
                {
                    // Unlike the overload without a method name, the chain of messages appears
                    // once, after the "ERROR in" line.
                    OnErrorMessage(sender, new ErrorEventArgs("ERROR in : " + sender.ToString() + "::" + method + Environment.NewLine + Base.InnersEx(exception), severity, layer, exception));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Overridden by components to release what they hold; the override calls the base.
        /// </summary>
        protected virtual void DisposeBaseManagedResource()
        {
        }

        /// <summary>
        /// Not virtual, so the once-only check always runs; subclasses extend cleanup through
        /// DisposeBaseManagedResource.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            DisposeBaseManagedResource();
            // No finalizer is declared here; the call matters only for a subclass that adds one.
            GC.SuppressFinalize(this);
        }
    }
}
