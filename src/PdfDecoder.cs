#region Using directives

using System;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using DRARITEC.Licensing;
using DRARITEC.ImageMan.StreamUtils;
using System.Collections;

#endregion

namespace DRARITEC.ImageMan.Codecs
{
	public unsafe partial class PdfDecoder: ImDecoder, IDisposable 
	{	
		#region Private Member Variables
		
		private void*              _pdfHandle;
		private void*              _pdfPage;
		private SeekableReadOnlyStream _stream;
		private string              _password;
		private bool                _loaded;
		private int                 _page;
		private PdfColorDepth		_colorDepth;
		private int                 _dpi;
		private bool                _pageDirty;
		private bool				_loadImImageAtOriginalColorDepth;
		private ArrayList			_pdfColorInformation;
		#endregion
		#region Constructor and Dispose
		public PdfDecoder():base()
		{
            PDFDecoderInit.Init();
			_stream = null;
			_pdfHandle = (void*)IntPtr.Zero;
			_pdfPage = (void*)IntPtr.Zero;
			_password = "";
			_loaded = false;
			_page = 0;
			_colorDepth = PdfColorDepth.PdfGray;
            _dpi = 200;
			_loadImImageAtOriginalColorDepth = true;
			_pdfColorInformation = null;

			_loadBlock = IntPtr.Zero;
		}

        private void ReleaseResources()
        {
            UnLoadFPDF();
            PDFDecoderInit.FreePDF();
        }
		#endregion
		#region IDisposable
		public sealed override void Dispose() 
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
    
		protected virtual void Dispose(bool disposing) 
		{
			if (disposing)
			{
                ReleaseResources();
			}
		}
		#endregion
		#region ImDecoder overrides
		#region Clone
		/// <summary>
		/// Only color depth, DPI and password carry over. The clone gets no stream, starts at page
		/// 0 and keeps the default original-depth setting.
		/// </summary>
		public override ImDecoder Clone()
		{
			PdfDecoder retVal = null;
			retVal = new PdfDecoder();
			retVal.ColorDepth = _colorDepth;
			retVal.DPI = _dpi;
			retVal.Password = _password;
			return retVal;
		}
		#endregion
		#region Stream
		public override SeekableReadOnlyStream Stream
		{
			get
			{
				SeekableReadOnlyStream retVal = _stream;
				return retVal;
			}
			set
			{
				// Closes any open page and document so that the next page count or load reopens
				// from the new stream.
				_stream = value;
				UnLoadFPDF();
			}
		}
		#endregion
		#region IsImage
		public override bool IsImage(SeekableReadOnlyStream stream)
		{
			byte[] data = null;
			int		pos;
			bool	retVal = false;
			// see if the region between offset 0,250 has a %PDF id bytes
			data = new byte[250];
			long oldPosition = stream.Position;
			stream.Read(data, 0, 250);

			// The loop runs up to 246 so that pos+3 reaches at most index 249 and stays inside the
			// 250-byte buffer.
			for(pos=0;pos<247;pos++)
			{
				if(data[pos]==0x25 &&
					data[pos+1]==0x50 &&
					data[pos+2]==0x44 &&
					data[pos+3]==0x46 )
				{
					retVal = true;
					break;
				}
			}
			// The caller's stream position is restored so that probing does not disturb a later
			// read.
			stream.Position = oldPosition;
			return retVal;
		}
		#endregion
		#region Load
		public override ImImage Load(ProcessEventHandler process)
		{
			ImImage retVal=null;
			void	*hDC = null;
			ImageInfo info = null;
			PDFColorInformation	colorInfo = null;

			info = this.GetImageInfo();
			if(_stream==null)
				throw new InvalidOperationException("Stream property must be set prior to calling this method");
			try
			{
				ImImage tmpImage;
				ImPalette palette;
				int numBytes;

				// The original-depth path is taken only when the current page has an entry in the
				// parsed color list. Any other page uses the generic path below.
				if(	_loadImImageAtOriginalColorDepth && 
					_page>=0 && 
					_pdfColorInformation!=null &&
					_page < _pdfColorInformation.Count)
				{
					colorInfo = (PDFColorInformation)_pdfColorInformation[_page];
					// determine the number of bytes that compose this particular image pixel
					switch(colorInfo._pdfColorDepth)
					{
						case PdfColorDepth.PdfMono:
						case PdfColorDepth.PdfGray:						
							numBytes = 1;
							break;
                        case PdfColorDepth.PdfRGBA:
                            numBytes = 3;
                            break;
						case PdfColorDepth.PdfRGBx:						
							numBytes = 4;
							break;
						default:						
							numBytes = 2;
							break;
					}

					// create a buffer that matches the dimensions of the image
					// and that has bytes per pixel that match the original pdf
					// image format.  

					// For gray and mono scale images, fpdf_renderpage will be okay
					// with rendering to an image that is grayscale.
					if(numBytes==1)
					{
						palette = new ImPalette(256, PaletteType.PaletteGray);

						// For now always set the backcolor to black.
						retVal = new ImImage(info.Width, info.Height, PixelFormat.Gray4, 
							Color.Black, 
							palette);
					}
					// special case for handling other image pixel types.  The lib
					// as of 4.3.5 doesn't handle rendering to images except for 24 or 32
					// bits per pixel.
					else
					{
						// Get this bitmap as red,green,blue pixels.						
						retVal = new ImImage(info.Width, info.Height, PixelFormat.Color24, Color.White);
					}


					// A memory DC is compatible with the screen when passed a null DC. The finally
					// block deletes it even if rendering throws.
					hDC = (void*)global::PInvoke.NativeMethods.CreateCompatibleDC(IntPtr.Zero);

					if(hDC!=null)
					{
						void* dibSection = (void*) retVal.DibSection;
						// The previously selected bitmap is kept so that it can be put back before
						// the DC is deleted.
						void* oldhandle = (void*)global::PInvoke.NativeMethods.SelectObject((System.IntPtr)hDC, (System.IntPtr)dibSection);

						// Renders the whole page at the buffer's size with no rotation.
						global::PInvoke.NativeMethods.FPDF_RenderPage((System.IntPtr)hDC, (System.IntPtr)_pdfPage,
						                                              0, 0, retVal.Width, retVal.Height, 
						                                              0, 1);
						
						
						//we need to release the DC
						global::PInvoke.NativeMethods.SelectObject((System.IntPtr)hDC, (System.IntPtr)oldhandle);
					}
					else
					{
						throw new ImageLoadException("Failed to create DC for rendering PDF");
					}

					// set the resolution with the value used to open the document, this
					// is in the case when the original image was smaller than what we
					// requested to open it as.
					retVal.Resolution = new Resolution(_dpi, _dpi, ResolutionUnits.ResolutionsInch);


					// store results from call to converters in tmpImage, we
					// need to be careful on these since replacing retVal with
					// the converted image would lose the original object and
					// potentially cause a memory leak.  For performance we don't
					// copy the original before converting it.

					tmpImage = null;
					if(colorInfo._pdfPixelFormat==PixelFormat.Mono_2Bit)
						tmpImage = retVal.ConvertToBlackAndWhite(false, null, null);
					// convert down to indexed color.  Fpdf_Renderpage for some reason doesn't
					// like to give a palette even if you ask it to grayscale or mono scale
					// the bitmap.  So we are performing palettization ourselves.

					// if the document is password protected its palette can't be
					// read from the file, so the colors come from the rendered image
					if( _password!=null && _password.Length>0)
					{
						if(colorInfo._pdfPixelFormat==PixelFormat.Color_16Bit)
							tmpImage = retVal.ConvertMappedColorToMappedColor(16, false, null, null, null);
						else if(colorInfo._pdfPixelFormat==PixelFormat.Gray4)						
							tmpImage = retVal.ConvertMappedColorToMappedColor(256, false, null, null, null); 
					}
					// else we already have a palette and its indexed.
					else
					{
						if(colorInfo._pdfPixelFormat==PixelFormat.Color_16Bit)
							tmpImage = retVal.ConvertMappedColorToMappedColor(16, false, colorInfo._palette, null, null);
						else if(colorInfo._pdfPixelFormat==PixelFormat.Gray4)						
							tmpImage = retVal.ConvertMappedColorToMappedColor(256, false, colorInfo._palette, null, null);
					}
                    
					// Only one conversion can run for a given pixel format, so tmpImage holds at
					// most one converted image.
					if(tmpImage!=null)
					{
						// update tmpImage with original AT information, frame
						// information is irrelevent and we cant just save the 
						// original retVal since an event handler may have
						// dropped it 
						tmpImage.AnnotationMarks = retVal.AnnotationMarks;
						tmpImage.Attributes = retVal.Attributes;
						tmpImage.Tag = retVal.Tag;
						tmpImage.Resolution = retVal.Resolution;

						// cleanup original
						// The unconverted image is disposed only after its metadata has been
						// copied to the converted one.
						retVal.Dispose();
						
						retVal = tmpImage;
					}
				}
				else
				{
					// if either the pdf is presumed to be bitonal or grayscale
					// we need to update the palette and assume that the background
					// is white so no need to update the pixels to something
					// other than 255's


					// We had to fix a bug relating to PdfGray, since the old
					// value 4 equated to bitonal as well the once the ordering was fixed
					// PdfGray == PdfMono
					if(_colorDepth==PdfColorDepth.PdfGray ||
						_colorDepth==PdfColorDepth.PdfMono)
					{
						
						palette = new ImPalette(256, PaletteType.PaletteGray);
						retVal = new ImImage(info.Width, info.Height, info.PixelFormat, Color.White, palette);
					}
					else
					{
						retVal = new ImImage(info.Width, info.Height, info.PixelFormat, Color.White);						
					}
					// set the resolution with the value used to open the document, this
					// is in the case when the original image was smaller than what we
					// requested to open it as.
					retVal.Resolution = new Resolution(_dpi, _dpi, ResolutionUnits.ResolutionsInch);

					hDC = (void*)global::PInvoke.NativeMethods.CreateCompatibleDC(IntPtr.Zero);
					if(hDC!=null)
					{
						void* dibSection;
						void* hOldBmp;

						// have to cast to by value to intptr or we won't get
						//compatible dc, stuff passed to dll's gets boxed if
						// not blittable
						dibSection = (void*) retVal.DibSection;
						hOldBmp = (void*) global::PInvoke.NativeMethods.SelectObject((System.IntPtr)hDC, (System.IntPtr)dibSection);
						global::PInvoke.NativeMethods.FPDF_RenderPage((System.IntPtr)hDC, (System.IntPtr)_pdfPage,
						                                              0, 0, retVal.Width, retVal.Height,
						                                              0, 1);
						
						global::PInvoke.NativeMethods.SelectObject((System.IntPtr)hDC, (System.IntPtr)hOldBmp);
					}
					else
					{
						throw new ImageLoadException("Failed to create DC for rendering PDF");
					}
				}
			}
			finally
			{			
				if(hDC!=null)
					global::PInvoke.NativeMethods.DeleteDC((System.IntPtr)hDC);
			}

            /**** licensing ****/

			if( !DRARITECLicenseProvider.IsLicensed(retVal.GetType(), retVal, ImageManProductOptions.AsPrimary) && retVal!=null)
			{
				CodecHelpers.WatermarkImage(retVal, "ImageMan.Net PDF Import Version {0} Trial");
			}

			return retVal;
		}
		#endregion
		#region FilterString
		public override string FilterString
		{
			get
			{
				string retVal = @"Adobe Acrobat PDF|*.pdf";
				return retVal;
			}
		}
		#endregion
		#region Pages
		public override int Pages
		{
			get
			{
				int retVal;
				// The document is loaded on first use. Without a stream the count is 0 instead of
				// an error.
				if(!_loaded && !LoadFpdf())
				{
					retVal = 0;
				}
				else
				{
					retVal = global::PInvoke.NativeMethods.FPDF_GetPageCount((IntPtr)_pdfHandle);
				}
				return retVal;
			}
		}
		#endregion
		#region Page
		public override int Page
		{
			get
			{
				int retVal = _page;
				return retVal;
			}
			set
			{
				// A page is only marked dirty when one is already open and the index actually
				// changes. LoadPage then closes it and opens the new index.
				if(_pdfPage!=(void*)IntPtr.Zero && value!=_page)
				 _pageDirty = true;
				_page = value;
			}
		}
		#endregion
		#endregion
		#region Attributes
		public PdfColorDepth ColorDepth
		{
			get
			{
				PdfColorDepth retVal = _colorDepth;
				return retVal;
			}
			set
			{
				_colorDepth = value;
			}
		}
		public int DPI
		{
			get
			{
				int retVal = _dpi;
				return retVal;
			}
			set
			{
				_dpi = value;
			}
		}
		public string Password
		{
			get
			{
				string retVal = _password;
				return retVal;
			}
			set
			{
				_password = value;
			}
		}
		public bool LoadImImageAtOriginalColorDepth
		{
			get
			{
				bool retVal = _loadImImageAtOriginalColorDepth;
				return retVal;
			}
			set
			{
				_loadImImageAtOriginalColorDepth = value;
			}
		}
		#endregion
		#region Protected methods
		protected bool LoadFpdf()
		{
			byte* cPassword=null;
			Exception ex=null;

			// Work happens only when a stream is set and no document is open. Otherwise the
			// current _loaded value is returned unchanged.
			if(_stream!=null && (_pdfHandle== (void*)IntPtr.Zero))
			{
				if(_loadImImageAtOriginalColorDepth)
					ParseIfImageManPdfFile();

				try
				{
					load = new PDFLoadData();
					// A stream longer than int.MaxValue makes this conversion throw. The catch
					// below swallows that, and it surfaces as the ImageLoadException after the
					// null-handle check.
					load.filelen = Convert.ToInt32(_stream.Length);
					load.callback = new LoadDataCallBak( LoadDataFromStream );
					// GlobalAlloc with 0x42 returns a moveable, zero-filled block, so it has to be
					// locked to get a pointer. UnLoadFPDF recovers the handle from that pointer
					// with GlobalHandle.
					_loadBlock = global::PInvoke.NativeMethods.GlobalLock(global::PInvoke.NativeMethods.GlobalAlloc(0x42,(uint)Marshal.SizeOf(load)));
					Marshal.StructureToPtr(load,_loadBlock,false);					

					// The ANSI copy of the password is needed only for the load call and is freed
					// in the finally block.
					IntPtr tmpPtr = Marshal.StringToHGlobalAnsi(_password);
					cPassword = (byte*)tmpPtr.ToPointer();
					_pdfHandle = (void*) global::PInvoke.NativeMethods.FPDF_LoadCustomDocument(_loadBlock, cPassword);				
					
				}
				catch (Exception e)
				{
					ex = e;
					System.Diagnostics.Debug.Write(string.Format ("Error loading pdf file: {0}", ex.ToString()));
				}
				finally
				{
					if(cPassword!=null)
					{
						IntPtr tmp = new IntPtr(cPassword);
						Marshal.FreeHGlobal(tmp);
					}
				}
				// Any failure, whether an exception or a null handle from the library, ends up as
				// this single exception.
				if(_pdfHandle== (void*)IntPtr.Zero)
				{
					throw new ImageLoadException("Error loading pdf file.");
				}
				_loaded = true;
				// Every newly opened document starts again at the first page.
				_page = 0; // return to first page 
			}
			return _loaded;
		}

		protected bool LoadPage()
		{
			// Reopens only if the page index changed or no page is open, closing the old page
			// first.
			if(_pageDirty || _pdfPage== (void*)IntPtr.Zero)
			{
				if(_pdfPage!=(void*)IntPtr.Zero)
					global::PInvoke.NativeMethods.FPDF_ClosePage((System.IntPtr)_pdfPage);
				_pdfPage = (void*) global::PInvoke.NativeMethods.FPDF_LoadPage((System.IntPtr)_pdfHandle, _page);
				if(_pdfPage== (void*)IntPtr.Zero)
				{
					throw new ImageLoadException (String.Format ("Unable to load pdf Page {0}.",_page));
				}
			}
			return true;
		}
		/// <summary>
		/// Closes the pdf pages and the handles to the file
		/// </summary>
		protected void UnLoadFPDF()
		{
			// The page is closed before its document, and the load block is freed last because the
			// document was opened on it. The next page count or load opens the document again.
			if( (void*)IntPtr.Zero!=_pdfPage)
				global::PInvoke.NativeMethods.FPDF_ClosePage((System.IntPtr)_pdfPage);
			_pdfPage= (void*)IntPtr.Zero;

			if((void*)IntPtr.Zero!=_pdfHandle)
				global::PInvoke.NativeMethods.FPDF_CloseDocument((System.IntPtr)_pdfHandle);
			_pdfHandle = (void*)IntPtr.Zero;
			_loaded = false;

            if (_loadBlock != IntPtr.Zero)
		    {
                global::PInvoke.NativeMethods.GlobalUnlock(global::PInvoke.NativeMethods.GlobalHandle(_loadBlock.ToPointer()));
                global::PInvoke.NativeMethods.GlobalFree(global::PInvoke.NativeMethods.GlobalHandle(_loadBlock.ToPointer()));
			    _loadBlock = IntPtr.Zero;
			}
		}
	    #endregion
        
        /// <summary>
        /// Held in fields so that the callback delegate and its native block stay reachable for as
        /// long as the document may call back into LoadDataFromStream.
        /// </summary>
        private PDFLoadData load;
        private IntPtr _loadBlock;

        /// <summary>
        /// Called by the native library to read size bytes at an absolute offset into pBuf. A zero
        /// size copies nothing. A call reports failure when the stream ends before size bytes.
        /// </summary>
        private int LoadDataFromStream(IntPtr param, uint position, IntPtr pBuf, uint size)
        {
            byte[] buffer = null;

            if (size > 0)
            {
                // Seeking on every call is required because requests may come in any order.
                _stream.Seek(position, SeekOrigin.Begin);
                buffer = new byte[(int)size];
                int read = _stream.Read(buffer, 0, (int)size);
                Marshal.Copy(buffer, 0, pBuf, (int)size);
                if (read < (int)size)
                    return (0);
            }
            return (1);
        }
	}
}
