/*
 * Runs one HTTP download per instance on a background thread, continuing from the existing file
 * length when the server allows it. Start and Resume both go through _start, which refuses to run
 * while a worker is alive, resets the quit flag and raises a status event on the caller's thread
 * before launching thread_proc. Stop and Pause only set the shared quit flag, which the read loop
 * checks after each chunk, so they return before the download ends. Progress and final status
 * events are raised from the worker thread.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

/// <summary>
/// Downloads one URI to one file on a worker thread; a later Start or Resume appends to whatever
/// bytes the file already holds when the server answers the range with partial content.
/// </summary>
class FileDownload
{
    /// <summary>
    /// Progress is a whole-number percentage, raised only when it differs from the last value
    /// reported.
    /// </summary>
    public delegate void ProgressChanged(object sender, int progress);
    public event ProgressChanged OnProgressChanged;
    public enum FileDownloadStatusChange
    {
        Start,
        Complete,
        Stop,
        Pause,
        Resume,
        Exception
    }

    public delegate void StatusChange(object sender, FileDownloadStatusChange completion);
    public event StatusChange OnStatusChange;

    private enum quit_type { none, stop, pause };
    private Thread thread;
    private string file_path;
    private Uri source_uri;
    private int last_progress;

    /// <summary>
    /// Written by Stop and Pause on the caller's thread and polled by the worker after each chunk.
    /// </summary>
    private quit_type quit;

    private void thread_proc()
    {
        WebResponse response = null;
        try
        {
            // Bytes already on disk become both the range start and the starting count.
            long complete = 0;

            if (File.Exists(file_path))
            {
                var file_info = new FileInfo(file_path);
                complete = file_info.Length;
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(source_uri);

            if (complete > 0)
            {
                // For example, 4096 bytes on disk asks the server for byte 4096 onward.
                request.AddRange(complete);
            }

            response = request.GetResponse();

            // A partial response reports only the remaining length, so 4096 on disk plus 6000
            // remaining gives 10096; an unknown length of -1 shrinks the total and can leave it at
            // or below zero.
            long total = response.ContentLength + complete;
            bool resumable = ((HttpWebResponse)response).StatusCode == HttpStatusCode.PartialContent;

            byte[] buf = new byte[1024];

            using (FileStream fs = File.OpenWrite(file_path))
            {
                // Any answer other than 206 Partial Content resends the whole file, so the partial
                // file is truncated and counting restarts from zero.
                if (resumable)
                {
                    fs.Seek(0, SeekOrigin.End);
                }
                else
                {
                    // A full response reports the whole length, so the bytes on disk are removed
                    // from the total again.
                    total -= complete;
                    complete = 0;
                    fs.SetLength(0);
                }

                using (Stream str = response.GetResponseStream())
                {
                    int read = str.Read(buf, 0, buf.Length);
                    while (read > 0 && quit == quit_type.none)
                    {
                        fs.Write(buf, 0, read);
                        complete += read;

                        // With 5048 of 10096 bytes done this gives 50.
                        int current = (int)(((double)complete / (double)total) * 100);
                        if (current != last_progress)
                        {
                            last_progress = current;
                            if (OnProgressChanged != null) OnProgressChanged(this, current);
                        }

                        read = str.Read(buf, 0, buf.Length);

                        // Flushing each chunk keeps the file length equal to the bytes counted, so
                        // a later Resume ranges from the right offset.
                        fs.Flush();
                    }

                    str.Close();
                }

                fs.Flush();
                fs.Close();
            }

            // Stop removes an unfinished file, while Pause keeps it so Resume can continue from
            // its length.
            if (quit == quit_type.stop)
            {
                if ((complete < total) && File.Exists(file_path)) File.Delete(file_path);
                last_progress = 0;
            }

            if (OnStatusChange != null)
            {
                if (quit == quit_type.stop)
                {
                    OnStatusChange(this, FileDownloadStatusChange.Stop);
                }
                else if (complete >= total)
                {
                    if (total > 0)
                        OnStatusChange(this, FileDownloadStatusChange.Complete);
                    else
                        OnStatusChange(this, FileDownloadStatusChange.Exception);
                }
                else if (quit == quit_type.pause)
                {
                    OnStatusChange(this, FileDownloadStatusChange.Pause);
                }
            }
        }
        catch (System.IO.IOException e)
        {
            System.Diagnostics.Debugger.Log(0, "FileDownloadLibrary:IOException", e.ToString());
            if (OnStatusChange != null) OnStatusChange(this, FileDownloadStatusChange.Exception);
        }
        catch (System.Net.WebException e)
        {
            // Log the exception and notify user about it
            System.Diagnostics.Debugger.Log(0, "FileDownloadLibrary:WebException", e.ToString());
            if (OnStatusChange != null) OnStatusChange(this, FileDownloadStatusChange.Exception);
        }
        catch (Exception e)
        {
            // Log the exception and notify user about it
            System.Diagnostics.Debugger.Log(0, "FileDownloadLibrary:Exception", e.ToString());
            if (OnStatusChange != null) OnStatusChange(this, FileDownloadStatusChange.Exception);
        }
        finally
        {
            // Runs on every path, including the exception handlers.
            if (response != null) response.Close();
        }
    }

    private bool _start(bool resume)
    {
        // Only one worker per instance; a second call while running returns false and starts
        // nothing.
        if (IsRunning) return false;

        thread = new Thread(new ThreadStart(thread_proc));
        // Clearing the flag before the thread starts keeps a previous stop or pause from ending
        // the new loop at once.
        quit = quit_type.none;

        if (OnStatusChange != null)
        {
            if (resume == true)
            {
                OnStatusChange(this, FileDownloadStatusChange.Resume);
            }
            else
            {
                OnStatusChange(this, FileDownloadStatusChange.Start);
            }
        }

        thread.Start();
        return true;
    }

    /// <summary>
    /// Returns false when no worker is running; otherwise the worker finishes its current chunk,
    /// deletes an unfinished file and raises Stop.
    /// </summary>
    public bool Stop(bool pause = false)
    {
        if (!IsRunning) return false;

        quit = quit_type.stop;
        return true;
    }

    /// <summary>
    /// The worker ends after its current chunk and leaves the partial file for Resume.
    /// </summary>
    public bool Pause()
    {
        if (!IsRunning) return false;

        quit = quit_type.pause;
        return true;
    }

    public bool Resume()
    {
        return _start(true);
    }

    public bool IsRunning
    {
        get { return (thread != null) && thread.IsAlive; }
    }

    public void Delete(bool OnlyIfNotFinished)
    {
        // A last reported value of 100 means the transfer finished, so the file is kept when only
        // unfinished files should go.
        if (last_progress == 100 && OnlyIfNotFinished) return; // Complete, don't delete

        try
        {
            if (file_path != null && File.Exists(file_path))
            {
                File.Delete(file_path);
                last_progress = 0;
                // Clearing the path and URI means a later Start has nothing to fetch, and the
                // worker reports Exception.
                file_path = null;
                source_uri = null;
            }
        }
        catch (System.IO.IOException e)
        {
            System.Diagnostics.Debugger.Log(0, "FileDownloadLibrary:IOException", e.ToString());
        }
        catch (Exception e)
        {
            System.Diagnostics.Debugger.Log(0, "FileDownloadLibrary:Exception", e.ToString());
        }
    }

    /// <summary>
    /// Only stores the arguments; nothing is read or fetched until Start.
    /// </summary>
    public FileDownload(Uri uri, string file)
    {
        source_uri = uri;
        file_path = file;
    }

    public int LastProgress { get { return last_progress; } }

    public Uri SourceUri { get { return source_uri; } }

    public bool Start()
    {
        return _start(false);
    }
}
