/// <summary>The start: plays Unity's part and sets the project going.</summary>
public static class Program
{
	public static void Main()
	{
		Scene.Run();
	}
}
