/*
 * Drives one capture source through an asynchronous lifecycle of create, record, stop and close,
 * running the work through a task queue. The constructor begins source creation and holds the
 * queue busy; the creation and ready callbacks report the combined result to listeners and release
 * the queue. A queued task runs at once when nothing else is running, otherwise it waits, and it
 * must end by calling NextTask or aborting the queue for later tasks to run. Shutdown closes the
 * source, converts recorded WAV files to MP3 with ffmpeg and disposes the source; Dispose closes
 * and disposes without conversion and blocks until the close finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
namespace dramevan
{
    class CaptureGraph : IGraph, IDisposable
    {
        #region Protected members
        protected Camera m_camera;
        /// <summary>
        /// Guards the shutdown flag and the creation and ready flags and results touched by the
        /// creation callbacks and PrepareShutdown.
        /// </summary>
        private Object thisLock = new Object();
        /// <summary>
        /// Guards m_error and m_message as updated by OnStatus and read by getError and
        /// getStatusMessage.
        /// </summary>
        private Object m_statusLock = new Object();

        protected AudioCapture.Media.MediaSource m_source;
        protected delegate void GraphTask();
        /// <summary>
        /// Tasks waiting for the running one to finish; together with executingTask, under a lock
        /// on the queue itself, it makes tasks run one after another.
        /// </summary>
        Queue<GraphTask> m_qTasks = new Queue<GraphTask>();

        protected bool m_fCreateComplete;
        protected bool m_fCreateCompleteResult;
        protected bool m_fSourceComplete;
        protected bool m_fSourceCompleteResult;

        /// <summary>
        /// Set by PrepareShutdown and never cleared; the creation and ready callbacks return early
        /// once it is set.
        /// </summary>
        protected bool m_fShutdown;
        protected bool m_fDisposed;
        protected string m_message = "";
        protected List<String> m_recordingPaths = new List<String>();

        #region EventHandlers and EventRegistration
        protected event FnCreationComplete m_eCreationComplete;

        protected event AudioCapture.Media.MediaSource.tFnOnFrame m_eOnFrame;

        protected event AudioCapture.Media.MediaSource.tFnOnStatus m_eOnStatus;

        protected event EventHandler m_eDisposed;
        #endregion

        /// <summary>
        /// These delegates are kept in fields, so the same objects stay referenced for the graph's
        /// lifetime after being handed to the media manager.
        /// </summary>
        protected AudioCapture.Core.FnOnResult m_fnCoCreateComplete;
        protected AudioCapture.Core.FnOnResult m_fnCoCreateMediasourceReady;
        protected AudioCapture.Core.FnOnCompleteCallback m_fnCallback;
        protected Boolean m_error;
        #endregion

        /// <summary>
        /// True from when a task starts until NextTask finds the queue empty or AbortTasks resets
        /// it.
        /// </summary>
        private Boolean executingTask = false;
        //before the next task will process, there needs to be a way to make sure the current processes are finished before returning;
        //thus an event driven system set within the Core., driver code to know after processes have completed.
        protected void EnqueueTask(GraphTask t)
        {
            GraphTask task = null;
            lock (m_qTasks)
            {
                // While a task is in progress the new one only waits; otherwise it runs at once on
                // the caller's thread, outside the lock, so the lock is not held while the task
                // works.
                if (executingTask)
                    m_qTasks.Enqueue(t);
                else
                {
                    task = t;
                    executingTask = true;
                }
            }

            if (task != null) task();
        }

        protected void NextTask()
        {
            GraphTask task = null;
            lock (m_qTasks)
            {
                // An empty queue ends the run, so the next EnqueueTask executes directly;
                // otherwise the dequeued task runs on this thread and inherits the busy flag.
                if (m_qTasks.Count == 0) executingTask = false;
                else task = m_qTasks.Dequeue();
            }

            if (task != null) task();
        }

        protected void AbortTasks()
        {
            lock (m_qTasks)
            {
                // Pending tasks are discarded and the busy flag cleared, so the next enqueued task
                // runs at once.
                executingTask = false;
                m_qTasks.Clear();
            }
        }

        //------------
        protected void TraceException(Exception e)
        {
            if (e == null)
            {
                System.Diagnostics.Trace.WriteLine( "Exception: null" );
                return;
            }
            System.Diagnostics.Trace.WriteLine( "Exception: " + e.Message );
            System.Diagnostics.Trace.WriteLine( e.StackTrace );
        }

        //------------
        internal CaptureGraph( Camera c, FnCreationComplete fnCreationComplete )
        {
            m_camera = c;
            m_fCreateComplete = false;
            m_fCreateCompleteResult = false;
            m_fSourceComplete = false;
            m_fSourceCompleteResult = false;
            m_fShutdown = false;
            m_eCreationComplete += fnCreationComplete;
            m_fnCoCreateComplete = new AudioCapture.Core.FnOnResult(creationComplete);
            m_fnCoCreateMediasourceReady = new AudioCapture.Core.FnOnResult(mediaSourceReady);
            m_fnCallback = new AudioCapture.Core.FnOnCompleteCallback(OnCompletedCallback);
            // The current domain's relative search path is handed to the media module, with an
            // empty string when there is no current domain.
            string path = AppDomain.CurrentDomain == null ? "" : AppDomain.CurrentDomain.RelativeSearchPath;
            if( AudioCapture.Media.MediaModule.Initialize(path) )
            {
                AudioCapture.Media.MediaManager m = AudioCapture.Media.MediaModule.GetMediaManager();
                try
                {
                    // Creation is begun asynchronously; creationComplete and mediaSourceReady
                    // receive its results later through the stored delegates.
                    m_source = m.CreateMediaSourceBegin(m_camera.GetProperties(), m_fnCoCreateComplete, m_fnCoCreateMediasourceReady, m_fnCallback);
                    m_source.eOnStatus += OnStatus;
                    m_source.eOnFrame += OnFrame;
                }
                catch ( Exception e )
                {
                    TraceException( e );
                }

                // A null source means the begin call threw or returned nothing; listeners then
                // hear false synchronously, before the constructor returns.
                if ( null == m_source )
                {
                    m_message = "Failed to create";
                    OnCreationComplete( false );
                    return;
                }
                // The queue stays busy until mediaSourceReady calls NextTask, so recording and
                // sync tasks enqueued during creation wait for the source to be ready.
                executingTask = true;
                m_message = "Initializing worker process";
            }
            else
            {
                m_message = "Failed to initialize";
                OnCreationComplete( false );
            }
        }

        //------------
        private int OnCompletedCallback(String returnText){
            // Only the start-recording begin notice advances the queue; the other listed notices
            // are acknowledged with 0, and any unrecognized text returns 1.
            switch (returnText) {
                case "OnInitializeComplete":
                case "OnCloseComplete":
                case "OnStopRecordingBeginComplete":
                    break;
                case "OnStartRecordingBeginComplete":
                    NextTask();
                    break;
                default:
                    return 1;
            }
            return 0;
        }

        private void ConvertAudioFromWavToMp3()
        {
            ProcessStartInfo pInfo = new ProcessStartInfo();
            pInfo.WindowStyle = ProcessWindowStyle.Hidden;
            pInfo.CreateNoWindow = true;
            pInfo.UseShellExecute = false;
            pInfo.RedirectStandardError = true;
            // ffmpeg.exe is run from a bin folder under the application base directory, hidden,
            // with stderr redirected so its output can be traced.
            pInfo.WorkingDirectory = System.AppDomain.CurrentDomain.BaseDirectory + "bin";
            pInfo.FileName = System.IO.Path.Combine( pInfo.WorkingDirectory, "ffmpeg.exe" );
            System.Globalization.CultureInfo customCulture
                = new System.Globalization.CultureInfo("en-US");

            foreach (String recordedFile in m_recordingPaths)
            {
                // Every occurrence of .wav in the path is replaced, so rec/take1.wav is written as
                // rec/take1.mp3; -y lets ffmpeg overwrite an existing MP3, and the en-US culture
                // fixes argument formatting.
                String mp3RecordedFile = recordedFile.Replace(".wav", ".mp3");
                pInfo.Arguments =  String.Format(customCulture, "-y -i \"{0}\" \"{1}\"", recordedFile, mp3RecordedFile);

                try
                {
                    using Process ffmpegProcess = Process.Start(pInfo);

                    // Stderr is read to its end before WaitForExit, so ffmpeg cannot stall on a
                    // full pipe while this thread waits for it to exit.
                    string ffmpegOutput = ffmpegProcess.StandardError.ReadToEnd();
 
                    if (ffmpegOutput != null)
                        Trace.WriteLine(String.Format("Conversion to mp3 : Output from ffmpeg.exe ({0})", ffmpegOutput));
                    ffmpegProcess.WaitForExit();
                    Trace.WriteLine("Export : Mp3 conversion process completed");
                }
                catch ( Exception e )
                {
                    // A failed conversion is traced, and the loop goes on to the next file.
                    TraceException( e );
                }
            }
        }

        //------------
        private void creationComplete( AudioCapture.Core.Base result )
        {
            lock (thisLock)
            {
                // Once shutdown has begun, creation results are ignored.
                if ( m_fShutdown )
                    return;

                AudioCapture.Media.MediaManager m = AudioCapture.Media.MediaModule.GetMediaManager();
                m_fCreateComplete = true;
                try
                {
                    // Reset before the call so an exception in CreateMediaSourceEnd leaves the
                    // result false and leads to the failure path below.
                    m_fCreateCompleteResult = false;
                    m_fCreateCompleteResult = m.CreateMediaSourceEnd( m_source, result );
                }
                catch( Exception e )
                {
                    TraceException( e );
                }

                if (m_fCreateCompleteResult)
                    return;

                // On failure queued work is dropped and the graph disposed before listeners hear
                // false; they are taken first, as disposal clears them.
                FnCreationComplete f = m_eCreationComplete;
                AbortTasks();
                // Because AbortTasks just freed the queue, Dispose runs its task on this thread,
                // still inside thisLock, and blocks until the close callback fires.
                Dispose();
                if (null != f)
                    f( this, m_fCreateCompleteResult );
            }   
        }

        //------------
        private void OnCreationComplete( bool fCreateCompleted )
        {
            // The delegate is copied first so a shutdown clearing the event between the check and
            // the call cannot cause a null invocation.
            FnCreationComplete f = m_eCreationComplete;
            if (null == f)
                return;

            f( this, fCreateCompleted );
        }

        //------------
        private void mediaSourceReady( AudioCapture.Core.Base result )
        {
            // Both results are read under the lock and reported after it is released, so listeners
            // do not run while this method holds thisLock.
            bool fSucceeded = false, fCreateCompleteResult = false;
            lock (thisLock)
            {
                if ( m_fShutdown )
                    return;

                m_fSourceComplete = true;

                try
                {
                    m_fSourceCompleteResult = m_source.GetInitializeResult( result );
                    fSucceeded = m_fSourceCompleteResult;
                    fCreateCompleteResult = m_fCreateCompleteResult;
                }
                catch( Exception e )
                {
                    TraceException( e ); 
                }
            }

            // Listeners get true only when both CreateMediaSourceEnd and GetInitializeResult
            // succeeded; for example, a created source that fails to initialize reports false.
            // NextTask then releases the queue held busy since the constructor.
            OnCreationComplete( fSucceeded && fCreateCompleteResult );
            NextTask();
        }

        //------------
        bool DoShutdown( AudioCapture.Core.FnOnResult fnCloseComplete )
        {
            // Begins closing the source and, whether or not that throws, unhooks from its events
            // and drops every subscriber, creation listeners included; true means only that Close
            // did not throw, and the source itself remains until DoShutdown_Complete.
            bool fRetval = false;
            if (null == m_source)
                return false;

            AudioCapture.Media.MediaManager m = AudioCapture.Media.MediaModule.GetMediaManager();
            try
            {
                m.Close( m_source, fnCloseComplete );
                fRetval = true;
            }
            catch( Exception e )
            {
                TraceException( e );
            }
            m_source.eOnStatus -= OnStatus;
            m_source.eOnFrame -= OnFrame;

            m_eOnFrame = null;
            m_eOnStatus = null;
            m_eCreationComplete = null;
            return fRetval;
        }

        //------------
        bool DoShutdown( AudioCapture.Core.FnOnCompleteCallback fnCloseComplete )
        {
            // Same steps as the overload above, for the completion-callback form of Close used by
            // Shutdown and Dispose.
            bool fRetval = false;
            if (null == m_source)
                return false;

            AudioCapture.Media.MediaManager m = AudioCapture.Media.MediaModule.GetMediaManager();
            try
            {
                m.Close( m_source, fnCloseComplete );
                fRetval = true;
            }
            catch( Exception e )
            {
                TraceException( e );
            }

            if ( m_source != null )
            {
                m_source.eOnStatus -= OnStatus;
                m_source.eOnFrame -= OnFrame;
            }

            m_eOnFrame = null;
            m_eOnStatus = null;
            m_eCreationComplete = null;
            return fRetval;
        }

        //------------
        void DoShutdown_Complete()
        {
            // Disposes and forgets the source; from here the accessors return their empty values,
            // and later shutdown calls find nothing to close.
            if (null == m_source)
                return;

            try
            {
                m_source.Dispose();
            }
            catch (Exception e)
            {
                TraceException(e);
            }
            m_source = null;
        }

        //------------
        void PrepareShutdown()
        {
            lock (thisLock)
            {
                // Setting the flag makes the creation and ready callbacks return early; if the
                // source has not reported ready, the queue is also aborted, because
                // mediaSourceReady would otherwise have been the one to release it.
                m_fShutdown = true;

                if ( !m_fSourceComplete )
                    AbortTasks();
            }
        }

        //------------
        public void Shutdown( FnComplete fnCloseComplete )
        {
            // Runs when the close finishes: MP3 conversion happens before the source is disposed,
            // then the caller is told and the queue advances.
            AudioCapture.Core.FnOnCompleteCallback closeGraphComplete = (String text) => {
                ConvertAudioFromWavToMp3();
                DoShutdown_Complete();
                if( fnCloseComplete != null )
                    fnCloseComplete();

                NextTask();
                return 0;
            };

            PrepareShutdown();
                     
            GraphTask task = new GraphTask( () =>
                {
                    bool fSucceeded = DoShutdown( closeGraphComplete );
                    if (fSucceeded)
                        return;

                    // If Close could not be begun, the completion path runs at once on this thread
                    // with null text, so conversion, disposal and the caller's callback still
                    // happen.
                    closeGraphComplete(null);
                });

            EnqueueTask( task );
        }

        //------------
        public virtual void Dispose()
        {
            // Dispose returns after enqueuing; if no task is running, that is only after the task
            // has run and waited for the close.
            ManualResetEvent closeCompleteEvent = new ManualResetEvent( false );
            AudioCapture.Core.FnOnCompleteCallback fnCloseGraphComplete = (String msg) =>
            {
                DoShutdown_Complete();
                closeCompleteEvent.Set();
                return 0;
            };

            PrepareShutdown();

            EnqueueTask( new GraphTask( () =>
            {
                // Clearing pending tasks and the busy flag first means this task never needs
                // NextTask, and anything enqueued afterwards runs at once.
                AbortTasks();
                // A repeated Dispose reaching this point does nothing more.
                if (m_fDisposed)
                    return;
                m_fDisposed = true;
                bool fSucceeded = DoShutdown(fnCloseGraphComplete);

                // The wait happens only if Close was begun, because only the close callback sets
                // the event.
                if ( fSucceeded )
                    closeCompleteEvent.WaitOne();
                closeCompleteEvent.Dispose();

                GC.SuppressFinalize( this );
                // Disposed listeners are raised once and then dropped.
                OnDisposed();
                m_eDisposed = null;
            } ) );
        }

        //------------
        protected void OnDisposed()
        {
            if( null == m_eDisposed )
                return;
            m_eDisposed( this, new EventArgs() );
        }

        //------------
        public Boolean getError()
        {
            Boolean error = false;
            lock (m_statusLock)
            {
                error = m_error;
            }
            return error;
        }

        //------------
        public void getStatusMessage( out string message )
        {
            lock (m_statusLock)
            {
                message = m_message;
            }
        }

        //------------
        public void setRecording( bool start, Guid sessionGuid, string pathAndFile, FnRecording cbComplete )
        {
            // Start and stop are queued, so each runs only after creation and earlier queued steps
            // have released the queue.
            if (start)
                EnqueueTask( new GraphTask( () => _StartRecording( pathAndFile, cbComplete ) ) );
            else
                EnqueueTask( new GraphTask( () => _StopRecording( cbComplete ) ) );
        }

        //------------
        private void _StartRecording( string recordingPath, FnRecording cbComplete )
        {
            // Recordings named ".dramevan" are stored as WAV; the path is remembered for MP3
            // conversion at shutdown.
            if (recordingPath.EndsWith(".dramevan"))
            {
                recordingPath = recordingPath.Replace(".dramevan", ".wav");
            }

            // The path is added before any check, so even a start that fails stays in the list
            // converted at shutdown.
            m_recordingPaths.Add(recordingPath);

            System.IO.FileInfo file = new System.IO.FileInfo( recordingPath );
            // The target folder is created beforehand, including any missing parent folders.
            file.Directory.Create();

            // Kept in a field and passed to StartRecordingBegin; each start replaces it.
            m_fnStartRecordingComplete = ( result ) =>
            {
                bool fSucceeded = false;
                try
                {
                    fSucceeded = m_source.StartRecordingEnd( result );
                }
                catch( Exception e )
                {
                    TraceException( e );
                }
                if (null != cbComplete)
                    cbComplete( recordingPath, fSucceeded );

                // A successful end advances the queue; a failed end discards pending tasks and
                // disposes the whole graph.
                if (fSucceeded)
                    NextTask();
                else
                {
                    AbortTasks();
                    Dispose();
                }
            };

            // Without a source, the caller gets a null path and false, and the queue moves on.
            if ( null == m_source )
            {
                CompleteCallbackWithNull( cbComplete );
                return;
            }

            bool fSucceeded = false;
            try
            {
                fSucceeded = m_source.StartRecordingBegin( recordingPath, m_fnStartRecordingComplete, m_fnCallback );
            }
            catch( Exception e )
            {
                TraceException( e );
            }

            // A begin that threw or returned false is reported here with the converted path, and
            // the queue advances.
            if (!fSucceeded)
            {
                if (null != cbComplete)
                    cbComplete( recordingPath, false );
                NextTask();
            }
        }

        //------------
        private void _StopRecording(FnRecording cbComplete)
        {
            // Reports the path of the most recent start, or null when nothing was started;
            // stopping takes no path of its own.
            String recordingPath = m_recordingPaths.LastOrDefault();
            m_fnStopRecordingComplete = ( result ) =>
            {
                bool fSucceeded = false;
                try
                {
                    fSucceeded = m_source.StopRecordingEnd( result );
                }
                catch( Exception e )
                {
                    TraceException( e );
                }
                if (null != cbComplete)
                    cbComplete( recordingPath, fSucceeded );

                // Same outcome rule as the start handler: advance on success, otherwise abort the
                // queue and dispose.
                if (fSucceeded)
                    NextTask();
                else
                {
                    AbortTasks();
                    Dispose();
                }
            };

            if ( null == m_source )
            {
                CompleteCallbackWithNull( cbComplete );
                return;
            }

            bool fSucceeded = false;
            try
            {
                fSucceeded = m_source.StopRecordingBegin( m_fnStopRecordingComplete, m_fnCallback );
            }
            catch( Exception e )
            {
                TraceException( e );
            }

            // As with start, a failed begin answers and advances the queue itself.
            if (!fSucceeded)
            {
                if (null != cbComplete)
                    cbComplete( recordingPath, false );
                NextTask();
            }
        }

        // executes the fnCallback as soon as previous task is complete.
        public void Synchronize(FnComplete fnCallback)
        {
            EnqueueTask(new GraphTask(() =>
            {
                try
                {
                    if (fnCallback != null)
                        fnCallback();
                }
                finally
                {
                    // The finally advances the queue even when the callback throws, so the
                    // exception leaves this task without stalling later ones.
                    NextTask();
                }
            }));

        }
        //------------
        private void CompleteCallbackWithNull( FnRecording cbComplete )
        {
            // Used when the source is gone: reports no path and failure, then frees the queue for
            // the next task.
            if (null != cbComplete)
                cbComplete( null, false );
            NextTask();
        }

        #region Process_Callbacks

        AudioCapture.Core.FnOnResult m_fnStartRecordingComplete;
        AudioCapture.Core.FnOnResult m_fnStopRecordingComplete;

        bool m_isFrameHandlerAttached;

        //------------
        public void AttachEventHandlers( AudioCapture.Media.MediaSource.tFnOnFrame fnOnFrame, AudioCapture.Media.MediaSource.tFnOnStatus fnOnstatus, EventHandler fnDisposed )
        {
            // Only the first call adds its handlers; later calls are ignored until a detach.
            if (!m_isFrameHandlerAttached)
            {
                // The disposed handler is not removed by DetachEventHandlers; it stays until
                // disposal clears it.
                m_eOnFrame += fnOnFrame;
                m_eOnStatus += fnOnstatus;
                m_eDisposed += fnDisposed;
                m_isFrameHandlerAttached = true;
            }
        }

        //------------
        public void DetachEventHandlers( AudioCapture.Media.MediaSource.tFnOnFrame fnOnFrame, AudioCapture.Media.MediaSource.tFnOnStatus fnOnstatus )
        {
            // Detaching is queued, so handlers keep receiving frames and status until earlier
            // tasks finish; the task then allows a new attach and advances the queue.
            GraphTask detachTask = new GraphTask(() => { m_eOnFrame -= fnOnFrame; m_eOnStatus -= fnOnstatus; m_isFrameHandlerAttached = false; NextTask(); } );
            EnqueueTask(detachTask);
        }

        #endregion

        #region Process_Callback_Handlers
        //------------
        private void OnFrame( Interop.Core.BaseInterface payload )
        {
            // Copying the delegate first means a handler removed between the check and the call
            // cannot cause a null call; frames are dropped when nobody listens.
            var f = m_eOnFrame;
            if (null == f)
                return;
            f( payload );
        }

        //------------
        private void OnStatus( bool error, uint code, string message )
        {
            lock (m_statusLock)
            {
                // Status is stored before forwarding, so getError and getStatusMessage reflect the
                // latest report even with no subscriber.
                m_error = error;
                m_message = message;
            }

            // forward control
            var f = m_eOnStatus;
            if (null == f)
                return;
            f( error, code, message );
        }
        #endregion

        //------------
        public Guid PrimaryType()
        {
            // While no source exists, as after a failed creation or a finished shutdown, these
            // accessors return Guid.Empty, null or -1.
            if (null == m_source)
                return Guid.Empty;
            return m_source.PrimaryType;
        }

        //------------
        public Guid SecondaryType()
        {
            if (null == m_source)
                return Guid.Empty;
            return m_source.SecondaryType;
        }

        //------------
        public byte[] PrivateData()
        {
            if (null == m_source)
                return null;
            return m_source.PrivateData;
        }

        public int GetFrameCount()
        {
            // -1 signals that no source exists, distinct from a real count of zero.
            if (null == m_source)
                return -1;
            return m_source.getFrameCount();
        }

        public int GetOnFrameSubscriberCount()
        {
            AudioCapture.Media.MediaSource.tFnOnFrame onFrameHandler = null;
            lock (thisLock)
            {
                // The handler list is read under thisLock and counted outside it; with no handlers
                // the count is 0, and a handler added twice counts twice.
                onFrameHandler = m_eOnFrame;
            }

            if (null == onFrameHandler)
                return 0;

            return onFrameHandler.GetInvocationList().Length;
        }
    }
}
