using System;

namespace dramevan
{
    /// <summary>
    /// Raised once with the graph when its creation has succeeded or failed.
    /// </summary>
    public delegate void FnCreationComplete( IGraph graph, bool fSuccess );

    public delegate void FnComplete();

    /// <summary>
    /// Called with the recording's path once a start or stop has succeeded or failed; with null,
    /// false when the graph has no source to record.
    /// </summary>
    public delegate void FnRecording( string path, bool fSuccess );

    /// <summary>
    /// A capture graph as its callers hold it.
    /// </summary>
    public interface IGraph : IDisposable
    {
        #region Public methods
        void Shutdown( FnComplete fnCloseComplete );
        Boolean getError();
        void getStatusMessage( out string message );
        void setRecording( bool start, Guid sessionGuid, string pathAndFile, FnRecording cbComplete );
        void Synchronize( FnComplete fnCallback );
        void AttachEventHandlers( AudioCapture.Media.MediaSource.tFnOnFrame fnOnFrame, AudioCapture.Media.MediaSource.tFnOnStatus fnOnstatus, EventHandler fnDisposed );
        void DetachEventHandlers( AudioCapture.Media.MediaSource.tFnOnFrame fnOnFrame, AudioCapture.Media.MediaSource.tFnOnStatus fnOnstatus );
        Guid PrimaryType();
        Guid SecondaryType();
        byte[] PrivateData();
        int GetFrameCount();
        int GetOnFrameSubscriberCount();
        #endregion
    }
}
