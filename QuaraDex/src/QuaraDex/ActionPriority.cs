namespace QuaraDex
{
	/// <summary>
	/// Explicit values. These share names with ArtifactKind, but the numbers are one higher, so
	/// casting between the two does not keep the name.
	/// </summary>
	internal enum ActionPriority
	{
		User = 0,
		Patcher = 1,
		UI = 2,
		Game = 3,
		/// <summary>
		/// A repair the game needs, offered by the patcher itself.
		/// </summary>
		GameRequired = 4
	}
}
