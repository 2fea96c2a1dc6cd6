#region Using directives

using System;
using DRARITEC.ImageMan.StreamUtils;

#endregion

namespace DRARITEC.ImageMan.Codecs
{
	/// <summary>
	/// A decoder reads the pages of one image file from a stream.
	/// </summary>
	public abstract class ImDecoder : IDisposable
	{
		public abstract ImDecoder Clone();
		public abstract SeekableReadOnlyStream Stream { get; set; }
		public abstract bool IsImage(SeekableReadOnlyStream stream);
		public abstract ImImage Load(ProcessEventHandler process);
		public abstract string FilterString { get; }
		public abstract int Pages { get; }
		public abstract int Page { get; set; }
		public abstract ImageInfo GetImageInfo();
		public abstract void Dispose();
	}
}
