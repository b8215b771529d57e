/*
 * Ties a completion callback to the disposal of one or more handles that share one state object.
 * Creating the state waits up to ten seconds on a semaphore, and each handle's Dispose lowers a
 * shared count. When the count reaches zero, the callback receives whether the semaphore was taken
 * plus the stored Result, and then the semaphore is released if it was taken.
 */
using System;
using System.Threading;

namespace dramevan
{
    class AutoComplete<RESULT_TYPE> : IDisposable
    {
        /// <summary>
        /// fSuccess reports whether the semaphore was acquired within the timeout, not whether any
        /// other work succeeded.
        /// </summary>
        public delegate void FnComplete( bool fSuccess, RESULT_TYPE result );

        #region Class members

        bool _disposed;
        State _state;

        #endregion

        #region Properties

        public RESULT_TYPE Result { 
            get { return _state._result; } 
            set { _state._result = value; }
        }
        #endregion

        #region Class methods

        //-------------

        public static AutoComplete<RESULT_TYPE> Wait( Semaphore s, FnComplete fnComplete = null )
        {
            return new AutoComplete<RESULT_TYPE> ( s, fnComplete );
        }

        //-------------
        public static AutoComplete<RESULT_TYPE> Attach( AutoComplete<RESULT_TYPE> m )
        {
            // The returned handle shares m's state without raising the count, so with one Wait and
            // one Attach the first Dispose of either drops the count from 1 to 0 and completes.
            return new AutoComplete<RESULT_TYPE>( m, true );
        }

        //-------------
        AutoComplete( Semaphore s, FnComplete fnComplete )
        {
            _disposed = false;
            _state = new State( s, fnComplete );
        }

        //-------------
        AutoComplete( AutoComplete<RESULT_TYPE> m, bool fAttach )
        {
            _disposed = false;
            _state = m._state;
            if (fAttach)
                return;
            _state.Increment();
        }

        //-------------
        public void Detach()
        {
            // Marks this handle as finished so its later Dispose neither decrements the shared
            // count nor completes.
            _disposed = true;
        }

        //-------------
        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;

            if (_state == null)
                return;
            int c = _state.Decrement();
            // Any count at or below zero completes; a second completion finds the callback and
            // semaphore already cleared, so it invokes and releases nothing.
            if (0 < c)
                return;
            _state.Complete();
        }
        #endregion

        #region Nested classes
        class State
        {
            FnComplete _fnComplete;
            Semaphore _apartment;
            int _count;
            bool _acquireResult;

            public RESULT_TYPE _result;

            public State( Semaphore s, FnComplete fnComplete )
            {
                _count = 1;
                _fnComplete = fnComplete;

                _apartment = s;
                // On timeout the semaphore reference is dropped so completion never releases a
                // slot this state did not take; the callback still runs, with false.
                _acquireResult = _apartment.WaitOne( 10000 );
                if (!_acquireResult)
                    _apartment = null;
            }

            //----
            public int Increment()
            {
                return Interlocked.Increment( ref _count );
            }

            //----
            public int Decrement()
            {
                return Interlocked.Decrement( ref _count );
            }

            //----
            public void Complete()
            {
                DoComplete();
            }

            //-----
            private void DoComplete()
            {
                try {
                    if (_fnComplete != null)
                        _fnComplete( _acquireResult, _result );
                }
                catch ( Exception e ) {
                    throw e;
                }
                finally {
                    try {
                        _fnComplete = null;
                        if (_apartment != null)
                            _apartment.Release();
                    }
                    catch ( Exception e ) {
                        throw e;
                    }
                    finally {
                        _apartment = null;
                    }
                }
            }
        }

        #endregion 
    } // class AutoComplete<>
} // namespace dramevan
