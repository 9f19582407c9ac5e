namespace GARDELIX
{
	/// <summary>
	/// Start-up self tests. No check is known for this version, so there is nothing to run.
	/// </summary>
	class SelfTests
	{
		public void DoTests()
		{
		}
	}
}
