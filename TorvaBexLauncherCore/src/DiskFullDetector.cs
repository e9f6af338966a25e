/*
 * Reports whether an exception or any of its inner exceptions is an IOException whose HResult, in
 * its low 16 bits, equals one of the two disk-full codes below.
 */
namespace TorvaBex.Launcher.Core;

public static class DiskFullDetector
{
    private const int ErrorHandleDiskFull = 39;
    private const int ErrorDiskFull = 112;

    public static bool IsDiskFull(Exception exception)
    {
        for (Exception? cursor = exception; cursor is not null; cursor = cursor.InnerException)
        {
            if (cursor is IOException ioException
                && (ioException.HResult & 0xFFFF) is ErrorHandleDiskFull or ErrorDiskFull)
            {
                return true;
            }
        }
        return false;
    }
}
