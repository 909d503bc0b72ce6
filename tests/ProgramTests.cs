/*
 * Runs the resizer end to end and checks the copies it writes. Each test gets a fresh temp folder
 * and an empty settings key, may write preset values into that key, and creates inputs under pics.
 * It then runs the executable under Mono with relative paths and compares each copy's size and
 * format with the expected values. Tests that expect an error dialog wait for the box, confirm the
 * program is paused before the next copy, and press Return.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace ImageResizerTask.Tests
{
	// Runs the built ImageResizerTask.exe under Mono the way a user does; needs an X display
	// (xvfb-run) and xdotool to answer its message boxes.
	public class ProgramTests : IDisposable
	{
		// The settings key is read from Program.cs, so the tests follow the key the program opens.
		static readonly string SettingsKey = Regex.Match(File.ReadAllText(ProgramSource()), "OpenSubKey\\(@\"([^\"]+)\"").Groups[1].Value;
		/// <summary>
		/// A per-instance random folder, so xUnit's new instance per test keeps every test's files
		/// apart.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		/// <summary>
		/// CallerFilePath gives this test file's path when it is compiled, so Program.cs is found
		/// relative to the source tree, not to the build output.
		/// </summary>
		static string ProgramSource([CallerFilePath] string here = "")
		{
			return Path.Combine(Path.GetDirectoryName(here), "..", "src", "Program.cs");
		}

		public ProgramTests()
		{
			Directory.CreateDirectory(Path.Combine(dir, "pics"));
			// With false, a missing key raises no error, so every test starts from whatever the
			// program does without stored settings.
			Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
		}

		public void Dispose()
		{
			Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
			Directory.Delete(dir, true);
		}

		/// <summary>
		/// Takes "Name=Value;Name=Value" and stores every value as a string; "BigWidth=" stores an
		/// empty string rather than skipping the name.
		/// </summary>
		static void Settings(string values)
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
				foreach (string[] pair in values.Split(';').Select(v => v.Split('=')))
					key.SetValue(pair[0], pair[1]);
		}

		/// <summary>
		/// Always encodes PNG whatever the extension, so "tall.bmp" is really PNG data.
		/// </summary>
		void MakeImage(string name, int width, int height)
		{
			using (Bitmap bitmap = new Bitmap(width, height))
				bitmap.Save(Path.Combine(dir, name), ImageFormat.Png);
		}

		Size ReadImage(string name, string format)
		{
			using (Image image = Image.FromFile(Path.Combine(dir, name)))
			{
				// Looks up the static ImageFormat property by name, for example "Jpeg", and
				// compares Guids because two ImageFormat instances may be different objects.
				Assert.Equal(((ImageFormat)typeof(ImageFormat).GetProperty(format).GetValue(null)).Guid, image.RawFormat.Guid);
				return image.Size;
			}
		}

		Process Start(params string[] args)
		{
			string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ImageResizerTask.exe");
			// Arguments are joined unquoted, so paths must not contain spaces; the working
			// directory makes "pics/..." resolve inside dir.
			return Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { WorkingDirectory = dir, UseShellExecute = false });
		}

		static void Finish(Process process)
		{
			Assert.True(process.WaitForExit(30000), "still running");
			Assert.Equal(0, process.ExitCode);
		}

		// Waits for the message box's OK button, sees that the program waits on it, then answers it.
		void AnswerMessageBox(Process program, string notYetWritten)
		{
			// With --sync, xdotool blocks until a visible window titled exactly OK appears.
			using (Process search = Process.Start("xdotool", "search --sync --onlyvisible --name ^OK$"))
				Finish(search);
			Assert.False(program.HasExited);
			// The next copy is still missing, which shows the program waits on the box before
			// going on.
			Assert.False(File.Exists(Path.Combine(dir, notYetWritten)));
			using (Process key = Process.Start("xdotool", "key Return"))
				Finish(key);
		}

		[Fact]
		public void WithoutSettingsEachFileGetsAMediumJpegCopyBesideIt()
		{
			MakeImage("pics/wide.png", 400, 300);
			MakeImage("pics/tall.bmp", 300, 600);
			using (Process program = Start("pics/wide.png", "pics/tall.bmp"))
				Finish(program);
			// Both copies are 1024 wide: 400x300 becomes 1024x768, and 300x600 keeps its 1:2 ratio
			// as 1024x2048.
			Assert.Equal(new Size(1024, 768), ReadImage("pics/wide_me.jpg", "Jpeg"));
			Assert.Equal(new Size(1024, 2048), ReadImage("pics/tall_me.jpg", "Jpeg"));
		}

		[Theory]
		[InlineData("ActiveSize=0;SmallRatio=False;SmallWidth=50;SmallHeight=70;SmallFileType=1;SmallSuffix=-tiny", "pics/photo-tiny.png", 50, 70, "Png")]
		[InlineData("ActiveSize=2;BigWidth=;BigHeight=60;BigFileType=2", "pics/photo_la.gif", 80, 60, "Gif")]
		[InlineData("ActiveSize=1;MediumWidth=200;MediumFileType=3", "pics/photo_me.bmp", 200, 150, "Bmp")]
		[InlineData("ActiveSize=0;SmallFileType=9", "pics/photo_sm.jpg", 800, 600, "Jpeg")]
		public void PresetsComeFromTheSettings(string settings, string copy, int width, int height, string format)
		{
			Settings(settings);
			MakeImage("pics/photo.png", 400, 300);
			using (Process program = Start("pics/photo.png"))
				Finish(program);
			Assert.Equal(new Size(width, height), ReadImage(copy, format));
		}

		[Fact]
		public void AFileThatIsNotAnImageIsReportedAndTheNextIsStillResized()
		{
			File.WriteAllText(Path.Combine(dir, "pics/notes.png"), "not an image");
			MakeImage("pics/photo.png", 400, 300);
			using (Process program = Start("pics/notes.png", "pics/photo.png"))
			{
				AnswerMessageBox(program, "pics/photo_me.jpg");
				Finish(program);
			}
			Assert.Equal(new Size(1024, 768), ReadImage("pics/photo_me.jpg", "Jpeg"));
		}

		[Fact]
		public void AFailedResizeIsReportedAndWritesNothing()
		{
			// Preset 5 is expected to make the resize fail, so no copy appears beside photo.png.
			Settings("ActiveSize=5");
			MakeImage("pics/photo.png", 400, 300);
			using (Process program = Start("pics/photo.png"))
			{
				AnswerMessageBox(program, "pics/photo_me.jpg");
				Finish(program);
			}
			Assert.Equal(new[] { "photo.png" }, Directory.GetFiles(Path.Combine(dir, "pics")).Select(Path.GetFileName));
		}

		[Fact]
		public void WithoutArgumentsItExitsAtOnceAndWritesNothing()
		{
			using (Process program = Start())
				Finish(program);
			Assert.Empty(Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
		}
	}
}
