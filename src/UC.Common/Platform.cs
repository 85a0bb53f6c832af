/*
 * Holds one process-wide Platform that Initialize sets; WindowsPlatform.Default is a shared
 * instance to pass to it.
 */
namespace UC.Common.Platform
{
    public abstract class Platform
    {
        private static Platform current;

        public static void Initialize(Platform platform)
        {
            current = platform;
        }
    }
}

namespace UC.Common.Windows.Platform
{
    public class WindowsPlatform : UC.Common.Platform.Platform
    {
        public static readonly WindowsPlatform Default = new WindowsPlatform();
    }
}
