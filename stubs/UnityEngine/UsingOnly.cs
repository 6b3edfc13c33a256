// A stand-in for the Unity engine, written from this project's calls: namespaces that the project
// names only in `using` lines, each given one type so that it exists.
namespace UnityEngine.Rendering.VirtualTexturing
{
	public enum Procedural { }
}

namespace UnityEngine.Scripting
{
	public sealed class PreserveAttribute : System.Attribute { }
}
