/*
 * Drives CaptureGraph against AudioCapture's MediaSource, whose clock hands out one silent buffer
 * every 20 ms. The helpers block on the graph: Create waits for its creation callback, Synchronize
 * for its Synchronize callback, and Record until three more buffers are counted after a start.
 * Each helper fails the test after ten seconds rather than hanging. The tests cover creation with
 * a good and a bad format, recording to WAV, the three handlers, and Shutdown with its MP3
 * conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace dramevan
{
    public class CaptureGraphTests
    {
        //------------
        internal static IGraph Create( String sampleRate, out bool fCreated )
        {
            Camera camera = new Camera();
            camera.setProperty( "SampleRate", sampleRate );
            camera.setProperty( "Channels", "1" );
            bool fResult = false;
            ManualResetEvent created = new ManualResetEvent( false );
            IGraph graph = new CaptureGraph( camera, ( g, fSuccess ) => { fResult = fSuccess; created.Set(); } );
            Assert.True( created.WaitOne( 10000 ) );
            fCreated = fResult;
            return graph;
        }

        //------------
        internal static void Synchronize( IGraph graph )
        {
            ManualResetEvent done = new ManualResetEvent( false );
            graph.Synchronize( () => done.Set() );
            Assert.True( done.WaitOne( 10000 ) );
        }

        //------------
        internal static void Record( IGraph graph, string path )
        {
            // Three buffers after the start, its answer has run and a buffer has been recorded.
            graph.setRecording( true, Guid.NewGuid(), path, null );
            // The baseline is taken after setRecording returns, so the three buffers are counted
            // from the start request on.
            int frames = graph.GetFrameCount();
            Assert.True( SpinWait.SpinUntil( () => frames + 3 <= graph.GetFrameCount(), 10000 ) );
        }

        //------------
        [Fact]
        public void CreationReportsStatusAndFormat()
        {
            IGraph graph = Create( "8000", out bool fCreated );
            string message;
            graph.getStatusMessage( out message );

            Assert.True( fCreated );
            Assert.False( graph.getError() );
            Assert.Contains( "8000", message );
            Assert.Equal( new Guid( "73647561-0000-0010-8000-00AA00389B71" ), graph.PrimaryType() );
            Assert.Equal( new Guid( "00000001-0000-0010-8000-00AA00389B71" ), graph.SecondaryType() );
            byte[] format = graph.PrivateData();
            // These are WAVEFORMATEX offsets: nChannels sits at 2 and holds the 1 that Channels
            // set, and nSamplesPerSec sits at 4.
            Assert.Equal( 1, BitConverter.ToInt16( format, 2 ) );
            Assert.Equal( 8000, BitConverter.ToInt32( format, 4 ) );
            graph.Dispose();
        }

        //------------
        [Fact]
        public void BadSampleRateFailsCreationWithErrorStatus()
        {
            // 'abc' fails int.TryParse, so the source gets no format. Creation then reports
            // failure, and the error status names the tag and the value.
            IGraph graph = Create( "abc", out bool fCreated );
            string message;
            graph.getStatusMessage( out message );

            Assert.False( fCreated );
            Assert.True( graph.getError() );
            Assert.Contains( "SampleRate 'abc'", message );
            graph.Dispose();
        }

        //------------
        [Fact]
        public void RecordsDramevanPathAsWavInMissingFolder()
        {
            // Neither folder level exists yet, and the recording is expected to create both.
            string folder = Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString(), "missing" );
            IGraph graph = Create( "8000", out bool fCreated );

            List<string> answers = new List<string>();
            FnRecording onRecording = ( p, fSuccess ) => answers.Add( Path.GetFileName( p ) + " " + fSuccess );

            // Record passes no callback, so the first answer in the list comes from x's stop. The
            // .dramevan path is expected to be recorded as x.wav.
            Record( graph, Path.Combine( folder, "x.dramevan" ) );
            // the next start waits for the stop before it
            graph.setRecording( false, Guid.Empty, null, onRecording );
            graph.setRecording( true, Guid.NewGuid(), Path.Combine( folder, "y.wav" ), onRecording );
            graph.setRecording( false, Guid.Empty, null, onRecording );
            Synchronize( graph );

            // The stops pass a null path, yet each answer is expected to carry the name of the
            // recording it ends.
            Assert.Equal( new string[] { "x.wav True", "y.wav True", "y.wav True" }, answers );
            Assert.True( File.Exists( Path.Combine( folder, "y.wav" ) ) );

            byte[] wav = File.ReadAllBytes( Path.Combine( folder, "x.wav" ) );
            // In the 44-byte header, the RIFF size at 4 is the file length less 8, the sample rate
            // sits at 24, and the data size at 40 is the length less 44.
            int dataSize = BitConverter.ToInt32( wav, 40 );
            Assert.Equal( wav.Length - 8, BitConverter.ToInt32( wav, 4 ) );
            Assert.Equal( wav.Length - 44, dataSize );
            Assert.Equal( 8000, BitConverter.ToInt32( wav, 24 ) );
            // whole buffers of 20 ms: 160 mono 16-bit samples each
            Assert.Equal( 0, dataSize % 320 );
            // The file must hold at least one 320-byte buffer, which Record's wait for three
            // buffers after the start ensures.
            Assert.True( 320 <= dataSize );
            graph.Dispose();
        }
        //------------
        [Fact]
        public void FrameHandlerIsCountedUntilDetached()
        {
            IGraph graph = Create( "8000", out bool fCreated );
            int frames = 0;
            AudioCapture.Media.MediaSource.tFnOnFrame onFrame = ( payload ) => Interlocked.Increment( ref frames );

            graph.AttachEventHandlers( onFrame, null, null );
            Assert.Equal( 1, graph.GetOnFrameSubscriberCount() );
            Assert.True( SpinWait.SpinUntil( () => 2 <= Volatile.Read( ref frames ), 10000 ) );
            // The source counts each buffer before it calls the frame handler, so the handled
            // count is expected never to exceed GetFrameCount.
            Assert.True( Volatile.Read( ref frames ) <= graph.GetFrameCount() );

            graph.DetachEventHandlers( onFrame, null );
            // The count is read only after Synchronize, by which point the detach is expected to
            // have taken effect.
            Synchronize( graph );
            Assert.Equal( 0, graph.GetOnFrameSubscriberCount() );
            graph.Dispose();
        }

        //------------
        [Fact]
        public void StatusAndDisposedHandlersAreHeard()
        {
            string path = Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString(), "s.wav" );
            IGraph graph = Create( "8000", out bool fCreated );
            List<string> messages = new List<string>();
            ManualResetEvent disposed = new ManualResetEvent( false );

            graph.AttachEventHandlers( ( payload ) => { }, ( error, code, message ) => { lock (messages) messages.Add( message ); }, ( sender, e ) => disposed.Set() );
            Record( graph, path );
            graph.Dispose();

            // Dispose is expected to raise the disposed handler. 'Recording ' plus the path is the
            // status the source sends once the file is open.
            Assert.True( disposed.WaitOne( 10000 ) );
            lock (messages)
                Assert.Contains( "Recording " + path, messages );
        }

        //------------
        [Fact]
        public void ShutdownConvertsRecordingsToMp3()
        {
            string folder = Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString() );
            IGraph graph = Create( "8000", out bool fCreated );
            Record( graph, Path.Combine( folder, "x.dramevan" ) );

            ManualResetEvent closed = new ManualResetEvent( false );
            graph.Shutdown( () => closed.Set() );
            // The wait allows sixty seconds rather than ten, since Shutdown here includes
            // converting x.wav to MP3.
            Assert.True( closed.WaitOne( 60000 ) );
            Assert.True( File.Exists( Path.Combine( folder, "x.wav" ) ) );
            Assert.True( 0 < new FileInfo( Path.Combine( folder, "x.mp3" ) ).Length );

            // Both start at values the answer must change, so the asserts pass only if the
            // callback ran before setRecording returned. It must answer with null and false, as
            // for a graph with no source.
            string recorded = "";
            bool fRecorded = true;
            graph.setRecording( true, Guid.NewGuid(), Path.Combine( folder, "y.wav" ), ( p, fSuccess ) => { recorded = p; fRecorded = fSuccess; } );
            Assert.Null( recorded );
            Assert.False( fRecorded );
        }
    }
}
