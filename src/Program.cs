/*
 * Parses the command line into Camera properties and absolute paths, builds one capture graph,
 * records each path in turn for the same number of seconds, then shuts the graph down and waits
 * for that to end. Main blocks on what the graph's callbacks signal: the creation event, a
 * Synchronize after each stop, and a one-count semaphore taken at the start and freed when the
 * AutoComplete handed to the Shutdown callback is disposed. It returns 2 on bad usage, 1 when
 * creation fails and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace dramevan
{
    /// <summary>
    /// The start: dramevan &lt;seconds&gt; &lt;file&gt;... [tag=value]...
    /// Records each file in turn for the given seconds, then shuts the graph down, which converts
    /// the recordings to MP3.
    /// </summary>
    class Program
    {
        //------------
        public static int Main( string[] args )
        {
            Camera camera = new Camera();
            List<String> paths = new List<String>();
            for (int i = 1; i < args.Length; i++)
            {
                // The argument is split at its first '=' only, so 'Tag=a=b' sets Tag to 'a=b'. An
                // argument with no '=' is a path, made absolute against the current directory.
                string[] property = args[i].Split( '=', 2 );
                if (2 == property.Length)
                    camera.setProperty( property[0], property[1] );
                else
                    paths.Add( Path.GetFullPath( args[i] ) );
            }

            int seconds;
            // With no arguments paths is empty, so the check stops before args[0] is read.
            if (0 == paths.Count || !int.TryParse( args[0], out seconds ) || seconds <= 0)
            {
                Console.Error.WriteLine( "usage: dramevan <seconds> <file>... [tag=value]..." );
                return 2;
            }

            // One slot for the graph's life; Shutdown's callback frees it.
            Semaphore slot = new Semaphore( 1, 1 );
            AutoComplete<bool> holder = AutoComplete<bool>.Wait( slot, ( fSuccess, fClosed ) => Console.WriteLine( "shut down: {0}", fSuccess && fClosed ) );

            bool fCreated = false;
            ManualResetEvent created = new ManualResetEvent( false );
            IGraph graph = new CaptureGraph( camera, ( g, fSuccess ) => { fCreated = fSuccess; created.Set(); } );

            int frames = 0;
            ManualResetEvent disposed = new ManualResetEvent( false );
            // The count is raised with Interlocked and read with Volatile.Read below, so no
            // increment is lost if frames arrive on another thread.
            AudioCapture.Media.MediaSource.tFnOnFrame onFrame = ( payload ) => Interlocked.Increment( ref frames );
            AudioCapture.Media.MediaSource.tFnOnStatus onStatus = ( error, code, message ) => Console.WriteLine( "status: {0}{1}", error ? "error: " : "", message );
            graph.AttachEventHandlers( onFrame, onStatus, ( sender, e ) => { Console.WriteLine( "disposed" ); disposed.Set(); } );
            // Waited for after the handlers are on, since a graph whose creation fails may already
            // have disposed itself.
            created.WaitOne();

            string status;
            graph.getStatusMessage( out status );
            byte[] format = graph.PrivateData();
            Console.WriteLine( "created: {0}, error: {1}, status: {2}", fCreated, graph.getError(), status );
            Console.WriteLine( "format: {0} / {1}, {2} bytes of private data", graph.PrimaryType(), graph.SecondaryType(), null == format ? 0 : format.Length );
            if (!fCreated)
            {
                // On failure Main waits for the disposed handler attached above before it returns
                // 1.
                graph.Dispose();
                disposed.WaitOne();
                return 1;
            }

            foreach (String path in paths)
            {
                // The message names this pass's path, since a foreach variable is fresh for each
                // pass.
                FnRecording onRecording = ( p, fSuccess ) => { if (!fSuccess) Console.Error.WriteLine( "recording failed: {0}", path ); };
                graph.setRecording( true, Guid.NewGuid(), path, onRecording );
                Thread.Sleep( seconds * 1000 );
                graph.setRecording( false, Guid.Empty, path, onRecording );

                ManualResetEvent done = new ManualResetEvent( false );
                graph.Synchronize( () => done.Set() );
                done.WaitOne();
                Console.WriteLine( "{0}: {1} frames, {2} frame subscriber(s), {3} frames heard", path, graph.GetFrameCount(), graph.GetOnFrameSubscriberCount(), Volatile.Read( ref frames ) );
            }
            graph.DetachEventHandlers( onFrame, onStatus );

            // closing joins holder's hand-off and holder then leaves it, so closing is the last
            // holder. Disposing it in the Shutdown callback prints the report and frees the slot
            // that the final WaitOne waits for.
            AutoComplete<bool> closing = AutoComplete<bool>.Attach( holder );
            holder.Detach();
            graph.Shutdown( () =>
            {
                closing.Result = true;
                closing.Dispose();
            } );
            slot.WaitOne();
            return 0;
        }
    }
}
