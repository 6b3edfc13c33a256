// A stand-in for the Unity engine, written from this project's calls: a minimal Object
// (a name, reference ==/!=), to be replaced by the full object model.
namespace UnityEngine
{
	public class Object
	{
		public string name { get; set; }

		public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b);
		public static bool operator !=(Object a, Object b) => !ReferenceEquals(a, b);
		public override bool Equals(object other) => ReferenceEquals(this, other);
		public override int GetHashCode() => base.GetHashCode();
	}
}
