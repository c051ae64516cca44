/*
 * Defines the process exit codes: 0 for success, 1 when no annotation is available, and -1 for
 * failure.
 */
namespace EldeNo
{
    public class ExitCodes
    {
        public static readonly int Success = 0;
        public static readonly int NoAnnotationAvailable = 1;
        public static readonly int Failure = -1;
    }
}
