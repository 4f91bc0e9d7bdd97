using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using SyteVia.Common;
using SyteVia.Common.Communication;

namespace SyteVia.Common.FileDownloader
{
/// <summary>
/// Base for the protocol-specific downloaders. It handles sync and async starts, progress and
/// completion events, retries, and writing the downloaded bytes to disk.
/// </summary>
public abstract class Downloader : CommBase
{
#region Constants

/// <summary>
/// Size of each read from the response stream, and so the largest chunk written to the temp file
/// per loop pass.
/// </summary>
protected const int BUFFER_SIZE = 2047;

#endregion

#region Events

public event CancelEventHandler DownloaderStarting;
public event DownloaderProgressChangedHandler DownloaderProgressChanged;
public event DownloaderCompletedHandler DownloaderCompleted;
public event DownloaderPingCompleteHandler PingCompleted;

#endregion

#region Static Fields

/// <summary>
/// Static so that folder creation is serialized across all downloader instances, not just within
/// one.
/// </summary>
private static readonly object _syncRoot = new object();

#endregion

#region Static Methods

public static void CreateFolder(string path)
{
    lock (_syncRoot)
    {
        IOUtility.CreateFolder(path);
    }
}

public static void CreateFolder(string path, bool pathIsFile)
{
    lock (_syncRoot)
    {
        IOUtility.CreateFolder(path, pathIsFile);
    }
}

#endregion
#region Constructors
/// <summary>
/// Culture defaults to the calling thread's UI culture. That culture is later applied to whichever
/// thread runs the download.
/// </summary>
protected Downloader(Uri url) :
    this(url, string.Empty, Thread.CurrentThread.CurrentUICulture)
{
}

protected Downloader(Uri url, string downloadLocation) :
    this(url, downloadLocation, Thread.CurrentThread.CurrentUICulture)
{
}

/// <summary>
/// Config is assigned after the chained constructor runs, so CurrentCulture can pick up
/// Config.Culture afterwards.
/// </summary>
protected Downloader(Uri url, string downloadLocation, DownloaderConfig config) :
    this(url, downloadLocation, Thread.CurrentThread.CurrentUICulture)
{
    Config = config;
}

#endregion

#region Private Fields

private readonly object _syncLock = new object();
private bool _isCanceled;
private int _lastProgressPercentage;

#endregion

#region Properties

/// <summary>
/// Locked by the property setters and DownloadFile
/// </summary>
protected object SyncLock
{
    get
    {
        return _syncLock;
    }
}

#endregion

#region Constructors
protected Downloader(Uri url, string downloadLocation, CultureInfo culture)
{
    URL = url;
    DownloadLocation = downloadLocation;
    CurrentCulture = culture;
}

#endregion

#region Properties

/// <summary>
/// Set by StopDownload and polled once per buffer in DownloadFile. It is never reset here, so a
/// canceled instance stays canceled.
/// </summary>
public bool Canceled
{
    get
    {              
        return _isCanceled;
    }
}
#endregion

#region Private Fields
private ArrayList _arguments;
private bool _async;
#endregion

#region Properties

/// <summary>
/// Non-null only after an async start. RaiseDownloaderCompleted uses that to pick which retry
/// delegate to build.
/// </summary>
public ArrayList Arguments
{
    get
    {              
        return _arguments;
    }
    private set
    {
        lock (SyncLock)
        {                
            _arguments = value;
        }
    }
}
public bool IsAsynch
{
    get
    {          
        return _async;
    }
    private set
    {          
        lock (SyncLock)
        {                  
            _async = value;
        }
    }
}
#endregion

#region Private Fields

private Uri _url;

#endregion

#region Properties

public Uri URL
{
    get
    {              
        return _url;
    }
    set
    {                
        lock (SyncLock)
        {                  
            _url = value;
        }
    }
}

#endregion

#region Private Fields

private string _downloadLocation;

#endregion

#region Properties

public string DownloadLocation
{
    get
    {              
        return _downloadLocation;
    }
    set
    {
        lock (SyncLock)
        {                  
            _downloadLocation = value;
        }
    }
}
#endregion

#region Private Fields

private DownloaderConfig _config;

#endregion

#region Properties

public DownloaderConfig Config
{
    get
    {              
        return _config;
    }
    private set
    {              
        _config = value;
    }
}

public bool HasConfig
{
    get
    {              
        return _config != null;
    }
}

#endregion

#region Private Fields
private CultureInfo _currentCulture;
#endregion

#region Properties
/// <summary>
/// Contains the thread culture in which the operations of the downloader occur
/// </summary>
public CultureInfo CurrentCulture
{
    // Config.Culture takes priority over the culture captured at construction. An unparsable name
    // falls back to the captured one rather than throwing.
    get
    {
        //has the culture changed since the culture has been set?
        if (HasConfig && !string.IsNullOrEmpty(Config.Culture))
        {
            try
            {
                //return the new culture
                return new CultureInfo(Config.Culture);
            }
            catch (Exception)
            {
                //invalid culture name passed, returned the culture set at instantiate
                return _currentCulture;
            }
        }

        return _currentCulture;
    }
    private set
    {
        _currentCulture = value;
    }
}
public bool HasCurrentCulture
{
    get
    {              
        return CurrentCulture != null;
    }
}
#endregion

#region Private Fields
private int _progressChangedThreshold;
#endregion

#region Properties
/// <summary>
/// The number of percent the download must move past before raising the DownloaderProgressChanged event
/// </summary>
public int ProgressChangedThreshold
{
    get
    {              
        return _progressChangedThreshold;
    }
    set
    {              
        _progressChangedThreshold = value;
    }
}
#endregion

#region Private Fields
private int _downloadDelay;
#endregion

#region Properties
/// <summary>
/// The amount of delay (in milliseconds) between each buffer read. Defaults to 0 (no delay)
/// </summary>
public int DownloadDelay
{
    get
    {              
        return _downloadDelay;
    }
    set
    {              
        _downloadDelay = value;
    }
}

#endregion

#region Private Fields
private AutoResetEvent _DownloadAutoResetEvent;
#endregion

#region Properties
protected AutoResetEvent DownloadAutoResetEvent
{
    get
    {              
        return _DownloadAutoResetEvent;
    }
    private set
    {              
        _DownloadAutoResetEvent = value;
    }
}
#endregion

#region Private Fields
private object _DownloadState;
#endregion

#region Properties
protected object DownloadState
{
    get
    {              
        return _DownloadState;
    }
    private set
    {              
        _DownloadState = value;
    }
}

#endregion
#region Methods

public void DownloadAsynch()
{
    DownloadAsynch(URL, DownloadAutoResetEvent, this.DownloadState);
}
public void DownloadAsynch(Uri url)
{
    DownloadAsynch(url, DownloadAutoResetEvent, this.DownloadState);
}
public void DownloadAsynch(Uri url, AutoResetEvent autoResetEvent)
{
    DownloadAsynch(url, autoResetEvent, this.DownloadState);
}
public void DownloadAsynch(AutoResetEvent autoResetEvent)
{
    DownloadAsynch(URL, autoResetEvent, this.DownloadState);
}
public void DownloadAsynch(object state)
{
    DownloadAsynch(URL, DownloadAutoResetEvent, state);
}
/// <summary>
/// Exactly two elements are read as (AutoResetEvent, state). Any other length, or null, starts with
/// the stored values.
/// </summary>
public void DownloadAsynch(object[] args)
{
    if (args != null)
    {
        //check for 2 arguments from a DownloadAsynch function
        if (args.Length == 2)
        {
            DownloadAsynch(
                (AutoResetEvent)args[0],
                args[1]);
        }
        else
        {
            //no arguments passed, just queue up the thread pool
            DownloadAsynch();
        }
    }
    else
    {
        //no arguments passed, just queue up the thread pool
        DownloadAsynch();
    }
}
public void DownloadAsynch(Uri url, object state)
{
    DownloadAsynch(url, DownloadAutoResetEvent, state);
}
public void DownloadAsynch(AutoResetEvent autoResetEvent, object state)
{
    DownloadAsynch(URL, autoResetEvent, state);
}
/// <summary>
/// Values are stored on the instance before queuing, so a later parameterless call or a retry
/// reuses the same event and state.
/// </summary>
public void DownloadAsynch(Uri url, AutoResetEvent autoResetEvent, object state)
{
    //update the url
    URL = url;

    //reset the arguments array
    Arguments = new ArrayList();
    // Event first, state second. This order matches BuildArguments and GetArguments.
    Arguments.Add(autoResetEvent);
    Arguments.Add(state);

    //pass the other params
    DownloadAutoResetEvent = autoResetEvent;
    this.DownloadState = state;

    //set async flag
    IsAsynch = true;

    //queue up the thread pool
    ThreadPool.QueueUserWorkItem(QueueUserWorkItem, BuildArguments(autoResetEvent, state));
}
public void Download()
{
    Download(DownloadAutoResetEvent, this.DownloadState);
}
public void Download(Uri url)
{
    //update the url
    URL = url;

    Download(DownloadAutoResetEvent, this.DownloadState);
}
/// <summary>
/// The cast picks the (AutoResetEvent, object) overload. The stored event is replaced with null
/// rather than reused.
/// </summary>
public void Download(object state)
{
    Download((AutoResetEvent)null, state);
}
/// <summary>
/// Same two-element convention as the async overload. The call runs on the current thread.
/// </summary>
public void Download(object[] args)
{
    if (args != null)
    {
        //check for 2 arguments from a Download function
        if (args.Length == 2)
        {
            Download(
                (AutoResetEvent)args[0],
                args[1]);
        }
        else
        {
            //no arguments passed, just download
            Download();
        }
    }
    else
    {
        //no arguments passed, just download
        Download();
    }
}
public void Download(AutoResetEvent autoResetEvent, object state)
{
    DownloadAutoResetEvent = autoResetEvent;
    this.DownloadState = state;

    //initiate the download
    InitDownload(BuildArguments(DownloadAutoResetEvent, this.DownloadState));
}
public void Download(Uri url, object state)
{
    //update the url
    URL = url;

    Download(state);
}
/// <summary>
/// Packs the pair in the fixed order [event, state] that GetArguments and the array overloads
/// expect.
/// </summary>
protected object[] BuildArguments(AutoResetEvent autoResetEvent, object state)
{
    return new object[] { autoResetEvent, state };
}
/// <summary>
/// Both outputs default to null. A shorter or null array leaves the missing values null instead of
/// throwing, but data[0] must be an AutoResetEvent or null, or the cast throws.
/// </summary>
protected void GetArguments(object[] data, out AutoResetEvent autoResetEvent, out object state)
{
    //create defaults
    autoResetEvent = null;
    state = null;

    if (data != null)
    {
        //check number of passed arguments
        if (data.Length > 0)
        {
            //get the passed AutoResetEvent
            autoResetEvent = (AutoResetEvent)data[0];

            if (data.Length > 1)
            {
                //get the passed state param
                state = data[1];
            }
        }
    }
}

/// <summary>
/// This function stops the download process
/// </summary>
/// <remarks>Will cause the DownloaderCompleted Event to be fired</remarks>
public void StopDownload()
{
    _isCanceled = true;
}
/// <summary>
/// Tests the connection to the URL without actually grabbing the file
/// </summary>
/// <returns>True if the URL was reached</returns>
public bool Ping()
{
    return Ping((string)null);
}
/// <summary>
/// Tests the connection to the URL without actually grabbing the file
/// </summary>
/// <param name="excludeContentTypes">The content types to exclude. Returns False if type matches this parameter but the URI is reachable. 
/// Seperate multiple excludable types with either a comma or semicolon</param>
/// <returns>True if the URL was reached</returns>
public bool Ping(string excludeContentTypes)
{
    return Ping(null, excludeContentTypes);
}
/// <summary>
/// Tests the connection to the URL without actually grabbing the file
/// </summary>
/// <param name="state">An object to record as state with the DownloaderCompletedHandler function</param>
/// <returns>True if the URL was reached</returns>
/// <remarks>Always excludes text/html content type</remarks>
public bool Ping(object state)
{
    return Ping(state, "text/html");
}
/// <summary>
/// Tests the connection to the URL without actually grabbing the file
/// </summary>
/// <param name="state">State object for the asynchronous operation</param>
/// <param name="excludeContentTypes">The content types to exclude. Returns False if type matches this parameter but the URI is reachable. 
/// Seperate multiple excludable types with either a comma or semicolon</param>
/// <returns>True if the URL was reached</returns>
public bool Ping(object state, string excludeContentTypes)
{
    object[] arguments = BuildArguments(null, state);

    if (!string.IsNullOrEmpty(excludeContentTypes))
    {
        var argumentList = new List<object>(arguments);
        argumentList.Add(excludeContentTypes.Split(';', ','));
        arguments = argumentList.ToArray();
    }            

    return InitPing(arguments);
}
#endregion

#region Events

/// <summary>
/// Thread-pool callback. The data is the [event, state] array built by DownloadAsynch.
/// </summary>
private void QueueUserWorkItem(object data)
{
    InitDownload(data);
}

#endregion

#region Virtual Methods

/// <summary>
/// Processes the passed data and prepares the downloader process to start
/// </summary>
/// <param name="data">Custom data passed with Download method</param>
/// <returns>If true, continue download process. If false, cancel downloader</returns>
protected virtual bool InitDownload(object data)
{
    #region Set Download Culture
    if (HasCurrentCulture)
    {
        try
        {
            //set thread culture based on config
            Thread.CurrentThread.CurrentUICulture = this.CurrentCulture;
        }
        catch
        {
            //don't fail if this does not work
        }
    }
    #endregion

    #region Raise DownloaderStarting
    Exception ex = null;
    CancelEventArgs e = new CancelEventArgs(false);
    try
    {
        //raise this event and allow cancel
        OnDownloaderStarting(this, e);
    }
    catch (TargetInvocationException tiex)
    {
        ex = tiex;

        //if this is a target invocation exception, then the exception data is in the inner exception
        if (tiex.InnerException != null)
        {
            tiex.CopyExceptionData(tiex.InnerException);
            ex = tiex.InnerException;
        }
    }
    catch (Exception generalEx)
    {
        ex = generalEx;
    }
    #endregion

    // On cancel or error the completion event is raised right away with an empty path. Returning
    // false tells the caller not to continue.
    if (e.Cancel || ex != null)
    {
        //get the passed params
        AutoResetEvent autoResetEvent;
        object state;
        GetArguments((object[])data, out autoResetEvent, out state);

        //raise the completed event
        RaiseDownloaderCompleted(string.Empty, e.Cancel, ex, false, state);

        if (autoResetEvent != null)
        {
            autoResetEvent.Set();
        }

        return false;
    }

    return true;
}
/// <summary>
/// Only prepares the thread culture. Returning true lets the caller go ahead with the ping.
/// </summary>
protected virtual bool InitPing(object data)
{
    #region Set Download Culture
    if (HasCurrentCulture)
    {
        try
        {
            //set thread culture based on config
            Thread.CurrentThread.CurrentUICulture = this.CurrentCulture;
        }
        catch
        {
            //don't fail if this does not work
        }
    }
    #endregion

    return true;
}
#endregion

#region Private Methods

protected void OnDownloaderStarting(object sender, CancelEventArgs e)
{
    if (DownloaderStarting != null)
    {
        DownloaderStarting(sender, e);
    }
}
protected void OnDownloaderProgressChanged(object sender, DownloaderProgressChangedEventArgs e)
{
    if (DownloaderProgressChanged != null)
    {
        DownloaderProgressChanged(sender, e);
    }
}
/// <summary>
/// Retry counts are reset before the handlers run, so a new download started from a handler begins
/// with fresh counts.
/// </summary>
protected void OnDownloaderCompleted(object sender, DownloaderCompletedEventArgs e)
{
    //initialize retry counts for next go around
    InitializeRetryCount(typeof(QueueUserWorkItemDelegate));
    InitializeRetryCount(typeof(DownloadAsynchDelegate));

    if (DownloaderCompleted != null)
    {
        DownloaderCompleted(sender, e);
    }
}
protected void OnPingCompleted(object sender, DownloaderCompletedEventArgs e)
{
    //initialize retry counts for next go around
    InitializeRetryCount(typeof(PingDelegate));

    if (PingCompleted != null)
    {
        PingCompleted(sender, e);
    }
}

#endregion

#region Protected Methods

/// <summary>
/// Download a file from the web server
/// </summary>
/// <param name="filePath">The local drive path to save the file</param>
/// <param name="fileSize">The size of the file, if known. Pass -1 if the size is unknown</param>
/// <param name="fileStreamStart">Start location of the download bytes, defaults to beginning of file unless downlaod is resuming where left off</param>
/// <param name="webResponse">Open communications response channel to the web server</param>
/// <param name="state">Optional state object</param>
/// <param name="allowPartialDownload">If true, an unfinished download is kept so it can be resumed later</param>
protected void DownloadFile(string filePath, long fileSize, long fileStreamStart, WebResponse webResponse, object state, bool allowPartialDownload)
{
    FileInfo fiPartial;
    string tempDownloadPath = string.Empty;
    string tempDownloadName = string.Empty;
    string tempDownloadPathName = string.Empty;
    TimeSpan totalSeconds;
    bool raiseEvent;
    DownloaderProgressChangedEventArgs progressArgs = null;
    Exception exception = null;
    bool exitSuccess = false;

    //minimum change in percent before raising the progress event
    int throttleThreshold = Math.Max(ProgressChangedThreshold, 1);

    //ensure that only one  thread at a time use this method (WebRequest thread issue)
    lock (SyncLock)
    {
        //get the stream from the web response
        using (System.IO.Stream responseStream = webResponse.GetResponseStream())
        {
            DownloadState downloadProperties = new DownloadState();
            downloadProperties.FileSize = fileSize;
            downloadProperties.FileStreamStart = fileStreamStart;
            downloadProperties.IsSuspendable = allowPartialDownload;

            // When resuming, the file already on disk must be exactly fileStreamStart bytes long.
            // Otherwise the new bytes would be appended at the wrong offset, so the download fails
            // before anything is read.
            if (downloadProperties.IsPartialDownload)
            {
                //this is a partial download, make sure the downloaded bytes are same size
                //as what has been stored on the user's drive

                //get info on the partial file
                fiPartial = new FileInfo(filePath);

                if (fiPartial.Exists)
                {
                    //does the partial file size agree with the stream start?
                    if (fiPartial.Length != fileStreamStart)
                    {
                        throw new InvalidOperationException(
                            string.Format(
                                Properties.Resources.PartialDownloadFailedSize,
                                fiPartial.Name));
                    }
                }
                else
                {
                    throw new InvalidOperationException(
                        string.Format(
                            Properties.Resources.PartialDownloadFailedMissing,
                            fiPartial.Name));
                }
            }

            try
            {
                // Bytes go to a temp file first, and filePath is only written once the loop ends.
                // A half-finished file never appears at the target path.
                try
                {
                    //temp directory to place take download before copying to the final location
                    tempDownloadPath = Path.GetTempPath();

                    //so we don't have a partial download that IE picks up when the download
                    //hasn't completed, create a temp file name
                    tempDownloadName = Path.GetTempFileName();

                    //get the full file path name
                    tempDownloadPathName = Path.Combine(tempDownloadPath, tempDownloadName);

                    //create the file stream
                    using (FileStream localStream = System.IO.File.Open(tempDownloadPathName,
                        System.IO.FileMode.Append, FileAccess.Write))
                    {
                        // The temp file starts at zero bytes, so Append mode writes from its
                        // start.
                        downloadProperties.BytesRecieved = localStream.Length;
                        int downloadSpeed = 0;
                        int currentSpeed = 0;
                        int progressPercentage = 0;

                        //each download throttles from 0 percent
                        _lastProgressPercentage = 0;

                        //set up a stop watch for calculations
                        DateTime startTime = DateTime.Now;
                        int bytesRead = 0;
                        long totalBytesRead = 0;

                        //holds the block of bytes read from server
                        byte[] buffer = new byte[BUFFER_SIZE];

                        //keep reading from the network stream while there is data to process
                        do
                        {
                            // Checked before each read. Once the size is reached, a final 100%
                            // event is raised and the loop stops without waiting for a zero-length
                            // read.
                            if (downloadProperties.IsDownloadComplete)
                            {
                                //create new file name, since it will change after
                                //copied to the user's path
                                downloadProperties.FileName = Path.GetFileName(filePath);

                                //we are 100% complete
                                RaiseProgressChanged(100, downloadProperties, state);
                                break;
                            }

                            //check if process has been cancelled
                            if (Canceled)
                            {
                                exitSuccess = true;
                                break;
                            }

                            //increment bytes read
                            totalBytesRead += bytesRead = responseStream.Read(buffer, 0, buffer.Length);

                            //write out the buffer to the local file stream
                            localStream.Write(buffer, 0, bytesRead);

                            // The name is set once from the target path. A progress handler can
                            // replace it later.
                            if (downloadProperties.FileName == null)
                            {
                                downloadProperties.FileName = Path.GetFileName(filePath);
                            }

                            //set the total bytes downloaded
                            downloadProperties.BytesRecieved = localStream.Length;

                            //set up stopwatch for download speed
                            DateTime EndTime = DateTime.Now;
                            totalSeconds = EndTime.Subtract(startTime);

                            //calculate the number of seconds it taken so far and bytes received
                            if (totalSeconds.TotalSeconds > 0)
                            {
                                //if the current speed differs more than 3KB from the recorded speed,
                                //record a new speed
                                if (downloadSpeed == 0 ||
                                    Math.Abs(currentSpeed / 1024 - downloadSpeed / 1024) > 3)
                                {
                                    // Average bytes per second since the loop began. For example,
                                    // 20480 bytes over 4 s gives 5120.
                                    downloadSpeed = Convert.ToInt32(totalBytesRead / totalSeconds.TotalSeconds);
                                }

                                //get the speed in bytes
                                currentSpeed = Convert.ToInt32(totalBytesRead / totalSeconds.TotalSeconds);
                                downloadProperties.DownloadSpeed = downloadSpeed;

                                // Percentages and times are only computed when the size is known.
                                // -1 and 0 both mean unknown.
                                if (fileSize != -1 && fileSize != 0)
                                {
                                    //calc progress percentage
                                    double dblBytesRead = Convert.ToDouble(downloadProperties.FileStreamBytes);
                                    double dblFileSize = Convert.ToDouble(Math.Max(1, fileSize));
                                    // Floor, then clamp to 0..100. For example, 512 of 2048 bytes
                                    // gives 25.
                                    progressPercentage = Math.Min(Math.Max(Convert.ToInt32(
                                                Math.Floor((
                                                    (dblBytesRead / dblFileSize) * 100))), 0), 100);

                                    // Estimates use the displayed speed, with a floor of 1 to
                                    // avoid dividing by zero. For example, 10000 bytes total with
                                    // 4000 done at 2000 B/s gives 5 s total and 3 s remaining.
                                    downloadProperties.TotalSeconds = Math.Max(
                                        Convert.ToInt32(fileSize / Math.Max(1, downloadSpeed)), 0);

                                    downloadProperties.SecondsRemaining = Math.Max(
                                        Convert.ToInt32((fileSize - downloadProperties.FileStreamBytes)
                                            / Math.Max(1, downloadSpeed)), 0);
                                }
                                else
                                {
                                    //size unknown
                                    downloadProperties.HasEstimate = false;
                                    progressPercentage = 0;
                                    downloadProperties.TotalSeconds = 0;
                                    downloadProperties.SecondsRemaining = 0;
                                }
                            }

                            // The percentage is clamped to 0 or more, so this is always true. At
                            // 0%, which includes an unknown size, an event is raised on every read
                            // without throttling.
                            raiseEvent = progressPercentage >= 0;
                            if (raiseEvent && progressPercentage > 0 && throttleThreshold > 0)
                            {
                                //only raise when progress moved past the threshold
                                raiseEvent = progressPercentage - _lastProgressPercentage >= throttleThreshold;
                            }

                            //raise event
                            if (raiseEvent)
                            {
                                progressArgs = RaiseProgressChanged(progressPercentage, downloadProperties, state);

                                //the handler may have changed the file name
                                if (progressArgs != null &&
                                    !string.IsNullOrEmpty(progressArgs.FileName) &&
                                    string.Compare(downloadProperties.FileName, progressArgs.FileName, true) != 0)
                                {
                                    downloadProperties.FileName = progressArgs.FileName;
                                    filePath = Path.Combine(Path.GetDirectoryName(filePath), progressArgs.FileName);
                                }
                            }

                            //throttle the download
                            if (DownloadDelay > 0)
                            {
                                Thread.Sleep(DownloadDelay);
                            }
                        }
                        while (bytesRead != 0);
                    }

                    // Runs after a normal finish, or after a cancel when partial downloads are
                    // kept.
                    if (!exitSuccess || allowPartialDownload)
                    {
                        // With a known size and no partial mode, a short transfer is an error, and
                        // the final file is not written.
                        if (!downloadProperties.IsDownloadComplete &&
                            downloadProperties.HasEstimate &&
                            !allowPartialDownload)
                        {
                            //we aren't saving to partial file, but the file didn't finish downloading correctly
                            //file sizes don't agree
                            throw new Exception(
                                string.Format(
                                    Properties.Resources.FileDownloadFailedSize,
                                    downloadProperties.FileName,
                                    downloadProperties.FileStreamBytes.ToString(),
                                    downloadProperties.FileSize.ToString()));
                        }

                        //create the folder to download to the local storage
                        CreateFolder(Path.GetDirectoryName(filePath), false);

                        // When resuming, the new bytes are appended to the existing file.
                        // Otherwise the temp file replaces the target. ReadAllBytes loads the
                        // whole temp file into memory.
                        if (downloadProperties.IsPartialDownload && File.Exists(filePath))
                        {
                            //append the download to the partial file
                            using (FileStream partialStream = System.IO.File.Open(filePath, System.IO.FileMode.Append, FileAccess.Write))
                            {
                                byte[] downloadedBytes = File.ReadAllBytes(tempDownloadPathName);
                                partialStream.Write(downloadedBytes, 0, downloadedBytes.Length);
                            }
                        }
                        else
                        {
                            //copy file
                            File.Copy(tempDownloadPathName, filePath, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    exception = ex;

                    //add exception data if we have it to log entry
                    if (!string.IsNullOrEmpty(filePath))
                    {
                        exception.SetExceptionData("FilePath", filePath);

                        try
                        {
                            exception.SetExceptionData("FilePathParentDirectory", Path.GetDirectoryName(filePath));
                        }
                        catch { }
                    }
                    if (!string.IsNullOrEmpty(tempDownloadName))
                    {
                        exception.SetExceptionData("TempDownloadName", tempDownloadName);
                    }
                    if (!string.IsNullOrEmpty(tempDownloadPath))
                    {
                        exception.SetExceptionData("TempDownloadPath", tempDownloadPath);
                    }
                    if (!string.IsNullOrEmpty(tempDownloadPathName))
                    {
                        exception.SetExceptionData("TempDownloadPathName", tempDownloadPathName);
                    }
                }
            }
            finally
            {
                if (webResponse != null)
                {
                    try
                    {
                        webResponse.Close();
                    }
                    catch (Exception) { }
                }
                try
                {
                    IOUtility.FileDelete(tempDownloadPathName);
                }
                catch (Exception) { }
            }
        }
    }

    // Called outside the lock, so handlers that start another download on this instance do not
    // block.
    if (exception == null)
    {
        //everything is great
        RaiseDownloaderCompleted(filePath, exitSuccess, null, true, state);
    }
    else
    {
        //error occurred
        RaiseDownloaderCompleted(filePath, exitSuccess, exception, false, state);
    }
}

#endregion

#region Static Methods

/// <summary>
/// Creates a new downloader object based upon the passed URL
/// </summary>
/// <param name="url">URL of the file to download</param>
/// <returns>An instance of the downloader</returns>
public static Downloader CreateDownloader(Uri url)
{
    // Only ftp, http and https are supported. Any other scheme throws ArgumentException with the
    // URI attached.
    Exception ex;

    if (url.Scheme == Uri.UriSchemeFtp)
        return new DownloaderFTP(url);
    else if (
        (url.Scheme == Uri.UriSchemeHttp) ||
        (url.Scheme == Uri.UriSchemeHttps))
        return new DownloaderHTTP(url);
    else
    {
        //this url is not recognized
        ex = new System.ArgumentException(Properties.Resources.UnrecognizedUrl);

        //record URL
        ex.SetExceptionData("URI", url.ToString());

        //throw back to host
        throw ex;
    }
}
/// <summary>
/// Creates a new downloader object based upon the passed URL
/// </summary>
/// <param name="urlString">URL of the file to download</param>
/// <returns>An instance of the downloader</returns>
public static Downloader CreateDownloader(string urlString)
{
    Downloader downloader;

    // Parse and scheme errors get the raw string attached. A bare throw keeps the original stack
    // trace.
    try
    {
        Uri url = new Uri(urlString);
        downloader = CreateDownloader(url);
    }
    catch (Exception ex)
    {
        //record URL
        ex.SetExceptionData("URI", urlString);
        throw;
    }

    return downloader;
}
/// <summary>
/// Creates a new downloader object based upon the passed URL
/// </summary>
/// <param name="url">URL of the file to download</param>
/// <param name="downloadLocation">Local path for where to store file</param>
/// <returns>An instance of the downloader</returns>
public static Downloader CreateDownloader(Uri url, string downloadLocation)
{
    Exception ex;

    if (url.Scheme == Uri.UriSchemeFtp)
        return new DownloaderFTP(url, downloadLocation);
    else if (
        (url.Scheme == Uri.UriSchemeHttp) ||
        (url.Scheme == Uri.UriSchemeHttps))
        return new DownloaderHTTP(url, downloadLocation);
    else
    {
        //this url is not recognized
        ex = new System.ArgumentException(Properties.Resources.UnrecognizedUrl);

        //record URL
        ex.SetExceptionData("URI", url.ToString());

        //throw back to host
        throw ex;
    }
}
/// <summary>
/// Creates a new downloader object based upon the passed URL
/// </summary>
/// <param name="urlString">URL of the file to download</param>
/// <param name="downloadLocation">Local path for where to store file</param>
/// <returns>An instance of the downloader</returns>
public static Downloader CreateDownloader(string urlString, string downloadLocation)
{
    Downloader downloader;

    try
    {
        Uri url = new Uri(urlString);
        downloader = CreateDownloader(url, downloadLocation);
    }
    catch (Exception ex)
    {
        //record URL
        ex.SetExceptionData("URI", urlString);
        throw;
    }

    return downloader;
}
/// <summary>
/// Creates a new downloader object based upon the passed URL
/// </summary>
/// <param name="urlString">URL of the file to download</param>
/// <param name="downloadLocation">Local path for where to store file</param>
/// <param name="config">Advanced configuration setttings to use during download</param>
/// <returns>An instance of the downloader</returns>
public static Downloader CreateDownloader(string urlString, string downloadLocation, DownloaderConfig config)
{
    Downloader downloader;

    try
    {
        Uri url = new Uri(urlString);

        if (url.Scheme == Uri.UriSchemeFtp)
            downloader = new DownloaderFTP(url, downloadLocation, config);
        else if (
            (url.Scheme == Uri.UriSchemeHttp) ||
            (url.Scheme == Uri.UriSchemeHttps))
            downloader = new DownloaderHTTP(url, downloadLocation, config);
        else
            throw new System.ArgumentException(Properties.Resources.UnrecognizedUrl);
    }
    catch (Exception ex)
    {
        //record URL
        ex.SetExceptionData("URI", urlString);
        throw;
    }

    return downloader;
}
/// <summary>
/// Creates a new downloader object based upon the passed URL
/// </summary>
/// <param name="urlString">URL of the file to download</param>
/// <param name="downloadLocation">Local path for where to store file</param>
/// <param name="culture">The culture to set after network latency</param>
/// <returns>An instance of the downloader</returns>
public static Downloader CreateDownloader(string urlString, string downloadLocation, CultureInfo culture)
{
    Downloader downloader;

    try
    {
        Uri url = new Uri(urlString);

        if (url.Scheme == Uri.UriSchemeFtp)
            downloader = new DownloaderFTP(url, downloadLocation, culture);
        else if (
            (url.Scheme == Uri.UriSchemeHttp) ||
            (url.Scheme == Uri.UriSchemeHttps))
            downloader = new DownloaderHTTP(url, downloadLocation, culture);
        else
            throw new System.ArgumentException(Properties.Resources.UnrecognizedUrl);
    }
    catch (Exception ex)
    {
        //record URL
        ex.SetExceptionData("URI", urlString);
        throw;
    }

    return downloader;
}
/// <summary>
/// Raises the DownloaderCompleted event
/// </summary>
/// <param name="filePath">Path of where the file is located or should be stored</param>
/// <param name="canceled">Whether the process has been canceled</param>
/// <param name="ex">Exception raised, if any</param>
/// <param name="result">Indicates whether file was downloaded</param>
/// <param name="state">State object that was passed into the Download method</param>
protected void RaiseDownloaderCompleted(string filePath, bool canceled, Exception ex, bool result, object state)
{
    //create new event param
    DownloaderCompletedEventArgs args = new DownloaderCompletedEventArgs();
    args.FilePath = filePath;
    args.State = state;

    //extract filename from path
    args.FileName = Path.GetFileName(filePath);

    if (canceled)
    {
        //set flag
        args.Canceled = canceled;
    }
    else if (ex != null)
    {
        //record URL
        if (!ex.Data.Contains("URI"))
        {
            try
            {
                ex.SetExceptionData("URI", URL.ToString());
            }
            catch { }
        }

        //create delegate
        Delegate retryDelegate;
        // A non-null Arguments means the download was started asynchronously, so the retry uses
        // the two-argument async overload.
        if (Arguments != null)
        {
            retryDelegate = new DownloadAsynchDelegate(DownloadAsynch);
        }
        else
        {
            retryDelegate = new QueueUserWorkItemDelegate(DownloadAsynch);
        }

        //try to re-establish download
        RetryEventArgs retry = OnRetry(
            retryDelegate,
            true,
            Arguments, ex,
            state);

        if (retry != null && retry.RetryFunctionCalled)
        {
            //this download has been retried, don't break
            return;
        }

        args.Exception = ex;
    }
    else
    {
        //we are okay :)
        args.Exception = null;
        args.Successful = result;
    }

    //raise the event
    OnDownloaderCompleted(this, args);
}

#endregion

#region Private Methods
/// <summary>
/// Raises the PingCompleted event
/// </summary>
/// <param name="canceled">Whether the process has been canceled</param>
/// <param name="ex">Exception raised, if any</param>
/// <param name="result">Indicates whether the URL was reached</param>
/// <param name="state">State object that was passed into the Ping method</param>
protected bool RaisePingCompleted(bool canceled, Exception ex, bool result, object state)
{
    //create new event param
    DownloaderCompletedEventArgs args = new DownloaderCompletedEventArgs();
    args.State = state;

    if (canceled)
    {
        //set flag
        args.Canceled = canceled;
    }
    else if (ex != null)
    {
        //record URL
        try
        {
            ex.SetExceptionData("URI", URL.ToString());
        }
        catch { }

        //try to ping again
        RetryEventArgs retry = OnRetry(new PingDelegate(Ping), false, new ArrayList { state }, ex, state);

        if (retry != null && retry.RetryFunctionCalled)
        {
            try
            {
                //record if the ping originated after a re-try
                args.Successful = (bool)retry.RetryFunctionReturnValue;
                result = args.Successful;
            }
            catch (Exception)
            {
                //record exception
                args.Exception = ex;
            }
        }
        else
        {
            //record exception
            args.Exception = ex;
        }
    }
    else
    {
        //we are okay :)
        args.Exception = null;
        args.Successful = result;
    }

    //raise the event
    OnPingCompleted(this, args);

    return result;
}
/// <summary>
/// Raises the DownloaderProgressChanged event
/// </summary>
/// <param name="progressPercentage">Downloader progress in percent, range 0 - 100</param>
/// <param name="downloadState">Current state of the download</param>
/// <param name="state">State object that was passed into the Download method</param>
protected DownloaderProgressChangedEventArgs RaiseProgressChanged(int progressPercentage, DownloadState downloadState, object state)
{
    //record progress
    _lastProgressPercentage = progressPercentage;

    //create custom download state
    DownloaderProgressChangedEventArgs downloaderProgress = new DownloaderProgressChangedEventArgs();
    downloaderProgress.BytesRecieved = downloadState.BytesRecieved;
    downloaderProgress.DownloadProgress = progressPercentage;
    downloaderProgress.FileSize = downloadState.FileSize;
    downloaderProgress.DownloadSpeed = downloadState.DownloadSpeed;
    downloaderProgress.SecondsRemaining = downloadState.SecondsRemaining;
    downloaderProgress.TotalSeconds = downloadState.TotalSeconds;
    downloaderProgress.FileName = downloadState.FileName;
    downloaderProgress.DownloadLocation = DownloadLocation;
    downloaderProgress.HasEstimate = downloadState.HasEstimate;
    downloaderProgress.State = state;
    downloaderProgress.FileStreamStart = downloadState.FileStreamStart;
    downloaderProgress.IsSuspendable = downloadState.IsSuspendable;

    OnDownloaderProgressChanged(this, downloaderProgress);
    return downloaderProgress;
}

#endregion

#region Event Handlers and Delegates

/// <summary>
/// Delegate types used only to name retry targets and to key retry counts through typeof.
/// </summary>
private delegate bool PingDelegate(object state);

//function pointers
private delegate void QueueUserWorkItemDelegate(object state);
private delegate void DownloadAsynchDelegate(AutoResetEvent autoResetEvent, object state);

#endregion
}
}
