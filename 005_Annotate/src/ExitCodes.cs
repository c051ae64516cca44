/*
 * Process exit codes; Success has no initializer, so it is zero.
 */
namespace Annotate
{
    public class ExitCodes
    {
        public static readonly int Success;
        public static readonly int NoAnnotationAvailable = 1;
        public static readonly int Failure = -1;
    }
}
