/*
 * Checks that a fresh TestScene registers its containers and sets in the static lists and resolves
 * a slash-separated path down to a param, and that a disposed set stays registered until one frame
 * has run.
 */
using CalvoMex;
using Xunit;

public class CalvoMexSceneTests
{
	[Fact]
	public void SceneWakesRegistersAndFindsParamsByPath()
	{
		using var scene = new TestScene();
		Assert.Same(scene.rootContainer, ControllablesSetContainer.Root);
		Assert.Same(scene.systemRoot, ControllablesSetContainer.SystemRoot);
		Assert.Contains(scene.playerContainer, ControllablesSetContainer.AllControllablesSetContainers);
		Assert.Contains(scene.movement, ControllablesSet.AllControllablesSets);
		Assert.Contains(scene.preferences, ControllablesSet.AllControllablesSets);
		Assert.Equal("Scene/Player/Movement", scene.movement.FullPath);
		Assert.Same(scene.movement.speed, ControllablesSetContainer.FindControllableAtPath("Scene/Player/Movement/speed"));
	}

	[Fact]
	public void DestroyedSetIsDeregisteredAfterTheFrame()
	{
		using var scene = new TestScene();
		scene.movement.Dispose();
		// Disposal is deferred, so the set is still listed until the frame is advanced.
		Assert.Contains(scene.movement, ControllablesSet.AllControllablesSets);
		scene.AdvanceFrames(1);
		Assert.DoesNotContain(scene.movement, ControllablesSet.AllControllablesSets);
		Assert.Null(ControllablesSetContainer.FindControllableAtPath("Scene/Player/Movement/speed"));
	}
}
