using System.IO;
using Xunit;

// CalvoMex keeps static registries (sets, containers, roots, the undo stack, preferences), so
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The example's scene, in a folder of its own. Dispose destroys it, which takes everything out of
/// CalvoMex's static registries and closes Prefs.db, and deletes the folder.
/// </summary>
public sealed class TestScene : Scene
{
	public readonly string folder;

	public TestScene() : this(Directory.CreateTempSubdirectory("calvomex-test").FullName) { }

	TestScene(string folder) : base(Path.Combine(folder, "Assets")) { this.folder = folder; }

	public override void Dispose()
	{
		base.Dispose();
		Directory.Delete(folder, true);
	}
}
