/* Test-only stand-in for Windows' ole32 on Linux: no COM class is registered here, so activation
 * fails with REGDB_E_CLASSNOTREG, as on a Windows machine without the audio service. The app's
 * own audio code then takes the path it takes there (no devices, no microphone). */
int CoCreateInstance(const void *clsid, void *outer, int context, const void *iid, void **object)
{
	*object = 0;
	return (int)0x80040154;
}
