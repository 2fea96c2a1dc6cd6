// Stand-in for the outside DRARITEC.Licensing library, which can't be had here. It holds no key
// and always refuses, so every image that a decoder loads carries the trial watermark.
using System;

namespace DRARITEC.Licensing
{
	public enum ImageManProductOptions
	{
		AsPrimary
	}

	public static class DRARITECLicenseProvider
	{
		public static bool IsLicensed(Type type, object instance, ImageManProductOptions options)
		{
			bool retVal = false;
			return retVal;
		}
	}
}
