/*
 * Opens a file for exclusive read-write access, creating it if missing, and retries IO errors
 * whose low word is 32 or 33 until the wait runs out. The caller owns the returned stream and
 * holds the lock until it disposes it.
 */
namespace Zalvinia.Licensing;
using System.Diagnostics;
/// <summary>Non-shared file lock, retried briefly while another holder keeps the file open.</summary>
public static class ExclusiveFileLock
{
    public static FileStream Acquire(string path,TimeSpan? wait=null,CancellationToken cancellation=default)
    {
        var patience=wait??TimeSpan.Zero;
        if(patience<TimeSpan.Zero||patience>TimeSpan.FromMinutes(1))throw new ArgumentOutOfRangeException(nameof(wait));
        var timer=Stopwatch.StartNew();
        while(true)
        {
            cancellation.ThrowIfCancellationRequested();
            try{return new FileStream(path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None,bufferSize:1,FileOptions.None);}
            catch(IOException ex)when((ex.HResult&0xFFFF) is 32 or 33&&timer.Elapsed<patience)
            {
                // Sleeps 1 to 20 ms, never past the deadline: with 50 ms patience and 45 elapsed,
                // it waits 5.
                var sleep=(int)Math.Max(1,Math.Min(20,(patience-timer.Elapsed).TotalMilliseconds));
                if(cancellation.WaitHandle.WaitOne(sleep))cancellation.ThrowIfCancellationRequested();
            }
        }
    }
}
