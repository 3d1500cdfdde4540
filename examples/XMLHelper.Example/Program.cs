/*
 * Round-trips settings through a file: one IxdaFen store writes a string key and a Window key and
 * saves them, then a second store loads that file and prints both values back.
 */
using System;

namespace XMLHelper.Example
{
	public class Window
	{
		public int Width;
		public int Height;
	}

	public static class Program
	{
		public static void Main(string[] args)
		{
			string file = args.Length > 0 ? args[0] : "settings.xml";

			IxdaFen.IxdaFen store = new IxdaFen.IxdaFen();
			store.PutKey("settings/user", null, "Ann Smith");
			store.PutKey("settings/window", null, new Window { Width = 800, Height = 600 });
			store.SaveToFile(file);

			IxdaFen.IxdaFen loaded = new IxdaFen.IxdaFen();
			loaded.LoadXML(file, true);
			// Passing typeof(Window) makes GetKey return a Window object rather than text, so the
			// cast holds.
			Window window = (Window)loaded.GetKey("settings/window", typeof(Window));
			Console.WriteLine("Saved " + file);
			Console.WriteLine("user: " + loaded.GetKey("settings/user"));
			Console.WriteLine("window: " + window.Width + "x" + window.Height);
		}
	}
}
