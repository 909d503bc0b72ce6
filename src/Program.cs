/*
 * Resizes each image file passed on the command line to one of three stored size presets and saves
 * the result next to its source. Main first reads the presets from the current user's registry
 * key, taking a built-in default for each missing value, and then loops over the paths. For each
 * file it loads the image, picks the preset named by ActiveSize, computes the target size, draws a
 * resized Bitmap, builds the output name from the preset suffix and format, and saves it. A
 * failure on one file is shown in a message box, and the loop goes on with the next path.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;
using System.IO;

namespace ImageResizerTask
{
	class Program
	{
		static void Main(string[] args)
		{
			// Each preset (small, medium, big) has width and height strings, a keep-ratio flag, an
			// output format code and a filename suffix, and the registry block below overwrites
			// all of them before use.
			string swidthSmall = "";
			string sheightSmall = "";
			string swidthMedium = "";
			string sheightMedium = "";
			string swidthBig = "";
			string sheightBig = "";

			bool bkeepratioSmall = true , bkeepratioMedium = true , bkeepratioBig = true;
			
			int itypeSmall = -1, itypeMedium = -1, itypeBig = -1;
			
			string ssuffixSmall = "", ssuffixMedium = "", ssuffixBig = "";
			
			string sactiveSize = "1";
			
			// With no arguments nothing runs: there is no registry read and no window.
			if (args.Length > 0 && args.GetUpperBound(0) >= 0)
			{
				RegistryKey rkey = Registry.CurrentUser;
				
				// If the key is missing, rkey is null and every check below takes its default
				// branch.
				rkey = rkey.OpenSubKey(@"SOFTWARE\belbenex Software\ImageResizerAndConverter", false);
				
				if (rkey != null && rkey.GetValue("SmallWidth") != null)
				{
					swidthSmall = rkey.GetValue("SmallWidth").ToString();
				}
				else swidthSmall = "800";
				
				if (rkey != null && rkey.GetValue("SmallHeight") != null)
				{
					sheightSmall = rkey.GetValue("SmallHeight").ToString();
				}
				else sheightSmall = "600";
				
				if (rkey != null && rkey.GetValue("MediumWidth") != null)
				{
					swidthMedium = rkey.GetValue("MediumWidth").ToString();
				}
				else swidthMedium = "1024";
				
				if (rkey != null && rkey.GetValue("MediumHeight") != null)
				{
					sheightMedium = rkey.GetValue("MediumHeight").ToString();
				}
				else sheightMedium = "768";
				
				if (rkey != null && rkey.GetValue("BigWidth") != null)
				{
					swidthBig = rkey.GetValue("BigWidth").ToString();
				}
				else swidthBig = "1280";
				
				if (rkey != null && rkey.GetValue("BigHeight") != null)
				{
					sheightBig = rkey.GetValue("BigHeight").ToString();
				}
				else sheightBig = "800";
				
				
				if (rkey != null && rkey.GetValue("SmallRatio") != null)
				{
					// Only a stored "true", in any letter case, keeps the ratio, and any other
					// stored text turns it off; a missing value keeps it on.
					if (rkey.GetValue("SmallRatio").ToString().ToLower()=="true")
						bkeepratioSmall = true;
					else
						bkeepratioSmall = false;
					
				}
				else bkeepratioSmall = true;
				if (rkey != null && rkey.GetValue("MediumRatio") != null)
				{
					if (rkey.GetValue("MediumRatio").ToString().ToLower()=="true")
						bkeepratioMedium = true;
					else
						bkeepratioMedium = false;
					
				}
				else bkeepratioMedium = true;
				if (rkey != null && rkey.GetValue("BigRatio") != null)
				{
					if (rkey.GetValue("BigRatio").ToString().ToLower()=="true")
						bkeepratioBig = true;
					else
						bkeepratioBig = false;
					
				}
				else bkeepratioBig = true;
				
				
				if (rkey != null && rkey.GetValue("SmallFileType") != null)
				{
					// The stored value is parsed as an integer format code, which is matched to an
					// image format further down (0 is JPEG).
					itypeSmall = Int32.Parse(rkey.GetValue("SmallFileType").ToString());
				}
				else itypeSmall = 0;
				if (rkey != null && rkey.GetValue("MediumFileType") != null)
				{
					itypeMedium = Int32.Parse(rkey.GetValue("MediumFileType").ToString());
				}
				else itypeMedium = 0;
				if (rkey != null && rkey.GetValue("BigFileType") != null)
				{
					itypeBig = Int32.Parse(rkey.GetValue("BigFileType").ToString());
				}
				else itypeBig = 0;
				
				
				if (rkey != null && rkey.GetValue("SmallSuffix") != null)
				{
					ssuffixSmall = rkey.GetValue("SmallSuffix").ToString();
				}
				else ssuffixSmall = "_sm";
				if (rkey != null && rkey.GetValue("MediumSuffix") != null)
				{
					ssuffixMedium = rkey.GetValue("MediumSuffix").ToString();
				}
				else ssuffixMedium = "_me";
				if (rkey != null && rkey.GetValue("BigSuffix") != null)
				{
					ssuffixBig = rkey.GetValue("BigSuffix").ToString();
				}
				else ssuffixBig = "_la";
				
				
				// ActiveSize picks the preset: "0" is small, "1" is medium and "2" is big, with
				// medium as the default.
				if (rkey != null && rkey.GetValue("ActiveSize") != null)
				{
					sactiveSize = rkey.GetValue("ActiveSize").ToString();
				}
				else sactiveSize = "1";
				
				for (int i=0;i<=args.GetUpperBound(0);i++)
				{
					System.Drawing.Image myIm = null;
					Image img = null;
					try
					{
						try
						{
							// Image.FromFile keeps the source file open until the image is
							// disposed.
							myIm = System.Drawing.Image.FromFile(args[i]);
						}
						catch (Exception)
						{
							System.Windows.Forms.MessageBox.Show("The File " + args[i] + " is not an Image !");
							// Skips to the next path; the finally block still runs, but both
							// images are still null at this point.
							continue;
						}
						int isizewidth = myIm.Width;
						int isizeheight = myIm.Height;
						
						int iWidth = -1;
						int iHeight = -1;
						
						string ssuffix = "";
						int itype = -1;

						if (sactiveSize == "0")
						{
							ssuffix = ssuffixSmall;
							itype = itypeSmall;
							if (bkeepratioSmall==true)
							{
								if (swidthSmall!="")
								{
									iWidth = Int32.Parse(swidthSmall);
									// Height follows from width by integer division, so a
									// 1600x1200 source at width 1024 gives 1024*1200/1600 = 768.
									// If the width is empty, the branch below derives the width
									// from the height instead.
									iHeight = iWidth * isizeheight / isizewidth;
								}
								else if (sheightSmall!="")
								{
									iHeight = Int32.Parse(sheightSmall);
									iWidth = iHeight * isizewidth / isizeheight;
								}
							}
							else
							{
								// Without ratio, both stored values are used as they are, so the
								// image may stretch.
								iWidth = Int32.Parse(swidthSmall);
								iHeight = Int32.Parse(sheightSmall);
							}

						}
						else if (sactiveSize == "1")
						{
							ssuffix = ssuffixMedium;
							itype = itypeMedium;
							if (bkeepratioMedium==true)
							{
								if (swidthMedium!="")
								{
									iWidth = Int32.Parse(swidthMedium);
									iHeight = iWidth * isizeheight / isizewidth;
								}
								else if (sheightMedium!="")
								{
									iHeight = Int32.Parse(sheightMedium);
									iWidth = iHeight * isizewidth / isizeheight;
								}
							}
							else
							{
								iWidth = Int32.Parse(swidthMedium);
								iHeight = Int32.Parse(sheightMedium);
							}
						}
						else if (sactiveSize == "2")
						{
							ssuffix = ssuffixBig;
							itype = itypeBig;
							if (bkeepratioBig==true)
							{
								if (swidthBig!="")
								{
									iWidth = Int32.Parse(swidthBig);
									iHeight = iWidth * isizeheight / isizewidth;
								}
								else if (sheightBig!="")
								{
									iHeight = Int32.Parse(sheightBig);
									iWidth = iHeight * isizewidth / isizeheight;
								}
							}
							else
							{
								iWidth = Int32.Parse(swidthBig);
								iHeight = Int32.Parse(sheightBig);
							}
						}
						// All settings are already copied into locals, so closing the key here
						// does not affect later files.
						if (rkey != null)
							rkey.Close();

						img = new Bitmap(myIm, iWidth, iHeight);
						
						// The extension is added below, once the format is known.
						string newEntry = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(args[i]), System.IO.Path.GetFileNameWithoutExtension(args[i]) + ssuffix);
						
						// Any code other than 0 to 3 leaves JPEG as the format.
						System.Drawing.Imaging.ImageFormat format = System.Drawing.Imaging.ImageFormat.Jpeg;
						
						if (itype == 0)
						{
							format = System.Drawing.Imaging.ImageFormat.Jpeg;
						}
						else if (itype == 1)
						{
							format = System.Drawing.Imaging.ImageFormat.Png;
						}
						else if (itype == 2)
						{
							format = System.Drawing.Imaging.ImageFormat.Gif;
						}
						else if (itype == 3)
						{
							format = System.Drawing.Imaging.ImageFormat.Bmp;
						}
						
						// The copy keeps the original extension where it names the format; else it
						// takes the format's own, e.g. a PNG saved as JPEG gives "photo_me.jpg".
						string sext = System.IO.Path.GetExtension(args[i]);
						// Looks up the installed GDI+ encoder for the chosen format and splits its
						// extension list, whose entries have the form "*.ext".
						string[] formatext = Array.Find(System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders(), c => c.FormatID == format.Guid).FilenameExtension.ToLowerInvariant().Split(';');
						if (Array.IndexOf(formatext, "*" + sext.ToLowerInvariant()) < 0)
							sext = formatext[0].Substring(1);
						newEntry += sext;
						
						// Releasing the source before saving frees its file, so a save to the same
						// path (empty suffix and same extension) can replace it.
						myIm.Dispose();
						
						img.Save(newEntry, format);
					}
					catch (Exception e)
					{
						// The message includes the full exception text, and the loop then
						// continues with the next file.
						System.Windows.Forms.MessageBox.Show("Error. Could not resize Image File." + e.ToString());
					}
					finally
					{
						if (img != null)
							img.Dispose();
						if (myIm != null)
							myIm.Dispose();
					}
				}
			}
		}
	}
}
