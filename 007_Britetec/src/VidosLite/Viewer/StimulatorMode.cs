namespace Britetec.VidosLite.Viewer
{
	/// <summary>
	/// What the stimulator's timer does each second: operator salvos, the ramp, the random test
	/// (layout= argument), or a test from TestControl.xml.
	/// </summary>
	public enum StimulatorMode
	{
		Salvo,
		PerformanceTest,
		RandomTest,
		RestrictedRandomTest,
		WellDefinedTest
	}
}
