// Stand-in for the Windows Script Host's WshShell (COM interop IWshRuntimeLibrary):
// only what ClientInstaller calls. NuGet serves no interop assembly for it.
namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }
}
