// Stand-in for the native AudioCapture worker, a capture device layer that is not rebuilt here.
// It holds only the members CaptureGraph calls. A device clock on the source's own thread hands
// out one buffer of silent 16-bit PCM each period, in the format the Camera properties give, and
// while recording writes the buffers to a WAV file. Every Begin answers on that thread, later.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Interop.Core
{
    /// <summary>
    /// The payload of one captured frame.
    /// </summary>
    public class BaseInterface
    {
    }
}

namespace AudioCapture.Core
{
    public delegate void FnOnResult( Base result );

    public delegate int FnOnCompleteCallback( String text );

    /// <summary>
    /// Base of the worker's objects; handed to an FnOnResult, it tells whether the step succeeded.
    /// </summary>
    public class Base : IDisposable
    {
        internal bool m_fSucceeded;

        //------------
        public virtual void Dispose()
        {
        }
    }
}

namespace AudioCapture.Media
{
    public static class MediaModule
    {
        static MediaManager s_manager = new MediaManager();

        //------------
        public static bool Initialize( string path )
        {
            // The native worker loads its files from path; the stand-in has none to load.
            return true;
        }

        //------------
        public static MediaManager GetMediaManager()
        {
            return s_manager;
        }
    }

    public class MediaManager
    {
        //------------
        public MediaSource CreateMediaSourceBegin( Dictionary<String, String> properties, Core.FnOnResult fnCreated, Core.FnOnResult fnReady, Core.FnOnCompleteCallback fnCallback )
        {
            return new MediaSource( properties, fnCreated, fnReady, fnCallback );
        }

        //------------
        public bool CreateMediaSourceEnd( MediaSource source, Core.Base result )
        {
            return null != source && result.m_fSucceeded;
        }

        //------------
        public void Close( MediaSource source, Core.FnOnResult fnCloseComplete )
        {
            source.Close();
            fnCloseComplete( new Core.Base { m_fSucceeded = true } );
        }

        //------------
        public void Close( MediaSource source, Core.FnOnCompleteCallback fnCloseComplete )
        {
            source.Close();
            fnCloseComplete( "OnCloseComplete" );
        }
    }

    public class MediaSource : Core.Base
    {
        public delegate void tFnOnFrame( Interop.Core.BaseInterface payload );
        public delegate void tFnOnStatus( bool error, uint code, string message );

        #region Class members

        const int PeriodMs = 20;
        const uint E_INVALIDARG = 0x80070057;
        const int WavHeaderSize = 44;

        static readonly Guid MEDIATYPE_Audio = new Guid( "73647561-0000-0010-8000-00AA00389B71" );
        static readonly Guid MEDIASUBTYPE_PCM = new Guid( "00000001-0000-0010-8000-00AA00389B71" );

        Object m_lock = new Object();
        // Answers to Begin calls, run by the clock thread at its next period.
        Queue<Action> m_qAnswers = new Queue<Action>();
        bool m_fRunning = true;
        // WAVEFORMATEX of what is captured; null when the properties give no usable format.
        byte[] m_format;
        string m_formatError;
        int m_frameBytes;
        int m_frameCount;
        FileStream m_wav;

        #endregion

        public event tFnOnFrame eOnFrame;
        public event tFnOnStatus eOnStatus;

        #region Properties

        public Guid PrimaryType { get { return MEDIATYPE_Audio; } }
        public Guid SecondaryType { get { return MEDIASUBTYPE_PCM; } }
        public byte[] PrivateData { get { return m_format; } }

        #endregion

        //------------
        internal MediaSource( Dictionary<String, String> properties, Core.FnOnResult fnCreated, Core.FnOnResult fnReady, Core.FnOnCompleteCallback fnCallback )
        {
            int rate = ReadProperty( properties, "SampleRate", 44100 );
            int channels = ReadProperty( properties, "Channels", 2 );
            if (null == m_formatError)
            {
                using (MemoryStream ms = new MemoryStream())
                using (BinaryWriter w = new BinaryWriter( ms ))
                {
                    w.Write( (ushort)1 );                  // wFormatTag: PCM
                    w.Write( (ushort)channels );
                    w.Write( rate );
                    w.Write( rate * channels * 2 );        // nAvgBytesPerSec
                    w.Write( (ushort)(channels * 2) );     // nBlockAlign
                    w.Write( (ushort)16 );                 // wBitsPerSample
                    w.Write( (ushort)0 );                  // cbSize
                    m_format = ms.ToArray();
                }
                m_frameBytes = rate * PeriodMs / 1000 * channels * 2;
            }

            m_qAnswers.Enqueue( () =>
            {
                fnCreated( new Core.Base { m_fSucceeded = true } );
                if (null == m_format)
                    SendStatus( true, E_INVALIDARG, m_formatError );
                else
                    SendStatus( false, 0, String.Format( "Capturing {0} Hz, {1} channel(s)", rate, channels ) );
                fnReady( new Core.Base { m_fSucceeded = null != m_format } );
                fnCallback( "OnInitializeComplete" );
            } );
            Thread clock = new Thread( Run );
            clock.IsBackground = true;
            clock.Start();
        }

        //------------
        int ReadProperty( Dictionary<String, String> properties, String tag, int defaultValue )
        {
            String value;
            if (!properties.TryGetValue( tag, out value ))
                return defaultValue;
            int number;
            if (int.TryParse( value, out number ) && 0 < number)
                return number;
            m_formatError = String.Format( "{0} '{1}' is not a positive whole number", tag, value );
            return 0;
        }

        //------------
        void Run()
        {
            do
                Thread.Sleep( PeriodMs );
            while (Tick());
        }

        //------------
        bool Tick()
        {
            // Runs the answers due, then captures one buffer; false once the source is closed.
            while (true)
            {
                Action answer = null;
                lock (m_lock)
                {
                    if (!m_fRunning)
                        return false;
                    if (0 < m_qAnswers.Count)
                        answer = m_qAnswers.Dequeue();
                }
                if (null == answer)
                    break;
                answer();
            }

            if (null == m_format)
                return true;
            byte[] buffer = new byte[m_frameBytes];
            lock (m_lock)
            {
                if (!m_fRunning)
                    return false;
                if (null != m_wav)
                    m_wav.Write( buffer, 0, buffer.Length );
                m_frameCount++;
            }
            tFnOnFrame f = eOnFrame;
            if (null != f)
                f( new Interop.Core.BaseInterface() );
            return true;
        }

        //------------
        void SendStatus( bool error, uint code, string message )
        {
            tFnOnStatus f = eOnStatus;
            if (null != f)
                f( error, code, message );
        }

        //------------
        public bool GetInitializeResult( Core.Base result )
        {
            return result.m_fSucceeded;
        }

        //------------
        public int getFrameCount()
        {
            lock (m_lock)
            {
                return m_frameCount;
            }
        }

        //------------
        public bool StartRecordingBegin( String path, Core.FnOnResult fnStarted, Core.FnOnCompleteCallback fnCallback )
        {
            lock (m_lock)
            {
                if (!m_fRunning || null == m_format || null != m_wav)
                    return false;
                m_qAnswers.Enqueue( () => fnStarted( new Core.Base { m_fSucceeded = OpenWav( path ) } ) );
            }
            return true;
        }

        //------------
        public bool StartRecordingEnd( Core.Base result )
        {
            return result.m_fSucceeded;
        }

        //------------
        public bool StopRecordingBegin( Core.FnOnResult fnStopped, Core.FnOnCompleteCallback fnCallback )
        {
            lock (m_lock)
            {
                if (!m_fRunning || null == m_wav)
                    return false;
                m_qAnswers.Enqueue( () =>
                {
                    CloseWav();
                    fnCallback( "OnStopRecordingBeginComplete" );
                    fnStopped( new Core.Base { m_fSucceeded = true } );
                } );
            }
            return true;
        }

        //------------
        public bool StopRecordingEnd( Core.Base result )
        {
            return result.m_fSucceeded;
        }

        //------------
        bool OpenWav( String path )
        {
            try
            {
                lock (m_lock)
                {
                    if (null != m_wav)
                        return false;
                    m_wav = new FileStream( path, FileMode.Create );
                    WriteWavHeader();
                }
            }
            catch (Exception e)
            {
                SendStatus( true, (uint)e.HResult, e.Message );
                return false;
            }
            SendStatus( false, 0, "Recording " + path );
            return true;
        }

        //------------
        void WriteWavHeader()
        {
            // RIFF header of a PCM WAV file holding what follows it in m_wav.
            long dataSize = Math.Max( 0, m_wav.Length - WavHeaderSize );
            BinaryWriter w = new BinaryWriter( m_wav, Encoding.ASCII, true );
            m_wav.Position = 0;
            w.Write( Encoding.ASCII.GetBytes( "RIFF" ) );
            w.Write( (uint)(WavHeaderSize - 8 + dataSize) );
            w.Write( Encoding.ASCII.GetBytes( "WAVEfmt " ) );
            w.Write( 16 );
            w.Write( m_format, 0, 16 );
            w.Write( Encoding.ASCII.GetBytes( "data" ) );
            w.Write( (uint)dataSize );
            w.Flush();
            m_wav.Position = m_wav.Length;
        }

        //------------
        void CloseWav()
        {
            String path;
            lock (m_lock)
            {
                if (null == m_wav)
                    return;
                path = m_wav.Name;
                WriteWavHeader();
                m_wav.Dispose();
                m_wav = null;
            }
            SendStatus( false, 0, "Stopped recording " + path );
        }

        //------------
        internal void Close()
        {
            // Stops the clock without waiting on its thread, which may be the caller.
            lock (m_lock)
            {
                m_fRunning = false;
                m_qAnswers.Clear();
            }
            CloseWav();
        }

        //------------
        public override void Dispose()
        {
            Close();
        }
    }
}
