/*
 * Takes the lock by opening operation.lock with FileShare.None. While another process holds the
 * file, it retries every 100 ms for up to two seconds, then throws
 * CrossProcessLockUnavailableException. The lock lasts as long as the returned object's stream
 * stays open, so callers must dispose it.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace OmegaLauncher.Core
{
    /// <summary>
    /// An exclusive lock file in the app folder, so two launcher processes never run an operation at
    /// the same time.
    /// </summary>
    internal sealed class CrossProcessOperationLock : IDisposable
    {
        private const string LockFileName = "operation.lock";
        private static readonly TimeSpan RetryFor = TimeSpan.FromSeconds(2);

        private readonly FileStream _stream;

        private CrossProcessOperationLock(FileStream stream)
        {
            _stream = stream;
        }

        public static async Task<CrossProcessOperationLock> AcquireAsync(string folder, string operation)
        {
            string path = Path.Combine(folder, LockFileName);
            // The deadline uses UTC, so a local clock change does not stretch or cut the
            // two-second wait.
            DateTime giveUpAt = DateTime.UtcNow + RetryFor;
            while (true)
            {
                // The filtered catch retries any IOException before the deadline, not only a
                // sharing conflict; after the deadline the same exception reaches the next catch
                // and becomes CrossProcessLockUnavailableException.
                try
                {
                    return new CrossProcessOperationLock(
                        new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
                }
                catch (IOException) when (DateTime.UtcNow < giveUpAt)
                {
                    await Task.Delay(100).ConfigureAwait(false);
                }
                catch (IOException ex)
                {
                    throw new CrossProcessLockUnavailableException(
                        "Outro launcher esta em uso; nao foi possivel executar '" + operation + "'. Tente novamente em instantes.", ex);
                }
            }
        }

        public void Dispose()
        {
            // Closing the stream releases the lock; the lock file itself stays in the folder.
            _stream.Dispose();
        }
    }
}
