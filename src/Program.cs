using System;
using System.Windows;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Win32;
using System.Runtime;
using System.IO;

namespace ImageResizerTask
{
	class Program
	{
		static void Main(string[] args)
		{
			string slarge = "";
			string mlarge = "";
			string llarge = "";
			string ssmall = "";
			string msmall = "";
			string lsmall = "";

			bool bkeepratioSmall = true , bkeepratioMedium = true , bkeepratioBig = true;
			
			int itypeSmall = -1, itypeMedium = -1, itypeBig = -1;
			
			string issuffix = "", imsuffix = "", ilsuffix = "";
			
			string actviechkdsize = "1";
			
			// Settings are read only when at least one path was given; with no arguments the
			// program exits silently.
			if (args.Length > 0 && args.GetUpperBound(0) >= 0)
			{
				RegistryKey rkey = Registry.CurrentUser;
				string sw = "";
				
				rkey = rkey.OpenSubKey(@"SOFTWARE\belbenex Software\ImageResizerAndConverter", false);
				
				// Each setting falls back to a default when the key or value is missing; rkey is
				// null when the subkey does not exist.
				if (rkey != null && rkey.GetValue("SmallWidth") != null)
				{
					slarge = rkey.GetValue("SmallWidth").ToString();
				}
				else slarge = "800";
				
				if (rkey != null && rkey.GetValue("SmallHeight") != null)
				{
					mlarge = rkey.GetValue("SmallHeight").ToString();
				}
				else mlarge = "600";
				
				if (rkey != null && rkey.GetValue("MediumWidth") != null)
				{
					llarge = rkey.GetValue("MediumWidth").ToString();
				}
				else llarge = "1024";
				
				if (rkey != null && rkey.GetValue("MediumHeight") != null)
				{
					ssmall = rkey.GetValue("MediumHeight").ToString();
				}
				else ssmall = "768";
				
				if (rkey != null && rkey.GetValue("BigWidth") != null)
				{
					msmall = rkey.GetValue("BigWidth").ToString();
				}
				else msmall = "1280";
				
				if (rkey != null && rkey.GetValue("BigHeight") != null)
				{
					lsmall = rkey.GetValue("BigHeight").ToString();
				}
				else lsmall = "800";
				
				
				if (rkey != null && rkey.GetValue("SmallRatio") != null)
				{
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
					// A non-numeric stored file type throws here, outside the per-file try, and
					// ends the program.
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
					issuffix = rkey.GetValue("SmallSuffix").ToString();
				}
				else issuffix = "_sm";
				if (rkey != null && rkey.GetValue("MediumSuffix") != null)
				{
					imsuffix = rkey.GetValue("MediumSuffix").ToString();
				}
				else imsuffix = "_me";
				if (rkey != null && rkey.GetValue("BigSuffix") != null)
				{
					ilsuffix = rkey.GetValue("BigSuffix").ToString();
				}
				else ilsuffix = "_la";
				
				
				if (rkey != null && rkey.GetValue("ActiveSize") != null)
				{
					actviechkdsize = rkey.GetValue("ActiveSize").ToString();
				}
				else actviechkdsize = "1";
				
				for (int i=0;i<=args.GetUpperBound(0);i++)
				{
					System.Drawing.Image myIm = null;
					Image img = null;
					try
					{
						try
						{
							myIm = System.Drawing.Image.FromFile(args[i]);
						}
						catch (Exception eeead)
						{
							System.Windows.Forms.MessageBox.Show("The File " + args[i] + " is not an Image !");
							// An unreadable file is reported and skipped; the rest of the
							// arguments are still processed.
							continue;
						}
						int isizewidth = myIm.Width;
						int isizeheight = myIm.Height;
						
						int iWidth = -1;
						int iHeight = -1;
						
						string ssufix = "";
						int itype = -1;

						// ActiveSize picks the preset: "0" small, "1" medium, "2" big. Any other
						// value leaves width and height at -1, so the Bitmap constructor below
						// throws and the outer catch reports it.
						if (actviechkdsize == "0")
						{
							ssufix = issuffix;
							itype = itypeSmall;
							if (bkeepratioSmall==true)
							{
								if (slarge!="")
								{
									iWidth = Int32.Parse(slarge);
									// Integer math multiplies before dividing so precision is
									// kept; e.g. width 800 on a 4000x3000 source gives
									// 800*3000/4000 = 600. A very large product can overflow int.
									iHeight = iWidth * isizeheight / isizewidth;
								}
								else if (mlarge!="")
								{
									iHeight = Int32.Parse(mlarge);
									iWidth = iHeight * isizewidth / isizeheight;
								}
							}
							else
							{
								// Without ratio both values are parsed, so an empty string here
								// throws FormatException, caught below.
								iWidth = Int32.Parse(slarge);
								iHeight = Int32.Parse(mlarge);
							}

						}
						else if (actviechkdsize == "1")
						{
							ssufix = imsuffix;
							itype = itypeMedium;
							if (bkeepratioMedium==true)
							{
								if (llarge!="")
								{
									iWidth = Int32.Parse(llarge);
									iHeight = iWidth * isizeheight / isizewidth;
								}
								else if (ssmall!="")
								{
									iHeight = Int32.Parse(ssmall);
									iWidth = iHeight * isizewidth / isizeheight;
								}
							}
							else
							{
								iWidth = Int32.Parse(llarge);
								iHeight = Int32.Parse(ssmall);
							}
						}
						else if (actviechkdsize == "2")
						{
							ssufix = ilsuffix;
							itype = itypeBig;
							if (bkeepratioBig==true)
							{
								if (msmall!="")
								{
									iWidth = Int32.Parse(msmall);
									iHeight = iWidth * isizeheight / isizewidth;
								}
								else if (lsmall!="")
								{
									iHeight = Int32.Parse(lsmall);
									iWidth = iHeight * isizewidth / isizeheight;
								}
							}
							else
							{
								iWidth = Int32.Parse(msmall);
								iHeight = Int32.Parse(lsmall);
							}
						}
						// The key is closed inside the loop on the first file; later files only
						// read the strings already copied out of it, so this stays harmless.
						if (rkey != null)
							rkey.Close();

						img = (Image)(new Bitmap(myIm, iWidth, iHeight));
						
						// The extension is added below, once the format is known.
						string newEntry = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(args[i]), System.IO.Path.GetFileNameWithoutExtension(args[i]) + ssufix);
						
						// JPEG is the fallback for any file type number outside 0 to 3.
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
						string[] formatext = Array.Find(System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders(), c => c.FormatID == format.Guid).FilenameExtension.ToLowerInvariant().Split(';');
						if (Array.IndexOf(formatext, "*" + sext.ToLowerInvariant()) < 0)
							sext = formatext[0].Substring(1);
						newEntry += sext;
						
						// Image.FromFile keeps the source file locked until disposed; releasing it
						// first lets a save onto the same path succeed when the suffix is empty.
						myIm.Dispose();
						
						img.Save(newEntry, format);
					}
					catch (Exception e)
					{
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
