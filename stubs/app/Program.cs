// Stand-in for the application that updator updates (that program is not part of this project):
// when started, it writes started.txt beside its own exe and ends.
using System.IO;
using System.Reflection;
namespace app
{
	internal static class Program
	{
		private static void Main()
		{
			File.WriteAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "started.txt"), "started");
		}
	}
}
