// Stand-in for the application that AutoUpdate updates. Built with mcs three ways:
// -define:NEW for the newer build in the archive, without it for the installed one;
// -define:NOMARK leaves out the trademark that names its project.
// When started it writes which build it is to started.txt beside itself.
using System.IO;
using System.Reflection;

#if !NOMARK
[assembly: AssemblyTrademark("norvira/demo")]
#endif

class App
{
    static void Main()
    {
#if NEW
        string build = "new";
#else
        string build = "old";
#endif
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "started.txt"), build);
    }
}
