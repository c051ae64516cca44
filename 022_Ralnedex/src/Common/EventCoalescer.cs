/*
 * Delivers one event to subscribers and holds it back while one or more suspensions are open. Fire
 * invokes the handlers at once when nothing is suspended. Otherwise it keeps the first sender and
 * the first arguments it sees and marks the event as pending. SuspendEvent's wrapper calls Enter
 * and its disposal calls Leave, and ResumeEvent also calls Leave. When the last open suspension
 * closes, the pending event fires exactly once. The depth counter, the pending values and the flag
 * are shared state, guarded by SyncRoot.
 */
using System;

namespace Ralnedex.Common
{
    public class EventCoalescer<TEventArgs> where TEventArgs : EventArgs
    {
        #region Events

        public delegate void EventDelegate(object sender, TEventArgs args);

        public event EventDelegate Event;

        public void Fire(object sender, TEventArgs eventArgs)
        {
            // The decision is made under the lock, but the handlers run after the lock is
            // released, so a handler that calls Fire or SuspendEvent again cannot deadlock on
            // SyncRoot.
            bool noSuspendedEvents = false;
            lock (SyncRoot)
            {
                if (_callStackDepth == 0)
                    noSuspendedEvents = true;
                else
                {
                    // Only the first call in a suspension is kept. For example, SuspendEvent, then
                    // Fire(a, x), then Fire(b, y), then dispose gives one event with sender a and
                    // args x.
                    if (_sender == null)
                        _sender = sender;
                    if (_args == null)
                        _args = eventArgs;
                    _signalled = true;
                }
            }

            if (noSuspendedEvents)
                FireEvent(sender, eventArgs);
        }

        public EventCoalesceWrapper<TEventArgs> SuspendEvent()
        {
            return new EventCoalesceWrapper<TEventArgs>(this);
        }

        public void ResumeEvent()
        {
            Leave();
        }

        #endregion

        #region Internal/Private Functionality

        protected object SyncRoot = new object();
        private TEventArgs _args;
        private int _callStackDepth;
        private object _sender;
        private bool _signalled;

        internal void Enter()
        {
            lock (SyncRoot)
                _callStackDepth++;
        }

        internal void Leave()
        {
            bool fireNeeded = false;
            object sen = null;
            var arg = default(TEventArgs);
            lock (SyncRoot)
            {
                // A Leave with no open suspension does nothing, so an extra ResumeEvent does not
                // drive the depth below zero.
                if (_callStackDepth > 0)
                {
                    _callStackDepth--;
                    if (_callStackDepth == 0
                        && _signalled)
                    {
                        fireNeeded = true;
                        sen = _sender;
                        arg = _args;
                        // The pending state is cleared under the lock before the event goes out,
                        // so a new suspension that starts now collects new values.
                        _signalled = false;
                        _sender = null;
                        _args = default(TEventArgs);
                    }
                }
            }

            if (fireNeeded)
                Fire(sen, arg);
        }

        private void FireEvent(object sender, TEventArgs e)
        {
            EventDelegate handler = Event;
            if (handler != null)
                handler(sender, e);
        }

        #endregion
    }

    /// <summary>
    /// Intended for a using block: the constructor opens one suspension and Dispose closes it. A
    /// null coalescer makes both steps do nothing.
    /// </summary>
    public class EventCoalesceWrapper<TEventArgs> : IDisposable
        where TEventArgs : EventArgs
    {
        private readonly EventCoalescer<TEventArgs> _eventCoalescer;

        public EventCoalesceWrapper(EventCoalescer<TEventArgs> eventCoalescer)
        {
            _eventCoalescer = eventCoalescer;
            if (_eventCoalescer != null)
                _eventCoalescer.Enter();
        }

        public void Dispose()
        {
            if (_eventCoalescer != null)
                _eventCoalescer.Leave();
        }
    }
}
