namespace Seal.Properties
{
	/// <summary>
	/// Const values compile into their callers, so rebuild dependents after editing.
	/// </summary>
	internal static class Resources
	{
		internal const string TargetCommError = "The device port cannot be opened";
		internal const string TargetCommSendingError = "The device does not answer";
	}
}
