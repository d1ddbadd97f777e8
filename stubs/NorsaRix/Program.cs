// Stand-in for the NorsaRix app that the download server hands out: an empty program whose
// FileVersion (in NorsaRix.csproj) is the version the installer installs and reads back.
namespace NorsaRix
{
    internal static class Program
    {
        private static void Main()
        {
        }
    }
}
