/*
 * Declares a begin call that returns a StateChange and an end call that completes it.
 */
namespace CalvoMex
{
    public interface IGlobalInteractivePhysicsObject
    {
        StateChange BeginGlobalInteractivePhysicsChange();
        StateChange EndGlobalInteractivePhysicsChange(StateChange stateChange, bool forceStateChange);
    }
}
